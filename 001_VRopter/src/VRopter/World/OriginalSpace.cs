using UnityEngine;

namespace VRopter.World
{
    /// <summary>
    /// The original's coordinates relate to the simulation's by
    /// (x,y,z) -> (-z,y,x), in 16.16 fixed point.
    /// </summary>
    public static class OriginalSpace
    {
        /// <summary>World coordinates are 1/65536 of a metre.</summary>
        public const float One = 65536f;

        /// <summary>
        /// Rounds to the nearest 1/65536; values beyond about ±32768 overflow int.
        /// </summary>
        public static int Fix(float v)   { return (int)System.Math.Round(v * One); }
        public static float Unfix(int v) { return v / One; }

        /// <summary>
        /// Non-negative tile numbers are counted down from 127; negative ones
        /// are passed through unchanged.
        /// </summary>
        public static int Tile(int t) { return t >= 0 ? 127 - t : t; }

        /// <summary>
        /// Example: original (65536, 0, 131072) gives sim (2, 0, -1).
        /// </summary>
        public static Vector3 ToSim(int x, int y, int z)
        {
            return new Vector3(Unfix(z), Unfix(y), -Unfix(x));
        }

        /// <summary>
        /// Exact inverse of ToSim, up to rounding.
        /// </summary>
        public static void FromSim(Vector3 s, out int x, out int y, out int z)
        {
            x = Fix(-s.z);
            y = Fix(s.y);
            z = Fix(s.x);
        }
    }
}
