using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Color = UnityEngine.Color;
using VRopter2K.LorroliaBMP;
using VRopter2K.MAX;

namespace VRopter.World
{
    /// <summary>The theater's film, played for real from mp4s in the game's movies folder.</summary>
    public class TheaterVideo : MonoBehaviour
    {
        const int TheaterBuilding = 182;
        const int ScreenPage = 2, ScreenCell = 1;

        const int LongSide = 512;           // The longer side of the film's texture – each screen keeps its shape.
        const float HearLevels = 2f;
        const float EdgeFade = 32f;         // Units beyond a screen's zone over which the sound fades to nothing.
        const float FlatReach = 1000f;      // Full volume within.
        const int MaxFailures = 8;

        public static string Folder => Path.Combine(Path.GetDirectoryName(Application.dataPath), "movies");

        public static List<string> FindFiles()
        {
            var found = new List<string>();
            if (!Directory.Exists(Folder)) return found;
            foreach (string file in Directory.GetFiles(Folder))
                if (string.Equals(Path.GetExtension(file), ".mp4", StringComparison.OrdinalIgnoreCase)) found.Add(file);
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        }

        readonly List<string> files = new List<string>();
        readonly List<GameObject> screens = new List<GameObject>();
        readonly List<Vector3> screenCentres = new List<Vector3>();
        readonly List<HearZone> zones = new List<HearZone>();
        int current = -1, failures;
        bool running;
        bool pausedForGame;

        // The ground a screen's building covers, and the height of its ground floor.
        struct HearZone { public float minX, maxX, minZ, maxZ, groundY; }

        UnityEngine.Video.VideoPlayer player;
        AudioSource sound;
        RenderTexture target;
        Material material;

        public bool Running => running;

        public bool Begin(List<string> mp4s)
        {
            // An empty list keeps the files of a film still running.
            if (mp4s.Count == 0) return false;
            files.Clear();
            files.AddRange(mp4s);
            if (screens.Count == 0) BuildScreens();
            if (screens.Count == 0) return false;
            // Screens hidden by HideScreens show the film again.
            foreach (GameObject screen in screens) if (screen != null) screen.SetActive(true);
            if (player == null) CreatePlayer();
            failures = 0;
            running = true;
            PlayRandom();
            return true;
        }

        /// Stops the film and hides its screens.
        public void HideScreens()
        {
            Pause();
            foreach (GameObject screen in screens) if (screen != null) screen.SetActive(false);
        }

        public void Pause()
        {
            running = false;
            if (player != null && player.isPlaying) player.Pause();
        }

        void CreatePlayer()
        {
            Vector2 aspect = ScreenSize();
            // Keeps the screen's shape with the long side at 512; e.g. a 2 by 1 screen gives 512
            // by 256, with a floor of 16.
            int w = aspect.x >= aspect.y ? LongSide : Mathf.Max(16, Mathf.RoundToInt(LongSide * aspect.x / aspect.y));
            int h = aspect.x >= aspect.y ? Mathf.Max(16, Mathf.RoundToInt(LongSide * aspect.y / aspect.x)) : LongSide;
            target = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "Theater video" };
            target.Create();
            // The material exists only after BuildScreens, which Begin always runs before this.
            material.SetTexture(RuntimeMaterials.BaseColorMap, target);

            sound = gameObject.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            // Full volume up to 1000 units; the loudness that follows the listener's place is set
            // each frame in Update.
            AudioFalloff.Apply(sound, FlatReach, 2000f, SoundCategory.Theater);
            // No Doppler shift, since the source jumps between screen centres when the nearest
            // screen changes.
            sound.dopplerLevel = 0f;

            player = gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();
            player.playOnAwake = false;
            // Not looping: loopPointReached instead chooses another file at random.
            player.isLooping = false;
            player.skipOnDrop = true;
            player.source = UnityEngine.Video.VideoSource.Url;
            player.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
            player.targetTexture = target;
            player.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;
            player.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.AudioSource;
            player.controlledAudioTrackCount = 1;
            player.EnableAudioTrack(0, true);
            player.SetTargetAudioSource(0, sound);

            // These handlers check running so that a paused or hidden film does not start itself
            // again.
            player.loopPointReached += _ => { if (running) PlayRandom(); };
            player.prepareCompleted += p => { if (running) p.Play(); };
            player.errorReceived += (p, message) =>
            {
                Debug.LogWarning("TheaterVideo: " + p.url + ": " + message);
                // Stops retrying after 8 errors since the last Begin, so a folder of broken files
                // does not loop for ever.
                if (running && ++failures < MaxFailures) PlayRandom();
            };
        }

        void PlayRandom()
        {
            // Picks from all files but the current one: draw from one fewer and step past current.
            // With 3 files and current 1, a draw of 1 becomes 2. The first pick, with no current,
            // draws from all.
            int next = files.Count == 1 ? 0 : UnityEngine.Random.Range(0, current >= 0 ? files.Count - 1 : files.Count);
            if (files.Count > 1 && current >= 0 && next >= current) next++;
            current = next;
            // Stop then Prepare; playback begins in prepareCompleted, not here.
            player.Stop();
            ClearTarget();
            player.url = files[current];
            player.Prepare();
        }

        // Blank between pieces, rather than the previous one frozen behind the next.
        void ClearTarget()
        {
            RenderTexture old = RenderTexture.active;
            // GL.Clear acts on the active render texture, so the target is made active and the old
            // one put back after.
            RenderTexture.active = target;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = old;
        }

        void Update()
        {
            if (player == null) return;

            // The film holds while the game is paused.
            bool frozen = Time.timeScale == 0f;
            if (frozen && !pausedForGame && player.isPlaying) { player.Pause(); pausedForGame = true; }
            else if (!frozen && pausedForGame) { pausedForGame = false; if (running) player.Play(); }

            if (screenCentres.Count == 0) return;

            // Whichever screen you are sitting nearest to, and how near you are to it.
            Vector3 ear = SimSpace.FromWorld(PlayerAudioListener.Position);
            // Starts below any gain, so some screen is always picked even when every gain is
            // negative.
            float best = -1f; int pick = 0;
            for (int i = 0; i < screenCentres.Count; i++)
            {
                float gain = Gain(zones[i], ear);
                if (gain > best) { best = gain; pick = i; }
            }
            sound.transform.position = screenCentres[pick];
            // Gain goes negative past the fade distance; it is clamped to silence.
            sound.volume = Mathf.Max(best, 0f);
        }

        static float Gain(HearZone z, Vector3 ear)
        {
            // Distance outside the building's rectangle on the ground; zero anywhere inside it.
            float horizontal = Mathf.Max(Mathf.Max(z.minX - ear.x, ear.x - z.maxX), Mathf.Max(z.minZ - ear.z, ear.z - z.maxZ), 0f);
            const float StoreyUnits = 64f;                                    // One storey.
            float vertical = Mathf.Max(ear.y - z.groundY - StoreyUnits, 0f);  // Up to one storey above the ground costs nothing.
            // Falls linearly from 1 at the zone's edge to 0 at 32 units out; e.g. 16 units away
            // gives 0.5.
            return 1f - Mathf.Max(horizontal, vertical) / EdgeFade;
        }

        /// Every quad the game's own mesh gives its screens, copied and nudged slightly outward so the film draws over them.
        void BuildScreens()
        {
            XBLD xbld = SimSpace.Xbld;
            if (xbld == null) return;
            int slice = CityTextureArray.SliceFor(ScreenPage, ScreenCell);
            // The push outward grows with the grid's scale so the film stays just in front of the
            // city's own screen.
            float nudge = (SimSpace.Grid != null ? SimSpace.Grid.lossyScale.x : 1f) * 0.004f;
            material = RuntimeMaterials.Lit(Color.white, null);
            material.name = "Theater video";

            for (int x = 0; x < 128; x++)
            for (int y = 0; y < 128; y++)
            {
                XBLD.Placement p = xbld.placements[x, y];
                // Only anchors of theater buildings whose model has mesh data and styles are used.
                if (!p.exists || p.tileByte != TheaterBuilding || !MAX.objectsDict.TryGetValue(MAX.objectIndiceNames[p.model], out MAX.MeshAndMaterials group) || group.styles == null) continue;
                // Only sub-meshes textured with the screen slice become film screens.
                for (int sub = 0; sub < group.styles.Length && sub < group.mesh.subMeshCount; sub++)
                {
                    if (group.styles[sub].slice != slice) continue;
                    Mesh mesh = FaceMesh(group.mesh, sub, xbld.PlacementMatrix(p), nudge, out Vector3 centre);
                    if (mesh == null) continue;
                    GameObject screen = new GameObject($"Theater screen {x},{y}", typeof(MeshFilter), typeof(MeshRenderer));
                    screen.transform.SetParent(xbld.BuildingsRoot, false);
                    screen.GetComponent<MeshFilter>().sharedMesh = mesh;
                    screen.GetComponent<MeshRenderer>().sharedMaterial = material;
                    screens.Add(screen);
                    // The mesh is in BuildingsRoot's space; the sound goes to the world point.
                    screenCentres.Add(xbld.BuildingsRoot.TransformPoint(centre));
                    // Lists screens, screenCentres and zones grow together, so one index names the
                    // same screen in all three.
                    zones.Add(Zone(xbld, x, y, p));
                }
            }
        }

        /// The ground covered by the building anchored here, and its ground height.
        static HearZone Zone(XBLD xbld, int ax, int ay, XBLD.Placement p)
        {
            int x0 = ax, x1 = ax, y0 = ay, y1 = ay;
            // Searches up to 8 tiles back for tiles belonging to this anchor, so the zone grows
            // only toward lower x and y.
            for (int x = Mathf.Max(ax - 8, 0); x <= ax; x++)
                for (int y = Mathf.Max(ay - 8, 0); y <= ay; y++)
                    if (xbld.TryGetBuildingAt(x, y, out Vector2Int key) && key.x == ax && key.y == ay)
                    {
                        x0 = Mathf.Min(x0, x); y0 = Mathf.Min(y0, y);
                    }
            const float chunk = 64f;
            return new HearZone
            {
                minX = y0 * chunk, maxX = (y1 + 1) * chunk,
                minZ = x0 * chunk, maxZ = (x1 + 1) * chunk,
                groundY = SimSpace.FromWorld(xbld.GetObjectPosition(ax, ay)).y
            };
        }

        /// One textured piece of the city's own screen mesh, placed as the city places itself, and nudged outward along its face.
        static Mesh FaceMesh(Mesh source, int submesh, Matrix4x4 matrix, float nudge, out Vector3 centre)
        {
            centre = Vector3.zero;
            int[] sourceTriangles = source.GetTriangles(submesh);
            if (sourceTriangles.Length < 3) return null;
            Vector3[] v = source.vertices;
            Vector2[] uv = source.uv;
            // Vertices are unshared, three per triangle, so each keeps its own uv after being
            // pulled out of the source.
            var vertices = new Vector3[sourceTriangles.Length];
            var texture = new Vector2[sourceTriangles.Length];
            var triangles = new int[sourceTriangles.Length];
            for (int i = 0; i < sourceTriangles.Length; i++)
            {
                vertices[i] = matrix.MultiplyPoint3x4(v[sourceTriangles[i]]);
                texture[i] = uv.Length != 0 ? uv[sourceTriangles[i]] : Vector2.zero;
                triangles[i] = i;
            }
            // The face normal of the first triangle is used for the whole piece, which assumes it
            // is flat.
            Vector3 outward = Vector3.Cross(vertices[1] - vertices[0], vertices[2] - vertices[0]).normalized;
            for (int i = 0; i < vertices.Length; i++) { vertices[i] += outward * nudge; centre += vertices[i]; }
            centre /= vertices.Length;
            var mesh = new Mesh { name = "Theater screen", vertices = vertices, uv = texture, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// Width and height of a screen, in the picture's own units, from its mesh – so the film is never stretched out of shape.
        Vector2 ScreenSize()
        {
            // Returns 1 by 1, a square, when no screen or no usable measure is found.
            if (screens.Count == 0) return Vector2.one;
            Mesh mesh = screens[0].GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            float width = 0f, height = 0f;
            for (int i = 0; i < v.Length; i++)
                for (int j = i + 1; j < v.Length; j++)
                {
                    Vector2 du = uv[j] - uv[i];
                    float dm = (v[j] - v[i]).magnitude;
                    // Pairs of vertices that differ mostly along u measure width per unit of u;
                    // the same along v gives height.
                    if (Mathf.Abs(du.x) > 0.5f && Mathf.Abs(du.y) < 0.05f) width = Mathf.Max(width, dm / Mathf.Abs(du.x));
                    if (Mathf.Abs(du.y) > 0.5f && Mathf.Abs(du.x) < 0.05f) height = Mathf.Max(height, dm / Mathf.Abs(du.y));
                }
            return width > 0f && height > 0f ? new Vector2(width, height) : Vector2.one;
        }

        void OnDestroy()
        {
            running = false;
            foreach (GameObject screen in screens)
                if (screen != null) { Destroy(screen.GetComponent<MeshFilter>().sharedMesh); Destroy(screen); }
            if (material != null) Destroy(material);
            if (target != null) { target.Release(); Destroy(target); }
        }
    }
}
