using UnityEngine;
using VRopter.World;
using System.Collections.Generic;

namespace VRopter.Traffic {
    /// The city's traffic layout: the lane shapes of every road tile and the
    /// city's surface height.
    public class TrafficNetwork {
        public const int Size = 128;              //< tiles to the side of the city
        public const float SurfaceLane = 0.125f;  //< lateral offset of a street lane

        public readonly RoadGraph graph;
        public readonly XBLD xbld;         //< the City's tile grid

        private readonly ALTM altm;
        private readonly Transform grid;   //< the road grid; x east, z north

        public readonly int[] rightOf = new int[4];   //< per direction: the direction to its right
        private readonly RoadNode[] exitTo = new RoadNode[Size * Size * 4]; //< the node each exit leads to
        private readonly byte[] exitSpan = new byte[Size * Size * 4];     //< tiles a route runs between two nodes

        private const int Samples = 5;         //< ground points per side of a tile's surface grid
        private const float Inset = 0.03f;     //< how far a surface grid keeps from the tile's edge
        private const float CarClearance = 0.12f;  //< empty space a wheel wants above the surface
        private const float CurveRounding = 0.1f;  //< tangent length of a diagonal, per unit of its span

        public TrafficNetwork(XBLD xbld, RoadGraph graph) {
            this.xbld = xbld;
            this.graph = graph;
            altm = xbld.altm;
            grid = xbld.Grid;
            for (int d = 0; d < 4; d++) {
                var forward = grid.TransformDirection(ToLocal(DirVec(d), 0f));
                var right = grid.InverseTransformDirection(Vector3.Cross(Vector3.up, forward));
                // The world right vector goes back into grid axes and is swapped from (x east, z
                // north) to grid (x, y), the inverse of ToLocal. This keeps rightOf correct for
                // any rotation or mirroring of the grid.
                rightOf[d] = DirFromVector(new Vector2(right.z, right.x));
                // Left-hand traffic flips every lane to the other side of the road. rightOf must
                // be settled before the BuildShapes calls below, because they read it.
                if (!OriginalLanguage.DrivesOnRight) rightOf[d] = RoadGraph.Opposite(rightOf[d]);
            }
            BuildShapes(surfaceShapes, SurfaceLane, 0.5f);
            for (int lane = 0; lane < HighwayLanes.Length; lane++) {
                highwayShapes[lane] = new LanePath[4, 4];
                BuildShapes(highwayShapes[lane], HighwayLanes[lane] * 0.5f, 0.5f);
            }
        }

        public Transform Grid {
            get { return grid; }
        }

        public void Refresh() {
            // This call comes before the version check so the graph builds itself first. Otherwise
            // the first Refresh could compare against a version that is still about to change.
            graph.GetNode(0, 0);               //< first use builds the layout
            if (builtVersion == graph.Version) return;
            builtVersion = graph.Version;
            System.Array.Clear(exitTo, 0, exitTo.Length);
            System.Array.Clear(exitSpan, 0, exitSpan.Length);
            System.Array.Clear(exitMask, 0, exitMask.Length);
            // -1 marks a dead-end answer as not yet worked out. The exits are being rebuilt, so
            // every cached answer is dropped.
            for (int i = 0; i < deadEnd.Length; i++) deadEnd[i] = -1;
            for (int x = 0; x < Size; x++)
                for (int y = 0; y < Size; y++) {
                    var node = graph.GetNode(x, y);
                    // Only surface tiles get exits. An edge into a non-surface tile is skipped
                    // too, so deck and highway tiles never appear in the exit tables.
                    if (node == null || !IsSurfaceByte(xbld.bytes[x, y])) continue;
                    int tile = x * Size + y;
                    foreach (var edge in node.edges) {
                        var to = edge.to.gridPosition;
                        if (!IsSurfaceByte(xbld.bytes[to.x, to.y])) continue;
                        var step = to - node.gridPosition;
                        int d = DirFromVector(new Vector2(step.x, step.y));
                        // Only the first edge found in each direction is kept. Later edges the
                        // same way are ignored, so exitTo and exitSpan stay one-to-one with the
                        // mask bits.
                        if ((exitMask[tile] & (1 << d)) != 0) continue;
                        exitMask[tile] |= (byte)(1 << d);
                        exitTo[tile * 4 + d] = edge.to;
                        // The span is the tile distance to the node the edge reaches. It is
                        // clamped to 1..255 so it fits a byte and the dead-end walk always moves.
                        exitSpan[tile * 4 + d] = (byte)Mathf.Clamp(
                            Mathf.Abs(step.x) + Mathf.Abs(step.y), 1, 255);
                    }
                }
            BuildHighwayBlocks();
        }

        public static Vector2 DirVec(int d) {                //< grid step of a direction
            return new Vector2(RoadGraph.DirX[d], RoadGraph.DirY[d]);
        }
        public static int DirFromVector(Vector2 v) {         //< back to a direction
            return Mathf.Abs(v.x) >= Mathf.Abs(v.y) ? (v.x >= 0 ? 0 : 1) : (v.y >= 0 ? 2 : 3);
        }
        public int LeftOf(int d) { return RoadGraph.Opposite(rightOf[d]); }
        public Vector2 Right(int d) { return DirVec(rightOf[d]); }   //< a lane's lateral offset
        public Vector2 RightOf(Vector2 f) {          //< forward step's right, for off-grid offsets
            var e = DirVec(0);
            var r = Right(0);
            // The sign of the cross product of east and east's right tells whether right is
            // clockwise. That turns f a quarter turn the matching way, so an off-grid forward step
            // like (1, 1) gets a lateral offset on the same side as the grid lanes.
            return e.x * r.y - e.y * r.x > 0 ? new Vector2(-f.y, f.x) : new Vector2(f.y, -f.x);
        }

        public static Vector3 ToLocal(Vector2 g, float height) {
            return new Vector3(g.y, height, g.x);    //< x east, z north
        }
        public Vector3 ToWorld(Vector2 g, float height) {
            return grid.TransformPoint(ToLocal(g, height));
        }
        public Vector2 WorldToGrid(Vector3 world) {
            var p = grid.InverseTransformPoint(world);
            return new Vector2(p.z, p.x);            //< inverse of ToLocal
        }
        public float WorldToLocalHeight(Vector3 world) {
            return grid.InverseTransformPoint(world).y;
        }
        public float TileWorldSize {
            get { return grid.lossyScale.x; }
        }

        public static bool IsHighwayByte(byte b) { return b >= 97 && b <= 107; }
        public static bool IsJunctionByte(byte b) { return b >= 39 && b <= 43; }

        /// Curves and junctions.
        public static bool IsCurveOrJunctionByte(byte b) {
            return b >= 35 && b <= 43;
        }

        /// The 73-89 band.
        public static bool IsFastByte(byte b) {
            return b >= 73 && b <= 89;
        }
        /// Where a driver may spawn: the spawn bytes and the junctions.
        public static bool IsSpawnByte(byte b) {
            return b == 29 || b == 30 || IsJunctionByte(b);
        }

        /// Drivable surface: every byte outside the 90-92 and 93-107 bands.
        public static bool IsSurfaceByte(byte b) {
            return (b < 93 || b > 107) && (b < 90 || b > 92);
        }

        public byte TileByte(int x, int y) { return xbld.bytes[x, y]; }
        public static bool InCity(int x, int y) {
            return x >= 0 && x < Size && y >= 0 && y < Size;
        }

        // --- exits ----------------------------------------------------------

        private readonly byte[] exitMask = new byte[Size * Size];               //< exit bits per tile
        private readonly sbyte[] deadEnd = new sbyte[Size * Size * 4];          //< a run that parks
        public int ExitMask(int x, int y) {                  //< bits of Dir
            return InCity(x, y) ? exitMask[x * Size + y] : 0;
        }
        public bool HasExit(int x, int y, int d) {
            return (ExitMask(x, y) & (1 << d)) != 0;
        }
        public int ExitSpan(int x, int y, int d) {   //< tiles to the next node
            return exitSpan[(x * Size + y) * 4 + d];
        }

        public static int CountBits(int mask) {
            int count = 0;
            for (int d = 0; d < 4; d++) if ((mask & (1 << d)) != 0) count++;
            return count;
        }
        /// True if the run leaving a tile in direction d reaches a node without
        /// further exits before it meets a fork or comes back to its start.
        public bool IsDeadEnd(int x, int y, int d) {
            int state = (x * Size + y) * 4 + d;
            if (deadEnd[state] < 0) {
                bool parks = false;
                int px = x, py = y, pd = d;
                // The 1024 cap bounds walks through loops that never pass back over the start
                // tile. A walk that hits the cap is cached as not a dead end.
                for (int i = 0; i < 1024; i++) {
                    int span = ExitSpan(px, py, pd);
                    px += RoadGraph.DirX[pd] * span;      //< the next node
                    py += RoadGraph.DirY[pd] * span;
                    if (px == x && py == y) break;        //< back where the walk began
                    // The way the walk came in is removed from the mask, so a node whose only exit
                    // is back counts as a dead end.
                    int mask = ExitMask(px, py) & ~(1 << RoadGraph.Opposite(pd));
                    int bits = CountBits(mask);
                    if (bits == 0) { parks = true; break; }   //< a dead-end node
                    if (bits >= 2) break;                     //< a fork ahead: no telling
                    // With exactly one bit left, this picks the only onward direction.
                    for (int j = 0; j < 4; j++) if ((mask & (1 << j)) != 0) pd = j;
                }
                // Only the starting state is cached. Tiles passed on the way are worked out again
                // when they are asked about.
                deadEnd[state] = (sbyte)(parks ? 1 : 0);
            }
            return deadEnd[state] == 1;
        }

        // --- elevated roadway blocks ---
        private readonly byte[] blockExits = new byte[Blocks * Blocks]; //< highway bits per block
        private readonly bool[] blockIsHighway = new bool[Blocks * Blocks];

        public const int Blocks = 64;        //< a city's blocks to the side; two tiles to each
        private int builtVersion = -1;       //< graph version the exits were built for

        private void BuildHighwayBlocks() {
            for (int bx = 0; bx < Blocks; bx++)                  //< blocks the highways use
                for (int by = 0; by < Blocks; by++) {
                    int n = 0;
                    for (int i = 0; i < 2; i++)
                        for (int j = 0; j < 2; j++)
                            if (IsHighwayByte(xbld.bytes[bx * 2 + i, by * 2 + j])) n++;
                    // A block counts as highway when at least two of its four tiles are highway
                    // bytes.
                    blockIsHighway[bx * Blocks + by] = n >= 2;
                }
            for (int bx = 0; bx < Blocks; bx++)
                for (int by = 0; by < Blocks; by++) {
                    // Exits are set only between two highway blocks. Stepping off the 64-block
                    // city counts as no exit.
                    byte mask = 0;
                    if (blockIsHighway[bx * Blocks + by])
                        for (int d = 0; d < 4; d++)
                            if (IsHighwayBlock(bx + RoadGraph.DirX[d], by + RoadGraph.DirY[d]))
                                mask |= (byte)(1 << d);
                    blockExits[bx * Blocks + by] = mask;
                }
        }
        public bool IsHighwayBlock(int bx, int by) {
            return bx >= 0 && bx < Blocks && by >= 0 && by < Blocks && blockIsHighway[bx * Blocks + by];
        }
        public int BlockExitMask(int bx, int by) {   //< highway exits a block offers
            return IsHighwayBlock(bx, by) ? blockExits[bx * Blocks + by] : 0;
        }

        /// Every exit pair's shape for a lane at lateral offset `lane`, across a
        /// tile reaching `half` from its middle to each edge.
        private void BuildShapes(LanePath[,] shapes, float lane, float half) {
            for (int inDir = 0; inDir < 4; inDir++)
                for (int outDir = 0; outDir < 4; outDir++) {
                    var fIn = DirVec(inDir);
                    var fOut = DirVec(outDir);
                    var start = -fIn * half + Right(inDir) * lane;
                    var end = fOut * half + Right(outDir) * lane;
                    LanePath path;
                    if (outDir == inDir) {
                        path = LanePath.Line(start, end);
                    } else if (outDir == RoadGraph.Opposite(inDir)) {     //< a U-turn
                        // A U-turn swings its tangents out 1.1 times the half width.
                        float kappa = half * 1.1f;
                        path = LanePath.Curve(start, fIn, kappa, end, fOut, kappa, 20);
                    } else {                  //< through a corner
                        // The turn radius is the distance from the lane to the inner corner. It is
                        // shorter when turning right, where the lane already sits on that side
                        // (0.5 - 0.125 = 0.375), and longer when turning left (0.625).
                        float side = outDir == rightOf[inDir] ? half - lane : half + lane;
                        // 0.5523 is the usual cubic tangent factor for a quarter circle, so the
                        // corner bends close to a circular arc of that radius.
                        float kappa = side * 0.5523f;
                        path = LanePath.Curve(start, fIn, kappa, end, fOut, kappa, 20);
                    }
                    shapes[inDir, outDir] = path;
                }
        }

        public static bool IsCurveByte(byte b) { return b >= 35 && b <= 38; }

        /// A tile's lane shape. On a curve tile that forms half of a zigzag with
        /// a neighbouring curve, that end runs along the diagonal instead.
        public LanePath TileShape(int x, int y, int dIn, int dOut) {
            // Straights, U-turns and every non-curve tile share the fixed shapes. Only curve tiles
            // can join a zigzag.
            if (dIn == dOut || dOut == RoadGraph.Opposite(dIn) || !IsCurveByte(TileByte(x, y)))
                return surfaceShapes[dIn, dOut];
            bool zigIn = ZigzagBehind(x, y, dIn, dOut);
            bool zigOut = ZigzagAhead(x, y, dIn, dOut);
            int gin = zigIn ? 1 : 0, gout = zigOut ? 1 : 0;
            // Each of the four zigzag variants per exit pair is built once and then reused.
            var path = diagonalShapes[dIn, dOut, gin, gout];
            if (path == null) {
                var fDiag = (DirVec(dIn) + DirVec(dOut)).normalized;
                var entry = -DirVec(dIn) * 0.5f + Right(dIn) * SurfaceLane;
                var exit = DirVec(dOut) * 0.5f + Right(dOut) * SurfaceLane;
                // Tangent length scales with the chord, 10% of the entry-to-exit distance. With a
                // small value the curve stays close to the diagonal.
                float k = Vector2.Distance(entry, exit) * CurveRounding;
                path = LanePath.Curve(entry, zigIn ? fDiag : DirVec(dIn), k,
                    exit, zigOut ? fDiag : DirVec(dOut), k, 20);            //< join tangent-continuously
                diagonalShapes[dIn, dOut, gin, gout] = path;
            }
            return path;
        }
        /// Whether the neighbouring curve behind or ahead of this one turns back
        /// the other way, making the pair a zigzag diagonal.
        private bool ZigzagBehind(int x, int y, int dIn, int dOut) {   //< the previous tile joins against this one
            int px = x - RoadGraph.DirX[dIn], py = y - RoadGraph.DirY[dIn];
            if (!InCity(px, py) || !IsCurveByte(TileByte(px, py)) || !HasExit(px, py, dIn)) return false;
            // The pair is a zigzag when the previous curve turned in from the side opposite this
            // tile's exit, so the two turns undo each other.
            return OtherExit(px, py, dIn) == RoadGraph.Opposite(dOut);
        }
        private bool ZigzagAhead(int x, int y, int dIn, int dOut) {    //< the next tile joins against this one
            int px = x + RoadGraph.DirX[dOut], py = y + RoadGraph.DirY[dOut];
            if (!InCity(px, py) || !IsCurveByte(TileByte(px, py)) || !HasExit(px, py, RoadGraph.Opposite(dOut))) return false;
            return OtherExit(px, py, RoadGraph.Opposite(dOut)) == dIn;
        }
        private int OtherExit(int x, int y, int except) {       //< the road's exit besides `except`, or -1
            int mask = ExitMask(x, y) & ~(1 << except);
            if (CountBits(mask) != 1) return -1;
            for (int d = 0; d < 4; d++) if ((mask & (1 << d)) != 0) return d;
            return -1;
        }
        /// The surface height at a grid point, sampling its tile on first use.
        public float SurfaceHeight(Vector2 g) {
            int x = Mathf.Clamp(Mathf.FloorToInt(g.x), 0, Size - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(g.y), 0, Size - 1);
            int tile = x * Size + y;
            if (!sampled[tile]) {
                // For two frames after an invalidation, the expected height stands in and nothing
                // is sampled. Raycasts in that window could still hit colliders that have not yet
                // moved.
                if (Time.frameCount <= resampleAfter[tile]) return ExpectedHeight(x, y);
                SampleTile(x, y);
            }
            // This maps the point into the inset sample grid, which runs from 0.03 to 0.97 of the
            // tile. Points in the edge strip clamp to the outer samples, so a tile centre (0.5)
            // gives fx = 2.
            float fx = Mathf.Clamp01((g.x - x - Inset) / 0.94f) * (Samples - 1);
            float fy = Mathf.Clamp01((g.y - y - Inset) / 0.94f) * (Samples - 1);
            // Indices are capped at Samples - 2 so the ix + 1 and iy + 1 neighbours stay inside
            // the 5x5 grid.
            int ix = Mathf.Min((int)fx, Samples - 2), iy = Mathf.Min((int)fy, Samples - 2);
            float x0 = fx - ix, y0 = fy - iy;
            int offset = tile * Samples * Samples;
            float v00 = heights[offset + ix * Samples + iy];
            float v10 = heights[offset + (ix + 1) * Samples + iy];
            float v01 = heights[offset + ix * Samples + iy + 1];
            float v11 = heights[offset + (ix + 1) * Samples + iy + 1];
            return Mathf.Lerp(Mathf.Lerp(v00, v10, x0), Mathf.Lerp(v01, v11, x0), y0);
        }
        public float ExpectedHeight(int x, int y) {  //< the tile object's height, else what the ALTM grid says
            return xbld.HasObject(x, y) ? WorldToLocalHeight(xbld.GetObjectPosition(x, y)) : altm.trueHeight[x, y];
        }
        public void InvalidateHeights(int x0, int y0, int size) {
            // The rectangle grows by one tile on every side, because raycasts near a tile's edge
            // can hit geometry from its neighbours.
            for (int x = x0 - 1; x <= x0 + size; x++)
                for (int y = y0 - 1; y <= y0 + size; y++)
                    if (InCity(x, y)) {
                        sampled[x * Size + y] = false;
                        resampleAfter[x * Size + y] = Time.frameCount + 2;
                    }
        }
        private void SampleTile(int x, int y) {
            int tile = x * Size + y;
            sampled[tile] = true;
            float expected = ExpectedHeight(x, y);
            int offset = tile * Samples * Samples;
            byte type = xbld.bytes[x, y];
            // Tunnels, and cities without a roads root, never raycast. Every sample there is the
            // expected height.
            bool tunnel = RoadGraph.IsTunnelByte(type) || xbld.RoadsRoot == null;
            bool deck = type >= 93 && type <= 107;
            float scale = grid.lossyScale.y;
            for (int ix = 0; ix < Samples; ix++)
                for (int iy = 0; iy < Samples; iy++) {
                    float height = expected;
                    if (!tunnel) {
                        float step = 0.94f / (Samples - 1);
                        var g = new Vector2(x + Inset + ix * step, y + Inset + iy * step);
                        height = RaycastRoad(g, expected, scale, deck, type == 107);
                    }
                    heights[offset + ix * Samples + iy] = height;
                }
        }
        private readonly List<float> surfaces = new List<float>(8);

        public readonly LanePath[,] surfaceShapes = new LanePath[4, 4]; //< [in, out]: straight, sweep, corner
        private readonly LanePath[,,,] diagonalShapes = new LanePath[4, 4, 2, 2]; //< [in, out, gIn, gOut] zigzag halves
        public readonly LanePath[][,] highwayShapes = new LanePath[HighwayLanes.Length][,];  //< highway lane → shape set per exit pair

        private readonly float[] heights = new float[Size * Size * Samples * Samples];
        private readonly bool[] sampled = new bool[Size * Size];
        private readonly int[] resampleAfter = new int[Size * Size];
        private float RaycastRoad(Vector2 g, float expected, float scale, bool deck, bool buildingChunks) {
            surfaces.Clear();
            var down = -grid.up;  //< down, whatever the grid's rotation
            // The ray starts 2 local units above the expected height and runs 4 units scaled, so
            // it reaches about 2 units below.
            var origin = ToWorld(g, expected + 2f);
            float distance = 4f * scale;
            for (int hit = 0; hit < 16 && distance > 0; hit++) {
                RaycastHit info;
                // Layer mask -5 leaves out only layer 2, Unity's Ignore Raycast layer. Triggers
                // are skipped.
                if (!Physics.Raycast(origin, down, out info, distance, -5, QueryTriggerInteraction.Ignore)) break;
                float step = 0.001f * scale;  //< past the thin face itself
                distance -= info.distance + step;
                // Each hit restarts the ray just past the face it hit, so stacked surfaces are all
                // collected, up to 16 of them.
                origin = info.point + down * step;
                var parent = info.collider.transform.parent;
                if (parent != xbld.RoadsRoot
                    && !(buildingChunks && parent == xbld.BuildingsRoot)) continue;  //< ground, vehicles
                // Faces steeper than about 60 degrees from up are walls, not road.
                if (Vector3.Dot(info.normal, grid.up) < 0.5f) continue;

                float height = WorldToLocalHeight(info.point);
                // Hits more than 0.6 below or 1.5 above the expected height are ignored.
                if (height < expected - 0.6f || height > expected + 1.5f) continue;
                surfaces.Add(height);
            }
            // With no road hit, the expected height is used.
            if (surfaces.Count == 0) return expected;
            surfaces.Sort();
            // Decks: the topmost surface.
            if (deck) return surfaces[surfaces.Count - 1];
            // At the road: the lowest surface with room for a wheel above it.
            for (int i = 0; i < surfaces.Count; i++) {
                float above = i + 1 < surfaces.Count ? surfaces[i + 1] : float.PositiveInfinity;
                // The topmost surface always passes, since it has infinite room above it. A layer
                // with less than 0.12 above it, such as a thin stacked face, is skipped.
                if (above - surfaces[i] >= CarClearance) return surfaces[i];
            }
            return surfaces[surfaces.Count - 1];
        }

        public static readonly float[] HighwayLanes = { 0.32f, 0.72f };  //< lane → lateral offset
    }
}
