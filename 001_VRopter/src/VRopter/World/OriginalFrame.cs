using UnityEngine;

namespace VRopter.World
{
    /// <summary>
    /// The original's own axes, which are not the ride's.
    /// </summary>
    public static class OriginalFrame
    {
        /// <summary>A world direction, in the original's axes.</summary>
        public static Vector3 WorldToOriginal(Vector3 world)
        {
            // Applies the same axis swap as OriginalSpace, (x,y,z) -> (-z,y,x), to a direction.
            var s = SimSpace.DirectionFromWorld(world);
            return new Vector3(-s.z, s.y, s.x);
        }

        public static Vector3 OriginalToWorld(Vector3 original)
        {
            // Inverse of WorldToOriginal: original (x,y,z) becomes sim (z,y,-x).
            return SimSpace.DirectionToWorld(new Vector3(original.z, original.y, -original.x));
        }

        /// <summary>Brought back into 0..3600.</summary>
        private static float Wrap(float tenths)
        {
            // The C# remainder keeps the sign of the dividend, so -100 gives -100 here and becomes
            // 3500 below.
            tenths %= 3600f;
            return tenths < 0 ? tenths + 3600f : tenths;
        }

        /// <summary>A ride heading, in the original's frame, in tenths of a degree.</summary>
        public static float HeadingToOriginal(float tenths)
        {
            // Heading 0 points along +z and 900 along +x, since the vector is (sin, 0, cos).
            float w = tenths * 0.1f * Mathf.Deg2Rad;
            var v = WorldToOriginal(new Vector3(Mathf.Sin(w), 0, Mathf.Cos(w)));
            // Atan2(x, z) undoes the sin/cos construction, so the heading is measured from +z
            // toward +x.
            return Wrap(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg * 10);
        }

        /// <summary>An original heading, in the ride's frame, in tenths of a degree.</summary>
        public static float HeadingFromOriginal(float tenths)
        {
            float o = tenths * 0.1f * Mathf.Deg2Rad;
            var v = OriginalToWorld(new Vector3(Mathf.Sin(o), 0, Mathf.Cos(o)));
            return Wrap(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg * 10);
        }

        /// <summary>
        /// A 4x4 row-major rotation matrix from heading, pitch and bank,
        /// each in tenths of a degree.
        /// </summary>
        public static float[] AttitudeMatrix(float heading, float pitch, float bank)
        {
            // Converts tenths of a degree to radians: 900 becomes π/2.
            const float r = Mathf.Deg2Rad * 0.1f;
            float h = heading * r, p = pitch * r, b = bank * r;
            float sh = Mathf.Sin(h), ch = Mathf.Cos(h);
            float sp = Mathf.Sin(p), cp = Mathf.Cos(p);
            float sb = Mathf.Sin(b), cb = Mathf.Cos(b);

            // With all angles zero this is the identity. The third row is the forward vector (sin
            // h cos p, -sin p, cos h cos p), so positive pitch tips forward down.
            return new float[]
            {
                sh * sp * sb + ch * cb, cp * sb,  ch * sp * sb - sh * cb, 0,
                sh * sp * cb - ch * sb, cb * cp,  ch * sp * cb + sh * sb, 0,
                sh * cp,               -sp,       ch * cp,                0,
                0, 0, 0, 1,
            };
        }
    }
}
