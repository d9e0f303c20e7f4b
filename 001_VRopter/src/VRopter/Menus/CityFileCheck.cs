/*
 * Opens the file read-only, checks the 12-byte header for the FORM and SCDH tags, then walks the
 * chunk headers, skipping each body. A short read, a negative size or a chunk running past the
 * file's end fails the check, and so does any exception, such as a missing or locked file.
 */
using System;
using System.IO;

namespace VRopter.Menus
{
    /// <summary>
    /// Tells a city file from anything else: an IFF FORM of type SCDH whose
    /// chunks all fit inside the file.
    /// </summary>
    public static class CityFileCheck
    {
        public static bool IsCity(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    long length = stream.Length;
                    byte[] header = new byte[12];
                    if (stream.Read(header, 0, 12) != 12) return false;
                    if (Tag(header, 0) != "FORM" || Tag(header, 8) != "SCDH") return false;

                    int formSize = BigEndian(header, 4);
                    byte[] chunk = new byte[8];
                    // The form size counts the 4-byte SCDH tag already read, so the count starts
                    // at 4. Each chunk adds its 8-byte header plus its body: a 100-byte chunk
                    // moves read from 4 to 112.
                    long read = 4L;
                    while (read < formSize)
                    {
                        if (stream.Read(chunk, 0, 8) != 8) return false;
                        int size = BigEndian(chunk, 4);
                        // A size with its top byte at 0x80 or more comes out of BigEndian negative
                        // and is rejected here rather than seeking backwards.
                        if (size < 0 || stream.Position + size > length) return false;
                        stream.Seek(size, SeekOrigin.Current);
                        read += size + 8;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string Tag(byte[] data, int offset) =>
            new string(new[] { (char)data[offset], (char)data[offset + 1], (char)data[offset + 2], (char)data[offset + 3] });

        static int BigEndian(byte[] data, int offset) =>
            data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }
}
