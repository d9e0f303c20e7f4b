using System.Collections.Generic;
using UnityEngine;

namespace VRopter.World {
    public static class FxDraw {
        static readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
        static readonly Dictionary<int, List<Matrix4x4>> batches = new Dictionary<int, List<Matrix4x4>>();
        static readonly List<Matrix4x4> chunk = new List<Matrix4x4>(1023);
        static Mesh quad;
        static Driver driver;


        // Drop every queued instance without flushing. Playing → title swaps the whole scene graph out
        // from under us, so anything queued this frame has to be thrown away by hand.
        public static void Reset() {
            foreach (List<Matrix4x4> v in batches.Values) v.Clear();
            // Destroying the driver stops flushing until the next Batch call recreates it.
            if (driver != null) Object.Destroy(driver.gameObject);
            driver = null;
        }

        static Mesh Quad {
            get {
                if (quad != null) return quad;
                quad = new Mesh(); quad.name = "FxQuad";
                quad.vertices  = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
                quad.triangles = new[] { 0,2,1, 0,3,2, 0,1,2, 0,2,3 };       // both windings — the material still decides whether back faces draw
                quad.uv        = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) };
                quad.normals   = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                quad.RecalculateBounds();
                quad.bounds    = new Bounds(Vector3.zero, Vector3.one * 2f);  // RenderMeshInstanced frustum-culls off this; auto-bounds would cull per instance
                return quad;
            }
        }

        // The one material every emissive herd draws through. Index is a palette record (low 8 bits pick the colour),
        // or 16777216+id for an indexed 8-bit art image.
        public static Material MaterialFor(int paletteIndex) {
            // A cached entry whose material has been destroyed reads as null here and is rebuilt.
            if (materials.TryGetValue(paletteIndex, out Material m) && m != null) return m;
            // Art-image keys bypass the palette lookup entirely and never reach the clut clamp
            // below.
            if (paletteIndex >= Speckles.ArtKey) return materials[paletteIndex] = Speckles.MaterialFor(paletteIndex);
            Color[] clut = VRopter2K.MAX.MAX.colors;
            // *colors lacks the full 256-record screen palette (a shelled install for instance) — clamping into it would tint every
            // title logo and flame and debug line the same swatch, so recolour through VRopter.UI.OriginalArt's shared palette
            // instead, keyed apart from the plain index.
            if (clut == null || clut.Length < 256) {
                // Setting bit 16 keeps fallback-palette materials apart from real-palette ones
                // under the same index, so a later load of a full palette is not shadowed by them.
                int fkey = paletteIndex | 65536;
                if (materials.TryGetValue(fkey, out Material f) && f != null) return f;
                return materials[fkey] = MakeMaterial(VRopter.UI.OriginalArt.PaletteColor(paletteIndex));
            }
            // Only the low 8 bits select the colour, so indices 5 and 261 share a colour yet still
            // get separate cached materials.
            return materials[paletteIndex] = MakeMaterial(clut[paletteIndex & 255]);
        }

        static Material MakeMaterial(Color c) {
            Material m = RuntimeMaterials.Unlit("HDRP/UnlitOpaque", "FxDraw");
            // HDRP/Unlit colour property is _UnlitColor (legacy _Color also bound for BIRP)
            m.SetColor("_UnlitColor", c); m.SetColor("_Color", c);
            // GPU instancing so each queue draws in as few calls as possible
            m.enableInstancing = true;
            return m;
        }

        static void Ensure() {
            // The driver is created lazily by the first queued draw and survives scene loads, so
            // Flush keeps running until Reset destroys it.
            if (driver != null) return;
            GameObject go = new GameObject("FxDraw");
            Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
        }

        static List<Matrix4x4> Batch(int palette) {
            Ensure();
            if (!batches.TryGetValue(palette, out List<Matrix4x4> list)) batches[palette] = list = new List<Matrix4x4>();
            return list;
        }

        static Camera Cam => Camera.main;

        // Screen-locked billboard (the quad takes the main camera's rotation).
        public static void Sprite(Vector3 world, float worldSize, int palette) {
            // Zero or negative sizes are dropped instead of producing a flipped or degenerate
            // quad.
            Camera cam = Cam; if (cam == null || worldSize <= 0) return;
            Batch(palette).Add(Matrix4x4.TRS(world, cam.transform.rotation, new Vector3(worldSize, worldSize, 1f)));
        }

        /// <summary>
        /// Same as Sprite, but the key goes straight to MaterialFor, so it may be an art-image or
        /// fallback key instead of a palette index.
        /// </summary>
        public static void SpriteKeyed(Vector3 world, float worldSize, int key) {
            Camera cam = Cam; if (cam == null || worldSize <= 0) return;
            Batch(key).Add(Matrix4x4.TRS(world, cam.transform.rotation, new Vector3(worldSize, worldSize, 1f)));
        }

        // A stretched beam from a to b, worldWidth across. The quad's plane is chosen to contain the view ray — the longest axis of
        // a streak is perpendicular to the view, so a bare camera billboard would sit edge-on to it and the trail would vanish; this
        // keeps both axes across and stays continuous as the camera rolls.
        public static void Streak(Vector3 a, Vector3 b, float worldWidth, int palette) {
            Camera cam = Cam; if (cam == null) return;
            Vector3 axis = b - a;
            float len = axis.magnitude;
            // Below 1e-5 the axis cannot be normalised, so a zero-length streak falls back to a
            // square sprite of the beam's width.
            if (len < 1e-5f) { Sprite(a, worldWidth, palette); return; }   // the head has landed where the tail began — draw a plain sprite there
            Vector3 mid = (a + b) * 0.5f;
            Vector3 viewDir = (cam.transform.position - mid).normalized;
            Vector3 norm = axis / len;
            // Cross of (axis × view) with axis gives the direction across the beam that lies in
            // the plane of axis and view ray. When the beam points straight at the camera it
            // collapses to zero.
            Vector3 width = Vector3.Cross(Vector3.Cross(norm, viewDir), norm);
            if (width.sqrMagnitude < 1e-8f) width = viewDir;                              // viewer sitting on the axis
            // LookRotation puts local up along the beam and faces the quad toward the viewer;
            // scale y by len because the quad spans −0.5 to 0.5, so a 10-unit beam gets y scale 10
            // centred on mid.
            Batch(palette).Add(Matrix4x4.TRS(mid, Quaternion.LookRotation(-width, norm), new Vector3(worldWidth, len, 1f)));
        }

        // A whole 3D object mesh at a live position and heading. Not batched:
        // one RenderMesh per submesh that has a material.
        public static void Model(string name, Vector3 world, Quaternion rotation, float scale = 1f) {
            if (!VRopter2K.MAX.MAX.objectsDict.TryGetValue(name, out VRopter2K.MAX.MAX.MeshAndMaterials mam)) return;
            if (mam.mesh == null || mam.materials == null) return;
            Matrix4x4 local = Matrix4x4.TRS(world, rotation, Vector3.one * scale);
            // Submeshes without a matching material slot are skipped rather than indexed past the
            // array.
            int subs = Mathf.Min(mam.mesh.subMeshCount, mam.materials.Length);
            for (int s = 0; s < subs; s++) {
                if (mam.materials[s] == null) continue;
                RenderParams rp = new RenderParams(mam.materials[s]) {
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off
                };
                Graphics.RenderMesh(in rp, mam.mesh, s, local);
            }
        }

        // Render everything queued this frame, then empty the queues. Called once, from LateUpdate on a driver object whose
        // execution order is pinned to 1000.
        static void Flush() {
            // The quad is built on first flush and kept for the life of the process.
            Mesh q = Quad;
            foreach (KeyValuePair<int, List<Matrix4x4>> kv in batches) {
                List<Matrix4x4> list = kv.Value;
                if (list.Count == 0) continue;
                Material mat = MaterialFor(kv.Key);
                RenderParams rp = new RenderParams(mat) {
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,    // emissive.
                    receiveShadows = false
                };
                // Lists longer than 1023 are drawn in slices; 2500 instances become three calls of
                // 1023, 1023 and 454.
                for (int i = 0; i < list.Count; i += 1023) {                          // RenderMeshInstanced hard cap is 1023
                    chunk.Clear();
                    // chunk is reused across every slice and key, so it must be cleared first and
                    // never held past the call.
                    for (int j = i; j < list.Count && j < i + 1023; j++) chunk.Add(list[j]);
                    Graphics.RenderMeshInstanced(rp, q, 0, chunk);
                }
                // Cleared, not removed, so each palette keeps its list capacity for the next
                // frame.
                list.Clear();
            }
        }

        [DefaultExecutionOrder(1000)]
        internal sealed class Driver : MonoBehaviour {
            void LateUpdate() => Flush();
        }
    }
}
