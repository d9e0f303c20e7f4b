// Stand-in for Unity's Mesh, CombineInstance, MeshFilter, Renderer and MeshRenderer (UnityEngine, UnityEngine.Rendering): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public struct SubMeshDescriptor
    {
        /// <summary>
        /// The topology argument is dropped and the descriptor keeps only a start and a count,
        /// unlike Unity, whose SubMeshDescriptor also stores a topology property.
        /// </summary>
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
        }

        public int indexStart { get; }
        public int indexCount { get; }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Only Triangles is defined in this stub, while Unity also has Quads, Lines, LineStrip and
    /// Points.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    // Vertex streams (an empty stream is a channel the mesh does not have) and one triangle list per submesh.
    // Streams are only ever replaced, never written in place, so getters hand out copies as Unity does and
    // clones may share them.
    public sealed class Mesh : Object
    {
        Vector3[] positions = Array.Empty<Vector3>();
        Vector3[] normalStream = Array.Empty<Vector3>();
        Vector4[] tangentStream = Array.Empty<Vector4>();
        Color32[] colorStream = Array.Empty<Color32>();
        Vector2[][] uvStreams = { Array.Empty<Vector2>(), Array.Empty<Vector2>() };
        List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set => SetPositions((Vector3[])value.Clone());
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalStream.Clone();
            set => Stream(ref normalStream, value, "normals");
        }

        public Vector4[] tangents => (Vector4[])tangentStream.Clone();

        public Vector2[] uv
        {
            get => (Vector2[])uvStreams[0].Clone();
            set => Stream(ref uvStreams[0], value, "uv");
        }

        // Every submesh's triangles one after another; assigning leaves a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in subMeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0);
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value);
                while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>());
            }
        }

        public void SetVertices(List<Vector3> inVertices) => SetPositions(inVertices.ToArray());

        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct =>
            SetPositions(MemoryMarshal.Cast<T, Vector3>(inVertices.ToArray()).ToArray());

        public void SetNormals(List<Vector3> inNormals) => Stream(ref normalStream, inNormals.ToArray(), "normals");
        public void SetColors(List<Color32> inColors) => Stream(ref colorStream, inColors.ToArray(), "colors");
        public void SetUVs(int channel, List<Vector2> uvs) => Stream(ref uvStreams[channel], uvs.ToArray(), "uv" + (channel + 1));

        public int[] GetIndices(int submesh) => (int[])subMeshes[submesh].Clone();
        public int[] GetTriangles(int submesh) => GetIndices(submesh);

        /// <summary>
        /// The topology argument is ignored here, so every index list must be a multiple of three
        /// and is stored as a triangle list, unlike Unity, whose SetIndices uses the topology it is
        /// given.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true) =>
            SetSubMesh((int[])indices.Clone(), submesh, calculateBounds);

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) =>
            SetSubMesh(indices.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) =>
            SetSubMesh((int[])triangles.Clone(), submesh, calculateBounds);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetSubMesh(triangles.ToArray(), submesh, calculateBounds);

        public void Clear()
        {
            positions = Array.Empty<Vector3>();
            normalStream = Array.Empty<Vector3>();
            tangentStream = Array.Empty<Vector4>();
            colorStream = Array.Empty<Color32>();
            uvStreams = new[] { Array.Empty<Vector2>(), Array.Empty<Vector2>() };
            subMeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 p in positions) b.Encapsulate(p);
            bounds = b;
        }

        // Area-weighted face normals summed on each vertex the triangles share by index.
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            foreach (int[] t in subMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
                    sums[t[i]] += n;
                    sums[t[i + 1]] += n;
                    sums[t[i + 2]] += n;
                }
            }
            for (int v = 0; v < sums.Length; v++) sums[v] = sums[v].normalized;
            normalStream = sums;
        }

        // Tangents along +u from the first UV channel, made perpendicular to the normals; w holds the
        // handedness of the +v direction. A vertex without usable UVs gets any direction across its normal.
        public void RecalculateTangents()
        {
            int count = positions.Length;
            Vector3[] n = normalStream.Length == count ? normalStream : new Vector3[count];
            Vector2[] uv0 = uvStreams[0].Length == count ? uvStreams[0] : new Vector2[count];
            var uDirs = new Vector3[count];
            var vDirs = new Vector3[count];
            foreach (int[] t in subMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
                    Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    Vector3 u = (e1 * d2.y - e2 * d1.y) / det, v = (e2 * d1.x - e1 * d2.x) / det;
                    foreach (int k in new[] { a, b, c })
                    {
                        uDirs[k] += u;
                        vDirs[k] += v;
                    }
                }
            }
            var result = new Vector4[count];
            for (int k = 0; k < count; k++)
            {
                Vector3 t = uDirs[k] - n[k] * Vector3.Dot(n[k], uDirs[k]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n[k], Mathf.Abs(n[k].y) < 0.9f ? Vector3.up : Vector3.right);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.right;
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n[k], t), vDirs[k]) < 0f ? -1f : 1f;
                result[k] = new Vector4(t.x, t.y, t.z, w);
            }
            tangentStream = result;
        }

        // Reordering for the GPU's caches changes nothing a caller may rely on; the order is kept.
        public void Optimize()
        {
        }

        // The vertices of each source mesh (moved by its matrix when useMatrices), with the triangles of its
        // chosen submesh: all in one submesh when merging, else one submesh per instance. A channel that some
        // sources lack is filled with zeros (white for colours).
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tan = new List<Vector4>();
            var col = new List<Color32>();
            var uvs = new[] { new List<Vector2>(), new List<Vector2>() };
            bool hasNormals = false, hasTangents = false, hasColors = false;
            var hasUVs = new bool[uvs.Length];
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                hasNormals |= ci.mesh.normalStream.Length > 0;
                hasTangents |= ci.mesh.tangentStream.Length > 0;
                hasColors |= ci.mesh.colorStream.Length > 0;
                for (int c = 0; c < uvs.Length; c++) hasUVs[c] |= ci.mesh.uvStreams[c].Length > 0;
            }

            var merged = new List<int>();
            var parts = new List<int[]>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null)
                {
                    Debug.LogError("Combine mesh instance is null.");
                    continue;
                }
                Matrix4x4 matrix = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 normalMatrix = matrix.inverse.transpose;
                int baseVertex = pos.Count;
                for (int v = 0; v < m.positions.Length; v++)
                {
                    pos.Add(matrix.MultiplyPoint3x4(m.positions[v]));
                    if (hasNormals) nrm.Add(v < m.normalStream.Length ? normalMatrix.MultiplyVector(m.normalStream[v]).normalized : Vector3.zero);
                    if (hasTangents)
                    {
                        Vector4 t = v < m.tangentStream.Length ? m.tangentStream[v] : Vector4.zero;
                        Vector3 d = matrix.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tan.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (hasColors) col.Add(v < m.colorStream.Length ? m.colorStream[v] : new Color32(255, 255, 255, 255));
                    for (int c = 0; c < uvs.Length; c++)
                        if (hasUVs[c]) uvs[c].Add(v < m.uvStreams[c].Length ? m.uvStreams[c][v] : Vector2.zero);
                }
                int[] indices = m.subMeshes[ci.subMeshIndex];
                var moved = new int[indices.Length];
                for (int i = 0; i < indices.Length; i++) moved[i] = indices[i] + baseVertex;
                if (mergeSubMeshes) merged.AddRange(moved);
                else parts.Add(moved);
            }

            Clear();
            positions = pos.ToArray();
            normalStream = nrm.ToArray();
            tangentStream = tan.ToArray();
            colorStream = col.ToArray();
            uvStreams = new[] { uvs[0].ToArray(), uvs[1].ToArray() };
            if (mergeSubMeshes) subMeshes[0] = merged.ToArray();
            else if (parts.Count > 0) subMeshes = parts;
            RecalculateBounds();
        }

        internal override Object Clone(Transform parent)
        {
            var copy = (Mesh)base.Clone(parent);
            copy.uvStreams = (Vector2[][])uvStreams.Clone();
            copy.subMeshes = new List<int[]>(subMeshes);
            return copy;
        }

        // Other streams follow the new vertex count; indices past it refuse the change, as in Unity.
        void SetPositions(Vector3[] value)
        {
            foreach (int[] indices in subMeshes)
            {
                foreach (int i in indices)
                {
                    if (i >= value.Length)
                    {
                        Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                        return;
                    }
                }
            }
            positions = value;
            Resize(ref normalStream);
            Resize(ref tangentStream);
            Resize(ref colorStream);
            for (int c = 0; c < uvStreams.Length; c++) Resize(ref uvStreams[c]);
        }

        void Resize<T>(ref T[] stream)
        {
            if (stream.Length > 0 && stream.Length != positions.Length) Array.Resize(ref stream, positions.Length);
        }

        void Stream<T>(ref T[] stream, T[] value, string channel)
        {
            if (value == null || value.Length == 0)
            {
                stream = Array.Empty<T>();
                return;
            }
            if (value.Length != positions.Length)
            {
                Debug.LogError($"Mesh.{channel} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            stream = (T[])value.Clone();
        }

        void SetSubMesh(int[] indices, int submesh, bool calculateBounds)
        {
            if ((uint)submesh >= (uint)subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= positions.Length || (indexFormat == IndexFormat.UInt16 && i > ushort.MaxValue))
                {
                    Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {indices.Length}, VertexCount: {positions.Length}");
                    return;
                }
            }
            subMeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        Mesh instance;

        public Mesh sharedMesh { get; set; }

        // The first read makes this filter its own copy of the shared mesh (or a new mesh if it has none).
        public Mesh mesh
        {
            get
            {
                if (instance == null || !ReferenceEquals(instance, sharedMesh))
                {
                    instance = sharedMesh == null ? new Mesh() : Instantiate(sharedMesh);
                    if (sharedMesh != null) instance.name = sharedMesh.name + " Instance";
                    sharedMesh = instance;
                }
                return instance;
            }
            set => sharedMesh = instance = value;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                Material[] next = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                next[0] = value;
                materials = next;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // The world-space box of what is drawn; a renderer with nothing to draw is a point at its position.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return base.bounds;
                return filter.sharedMesh.bounds.Transformed(transform.localToWorldMatrix);
            }
        }
    }
}
