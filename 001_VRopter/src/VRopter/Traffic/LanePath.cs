/*
 * Samples a lane's centreline into a polyline and lets callers walk it by arc length. The
 * factories build the point list, the constructor sums segment lengths into distances, and
 * Evaluate maps a distance along the lane back to a point and a heading by finding the segment
 * that contains it.
 */
using UnityEngine;

namespace VRopter.Traffic
{
    // A lane's centreline, flattened into line segments, with the distance along the lane at
    // each of its points.
    public class LanePath
    {
        public readonly UnityEngine.Vector2[] points;
        /// <summary>
        /// distances[i] is the summed length from points[0] to points[i], so distances[0] is 0 and
        /// the values never decrease; for points (0,0), (3,4), (3,10) they are 0, 5, 11.
        /// </summary>
        public readonly float[] distances;

        public float Length
        {
            get { return distances[distances.Length - 1]; }
        }

        private LanePath(UnityEngine.Vector2[] points)
        {
            this.points = points;
            distances = new float[points.Length];
            for (int i = 1; i < points.Length; i++)
            {
                distances[i] = distances[i - 1] + UnityEngine.Vector2.Distance(points[i - 1], points[i]);
            }
        }

        public static LanePath Line(UnityEngine.Vector2 a, UnityEngine.Vector2 b)
        {
            return new LanePath(new UnityEngine.Vector2[] { a, b });
        }

        // A cubic Bezier from a to b, leaving along startDir and arriving along endDir, with the
        // handles startHandle and endHandle long, sampled into the given number of segments.
        public static LanePath Curve(UnityEngine.Vector2 a, UnityEngine.Vector2 startDir, float startHandle,
            UnityEngine.Vector2 b, UnityEngine.Vector2 endDir, float endHandle, int segments = 20)
        {
            // The two inner Bezier control points sit the handle lengths out from each end, ahead
            // of a along startDir and behind b against endDir.
            UnityEngine.Vector2 p1 = a + startDir * startHandle;
            UnityEngine.Vector2 p2 = b - endDir * endHandle;
            UnityEngine.Vector2[] pts = new UnityEngine.Vector2[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                // i runs from 0 to segments inclusive, so t reaches exactly 0 and 1 and the first
                // and last samples are a and b.
                float t = (float)i / segments;
                float u = 1f - t;
                pts[i] = u * u * u * a + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * b;
            }
            return new LanePath(pts);
        }

        public static LanePath FromPoints(UnityEngine.Vector2[] pts)
        {
            return new LanePath(pts);
        }

        public void Evaluate(float s, out UnityEngine.Vector2 position, out UnityEngine.Vector2 direction)
        {
            int last = points.Length - 1;
            if (s <= 0f)
            {
                position = points[0];
                direction = (points[1] - points[0]).normalized;
                return;
            }
            for (int i = 1; i <= last; i++)
            {
                // The first point whose distance reaches s ends the containing segment, and i ==
                // last also catches any s past Length, where t clamps to 1 and gives the end
                // point. With distances 0, 5, 11 and s = 8, i is 2 and t is (8 - 5) / 6 = 0.5,
                // giving (3,7) heading (0,1).
                if (s <= distances[i] || i == last)
                {
                    float chord = distances[i] - distances[i - 1];
                    // A zero-length segment from repeated points would divide by zero, so it takes
                    // t = 0.
                    float t = chord > 0f ? UnityEngine.Mathf.Clamp01((s - distances[i - 1]) / chord) : 0f;
                    position = UnityEngine.Vector2.LerpUnclamped(points[i - 1], points[i], t);
                    direction = (points[i] - points[i - 1]).normalized;
                    return;
                }
            }
            position = points[last];
            direction = (points[last] - points[last - 1]).normalized;
        }
    }
}
