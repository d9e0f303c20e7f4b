/*
 * Builds and merges Unity meshes for a generated cityscape. Standalone helpers make a box between
 * two points, fan-triangulate a face, merge renderers or meshes into larger ones, and cut out
 * triangles inside a world-space XZ rectangle, either spread over frames in a coroutine or at once
 * with Burst parallel jobs. BuildCombinedMesh is the batching path: it bakes each MeshInstance
 * through its matrix into static scratch lists, reads per-mesh data from the sourceMeshes cache,
 * and sends texture-array submeshes to CityTextureArray.Material and the rest to shared materials
 * keyed by base color and base map. The static caches live across calls until ResetCaches or
 * ForgetSourceMeshes clears them, and the shared scratch lists mean BuildCombinedMesh must not run
 * twice at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using VRopter2K.LorroliaBMP;
using SubmeshStyle = VRopter2K.MAX.MAX.SubmeshStyle;

namespace VRopter2K.MAX
{
    public static class MeshUtil
    {
        public const int CityChunkTiles = 32;

        /// <summary>
        /// Builds an eight-vertex box whose long axis runs from startPoint to endPoint. The box is
        /// width across horizontally but 2 × depth tall, because right is halved while up is not
        /// and both are applied as ±. For example, width 2 and depth 1 give a box 2 wide and 2
        /// tall, centred on the midpoint. The vertices are in the same coordinates as the input
        /// points.
        /// </summary>
        public static Mesh CreateBoxBetweenPoints(Vector3 startPoint, Vector3 endPoint, float width, float depth)
        {
            var mesh = new Mesh();

            // Calculate direction vector from startPoint to endPoint
            Vector3 dir = (endPoint - startPoint).normalized;

            // Calculate length of the box
            float length = Vector3.Distance(startPoint, endPoint);

            // Calculate right vector
            Vector3 right = Quaternion.LookRotation(dir, Vector3.up) * Vector3.right * width * 0.5f;

            // Calculate up vector
            Vector3 up = Vector3.up * depth;

            // Calculate forward vector
            Vector3 forward = dir * length * 0.5f;

            // Calculate midpoint between startPoint and endPoint
            Vector3 midPoint = (startPoint + endPoint) / 2;

            // Create vertices
            Vector3[] vertices = new Vector3[8] {
                midPoint + right - up - forward,
                midPoint - right - up - forward,
                midPoint + right - up + forward,
                midPoint - right - up + forward,
                midPoint + right + up - forward,
                midPoint - right + up - forward,
                midPoint + right + up + forward,
                midPoint - right + up + forward
            };

            // Create UVs for each vertex
            Vector2[] uv = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
            }
            // Create triangles
            int[] triangles = new int[36] {7,5,3, 3,5,1, 4,6,2, 4,2,0, 6,7,3, 6,3,2, 5,4,1, 1,4,0, 5,7,4, 4,7,6, 3,1,2, 2,1,0};

            // Assign vertices and triangles to the mesh
            mesh.vertices = vertices;
            // Vertices are assigned first because Unity checks triangle indices against the
            // current vertex count.
            mesh.triangles = triangles;
            mesh.uv = uv;

            // Recalculate bounds, normals, and tangents
            mesh.RecalculateBounds();
            // The eight corners are each shared by three faces, so the recalculated normals are
            // averaged across faces and the edges shade smoothly. Tangents are computed from these
            // normals, so this call must come first.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();  // Recalculate tangents

            return mesh;
        }

        /// <summary>
        /// Building the cityscape is super fast. Merging all of it IS NOT!
        /// </summary>
        public static MeshRenderer CombineAllMeshes(MeshRenderer[] meshRenderers)
        {
            // The two lists stay index-aligned, so the n-th CombineInstance becomes the n-th
            // submesh and draws with materials[n].
            List<CombineInstance> combine = new List<CombineInstance>();
            List<Material> materials = new List<Material>();

            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer == null)
                    continue;

                var meshFilter = meshRenderer.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null)
                    continue;

                Material[] sharedMaterials = meshRenderer.sharedMaterials;

                // A submesh past the renderer's materials is not drawn, and is left out so each
                // submesh keeps its own material.
                for (int i = 0; i < meshFilter.sharedMesh.subMeshCount && i < sharedMaterials.Length; i++)
                {
                    // Each submesh becomes its own instance, baked into world space by the
                    // renderer's localToWorldMatrix.
                    CombineInstance ci = new CombineInstance
                    {
                        mesh = meshFilter.sharedMesh,
                        subMeshIndex = i,
                        transform = meshRenderer.transform.localToWorldMatrix
                    };
                    combine.Add(ci);
                    materials.Add(sharedMaterials[i]);
                }
            }

            // Create a new mesh
            Mesh combinedMesh = new Mesh();
            // All renderers of a city together easily pass 65535 vertices, the 16-bit index limit.
            combinedMesh.indexFormat = IndexFormat.UInt32;
            // mergeSubMeshes is false, so one submesh is kept per instance in list order, matching
            // the materials list. useMatrices is true, so the world transforms are baked into the
            // vertices, which is why the new object is placed at the origin with no rotation.
            combinedMesh.CombineMeshes(combine.ToArray(), false, true);

            // Create a new GameObject to hold the combined mesh and materials
            GameObject combinedObject = new GameObject("Combined Mesh");
            // The source renderers are left in place; only CombineSingleMaterialMeshes and
            // CombineMeshesByY destroy theirs.
            MeshRenderer combinedRenderer = combinedObject.AddComponent<MeshRenderer>();
            MeshFilter combinedFilter = combinedObject.AddComponent<MeshFilter>();

            combinedFilter.mesh = combinedMesh;
            combinedRenderer.sharedMaterials = materials.ToArray();
            combinedObject.transform.position = Vector3.zero;
            combinedObject.transform.rotation = Quaternion.identity;

            return combinedRenderer;  // Return the MeshRenderer of the combined mesh
        }

        /// <summary>
        /// Fan-triangulates a polygon around vertex 0, so the face must be convex, or at least
        /// fully visible from vertex 0, for the triangles to cover it without overlap. For 5
        /// vertices this gives (0,1,2), (0,2,3), (0,3,4): 3 triangles and 9 indices. Two vertices
        /// give no triangles, and fewer than two give a negative array size, which throws.
        /// </summary>
        public static Mesh TriangulateFace(Vector3[] faceVertices)
        {
            Mesh mesh = new Mesh();
            mesh.vertices = faceVertices;

            int[] triangles = new int[(faceVertices.Length - 2) * 3];
            int index = 0;

            for (int i = 1; i < faceVertices.Length - 1; i++)
            {
                triangles[index++] = 0;
                triangles[index++] = i;
                triangles[index++] = i + 1;
            }

            mesh.triangles = triangles;

            mesh.RecalculateNormals();
            mesh.RecalculateTangents();

            return mesh;
        }


        /// <summary>
        /// Merges meshes that share a name into one single-submesh mesh for each name, returned in
        /// the order each name first appears. The vertices stay in each mesh's own local space, and
        /// the result keeps Unity's default 16-bit index format.
        /// </summary>
        public static List<Mesh> CombineMeshesByName(List<Mesh> originalMeshes)
        {
            List<Mesh> combinedMeshes = new List<Mesh>();

            var grouped = originalMeshes.GroupBy(mesh => mesh.name);

            foreach (var group in grouped)
            {
                var combineInstances = new List<CombineInstance>();

                foreach (var mesh in group)
                {
                    // Create a new CombineInstance for the mesh
                    CombineInstance combineInstance = new CombineInstance()
                    {
                        mesh = mesh,
                        transform = Matrix4x4.identity
                    };

                    combineInstances.Add(combineInstance);
                }

                var combinedMesh = new Mesh();
                // With useMatrices false the identity transforms are ignored, and mergeSubMeshes
                // true folds every instance into one submesh.
                combinedMesh.CombineMeshes(combineInstances.ToArray(), true, false);
                combinedMesh.name = group.Key;

                combinedMeshes.Add(combinedMesh);
            }

            return combinedMeshes;
        }

        /// <summary>
        /// Concatenates the meshes, giving each input mesh one submesh in the result. Only submesh
        /// 0 of each input is read. Each mesh's indices are shifted by the vertices already added:
        /// if the first mesh has 24 vertices, index 3 of the second becomes 27.
        /// </summary>
        public static Mesh CombineMeshes(List<Mesh> meshes)
        {
            var combinedMesh = new Mesh();
            // The offset indices may pass 65535, the 16-bit index limit.
            combinedMesh.indexFormat = IndexFormat.UInt32;

            var combinedVertices = new List<Vector3>();
            var combinedTriangles = new List<int>();
            var combinedNormals = new List<Vector3>();
            var combinedTangents = new List<Vector4>();
            var combinedUVs = new List<Vector2>();

            int vertexOffset = 0;

            var subMeshDescriptors = new List<SubMeshDescriptor>();

            foreach (var mesh in meshes)
            {
                if (mesh == null)
                    continue;

                // Normals and UVs are appended as the mesh returns them, so a mesh without them
                // shifts every later mesh's attributes against its vertices.
                combinedVertices.AddRange(mesh.vertices);

                var indices = mesh.GetIndices(0);
                for (int j = 0; j < indices.Length; j++)
                {
                    combinedTriangles.Add(vertexOffset + indices[j]);
                }

                combinedNormals.AddRange(mesh.normals);
                combinedTangents.AddRange(mesh.tangents);
                combinedUVs.AddRange(mesh.uv);

                // The start index is the index count before this mesh was appended. For example,
                // after 36 earlier indices and 12 new ones, the descriptor is start 36, count 12.
                subMeshDescriptors.Add(new SubMeshDescriptor(combinedTriangles.Count - indices.Length,
                    indices.Length, MeshTopology.Triangles));

                vertexOffset += mesh.vertexCount;
            }

            combinedMesh.SetVertices(combinedVertices);
            combinedMesh.SetNormals(combinedNormals);

            // Logs both counts when the UV list no longer lines up with the vertices.
            if (combinedMesh.vertices.Length != combinedUVs.Count)
            {
                Debug.Log($"vertices.Length = {combinedMesh.vertices.Length} uvs.Count = {combinedUVs.Count}");
            }

            combinedMesh.uv = combinedUVs.ToArray();

            // The submesh count must be set before SetIndices, which only accepts submesh indices
            // below it.
            combinedMesh.subMeshCount = subMeshDescriptors.Count;

            for (int j = 0; j < subMeshDescriptors.Count; j++)
            {
                combinedMesh.SetIndices(
                    combinedTriangles.GetRange(subMeshDescriptors[j].indexStart, subMeshDescriptors[j].indexCount)
                        .ToArray(), MeshTopology.Triangles, j);
            }

            combinedMesh.RecalculateBounds();
            // Optimize reorders vertices and indices for the GPU, so the vertex order afterwards
            // no longer matches the input order.
            combinedMesh.Optimize();

            return combinedMesh;
        }

        /// <summary>
        /// Merges every renderer into one single-submesh mesh drawn with the first renderer's
        /// material, whatever the others use. Every non-null source GameObject is destroyed,
        /// including ones without a mesh. A null or empty list returns null and creates nothing.
        /// </summary>
        public static MeshRenderer CombineSingleMaterialMeshes(List<MeshRenderer> meshRenderers)
        {
            if (meshRenderers == null || meshRenderers.Count == 0)
            {
                return null;
            }

            var combineInstances = new List<CombineInstance>();

            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer == null)
                    continue;

                var meshFilter = meshRenderer.gameObject.GetComponent<MeshFilter>();
                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    CombineInstance combineInstance = new CombineInstance
                    {
                        mesh = meshFilter.sharedMesh,
                        transform = meshRenderer.transform.localToWorldMatrix
                    };
                    combineInstances.Add(combineInstance);
                }

                // Destroy takes effect after the current frame's update, so meshRenderers[0] can
                // still be read below.
                GameObject.Destroy(meshRenderer.gameObject); // Destroy the original mesh
            }

            GameObject combinedObject = new GameObject("Combined Mesh");
            MeshFilter combinedMeshFilter = combinedObject.AddComponent<MeshFilter>();
            MeshRenderer combinedMeshRenderer = combinedObject.AddComponent<MeshRenderer>();

            Mesh combinedMesh = new Mesh();
            combinedMesh.indexFormat = IndexFormat.UInt32;
            combinedMesh.CombineMeshes(combineInstances.ToArray(), true, true);

            combinedMeshFilter.mesh = combinedMesh;
            // If the first entry is null, the new renderer is left with no material.
            if (meshRenderers[0] != null)
                combinedMeshRenderer.sharedMaterial = meshRenderers[0].sharedMaterial;

            return combinedMeshRenderer;
        }

        /// <summary>
        /// Compares every pair of triangles, so the work grows with the square of the triangle
        /// count. A pair is removed when the normals at their first vertices point in opposite
        /// directions (dot below -0.9999) and the second triangle's first vertex lies in the first
        /// triangle's plane. The normals array must have one entry per vertex. The triangle list is
        /// rebuilt without the removed pairs, and the normals are recalculated.
        /// </summary>
        public static void RemoveCoplanarFaces(Mesh mesh)
        {
            var vertices = mesh.vertices;
            var triangles = mesh.triangles;
            var normals = mesh.normals;

            var trianglesToRemove = new HashSet<int>();

            for (int i = 0; i < triangles.Length; i += 3)
            {
                var normal1 = normals[triangles[i]];
                for (int j = i + 3; j < triangles.Length; j += 3)
                {
                    var normal2 = normals[triangles[j]];

                    if (Vector3.Dot(normal1, normal2) < -0.9999f &&
                        IsCoplanar(vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]],
                            vertices[triangles[j]]))
                    {
                        trianglesToRemove.Add(i);
                        trianglesToRemove.Add(j);
                    }
                }
            }

            var newTriangles = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                if (!trianglesToRemove.Contains(i))
                {
                    newTriangles.Add(triangles[i]);
                    newTriangles.Add(triangles[i + 1]);
                    newTriangles.Add(triangles[i + 2]);
                }
            }

            mesh.triangles = newTriangles.ToArray();
            mesh.RecalculateNormals();
        }

        /// <summary>
        /// Plane is built from the three points, and Mathf.Approximately against zero allows only a
        /// difference on the order of float epsilon, so the point must lie almost exactly on the
        /// plane.
        /// </summary>
        private static bool IsCoplanar(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 point)
        {
            var plane = new Plane(v1, v2, v3);
            return Mathf.Approximately(plane.GetDistanceToPoint(point), 0.0f);
        }

        /// <summary>
        /// Starts the coroutine on the given MonoBehaviour and returns at once, so the mesh changes
        /// over the following frames. Stopping or disabling that behaviour stops the work partway.
        /// </summary>
        public static void DeleteTrianglesWithinBounds(MonoBehaviour monoBehaviour, MeshFilter meshFilter, float xMin,
            float xMax, float zMin, float zMax)
        {
            monoBehaviour.StartCoroutine(DeleteTrianglesCoroutine(meshFilter, xMin, xMax, zMin, zMax));
        }

        private static System.Collections.IEnumerator DeleteTrianglesCoroutine(MeshFilter meshFilter, float xMin,
            float xMax, float zMin, float zMax)
        {
            // Reading meshFilter.mesh gives this filter its own copy of the mesh, so the shared
            // asset stays unchanged.
            var mesh = meshFilter.mesh;
            var vertices = mesh.vertices;
            var isVertexMarkedForDeletion = new bool[vertices.Length];

            for (int i = 0; i < vertices.Length; i++)
            {
                // The test is inclusive and works in world X and Z, and Y is ignored, so a vertex
                // on the rectangle's edge counts as inside. Transform positions are read frame by
                // frame, so if the object moves between yields the marks mix old and new
                // positions.
                var worldVertex = meshFilter.transform.TransformPoint(vertices[i]);

                if (worldVertex.x >= xMin && worldVertex.x <= xMax && worldVertex.z >= zMin && worldVertex.z <= zMax)
                {
                    isVertexMarkedForDeletion[i] = true;
                }

                // This pauses after vertices 0, 1000, 2000 and so on, so the first pause happens
                // right after the first vertex.
                if (i % 1000 == 0)
                {
                    yield return null;
                }
            }

            for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
            {
                var newTriangles = new List<int>();

                var triangles = mesh.GetTriangles(subMeshIndex);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // A triangle is dropped if any one of its vertices is marked. The vertices
                    // themselves stay in the mesh; only indices are removed.
                    if (!isVertexMarkedForDeletion[triangles[i]] && !isVertexMarkedForDeletion[triangles[i + 1]] &&
                        !isVertexMarkedForDeletion[triangles[i + 2]])
                    {
                        newTriangles.Add(triangles[i]);
                        newTriangles.Add(triangles[i + 1]);
                        newTriangles.Add(triangles[i + 2]);
                    }

                    // i steps by 3, so i % 3000 pauses once per 1000 triangles, for example at i =
                    // 3000, which is triangle 1000.
                    if (i % 3000 == 0)
                    {
                        yield return null;
                    }
                }

                // Each submesh is written as soon as it is filtered, so between yields earlier
                // submeshes are already trimmed while later ones are not.
                mesh.SetTriangles(newTriangles, subMeshIndex);
            }

            mesh.RecalculateNormals();
        }

        /// <summary>
        /// Groups renderers by world height, merges each group into one single-submesh mesh drawn
        /// with the group's first material, and destroys all the sources. Each combined object is
        /// placed at the group's height, so its vertices hold only the X and Z offsets.
        /// </summary>
        public static List<GameObject> CombineMeshesByY(List<MeshRenderer> meshRenderers)
        {
            if (meshRenderers == null || meshRenderers.Count == 0)
            {
                return null;
            }

            // Group meshes by Y position
            var meshRenderersByY = new Dictionary<float, List<MeshRenderer>>();

            foreach (var meshRenderer in meshRenderers)
            {
                // Heights are rounded to hundredths before being used as keys. For example, 3.456
                // becomes 345.6, then 346, then 3.46, so renderers within about 0.005 of each
                // other share a group.
                float yPosition = Mathf.Round(meshRenderer.transform.position.y * 100) / 100; // Rounding for grouping
                if (!meshRenderersByY.ContainsKey(yPosition))
                {
                    meshRenderersByY[yPosition] = new List<MeshRenderer>();
                }

                meshRenderersByY[yPosition].Add(meshRenderer);
            }

            // Combine each group of meshes into one combined renderer
            var combinedGameObjects = new List<GameObject>();
            foreach (var group in meshRenderersByY)
            {
                var combineInstances = new List<CombineInstance>();

                foreach (var meshRenderer in group.Value)
                {
                    var meshFilter = meshRenderer.gameObject.GetComponent<MeshFilter>();

                    if (meshFilter != null && meshFilter.sharedMesh != null)
                    {
                        // Temporarily set the mesh y to 0.
                        var originalPosition = meshRenderer.transform.position;
                        // Flattening the transform to y = 0 bakes the vertices relative to the
                        // group's level. A renderer at y 3.456 is baked at 0 and then drawn at the
                        // key 3.46, which is 0.004 higher.
                        meshRenderer.transform.position = new Vector3(originalPosition.x, 0, originalPosition.z);

                        CombineInstance combineInstance = new CombineInstance
                        {
                            mesh = meshFilter.sharedMesh,
                            transform = meshRenderer.transform.localToWorldMatrix
                        };
                        combineInstances.Add(combineInstance);

                        // Restore the original position.
                        meshRenderer.transform.position = originalPosition;
                    }

                    // The object is destroyed even if it had no mesh. Because destruction is
                    // deferred to the end of the frame, group.Value[0] is still readable at the
                    // material assignment below.
                    GameObject.Destroy(meshRenderer.gameObject); // Destroy the original mesh
                }

                // A group whose members all lacked meshes produces no object, but its members have
                // still been destroyed.
                if (combineInstances.Count == 0)
                    continue;

                // Create combined GameObject for this group
                GameObject combinedObject = new GameObject("Combined Mesh at height " + group.Key);
                MeshFilter combinedMeshFilter = combinedObject.AddComponent<MeshFilter>();
                MeshRenderer combinedMeshRenderer = combinedObject.AddComponent<MeshRenderer>();

                Mesh combinedMesh = new Mesh();
                // A group of many buildings easily passes 65535 vertices, the 16-bit index limit.
                combinedMesh.indexFormat = IndexFormat.UInt32;
                // Every instance is folded into one submesh, so the whole group draws with a
                // single material.
                combinedMesh.CombineMeshes(combineInstances.ToArray(), true, true);

                combinedMeshFilter.mesh = combinedMesh;
                if (group.Value.Count > 0 && group.Value[0] != null)
                    combinedMeshRenderer.sharedMaterial = group.Value[0].sharedMaterial;

                // Set the position back to its original Y position
                combinedObject.transform.position = new Vector3(0, group.Key, 0);

                combinedGameObjects.Add(combinedObject);
            }

            return combinedGameObjects;
        }

        /// <summary>
        /// Identifies a material by its exact base color and base map texture reference. Two
        /// materials with the same pair share one merged material.
        /// </summary>
        public class MaterialKey
        {
            public MaterialKey(Color color, Texture baseMap)
            {
                Color = color;
                BaseMap = baseMap;
            }

            public Color Color { get; set; }
            public Texture BaseMap { get; set; }

            /// <summary>
            /// Colors must match exactly, float for float, and textures must be the same object.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                var other = (MaterialKey)obj;
                return Color.Equals(other.Color) &&
                       BaseMap == other.BaseMap;
            }

            /// <summary>
            /// Equal keys always give equal hashes. Because both properties can be set, a key
            /// changed after being stored in a dictionary can no longer be found.
            /// </summary>
            public override int GetHashCode()
            {
                return Color.GetHashCode() ^ (BaseMap != null ? BaseMap.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Per-mesh data cached once by GetSourceMesh and reused for every instance of that mesh.
        /// </summary>
        private class SourceMesh
        {
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector2[] uvs;
            /// <summary>
            /// One entry per vertex: white, or the style color for vertices of array submeshes.
            /// </summary>
            public Color32[] colors;
            public Vector2[] slices;   // per-vertex slice (x) and unused v (y)
            /// <summary>
            /// The concatenated original indices of all shown array submeshes; BuildCombinedMesh
            /// offsets them by baseVertex.
            /// </summary>
            public int[] arrayIndices;
            /// <summary>
            /// The indices of each submesh, in submesh order.
            /// </summary>
            public int[][] indices;
        }

        /// <summary>
        /// Merged materials keyed by color and base map. ResetCaches does not clear this, so
        /// materials made by RuntimeMaterials.Lit are reused after a reset.
        /// </summary>
        private static readonly Dictionary<MaterialKey, Material> mergedMaterials = new();
        /// <summary>
        /// Maps each source material to its merged material, skipping the key building on later
        /// lookups.
        /// </summary>
        private static readonly Dictionary<Material, Material> sourceToMerged = new();
        /// <summary>
        /// Keyed by Mesh reference. A mesh edited after its first use is still read from the cached
        /// arrays until ForgetSourceMeshes or ResetCaches runs.
        /// </summary>
        private static readonly Dictionary<Mesh, SourceMesh> sourceMeshes = new();
        /// <summary>
        /// Scratch lists reused by every BuildCombinedMesh call to avoid allocating new ones; they
        /// are cleared at the start of each call.
        /// </summary>
        private static readonly List<Vector3> combineVertices = new();
        private static readonly List<Vector3> combineNormals = new();
        private static readonly List<Vector2> combineUVs = new();
        private static readonly List<Color32> combineColors = new();
        private static readonly List<Vector2> combineSlices = new();

        /// <summary>
        /// Subtracts YOffset from the y of each vertex in place; with YOffset 2, (1, 5, 0) becomes
        /// (1, 3, 0). Each index touches only its own element, so the indices can run in parallel.
        /// </summary>
        [BurstCompile]
        public struct AdjustYVerticesJob : IJobParallelFor
        {
            public NativeArray<Vector3> Vertices;
            public float YOffset;

            public void Execute(int index)
            {
                var vertex = Vertices[index];
                vertex.y -= YOffset;
                Vertices[index] = vertex;
            }
        }

        /// <summary>
        /// The != null test uses Unity's object comparison, so a cached material that has been
        /// destroyed is rebuilt and stored again.
        /// </summary>
        private static Material GetMergedMaterial(MaterialKey key)
        {
            if (mergedMaterials.TryGetValue(key, out var mergedMaterial) && mergedMaterial != null)
                return mergedMaterial;

            mergedMaterial = RuntimeMaterials.Lit(key.Color, key.BaseMap);
            mergedMaterials[key] = mergedMaterial;
            return mergedMaterial;
        }

        /// <summary>
        /// Different source materials with the same base color and base map resolve to the same
        /// merged material, which is what lets their submeshes batch together.
        /// </summary>
        public static Material GetMergedMaterial(Material source)
        {
            if (sourceToMerged.TryGetValue(source, out var mergedMaterial) && mergedMaterial != null)
                return mergedMaterial;

            var baseMap = RuntimeMaterials.GetBaseMap(source);
            mergedMaterial = GetMergedMaterial(new MaterialKey(RuntimeMaterials.GetBaseColor(source), baseMap));
            sourceToMerged[source] = mergedMaterial;
            return mergedMaterial;
        }

        /// <summary>
        /// The styles are read only the first time a mesh is cached. Later calls with other styles
        /// for the same mesh get the first styles' colors and slices.
        /// </summary>
        private static SourceMesh GetSourceMesh(Mesh mesh, SubmeshStyle[] styles)
        {
            if (sourceMeshes.TryGetValue(mesh, out var cached))
                return cached;

            cached = new SourceMesh
            {
                vertices = mesh.vertices
            };

            var normals = mesh.normals;
            var uvs = mesh.uv;
            // Normals or UVs whose count differs from the vertex count are stored as null, and
            // BuildCombinedMesh then uses Vector3.up and Vector2.zero instead.
            cached.normals = normals.Length == cached.vertices.Length ? normals : null;
            cached.uvs = uvs.Length == cached.vertices.Length ? uvs : null;

            cached.indices = new int[mesh.subMeshCount][];
            for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
                cached.indices[subMeshIndex] = mesh.GetIndices(subMeshIndex);

            // Slices ride each vertex as its index and the array shader looks them up.
            cached.colors = new Color32[cached.vertices.Length];
            cached.slices = new Vector2[cached.vertices.Length];
            for (int vertex = 0; vertex < cached.colors.Length; vertex++)
                cached.colors[vertex] = new Color32(255, 255, 255, 255);

            var arrayIndices = new List<int>();
            // With no styles, or fewer styles than submeshes, only the submeshes that have a style
            // can use the texture array.
            var slicedUpTo = styles == null ? 0 : Mathf.Min(styles.Length, cached.indices.Length);
            for (int subMeshIndex = 0; subMeshIndex < slicedUpTo; subMeshIndex++)
            {
                if (!styles[subMeshIndex].UsesArray || CityTextureArray.IsHiddenSlice(styles[subMeshIndex].slice))
                    continue; // classic submeshes keep white vertex colors

                // A vertex shared by two array submeshes takes the color and slice of the later
                // one.
                foreach (var vertex in cached.indices[subMeshIndex])
                {
                    cached.colors[vertex] = styles[subMeshIndex].color;
                    cached.slices[vertex] = new Vector2(styles[subMeshIndex].slice, 0f);
                }
                // A hidden array slice is skipped above, so its indices never reach arrayIndices.
                // BuildCombinedMesh also skips every array-styled submesh in its per-material
                // loop, so hidden slices are not drawn at all.
                arrayIndices.AddRange(cached.indices[subMeshIndex]);
            }
            cached.arrayIndices = arrayIndices.ToArray();

            sourceMeshes[mesh] = cached;
            return cached;
        }

        /// <summary>
        /// Clears only the geometry cache; the material caches are kept.
        /// </summary>
        public static void ForgetSourceMeshes() => sourceMeshes.Clear();

        public static void ResetCaches()
        {
            sourceMeshes.Clear();
            sourceToMerged.Clear();
        }

        /// <summary>
        /// Unity treats render queues above 2500 as transparent, for example the Transparent queue
        /// at 3000.
        /// </summary>
        private static bool IsTransparent(Material material) => material.renderQueue > 2500;

        /// <summary>
        /// A mesh to bake: materials and optional styles are indexed by submesh, and matrix takes
        /// its vertices into the combined mesh's space.
        /// </summary>
        public struct MeshInstance
        {
            public Mesh mesh;
            public Material[] materials;
            public SubmeshStyle[] styles;
            public Matrix4x4 matrix;
        }

        /// <summary>
        /// Rebuilds target from the instances and fills materials so that submesh i draws with
        /// materials[i]. Each instance's vertices are transformed and appended, and its indices are
        /// offset by the vertex count before it: for two instances of a 100-vertex mesh, the
        /// second's index 0 becomes 100. Indices are grouped per material across all instances.
        /// With no usable instances, target ends up empty with no submeshes.
        /// </summary>
        public static void BuildCombinedMesh(List<MeshInstance> instances, Mesh target,
            List<Material> materials)
        {
            combineVertices.Clear();
            combineNormals.Clear();
            combineUVs.Clear();
            combineColors.Clear();
            combineSlices.Clear();
            materials.Clear();

            var indicesByMaterial = new Dictionary<Material, List<int>>();

            foreach (var instance in instances)
            {
                if (instance.mesh == null || instance.materials == null)
                    continue;

                var source = GetSourceMesh(instance.mesh, instance.styles);
                var matrix = instance.matrix;
                // The inverse transpose keeps normals perpendicular under non-uniform scale. For a
                // scale of (2, 1, 1), a normal (1, 1, 0) becomes (0.5, 1, 0) before normalizing.
                var normalMatrix = matrix.inverse.transpose;

                var baseVertex = combineVertices.Count;
                for (int vertex = 0; vertex < source.vertices.Length; vertex++)
                {
                    combineVertices.Add(matrix.MultiplyPoint3x4(source.vertices[vertex]));
                    combineNormals.Add(
                        source.normals != null ? normalMatrix.MultiplyVector(source.normals[vertex]).normalized : Vector3.up);
                    combineUVs.Add(source.uvs != null ? source.uvs[vertex] : Vector2.zero);
                }

                // The cached colors and slices have one entry per vertex, so adding them whole
                // keeps them aligned with the vertices just added.
                combineColors.AddRange(source.colors);
                combineSlices.AddRange(source.slices);

                // Array slices batch among themselves under one material.
                if (source.arrayIndices.Length > 0)
                {
                    // Every instance passes the same CityTextureArray.Material, so all array
                    // triangles from all meshes end up in one submesh.
                    AddIndices(indicesByMaterial, materials, CityTextureArray.Material,
                        source.arrayIndices, baseVertex);
                }

                // Submeshes without a material, or with a null one, add no triangles, though their
                // vertices are still added above.
                var indexedSubMeshes = Mathf.Min(source.indices.Length, instance.materials.Length);
                for (int subMeshIndex = 0; subMeshIndex < indexedSubMeshes; subMeshIndex++)
                {
                    var material = instance.materials[subMeshIndex];
                    if (material == null)
                        continue;

                    if (instance.styles != null && subMeshIndex < instance.styles.Length &&
                        instance.styles[subMeshIndex].UsesArray)
                        continue; // already handled by the array fast path above

                    // Transparent materials are used as they are; opaque ones are replaced by the
                    // shared merged material for their color and map.
                    var merged = IsTransparent(material) ? material : GetMergedMaterial(material);
                    AddIndices(indicesByMaterial, materials, merged, source.indices[subMeshIndex], baseVertex);
                }
            }

            // Clear comes first so that changing the index format and vertex arrays does not clash
            // with the old data. 65536 or more vertices need 32-bit indices.
            target.Clear();
            target.indexFormat = combineVertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            target.SetVertices(combineVertices);
            target.SetNormals(combineNormals);
            target.SetUVs(0, combineUVs);
            target.SetUVs(1, combineSlices);
            target.SetColors(combineColors);
            // Every material in the list has an index list, because AddIndices always adds both
            // together.
            target.subMeshCount = materials.Count;
            // Bounds are not computed per submesh; they are computed once below.
            for (int subMeshIndex = 0; subMeshIndex < materials.Count; subMeshIndex++)
                target.SetIndices(indicesByMaterial[materials[subMeshIndex]], MeshTopology.Triangles, subMeshIndex,
                    false);

            target.RecalculateBounds();
        }

        /// <summary>
        /// The first time a material is seen, it is appended to materials, so the submesh order
        /// follows the order in which materials are first used. With baseVertex 100, source indices
        /// 0, 1, 2 are stored as 100, 101, 102.
        /// </summary>
        private static void AddIndices(Dictionary<Material, List<int>> indicesByMaterial,
            List<Material> materials, Material material, int[] sourceIndices, int baseVertex)
        {
            if (!indicesByMaterial.TryGetValue(material, out var materialIndices))
            {
                materialIndices = new List<int>();
                indicesByMaterial[material] = materialIndices;
                materials.Add(material);
            }

            for (int i = 0; i < sourceIndices.Length; i++)
                materialIndices.Add(sourceIndices[i] + baseVertex);
        }

        /// <summary>
        /// Merges the submeshes of the renderer's shared mesh that share a base color and base map,
        /// and replaces every material with its merged one, including transparent ones. The shared
        /// mesh is changed in place, so every renderer using it is affected. The renderer needs at
        /// least one material per submesh. For example, submeshes red, blue, red become two
        /// submeshes: the indices of 0 and 2 together, and those of 1.
        /// </summary>
        public static void CombineSubmeshesByMaterial(MeshRenderer meshRenderer)
        {
            var meshFilter = meshRenderer.GetComponent<MeshFilter>();
            if (meshFilter == null || meshRenderer == null || meshFilter.sharedMesh == null)
            {
                Debug.LogError("MeshFilter or MeshRenderer not found, or Mesh is null.");
                return;
            }

            var mesh = meshFilter.sharedMesh;
            var materials = meshRenderer.sharedMaterials;
            var uniqueMaterials = new Dictionary<MaterialKey, List<int>>();

            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                var material = materials[i];
                var color = RuntimeMaterials.GetBaseColor(material);
                var baseMap = RuntimeMaterials.GetBaseMap(material);
                var key = new MaterialKey(color, baseMap);

                if (!uniqueMaterials.ContainsKey(key))
                {
                    uniqueMaterials[key] = new List<int>();
                }

                uniqueMaterials[key].Add(i);
            }

            var newMaterials = new List<Material>();
            var newIndices = new List<List<int>>();

            foreach (var entry in uniqueMaterials)
            {
                var mergedTriangles = new List<int>();
                foreach (int index in entry.Value)
                {
                    // Indices are read before the submesh count is reduced below, which would
                    // otherwise discard the higher submeshes first.
                    mergedTriangles.AddRange(mesh.GetIndices(index));
                }

                newIndices.Add(mergedTriangles);
                // Each merged submesh takes the cached merged material for its key.
                newMaterials.Add(GetMergedMaterial(entry.Key));
            }

            // Update the mesh with new sub-meshes
            mesh.subMeshCount = newIndices.Count;
            for (int i = 0; i < newIndices.Count; i++)
            {
                mesh.SetIndices(newIndices[i].ToArray(), MeshTopology.Triangles, i);
            }

            // Update the materials
            meshRenderer.sharedMaterials = newMaterials.ToArray();
        }

        /// <summary>
        /// Removes the same triangles as DeleteTrianglesWithinBounds — any triangle with a vertex
        /// inside the inclusive world-space XZ rectangle — but all within one call, using Burst
        /// jobs. It works on the filter's own mesh copy, and the vertices stay in the mesh.
        /// </summary>
        public static void ModifyMesh(MeshFilter meshFilter, float xMin, float xMax, float zMin, float zMax)
        {
            var mesh = meshFilter.mesh;
            var vertices = mesh.vertices;

            // TempJob allocations must be disposed of soon after use; these are released at the
            // end of the method, and the per-submesh arrays at the end of each loop pass.
            NativeArray<Vector3> nativeVertices = new NativeArray<Vector3>(vertices, Allocator.TempJob);
            NativeArray<bool> isVertexMarkedForDeletion = new NativeArray<bool>(vertices.Length, Allocator.TempJob);

            var markVertices = new MarkVerticesJob
            {
                vertices = nativeVertices,
                isVertexMarkedForDeletion = isVertexMarkedForDeletion,
                localToWorldMatrix = meshFilter.transform.localToWorldMatrix,
                xMin = xMin,
                xMax = xMax,
                zMin = zMin,
                zMax = zMax
            };

            // Complete blocks until the marks are written, since the filter jobs read them next.
            JobHandle markHandle = markVertices.Schedule(vertices.Length, 64);
            markHandle.Complete();

            for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
            {
                int[] triangles = mesh.GetTriangles(subMeshIndex);

                NativeArray<int> nativeTriangles = new NativeArray<int>(triangles, Allocator.TempJob);
                NativeArray<int> newTriangles = new NativeArray<int>(triangles.Length, Allocator.TempJob);
                // One flag per triangle, so the main thread can compact the kept triangles in
                // their original order.
                NativeArray<int> keptFlags = new NativeArray<int>(triangles.Length / 3, Allocator.TempJob);

                var filterTriangles = new FilterTrianglesJob
                {
                    isVertexMarkedForDeletion = isVertexMarkedForDeletion,
                    triangles = nativeTriangles,
                    newTriangles = newTriangles,
                    keptFlags = keptFlags
                };

                // One job index per triangle, with batches of 64.
                JobHandle filterHandle = filterTriangles.Schedule(triangles.Length / 3, 64);
                filterHandle.Complete();

                List<int> updatedTriangles = new List<int>();
                // For example, flags [1, 0, 1] keep triangles 0 and 2, copying indices 0–2 and
                // 6–8.
                for (int i = 0; i < keptFlags.Length; i++)
                {
                    if (keptFlags[i] == 1)
                    {
                        int index = i * 3;
                        updatedTriangles.Add(newTriangles[index]);
                        updatedTriangles.Add(newTriangles[index + 1]);
                        updatedTriangles.Add(newTriangles[index + 2]);
                    }
                }

                mesh.SetTriangles(updatedTriangles.ToArray(), subMeshIndex);

                nativeTriangles.Dispose();
                newTriangles.Dispose();
                keptFlags.Dispose();
            }

            nativeVertices.Dispose();
            isVertexMarkedForDeletion.Dispose();

            mesh.RecalculateNormals();
        }

        /// <summary>
        /// Marks each vertex whose world X and Z lie inside the inclusive rectangle; Y is ignored.
        /// Each index writes only its own flag.
        /// </summary>
        [BurstCompile]
        struct MarkVerticesJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Vector3> vertices;
            public NativeArray<bool> isVertexMarkedForDeletion;
            [ReadOnly] public Matrix4x4 localToWorldMatrix;
            [ReadOnly] public float xMin;
            [ReadOnly] public float xMax;
            [ReadOnly] public float zMin;
            [ReadOnly] public float zMax;

            public void Execute(int index)
            {
                Vector3 worldVertex = localToWorldMatrix.MultiplyPoint3x4(vertices[index]);
                isVertexMarkedForDeletion[index] = worldVertex.x >= xMin && worldVertex.x <= xMax && worldVertex.z >= zMin && worldVertex.z <= zMax;
            }
        }

        /// <summary>
        /// Handles one triangle per job index: it copies the triangle and sets its flag to 1 when
        /// none of its vertices is marked, and sets the flag to 0 otherwise.
        /// </summary>
        [BurstCompile]
        struct FilterTrianglesJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<bool> isVertexMarkedForDeletion;
            [ReadOnly] public NativeArray<int> triangles;
            // Written at three indices for each job index.
            [NativeDisableParallelForRestriction] public NativeArray<int> newTriangles;
            public NativeArray<int> keptFlags;

            public void Execute(int index)
            {
                int start = index * 3;
                // This checks that start + 2 is in range; with a length of 9, start 6 is below 7,
                // so the last triangle is still read.
                if (start < triangles.Length - 2 &&
                    !isVertexMarkedForDeletion[triangles[start]] &&
                    !isVertexMarkedForDeletion[triangles[start + 1]] &&
                    !isVertexMarkedForDeletion[triangles[start + 2]])
                {
                    newTriangles[start] = triangles[start];
                    newTriangles[start + 1] = triangles[start + 1];
                    newTriangles[start + 2] = triangles[start + 2];
                    keptFlags[index] = 1;
                }
                else
                {
                    keptFlags[index] = 0;
                }
            }
        }
    }
}
