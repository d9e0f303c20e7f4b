/*
 * Writes and reads numbers and ASCII text at fixed byte offsets in a chunk buffer. The writer
 * fills a zeroed array of a chosen size. The reader decodes the same layout, returning 0 or
 * shorter text past the end instead of throwing.
 */
using System;
using System.Text;

namespace VRopter.World
{
    /// <summary>
    /// Little-endian fields written at byte offsets into a fixed-size buffer.
    /// </summary>
    public sealed class ChunkWriter
    {
        public readonly byte[] Data;
        public ChunkWriter(int size) { Data = new byte[size]; }

        public void Int(int at, int v) { BitConverter.GetBytes(v).CopyTo(Data, at); }
        public void Short(int at, int v) { BitConverter.GetBytes((short)v).CopyTo(Data, at); }
        public void Byte(int at, int v) { Data[at] = (byte)v; }
        /// <summary>
        /// Stored as v times 65536, rounded, so 1.5 becomes 98304.
        /// </summary>
        public void Fixed(int at, float v) { Int(at, OriginalSpace.Fix(v)); }

        /// <summary>At most max-1 bytes; the rest of the buffer stays zero.</summary>
        public void Text(int at, string s, int max)
        {
            byte[] b = Encoding.ASCII.GetBytes(s ?? "");
            // max-1 bytes leaves room for a zero terminator, which the zeroed buffer supplies.
            Array.Copy(b, 0, Data, at, Math.Min(b.Length, max - 1));
        }
    }

    public readonly struct ChunkReader
    {
        private readonly byte[] bytes;
        public ChunkReader(byte[] data) { bytes = data; }

        public int Length { get { return bytes.Length; } }

        /// <summary>
        /// Fields running past the end read as 0.
        /// </summary>
        public int Int(int at) { return at + 4 > bytes.Length ? 0 : BitConverter.ToInt32(bytes, at); }
        /// <summary>
        /// Sign-extended, so stored bytes FF FF read back as -1.
        /// </summary>
        public int Short(int at) { return at + 2 > bytes.Length ? 0 : BitConverter.ToInt16(bytes, at); }
        public int Byte(int at) { return at >= bytes.Length ? 0 : bytes[at]; }
        public float Fixed(int at) { return OriginalSpace.Unfix(Int(at)); }

        public string Text(int at, int max)
        {
            int n = 0;
            while (n < max && at + n < bytes.Length && bytes[at + n] != 0) n++;
            return Encoding.ASCII.GetString(bytes, at, n);
        }
    }
}
