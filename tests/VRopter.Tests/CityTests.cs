using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Privavik;
using UnityEngine;
using VRopter.Menus;
using VRopter2K.SC2K;
using Xunit;

namespace VRopter.Tests
{
    public class CityTests
    {
        [Fact]
        public void LoadsTheSectionsOfACityFile()
        {
            using var game = new GameFolder();
            XBLD xbld = LoadCity();
            // Byte 29 was written at bld[10, 12], so reading it back at the same indices shows the
            // loader undoes Mirror's reversal.
            Assert.Equal((byte)29, xbld.bytes[10, 12]);
            Assert.Equal(6f, xbld.altm.trueHeight[10, 17]);
            Assert.Equal(16f, xbld.Grid.lossyScale.x);
            Assert.Equal(2, xbld.xbit.data[9, 22]);
            Assert.Equal(77, Object.FindAnyObjectByType<XPLT>().pollution[5, 6]);
            Assert.Equal(12345, Cities.city.misc.money);

            XTER xter = Object.FindAnyObjectByType<XTER>();
            Assert.Equal(5, xter.GroundTypeAt(50, 50));
            Assert.Equal(16, xter.GroundTypeAt(-3, 300));
            Assert.Equal(384, xter.HeightSampleAt(10, 17));

            // A 2x2 building answers with its far corner, not with the nearby anchor of its
            // neighbour of the same kind.
            Assert.True(xbld.TryGetBuildingAt(40, 40, out Vector2Int anchor));
            // The first building covers 40..41 by 40..41 and flags 0x10 at (41, 41); the second
            // covers 39..40 by 42..43 with 0x10 at (40, 43), so each answer is x0 + 1, y0 + 1.
            Assert.Equal(new Vector2Int(41, 41), anchor);
            Assert.True(xbld.TryGetBuildingAt(39, 42, out anchor));
            Assert.Equal(new Vector2Int(40, 43), anchor);
            // (10, 12) is a road tile, not a building, and (-1, 200) lies off the 128-tile grid.
            Assert.False(xbld.TryGetBuildingAt(10, 12, out _));
            Assert.False(xbld.TryGetBuildingAt(-1, 200, out _));

            // The zone is grid 24..27 and Mirror stores grid x at file 127 - x, so 27 maps to 100.
            Assert.Equal(new Vector2Int(100, 100), xbld.airportOrigin);
            Assert.False(Airport.IsFallback(xbld.airportOrigin));
            // Tile 28 lies just past the zoned 24..27 block.
            Assert.True(xbld.IsAirportBlockTile(24, 27));
            Assert.False(xbld.IsAirportBlockTile(28, 27));
        }

        [Fact]
        public void RoutesAlongRoadsAndThroughATunnel()
        {
            using var game = new GameFolder();
            XBLD xbld = LoadCity();
            RoadGraph graph = new RoadGraph(xbld, xbld.altm);
            RoadPathfinder finder = new RoadPathfinder(graph);

            // Tiles (10, 16) to (10, 19) are the raised hill, so the path jumps from mouth 15 to
            // mouth 20 over one tunnel edge of cost 50.
            List<RoadNode> path = finder.FindPath(new Vector2Int(10, 10), new Vector2Int(8, 22));
            Assert.Equal(new[] { (10, 10), (10, 11), (10, 12), (10, 13), (10, 14), (10, 15), (10, 20), (10, 21), (10, 22), (9, 22), (8, 22) },
                path.Select(n => (n.gridPosition.x, n.gridPosition.y)));
            Assert.Contains(graph.GetNode(10, 15).edges, e => e.isTunnel && e.to == graph.GetNode(10, 20) && e.cost == 50);
            // The N-S piece beside the E-W road does not join it.
            Assert.Null(finder.FindPath(new Vector2Int(10, 10), new Vector2Int(11, 12)));

            // With the far mouth at another height the tunnel pairs with nothing.
            xbld.altm.trueHeight[10, 20] = 3f;
            // Marking the graph dirty makes the next search pick up the changed height.
            graph.MarkDirty();
            Assert.Null(finder.FindPath(new Vector2Int(10, 10), new Vector2Int(8, 22)));
        }

        [Fact]
        public void AcceptsACityAndRefusesATruncatedCopy()
        {
            using var game = new GameFolder();
            byte[] city = CityFile();
            string good = Path.Combine(game.Root, "good.sc2"), cut = Path.Combine(game.Root, "cut.sc2");
            File.WriteAllBytes(good, city);
            // One byte short of the length its header declares.
            File.WriteAllBytes(cut, city[..^1]);
            Assert.True(CityFileCheck.IsCity(good));
            Assert.False(CityFileCheck.IsCity(cut));
        }

        /// <summary> Writes the test city into the game folder and loads it. </summary>
        static XBLD LoadCity()
        {
            // The engine is booted before GameFiles.Root is used for the file's path.
            StandIn.Engine.Boot();
            string path = Path.Combine(GameFiles.Root, "test.sc2");
            File.WriteAllBytes(path, CityFile());
            return CityReader.Load(path).GetComponent<XBLD>();
        }

        /// <summary> Grid tiles: tile x is north, tile y east. Other tests add to the buildings and zones. </summary>
        internal static byte[] CityFile(System.Action<byte[,], byte[,]> edit = null)
        {
            byte[,] bld = new byte[128, 128], alt = new byte[128, 128], ter = new byte[128, 128];
            byte[,] zon = new byte[128, 128], bit = new byte[128, 128], plt = new byte[64, 64];
            // Ground height 4 everywhere, so only the hill at (10, 16..19) stands out.
            for (int x = 0; x < 128; x++)
                for (int y = 0; y < 128; y++) alt[x, y] = 4;
            // A road east to a tunnel under a hill, on east to a corner and south.
            for (int y = 10; y <= 14; y++) bld[10, y] = 29;
            bld[10, 15] = 64; bld[10, 20] = 66; bld[10, 21] = 29; bld[10, 22] = 36; bld[9, 22] = 30; bld[8, 22] = 30;
            bld[11, 12] = 30;
            for (int y = 16; y <= 19; y++) alt[10, y] = 12;
            // Two 2x2 buildings of one kind, corners flagged, the second's anchor ahead of the first's.
            foreach ((int x0, int y0) in new[] { (40, 40), (39, 42) })
            {
                for (int x = x0; x < x0 + 2; x++)
                    for (int y = y0; y < y0 + 2; y++) bld[x, y] = 150;
                // Corner flags: 0x10 marks the corner the building lookup answers with, and 0x40
                // marks the anchor at x0, y0.
                zon[x0 + 1, y0 + 1] = 0x10; zon[x0, y0 + 1] = 0x20; zon[x0, y0] = 0x40; zon[x0 + 1, y0] = 0x80;
            }
            // Airport zone on file tiles 100..103, grid 24..27.
            for (int x = 24; x < 28; x++)
                for (int y = 24; y < 28; y++) zon[x, y] |= 8;
            ter[50, 50] = 0x30;
            bit[9, 22] = 2;
            plt[5, 6] = 77;
            byte[] misc = new byte[4800];
            // Read big-endian these bytes give 0x3039 = 12345, the money the first test expects.
            misc[22] = 0x30; misc[23] = 0x39;
            // Callers edit buildings and zones after the base layout and before encoding, so their
            // tiles override it.
            edit?.Invoke(bld, zon);

            // ALTM is stored unpacked, two bytes per tile, 0x80 before each height.
            byte[] altm = Mirror(alt).SelectMany(a => new byte[] { 0x80, a }).ToArray();
            byte[] chunks = Chunk("MISC", Rle(misc)).Concat(Chunk("ALTM", altm)).Concat(Chunk("XTER", Rle(Mirror(ter))))
                .Concat(Chunk("XBLD", Rle(Mirror(bld)))).Concat(Chunk("XZON", Rle(Mirror(zon)))).Concat(Chunk("CNAM", new byte[32]))
                .Concat(Chunk("XBIT", Rle(Mirror(bit)))).Concat(Chunk("XPLT", Rle(Mirror(plt)))).ToArray();
            // The FORM length covers the four-byte SCDH tag plus all chunks.
            return Ascii("FORM").Concat(BigEndian(4 + chunks.Length)).Concat(Ascii("SCDH")).Concat(chunks).ToArray();
        }

        /// <summary> The file's order: from the last tile back to the first. </summary>
        static byte[] Mirror(byte[,] tiles)
        {
            List<byte> file = new List<byte>();
            // Grid [127, 127] is written first and [0, 0] last.
            for (int x = tiles.GetLength(0) - 1; x >= 0; x--)
                for (int y = tiles.GetLength(1) - 1; y >= 0; y--) file.Add(tiles[x, y]);
            return file.ToArray();
        }

        /// <summary> Runs of three or more as repeats, the rest as literals. </summary>
        static byte[] Rle(byte[] data)
        {
            List<byte> rle = new List<byte>();
            for (int i = 0; i < data.Length;)
            {
                int run = 1;
                while (i + run < data.Length && run < 128 && data[i + run] == data[i]) run++;
                if (run >= 3)
                {
                    // A run is one count byte of 127 + run, so 3 gives 130 and the 128 cap gives
                    // 255, followed by the repeated byte.
                    rle.Add((byte)(127 + run));
                    rle.Add(data[i]);
                    i += run;
                    continue;
                }
                int n = 0;
                while (i + n < data.Length && n < 127 && !(i + n + 2 < data.Length && data[i + n] == data[i + n + 1] && data[i + n] == data[i + n + 2])) n++;
                rle.Add((byte)n);
                rle.AddRange(data.Skip(i).Take(n));
                i += n;
            }
            return rle.ToArray();
        }

        static IEnumerable<byte> Chunk(string tag, byte[] body) => Ascii(tag).Concat(BigEndian(body.Length)).Concat(body);
        static byte[] Ascii(string tag) => Encoding.ASCII.GetBytes(tag);
        /// <summary>
        /// High byte first, so 4800 becomes 00 00 12 C0.
        /// </summary>
        static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
