// Stand-in for Unity's Collider, BoxCollider, MeshCollider and CharacterController (UnityEngine): only the members this project calls; shapes for the queries in Physics.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        static readonly List<Collider> all = new List<Collider>();
        static bool anyDestroyed;

        public bool enabled { get; set; } = true;

        // The rigidbody on this object or the nearest parent holding one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        // The world-space box around the collider.
        public abstract Bounds bounds { get; }

        // The sphere of the given radius (0 for a ray) moving from o along the unit direction d, up to max: the distance
        // of the first contact (-1 when the sphere overlaps at the start) and the surface normal there.
        internal abstract bool Sweep(Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 normal);

        // The world matrix and its inverse, worked out again only when a transform between the collider and the root
        // has changed (the stand-in's transforms do not keep their matrices).
        struct Link
        {
            public Transform transform;
            public Vector3 position, scale;
            public Quaternion rotation;
        }

        Link[] chain;
        Matrix4x4 toWorld, toLocal;

        internal Matrix4x4 ToWorld
        {
            get
            {
                Refresh();
                return toWorld;
            }
        }

        internal Matrix4x4 ToLocal
        {
            get
            {
                Refresh();
                return toLocal;
            }
        }

        void Refresh()
        {
            int depth = 0;
            bool same = chain != null;
            for (Transform t = transform; t != null; t = t.parent, depth++)
                same = same && depth < chain.Length && ReferenceEquals(chain[depth].transform, t) && chain[depth].position.Equals(t.localPosition)
                    && chain[depth].rotation.Equals(t.localRotation) && chain[depth].scale.Equals(t.localScale);
            if (same && depth == chain.Length) return;
            var links = new Link[depth];
            int i = 0;
            for (Transform t = transform; t != null; t = t.parent, i++)
                links[i] = new Link { transform = t, position = t.localPosition, rotation = t.localRotation, scale = t.localScale };
            chain = links;
            toWorld = transform.localToWorldMatrix;
            toLocal = toWorld.inverse;
        }

        internal static List<Collider> Live()
        {
            if (anyDestroyed) all.RemoveAll(c => c.destroyed);
            anyDestroyed = false;
            return all;
        }

        internal override void Attached() => all.Add(this);

        internal override void DestroyInternal()
        {
            base.DestroyInternal();
            anyDestroyed = true;
        }

        internal static Vector3 Column(Matrix4x4 m, int i) =>
            i == 0 ? new Vector3(m.m00, m.m10, m.m20) : i == 1 ? new Vector3(m.m01, m.m11, m.m21) : new Vector3(m.m02, m.m12, m.m22);

        internal static Bounds Around(Vector3 p, Vector3 q, float radius)
        {
            var b = new Bounds(p, Vector3.zero);
            b.Encapsulate(q);
            b.extents += Vector3.one * radius;
            return b;
        }

        internal static bool SweepCapsule(Vector3 p, Vector3 q, float capsuleRadius, Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 normal)
        {
            normal = default;
            bool hit = Physics.Capsule(o, d, p, q, capsuleRadius + radius, out float near, out float exit);
            if (!Physics.Convex(hit, near, exit, radius, max, out t)) return false;
            Vector3 at = o + d * Math.Max(t, 0f);
            normal = (at - Physics.ClosestOnSegment(at, p, q)).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The box in world space: centre, unit axes and half-sizes.
        void Frame(out Vector3 c, out Vector3 u0, out Vector3 u1, out Vector3 u2, out Vector3 half)
        {
            Matrix4x4 m = ToWorld;
            c = m.MultiplyPoint3x4(center);
            Vector3 a0 = Column(m, 0), a1 = Column(m, 1), a2 = Column(m, 2);
            u0 = a0.normalized;
            u1 = a1.normalized;
            u2 = a2.normalized;
            half = new Vector3(Math.Abs(size.x) * a0.magnitude, Math.Abs(size.y) * a1.magnitude, Math.Abs(size.z) * a2.magnitude) * 0.5f;
        }

        public override Bounds bounds
        {
            get
            {
                Frame(out Vector3 c, out Vector3 u0, out Vector3 u1, out Vector3 u2, out Vector3 h);
                Vector3 e = Abs(u0) * h.x + Abs(u1) * h.y + Abs(u2) * h.z;
                return new Bounds(c, e * 2f);
            }
        }

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        // In the box's own frame the swept sphere meets the box grown by the radius: three boxes each grown along one
        // axis, and a capsule along each of the twelve edges.
        internal override bool Sweep(Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 normal)
        {
            Frame(out Vector3 c, out Vector3 u0, out Vector3 u1, out Vector3 u2, out Vector3 h);
            Vector3 w = o - c;
            var lo = new Vector3(Vector3.Dot(w, u0), Vector3.Dot(w, u1), Vector3.Dot(w, u2));
            var ld = new Vector3(Vector3.Dot(d, u0), Vector3.Dot(d, u1), Vector3.Dot(d, u2));
            bool hit = Physics.Slab(lo, ld, h, out float near, out float exit, out int axis);
            if (radius > 0f)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3 grown = h;
                    grown[k] += radius;
                    if (Physics.Slab(lo, ld, grown, out float a, out float b, out _)) Physics.Merge(ref hit, ref near, ref exit, a, b);
                    int i = (k + 1) % 3, j = (k + 2) % 3;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 p = default;
                        p[i] = (corner & 1) == 0 ? -h[i] : h[i];
                        p[j] = (corner & 2) == 0 ? -h[j] : h[j];
                        p[k] = -h[k];
                        Vector3 q = p;
                        q[k] = h[k];
                        if (Physics.Capsule(lo, ld, p, q, radius, out a, out b)) Physics.Merge(ref hit, ref near, ref exit, a, b);
                    }
                }
            }
            normal = default;
            if (!Physics.Convex(hit, near, exit, radius, max, out t)) return false;
            if (t < 0f) return true;
            Vector3 at = lo + ld * t, n = default;
            if (radius > 0f) n = (at - Vector3.Max(-h, Vector3.Min(h, at))).normalized;
            else n[axis] = ld[axis] > 0f ? -1f : 1f;
            normal = u0 * n.x + u1 * n.y + u2 * n.z;
            return true;
        }
    }

    // The mesh is copied when assigned, as Unity bakes it: later changes to the mesh need it assigned again. Its
    // triangles sit in a bounding-volume tree in the mesh's own space; only front faces are hit.
    public class MeshCollider : Collider
    {
        struct Node
        {
            public Vector3 centre, half;
            public int first, count, left, right;
        }

        const int LeafSize = 4;
        Mesh mesh;
        Vector3[] vertices = Array.Empty<Vector3>();
        int[] triangles = Array.Empty<int>();
        int[] order = Array.Empty<int>();
        Node[] nodes = Array.Empty<Node>();

        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                Bake();
            }
        }

        void Bake()
        {
            vertices = mesh != null ? mesh.vertices : Array.Empty<Vector3>();
            triangles = mesh != null ? mesh.triangles : Array.Empty<int>();
            int count = triangles.Length / 3;
            order = new int[count];
            var lows = new Vector3[count];
            var highs = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                order[i] = i;
                Vector3 a = vertices[triangles[3 * i]], b = vertices[triangles[3 * i + 1]], c = vertices[triangles[3 * i + 2]];
                lows[i] = Vector3.Min(a, Vector3.Min(b, c));
                highs[i] = Vector3.Max(a, Vector3.Max(b, c));
            }
            var built = new List<Node>();
            if (count > 0) Build(built, lows, highs, new float[count], 0, count);
            nodes = built.ToArray();
        }

        // A node splits its triangles at the middle of their centres' spread along the widest axis, or at the median
        // centre when that leaves fewer than a quarter on one side.
        int Build(List<Node> built, Vector3[] lows, Vector3[] highs, float[] keys, int first, int count)
        {
            int end = first + count;
            Vector3 min = lows[order[first]], max = highs[order[first]], cmin = min + max, cmax = cmin;
            for (int i = first; i < end; i++)
            {
                int t = order[i];
                min = Vector3.Min(min, lows[t]);
                max = Vector3.Max(max, highs[t]);
                cmin = Vector3.Min(cmin, lows[t] + highs[t]);
                cmax = Vector3.Max(cmax, lows[t] + highs[t]);
            }
            var node = new Node { centre = (min + max) * 0.5f, half = (max - min) * 0.5f, first = first, count = count };
            int index = built.Count;
            built.Add(node);
            if (count <= LeafSize) return index;
            Vector3 spread = cmax - cmin;
            int axis = spread.x >= spread.y && spread.x >= spread.z ? 0 : spread.y >= spread.z ? 1 : 2;
            float middle = (cmin[axis] + cmax[axis]) * 0.5f;
            int split = first;
            for (int i = first; i < end; i++)
            {
                int t = order[i];
                if (lows[t][axis] + highs[t][axis] >= middle) continue;
                order[i] = order[split];
                order[split++] = t;
            }
            if (Math.Min(split - first, end - split) < count / 4)
            {
                for (int i = first; i < end; i++) keys[i] = lows[order[i]][axis] + highs[order[i]][axis];
                Array.Sort(keys, order, first, count);
                split = first + count / 2;
            }
            node.count = 0;
            node.left = Build(built, lows, highs, keys, first, split - first);
            node.right = Build(built, lows, highs, keys, split, end - split);
            built[index] = node;
            return index;
        }

        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = ToWorld;
                if (nodes.Length == 0) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                return new Bounds(nodes[0].centre, nodes[0].half * 2f).Transformed(m);
            }
        }

        // The tree is walked with the ray in mesh space (where t keeps its world meaning) and boxes grown by the
        // sphere's radius there; each triangle met is tested in world space.
        internal override bool Sweep(Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 normal)
        {
            t = max;
            normal = default;
            if (nodes.Length == 0) return false;
            Matrix4x4 toWorld = ToWorld, toLocal = ToLocal;
            bool mirrored = Vector3.Dot(Vector3.Cross(Column(toWorld, 0), Column(toWorld, 1)), Column(toWorld, 2)) < 0f;
            Vector3 lo = toLocal.MultiplyPoint3x4(o), ld = toLocal.MultiplyVector(d);
            float stretch = 0f;
            for (int i = 0; i < 3; i++) stretch += Column(toLocal, i).sqrMagnitude;
            Vector3 grown = Vector3.one * (radius * MathF.Sqrt(stretch));
            bool hit = false;
            Span<int> stack = stackalloc int[128];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                ref Node node = ref nodes[stack[--top]];
                if (!Physics.Slab(lo - node.centre, ld, node.half + grown, out float near, out float exit, out _) || exit < 0f || near > t) continue;
                if (node.count == 0)
                {
                    stack[top++] = node.left;
                    stack[top++] = node.right;
                    continue;
                }
                for (int i = node.first; i < node.first + node.count; i++)
                {
                    int k = order[i] * 3;
                    Vector3 a = toWorld.MultiplyPoint3x4(vertices[triangles[k]]);
                    Vector3 b = toWorld.MultiplyPoint3x4(vertices[triangles[k + 1]]);
                    Vector3 c = toWorld.MultiplyPoint3x4(vertices[triangles[k + 2]]);
                    if (mirrored) (b, c) = (c, b);
                    if (!Triangle(o, d, radius, a, b, c, ref t, ref normal)) continue;
                    hit = true;
                    if (t < 0f) return true;
                }
            }
            return hit;
        }

        // The sphere against one triangle, face and edges; true when it comes closer than t (t = -1 for an overlap).
        static bool Triangle(Vector3 o, Vector3 d, float radius, Vector3 a, Vector3 b, Vector3 c, ref float t, ref Vector3 normal)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            float area = n.magnitude;
            if (area < 1e-12f) return false;
            n /= area;
            float height = Vector3.Dot(o - a, n);
            if (radius > 0f)
            {
                bool overlap = Math.Abs(height) <= radius && Inside(o - n * height, a, b, c, n);
                overlap |= (o - Physics.ClosestOnSegment(o, a, b)).sqrMagnitude <= radius * radius
                    || (o - Physics.ClosestOnSegment(o, b, c)).sqrMagnitude <= radius * radius
                    || (o - Physics.ClosestOnSegment(o, c, a)).sqrMagnitude <= radius * radius;
                if (overlap)
                {
                    t = -1f;
                    normal = -d;
                    return true;
                }
            }
            float dn = Vector3.Dot(d, n);
            if (dn >= 0f) return false;
            bool closer = false;
            float face = (radius - height) / dn;
            if (face >= 0f && face <= t && Inside(o + d * face - n * radius, a, b, c, n))
            {
                t = face;
                normal = n;
                closer = true;
            }
            if (radius > 0f)
            {
                closer |= Edge(o, d, radius, a, b, ref t, ref normal);
                closer |= Edge(o, d, radius, b, c, ref t, ref normal);
                closer |= Edge(o, d, radius, c, a, ref t, ref normal);
            }
            return closer;
        }

        static bool Edge(Vector3 o, Vector3 d, float radius, Vector3 p, Vector3 q, ref float t, ref Vector3 normal)
        {
            if (!Physics.Capsule(o, d, p, q, radius, out float near, out _) || near < 0f || near > t) return false;
            t = near;
            Vector3 at = o + d * near;
            normal = (at - Physics.ClosestOnSegment(at, p, q)).normalized;
            return true;
        }

        static bool Inside(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n) =>
            Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= 0f
            && Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= 0f
            && Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= 0f;
    }

    // An upright capsule that stands in the way of rays and sweeps; Move shifts it, passing through everything.
    public class CharacterController : Collider
    {
        /// <summary>
        /// Fixed at Unity's defaults of 2 and 0.5 and read-only here, while Unity lets scripts set
        /// both height and radius.
        /// </summary>
        public float height { get; } = 2f;
        public float radius { get; } = 0.5f;
        public Vector3 center { get; set; }
        public Vector3 velocity { get; private set; }

        /// <summary>
        /// Returns nothing here, whereas Unity's Move collides, slides and returns CollisionFlags.
        /// </summary>
        public void Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }

        void World(out Vector3 p, out Vector3 q, out float r)
        {
            Matrix4x4 m = ToWorld;
            Vector3 c = m.MultiplyPoint3x4(center);
            r = Math.Abs(radius) * Math.Max(Column(m, 0).magnitude, Column(m, 2).magnitude);
            float half = Math.Max(Math.Abs(height) * Column(m, 1).magnitude * 0.5f - r, 0f);
            p = c + Vector3.down * half;
            q = c + Vector3.up * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 p, out Vector3 q, out float r);
                return Around(p, q, r);
            }
        }

        internal override bool Sweep(Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 normal)
        {
            World(out Vector3 p, out Vector3 q, out float r);
            return SweepCapsule(p, q, r, o, d, radius, max, out t, out normal);
        }
    }
}
