/*
 * Builds tiny Smacker movie files for tests. Put appends bits lowest first into a growing byte
 * list, Tree writes a symbol list as a prefix tree split in halves and returns each symbol's path,
 * and Code writes such a path back as bits. Huff16 nests two byte trees inside a 16-bit tree. Save
 * writes the header, frame sizes and flags, one writer's tree bits, then the padded frames.
 * BlueMovie writes four trees into one writer, in the order their alloc sizes are passed, and
 * codes frame data with them in a second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VRopter.Tests
{
    // Writes small Smacker files: bits go lowest first; trees split their symbol list in halves.
    sealed class SmkWriter
    {
        public readonly List<byte> Bytes = new List<byte>();
        /// <summary>
        /// Total bits written so far; bits % 8 is the position inside the last byte.
        /// </summary>
        int bits;

        public void Put(int value, int count)
        {
            for (int i = 0; i < count; i++, bits++)
            {
                // A new zero byte is started whenever the bit count reaches a byte boundary.
                if (bits % 8 == 0) Bytes.Add(0);
                Bytes[^1] |= (byte)(((value >> i) & 1) << (bits % 8));
            }
        }

        public void Code(string code) { foreach (char c in code) Put(c - '0', 1); }

        // Bit 1 = branch (0 side first), bit 0 = leaf, then leaf(symbol). Returns the codes.
        Dictionary<int, string> Tree(int[] syms, Action<int> leaf, Dictionary<int, string> codes = null, string path = "")
        {
            codes ??= new Dictionary<int, string>();
            // A lone symbol gets the path built so far, so a one-symbol tree gives it the empty
            // code.
            if (syms.Length == 1) { Put(0, 1); leaf(syms[0]); codes[syms[0]] = path; return codes; }
            Put(1, 1);
            Tree(syms[..(syms.Length / 2)], leaf, codes, path + "0");
            Tree(syms[(syms.Length / 2)..], leaf, codes, path + "1");
            return codes;
        }

        public Dictionary<int, string> Huff8(params int[] syms)
        {
            Put(1, 1);
            var codes = Tree(syms, v => Put(v, 8));
            Put(0, 1);
            return codes;
        }

        // The cache values 0xFFFD..0xFFFF must not be leaves. allocSize goes into the header.
        public Dictionary<int, string> Huff16(int[] syms, out int allocSize)
        {
            Put(1, 1);
            var lo = Huff8(syms.Select(s => s & 255).Distinct().ToArray());
            var hi = Huff8(syms.Select(s => s >> 8).Distinct().ToArray());
            // Three 16-bit cache values, each written low byte then high byte.
            foreach (int c in new[] { 0xFD, 0xFF, 0xFE, 0xFF, 0xFF, 0xFF }) Put(c, 8);
            var codes = Tree(syms, v => { Code(lo[v & 255]); Code(hi[v >> 8]); });
            Put(0, 1);
            // A tree with n leaves has 2n-1 nodes: with 4 symbols, 12 + 4 * 7 = 40.
            allocSize = 12 + 4 * (2 * syms.Length - 1);
            return codes;
        }

        // A palette chunk: its length in 4-byte units, the commands, zero padding.
        public static byte[] Palette(params byte[] commands)
        {
            // Adding 4 leaves room for the length byte: 11 commands give 15 / 4 * 4 = 12 bytes, so
            // a length of 3.
            var chunk = new byte[(commands.Length + 4) / 4 * 4];
            chunk[0] = (byte)(chunk.Length / 4);
            commands.CopyTo(chunk, 1);
            return chunk;
        }

        // Two 8x8 frames of solid colour 2 (blue, 0,0,65), each lasting frameMs, no audio.
        public static void BlueMovie(string path, int frameMs)
        {
            var trees = new SmkWriter();
            trees.Huff16(new[] { 0x8421 }, out int mmapSize);
            trees.Huff16(new[] { 0x0100 }, out int mclrSize);
            trees.Huff16(new[] { 0x0100, 0x0002 }, out int fullSize);
            // The halves split to [0x020F, 0x0001] and [0x0006, 0x0000], so 0x020F gets code "00".
            var type = trees.Huff16(new[] { 0x020F, 0x0001, 0x0006, 0x0000 }, out int typeSize);
            var video = new SmkWriter();
            video.Code(type[0x020F]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The first frame carries the palette ahead of the video bits; the second reuses the
            // same video bits.
            Save(path, 8, 8, -100 * frameMs, 0, trees, new[] { mmapSize, mclrSize, fullSize, typeSize },
                (1, [.. Palette(63, 0, 0, 0, 32, 0, 0, 0, 16, 0xFF, 0xFC), .. video.Bytes]), (0, video.Bytes.ToArray()));
        }

        // SMK2 file with audio track 0 only; frames are (flags, data), padded to 4 bytes.
        public static void Save(string path, int width, int height, int rate, uint audioRate,
            SmkWriter trees, int[] allocSizes, params (byte flags, byte[] data)[] frames)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write("SMK2"u8);
            foreach (int v in new[] { width, height, frames.Length, rate, 0, 0, 0, 0, 0, 0, 0, 0, trees.Bytes.Count })
                w.Write(v);
            foreach (int a in allocSizes) w.Write(a);
            w.Write(audioRate);
            w.Write(new byte[28]);
            // Sizes are rounded up to a multiple of 4: a length of 5 is written as 8.
            foreach (var f in frames) w.Write((f.data.Length + 3) & ~3);
            foreach (var f in frames) w.Write(f.flags);
            w.Write(trees.Bytes.ToArray());
            // -length & 3 pads the data to that size: a length of 5 gets 3 zero bytes.
            foreach (var f in frames) { w.Write(f.data); w.Write(new byte[-f.data.Length & 3]); }
        }
    }
}
