/*
 * Wraps Smacker playback behind IMovie and substitutes a movie with no frame that reports finished
 * when the file is missing or throws on opening. Callers tick a movie and pass it to Show, which
 * hands its current texture to a RawImage and hides the image while there is none.
 */
using System;
using System.IO;
using Smacker;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// Opens Smacker movies from the game's smk folder; a missing or unreadable file
    /// gives an empty, finished movie.
    /// </summary>
    public static class Movies
    {
        public static bool Exists(string smkFile) => File.Exists(Path.Combine(GameFiles.Smk, smkFile));

        public static IMovie Open(string smkFile, bool loop, AudioSource sound = null)
        {
            string path = Path.Combine(GameFiles.Smk, smkFile);
            // The caller gets an IMovie either way, so it can tick and dispose without null
            // checks.
            if (!File.Exists(path)) { Debug.LogWarning("Movies: " + path + " not found"); return new NullMovie(); }
            try
            {
                var player = new SmackerPlayer(path, loop, sound != null);
                player.PlayAudio(sound);
                return new SmackerMovie(player);
            }
            catch (Exception e)
            {
                // An unreadable file shows nothing.
                Debug.LogWarning("Movies: " + path + " could not be opened: " + e.Message);
                return new NullMovie();
            }
        }

        public static RawImage Screen(string name, Transform parent, float x, float y, float w, float h)
        {
            var node = HudUi.Node(name, parent, x, y, w, h);
            var raw = node.gameObject.AddComponent<RawImage>();
            // The screen ignores pointer rays, so it never takes hover or clicks from the page.
            raw.raycastTarget = false;
            raw.enabled = false; // nothing to show until the first ticked frame
            return raw;
        }

        public static void Show(RawImage screen, IMovie movie)
        {
            // A null movie and a movie with no frame yet both leave the screen hidden.
            var frame = movie?.Frame;
            screen.texture = frame;
            screen.enabled = frame != null;
        }

        sealed class NullMovie : IMovie
        {
            public Texture Frame => null;
            /// <summary>
            /// Reporting finished lets callers waiting for the end move on at once.
            /// </summary>
            public bool Finished => true;
            public void Tick(float deltaTime) { }
            public void Dispose() { }
        }

        sealed class SmackerMovie : IMovie
        {
            readonly SmackerPlayer player;
            public SmackerMovie(SmackerPlayer player) { this.player = player; }
            public Texture Frame => player.Texture;
            public bool Finished => player.IsFinished;
            public void Tick(float deltaTime) => player.Tick(deltaTime);
            public void Dispose() => player.Dispose();
        }
    }
}
