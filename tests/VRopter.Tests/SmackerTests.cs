/*
 * Writes a two-frame 8×8 Smacker file to a temporary path with SmkWriter. The file holds four
 * Huffman trees (mono map, mono colours, full blocks, block types) and, in each frame, a palette,
 * one 16-bit mono DPCM audio chunk and the video codes. The same checks run on a player opened
 * from the path and on one built from a disk-mode SmackerFile. Each check reads the first picture,
 * advances one frame, then compares every pixel and all six decoded samples.
 */
using System;
using System.IO;
using Smacker;
using UnityEngine;
using Xunit;

namespace VRopter.Tests
{
    public class SmackerTests
    {
        // 16-bit mono DPCM: flags present/mono/16-bit, low and high delta trees, the first sample
        // high byte first, then deltas +256 and -1 (low code, high code each).
        static byte[] Audio(short first)
        {
            var s = new SmkWriter();
            s.Put(0b101, 3);
            var lo = s.Huff8(0x00, 0xFF);
            var hi = s.Huff8(0x01, 0xFF);
            s.Put(first >> 8, 8);
            s.Put(first, 8);
            // Each delta is a low byte and then a high byte, so 0x00 with 0x01 adds 0x0100 = +256,
            // and 0xFF with 0xFF adds 0xFFFF = -1.
            s.Code(lo[0x00]); s.Code(hi[0x01]); s.Code(lo[0xFF]); s.Code(hi[0xFF]);
            // The chunk starts with its total length, 8 header bytes plus the bitstream, and then
            // 6, the unpacked size: 3 samples of 2 bytes.
            return [.. BitConverter.GetBytes(8 + s.Bytes.Count), .. BitConverter.GetBytes(6), .. s.Bytes];
        }

        [Fact]
        public void PlayerDecodesBlocksPaletteDeltasAndDpcmAudio()
        {
            var trees = new SmkWriter();
            trees.Huff16(new[] { 0x8421 }, out int mmapSize);  // mono map: a diagonal
            trees.Huff16(new[] { 0x0100 }, out int mclrSize);  // mono colours 0 and 1
            var full = trees.Huff16(new[] { 0x0100, 0x0002 }, out int fullSize);
            // Types: 4 solid blocks of colour 2; 1 full; 2 void; 1 mono.
            var type = trees.Huff16(new[] { 0x020F, 0x0001, 0x0006, 0x0000 }, out int typeSize);

            var video0 = new SmkWriter();
            video0.Code(type[0x020F]);
            var video1 = new SmkWriter();
            video1.Code(type[0x0001]);
            // A full block takes two codes per row, and each gives two pixels, low byte first. The
            // second code fills the left pair, so 0x0002 gives "20" and 0x0100 gives "01", which
            // makes the row "2001".
            for (int row = 0; row < 4; row++) { video1.Code(full[0x0100]); video1.Code(full[0x0002]); }
            video1.Code(type[0x0006]);
            video1.Code(type[0x0000]);
            // Frame 0 sets 0 red, 1 green, 2 blue; frame 1 keeps 0, sets 1 white, copies old 1 to 2.
            byte[] frame0 = [.. SmkWriter.Palette(63, 0, 0, 0, 32, 0, 0, 0, 16, 0xFF, 0xFC), .. Audio(1000), .. video0.Bytes];
            byte[] frame1 = [.. SmkWriter.Palette(0x80, 63, 63, 63, 0x40, 1, 0xFF, 0xFC), .. Audio(-2), .. video1.Bytes];

            string path = Path.Combine(Path.GetTempPath(), $"smk-{Guid.NewGuid():N}.smk");
            try
            {
                // Frame time -5000: 5000 units of 10 µs. Track 0: DPCM, present, 16-bit, 22050 Hz.
                SmkWriter.Save(path, 8, 8, -5000, 0xE0000000u | 22050, trees,
                    new[] { mmapSize, mclrSize, fullSize, typeSize }, (3, frame0), (3, frame1));
                // Both ways of opening the file must give the same frames and audio.
                foreach (var player in new[] { new SmackerPlayer(path), new SmackerPlayer(SmackerFile.Open(path, SmackerMode.Disk)) })
                {
                    using (player)
                    {
                        var red = new Color32(255, 0, 0, 255);
                        var white = new Color32(255, 255, 255, 255);
                        var green = new Color32(0, 130, 0, 255);
                        // Before any Tick, the texture shows frame 0: every block is solid colour
                        // 2, which frame 0 sets to blue.
                        Assert.All(player.Texture.GetPixels32(), c => Assert.Equal(new Color32(0, 0, 65, 255), c));

                        // 0.05 s is one frame time of 5000 × 10 µs, so exactly one frame advances.
                        player.Tick(0.05f);
                        Assert.Equal(1, player.Frame);
                        Color32[] colours = { red, white, green };
                        // Void blocks keep the old index 2. They read green because frame 1 copies
                        // the old colour 1 into slot 2.
                        string[] rows = { "20012222", "20012222", "20012222", "20012222", "22221000", "22220100", "22220010", "22220001" };
                        Color32[] pixels = player.Texture.GetPixels32();
                        for (int y = 0; y < 8; y++)
                            for (int x = 0; x < 8; x++)
                                Assert.Equal(colours[rows[y][x] - '0'], pixels[(7 - y) * 8 + x]);  // texture rows run bottom-up

                        // The clip holds the 3 samples of each of the two frames.
                        Assert.Equal((22050, 1, 6), (player.Audio.frequency, player.Audio.channels, player.Audio.samples));
                        var samples = new float[6];
                        player.Audio.GetData(samples, 0);
                        // Frame 0 gives 1000, then 1000 + 256 = 1256, then 1256 - 1 = 1255. Frame
                        // 1 restarts at -2, then 254 and 253. Each float times 32768 gives back
                        // the 16-bit value.
                        Assert.Equal(new[] { 1000, 1256, 1255, -2, 254, 253 }, Array.ConvertAll(samples, s => (int)(s * 32768)));
                    }
                }
            }
            finally
            {
                // The temporary file is deleted even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
