// Stand-in for Unity's Physics queries, RaycastHit and QueryTriggerInteraction (UnityEngine): only the members this project calls; queries, no dynamics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; }
    }

    // Rays and sphere sweeps against the enabled colliders of active objects (none is a trigger, so
    // queryTriggerInteraction changes nothing). A collider gives at most one hit (its nearest); hits come in no
    // particular order. A ray starting inside a box or capsule does not hit it; a
    // sphere overlapping a collider at the start gives a hit at distance 0 with point zero and the normal against the
    // sweep. Mesh colliders are hit on their front faces only.
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        static readonly List<RaycastHit> found = new List<RaycastHit>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, 0f, maxDistance, layerMask, true);
            hitInfo = found.Count > 0 ? found[0] : default;
            return found.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, 0f, maxDistance, layerMask, false);
            return found.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, 0f, maxDistance, layerMask, false);
            return Fill(results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Cast(origin, direction, Mathf.Max(radius, 0f), maxDistance, layerMask, false);
            return Fill(results);
        }

        static int Fill(RaycastHit[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        static void Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, bool nearestOnly)
        {
            found.Clear();
            float length = direction.magnitude;
            if (length < 1e-12f || !(maxDistance >= 0f)) return;
            Vector3 d = direction / length;
            float far = maxDistance;
            foreach (Collider c in Collider.Live())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (!Slab(origin - b.center, d, b.extents + Vector3.one * radius, out float near, out float exit, out _) || exit < 0f || near > far) continue;
                if (!c.Sweep(origin, d, radius, far, out float t, out Vector3 normal)) continue;
                if (nearestOnly)
                {
                    found.Clear();
                    far = Math.Max(t, 0f);
                }
                found.Add(t < 0f ? new RaycastHit(c, Vector3.zero, -d, 0f) : new RaycastHit(c, origin + d * t - normal * radius, normal, t));
            }
        }

        // Where the line o + t*d enters and leaves the box of half-size h centred on the origin; axis is the face entered.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float near, out float exit, out int axis)
        {
            near = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            axis = -1;
            return Side(0, o.x, d.x, h.x, ref near, ref exit, ref axis) && Side(1, o.y, d.y, h.y, ref near, ref exit, ref axis)
                && Side(2, o.z, d.z, h.z, ref near, ref exit, ref axis);
        }

        static bool Side(int i, float o, float d, float h, ref float near, ref float exit, ref int axis)
        {
            if (Math.Abs(d) < 1e-12f) return o >= -h && o <= h;
            float t1 = (-h - o) / d, t2 = (h - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near)
            {
                near = t1;
                axis = i;
            }
            exit = Math.Min(exit, t2);
            return near <= exit;
        }

        // Where the line o + t*d (d of unit length) enters and leaves the ball around c.
        internal static bool Ball(Vector3 o, Vector3 d, Vector3 c, float radius, out float near, out float exit)
        {
            Vector3 w = o - c;
            float along = Vector3.Dot(w, d);
            float h = radius * radius - (w - d * along).sqrMagnitude;
            near = exit = 0f;
            if (h < 0f) return false;
            float s = MathF.Sqrt(h);
            near = -along - s;
            exit = -along + s;
            return true;
        }

        // Where the line o + t*d (d of unit length) enters and leaves the capsule around the segment p..q.
        internal static bool Capsule(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float radius, out float near, out float exit)
        {
            bool hit = Ball(o, d, p, radius, out near, out exit);
            if (Ball(o, d, q, radius, out float a, out float b)) Merge(ref hit, ref near, ref exit, a, b);
            Vector3 axis = q - p;
            float length = axis.magnitude;
            if (length < 1e-6f) return hit;
            Vector3 u = axis / length, w = o - p;
            float du = Vector3.Dot(d, u), wu = Vector3.Dot(w, u);
            Vector3 dp = d - u * du, wp = w - u * wu;
            float a2 = dp.sqrMagnitude, lo, hi;
            if (a2 < 1e-12f)
            {
                if (wp.sqrMagnitude > radius * radius) return hit;
                lo = float.NegativeInfinity;
                hi = float.PositiveInfinity;
            }
            else
            {
                float tc = -Vector3.Dot(wp, dp) / a2;
                float h = radius * radius - (wp + dp * tc).sqrMagnitude;
                if (h < 0f) return hit;
                float s = MathF.Sqrt(h / a2);
                lo = tc - s;
                hi = tc + s;
            }
            if (Math.Abs(du) < 1e-12f)
            {
                if (wu < 0f || wu > length) return hit;
            }
            else
            {
                float s0 = -wu / du, s1 = (length - wu) / du;
                lo = Math.Max(lo, Math.Min(s0, s1));
                hi = Math.Min(hi, Math.Max(s0, s1));
                if (lo > hi) return hit;
            }
            Merge(ref hit, ref near, ref exit, lo, hi);
            return hit;
        }

        // Joins two intervals of a line through one convex shape made of overlapping parts.
        internal static void Merge(ref bool hit, ref float near, ref float exit, float a, float b)
        {
            near = hit ? Math.Min(near, a) : a;
            exit = hit ? Math.Max(exit, b) : b;
            hit = true;
        }

        // The sweep's answer for a convex shape from its interval: a ray starting inside misses, a sphere starting
        // inside overlaps (t = -1).
        internal static bool Convex(bool hit, float near, float exit, float radius, float max, out float t)
        {
            t = near;
            if (!hit || exit < 0f) return false;
            if (near <= 0f)
            {
                t = -1f;
                return radius > 0f;
            }
            return near <= max;
        }

        internal static Vector3 ClosestOnSegment(Vector3 x, Vector3 p, Vector3 q)
        {
            Vector3 pq = q - p;
            float l2 = pq.sqrMagnitude;
            return l2 < 1e-12f ? p : p + pq * Mathf.Clamp01(Vector3.Dot(x - p, pq) / l2);
        }
    }
}
