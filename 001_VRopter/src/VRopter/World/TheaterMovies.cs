using System;
using System.Collections.Generic;
using System.IO;
using Smacker;
using UnityEngine;
using VRopter2K.LorroliaBMP;
using VRopter2K.MAX;
using VRopter.Menus;

namespace VRopter.World
{
    /// Re-render the theater's own screens as the cheat's movie.
    public class TheaterMovies : MonoBehaviour
    {
        /// <summary>
        /// Starts on, so a city with a theater shows films by day until the option is toggled off.
        /// </summary>
        public static bool CheatOn = true;

        /// <summary>
        /// Statics survive a play session when domain reload is off; this puts them back before any
        /// scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { CheatOn = true; instance = null; }

        /// <summary>
        /// Runs after each scene load; the menu scene gets no instance, and an existing one is
        /// never duplicated.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (GameFlow.InMenu) return;
            if (FindAnyObjectByType<TheaterMovies>() != null) return;
            new GameObject("Theater Movies").AddComponent<TheaterMovies>();
        }

        /// <summary>
        /// Flips the option and, when an instance exists, starts or stops playback to match;
        /// returns the new state.
        /// </summary>
        public static bool ToggleCheat()
        {
            CheatOn = !CheatOn;
            if (instance != null) { if (CheatOn) instance.Begin(); else instance.Stop(); }
            return CheatOn;
        }

        /// Shows the photo in place of the screens and stops the movies.
        public static void RevealPhoto()
        {
            // Set before the rebuild and before Stop, so a later Begin returns early instead of
            // bringing the films back.
            CityTextureArray.PhotoRevealed = true;
            MeshUtil.ForgetSourceMeshes();
            if (SimSpace.Xbld != null) SimSpace.Xbld.RebuildChunksUsingSlice(CityTextureArray.PhotoSlice, CityTextureArray.ScreenSlice);
            // Stop hides the film's screens too.
            if (instance != null) instance.Stop();
            SimSound.Play2D(33);
        }

        const int TheaterBuilding = 182;
        const int Page = 2, Cell = 1;
        const int SwitchTicks = 2048;
        const float TicksPerSecond = 30f;

        static TheaterMovies instance;

        readonly List<string> files = new List<string>();
        Smacker.SmackerPlayer player;
        int index, shownFrame = -1;
        float ticks;

        void Awake() { instance = this; }

        void Update()
        {
            if (!cityChecked)
            {
                cityChecked = true;
                if (CheatOn && HasTheater() && Session.Day) Begin();
            }
            if (player == null) return;
            // Ticks count at 30 per second, so SwitchTicks of 2048 moves to the next file about
            // every 68 seconds.
            ticks += Time.deltaTime * TicksPerSecond;
            if (ticks >= SwitchTicks)
            {
                // Subtracting keeps the remainder, so a long frame does not push every later
                // switch back.
                ticks -= SwitchTicks;
                // Wraps to the first file after the last; with one file it reopens that same file.
                Open((index + 1) % files.Count);
                // Open leaves player null when the file cannot be read, so there is nothing to
                // tick this frame.
                if (player == null) return;
            }
            player.Tick(Time.deltaTime);
            // Copies pixels only when the decoded frame changes, not on every Update.
            if (player.Frame != shownFrame) { shownFrame = player.Frame; ShowFrame(); }
        }

        bool cityChecked;

        static bool HasTheater()
        {
            XBLD xbld = SimSpace.Xbld;
            if (xbld == null) return false;
            // Scans the whole 128 by 128 tile grid; any single tile of the theater building is
            // enough.
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                    if (xbld.bytes[y, x] == TheaterBuilding) return true;
            return false;
        }

        void Begin()
        {
            // Clears any SMK player or film first, so Begin can be called again without playing
            // two at once.
            Stop();
            if (CityTextureArray.PhotoRevealed) return;
            List<string> mp4s = TheaterVideo.FindFiles();
            // Video files win over the game's own movies whenever the movies folder holds at least
            // one mp4.
            if (mp4s.Count > 0)
            {
                if (video == null) video = gameObject.AddComponent<TheaterVideo>();
                if (video.Begin(mp4s)) return;
                // Playing the film failed – fall through to the SMK movies below.
            }
            files.Clear();
            if (Directory.Exists(GameFiles.Smk))
            {
                string[] found = Directory.GetFiles(GameFiles.Smk, "movie??.smk");
                // Sorted without regard to case so the movies play in the same order on every file
                // system.
                Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                files.AddRange(found);
            }
            // With no movies found, nothing is captured, so Stop has nothing to restore.
            if (files.Count == 0) return;
            // Capture must run before the first frame is shown, since ShowFrame writes into the
            // captured textures.
            Capture();
            ticks = 0f;
            Open(0);
        }

        void Open(int next)
        {
            player?.Dispose();
            player = null;
            index = next;
            shownFrame = -1;
            // A file that fails to open leaves player null, which halts playback until the next
            // switch.
            try { player = new Smacker.SmackerPlayer(files[index], loop: true); }
            catch (Exception e) { Debug.LogWarning("TheaterMovies: " + files[index] + " could not be opened: " + e.Message); }
        }

        void Stop()
        {
            player?.Dispose();
            player = null;
            // The film's screens are hidden and the captured screen put back, so no movie frame
            // stays frozen on the theater.
            if (video != null) video.HideScreens();
            if (!started) return;
            if (slice >= 0) CityTextureArray.WriteSlice(slice, savedSlice);
            if (cellTexture != null && savedCell != null) { cellTexture.SetPixels32(savedCell); cellTexture.Apply(updateMipmaps: true, makeNoLongerReadable: false); }
        }

        // The mp4 film player, when there is one.
        TheaterVideo video;

        // One screen of the theater, captured in both textures it appears in and put back when the
        // movies stop.
        Texture2D cell, savedSlice;
        int slice = -1;
        Texture2D cellTexture;
        Color32[] savedCell;
        bool started;

        void Capture()
        {
            // Captures only once, so the saved copies always hold the original screen, not a movie
            // frame.
            if (started) return;
            started = true;
            slice = CityTextureArray.SliceFor(Page, Cell);
            const int n = 32;
            cell = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "Theater screen" };
            savedSlice = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "Theater screen (saved)" };
            // When the slice cannot be read, slice becomes -1 and neither frames nor the restore
            // write to it.
            if (!CityTextureArray.ReadSlice(slice, savedSlice)) slice = -1;
            if (Textures.textures.TryGetValue("sim3d", out Texture2D[][] pages) && pages.Length > Page && pages[Page].Length > Cell)
            {
                cellTexture = pages[Page][Cell];
                // Only a readable texture can be read back and restored; otherwise that target is
                // dropped.
                if (cellTexture != null && cellTexture.isReadable) savedCell = cellTexture.GetPixels32();
                else cellTexture = null;
            }
        }

        // The same image goes to both places a screen is painted.
        void ShowFrame()
        {
            Texture2D frame = player.Texture;
            // Frames whose size differs from the 32 by 32 cell are skipped rather than scaled.
            if (frame == null || frame.width != cell.width || frame.height != cell.height) return;
            Color32[] pixels = frame.GetPixels32();
            cell.SetPixels32(pixels);
            // Stays readable so the next frame can be written and the saved pixels put back when
            // the movies stop.
            cell.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            if (slice >= 0) CityTextureArray.WriteSlice(slice, cell);
            if (cellTexture != null)
            {
                cellTexture.SetPixels32(pixels);
                cellTexture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            }
        }

        void OnDestroy()
        {
            Stop();
            if (instance == this) instance = null;
            // Without a capture there are no copies to destroy; Stop put the screen back.
            if (!started) return;
            Destroy(cell);
            Destroy(savedSlice);
        }
    }
}
