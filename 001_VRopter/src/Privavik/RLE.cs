using System.IO;

namespace Privavik
{
    /// <summary>
    /// The run-length coding of the city file's compressed chunks: a count byte below 128 is followed
    /// by that many literal bytes, a count of 128 or more by one byte repeated count - 127 times.
    /// </summary>
    public static class RLE
    {
        public static byte[] Decode(byte[] rle)
        {
            MemoryStream output = new MemoryStream(rle.Length * 2);
            int i = 0;
            while (i < rle.Length)
            {
                int count = rle[i++];
                if (count < 128)
                {
                    // A literal run cut short by the end of the data keeps what there is.
                    int n = System.Math.Min(count, rle.Length - i);
                    output.Write(rle, i, n);
                    i += n;
                }
                else if (i < rle.Length)
                {
                    byte value = rle[i++];
                    for (int r = 0; r < count - 127; r++) output.WriteByte(value);
                }
            }
            return output.ToArray();
        }
    }
}
