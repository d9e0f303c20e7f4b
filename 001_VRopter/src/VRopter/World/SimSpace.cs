using System;
using UnityEngine;
using VRopter.Missions;

namespace VRopter.World
{
    /// <summary>
    /// The simulation's space: the city grid's local space times 64, so a tile is 64 units. Tile x
    /// runs along sim z and tile y along sim x. Heights come from the city's altitude map; a tile's
    /// ground is flat.
    /// </summary>
    public static class SimSpace
    {
        public const float UnitsPerTile = 64f;

        public static XBLD Xbld => MissionWorld.Xbld;
        public static XTER Xter => MissionWorld.Xter;
        public static Transform Grid => MissionWorld.Grid;

        /// <summary>World metres in one sim unit: a tile's world size over 64 (0.25 for a grid of 16).</summary>
        public static float WorldPerUnit => (Grid != null ? Grid.lossyScale.x : XBLD.TileSize) / UnitsPerTile;

        public static Vector3 ToWorld(Vector3 units)
        {
            Transform grid = Grid;
            return grid != null ? grid.TransformPoint(units / UnitsPerTile) : units * WorldPerUnit;
        }

        public static Vector3 FromWorld(Vector3 world)
        {
            Transform grid = Grid;
            return grid != null ? grid.InverseTransformPoint(world) * UnitsPerTile : world / WorldPerUnit;
        }

        /// <summary>Directions turn with the grid; their length is kept.</summary>
        public static Vector3 DirectionToWorld(Vector3 units)
        {
            Transform grid = Grid;
            return grid != null ? grid.TransformDirection(units) : units;
        }

        public static Vector3 DirectionFromWorld(Vector3 world)
        {
            Transform grid = Grid;
            return grid != null ? grid.InverseTransformDirection(world) : world;
        }

        public static int TileX(Vector3 units) => Mathf.FloorToInt(units.z / UnitsPerTile);
        public static int TileY(Vector3 units) => Mathf.FloorToInt(units.x / UnitsPerTile);

        /// <summary>The middle of a tile at the given height: tile (2, 5) is (352, h, 160).</summary>
        public static Vector3 TileCentre(int x, int y, float height = 0)
        {
            return new Vector3(y * UnitsPerTile + UnitsPerTile / 2, height, x * UnitsPerTile + UnitsPerTile / 2);
        }

        public static bool OnMap(int x, int y) => MissionWorld.OnMap(x, y);

        /// <summary>The tile's building byte; -1 off the map or without a city.</summary>
        public static int Building(int x, int y) => MissionWorld.Building(x, y);

        /// <summary>Ground types below 10 are water (see XTER.GroundTypeAt).</summary>
        public static bool IsWater(int x, int y)
        {
            XTER xter = Xter;
            return xter != null && xter.GroundTypeAt(x, y) < 10;
        }

        /// <summary>The ground's height under a point, in sim units; 0 without a city.</summary>
        public static float GroundHeight(Vector3 units)
        {
            XTER xter = Xter;
            return xter != null ? xter.SurfaceHeightAt(TileX(units), TileY(units)) * UnitsPerTile : 0f;
        }

        /// <summary>The height of the ground or the water under a point; water tells which it is.</summary>
        public static float SurfaceHeight(Vector3 units, out bool water)
        {
            water = IsWater(TileX(units), TileY(units));
            return GroundHeight(units);
        }

        /// <summary>
        /// Offers the tiles round (x, y) to visit, the centre first and then ring by ring out to the
        /// given number of rings, on the map or not; true as soon as visit accepts one.
        /// </summary>
        public static bool Rings(int x, int y, int rings, Func<int, int, bool> visit)
        {
            for (int ring = 0; ring <= rings; ring++)
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dy = -ring; dy <= ring; dy++)
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) == ring && visit(x + dx, y + dy)) return true;
            return false;
        }

        /// <summary>Octagonal distance between two tiles: the longer side plus half the shorter.</summary>
        public static int OctagonTiles(int x0, int y0, int x1, int y1)
        {
            int dx = Mathf.Abs(x1 - x0), dy = Mathf.Abs(y1 - y0);
            return Mathf.Max(dx, dy) + Mathf.Min(dx, dy) / 2;
        }
    }
}
