using System.Collections.Generic;
using UnityEngine;

namespace VRopter.World
{
    /// <summary>The simulation's sounds by the original's sound ids, played through AudioPlayer.</summary>
    public static class SimSound
    {
        /// <summary>Something breaking apart: the impact sound.</summary>
        public const int Shatter = 9;

        /// <summary>Full loudness within a tile, silent past 30 tiles (world units of a 16 grid).</summary>
        const float Reach = 16f, Range = 480f;

        /// <summary>
        /// The sound files by id, in the game's sound folder. The tear gas and the explosion are the
        /// sounds the fireworks borrow (OriginalFireworks' launch, burst and bang).
        /// </summary>
        static readonly Dictionary<int, string> files = new Dictionary<int, string>
        {
            [4] = "collapse.wav",   // a burnt-out building falls
            [5] = "minigun.wav",    // loop
            [6] = "missile.wav",    // launch
            [7] = "boom1.wav",      // explosion
            [8] = "hitbody.wav",    // a bullet hits a person
            [9] = "impact.wav",
            [10] = "splash.wav",
            [11] = "debris.wav",    // debris lands
            [13] = "fireloop.wav",  // loop
            [15] = "hiss.wav",      // water on a flame or on burning debris
            [16] = "ricochet.wav",  // a bullet hits anything else
            [21] = "winch.wav",     // loop
            [22] = "bounce.wav",
            [23] = "tgshwh.wav",    // tear gas launch
            [24] = "tgpop.wav",     // the gas released
            [31] = "cannon.wav",    // water cannon loop
            [33] = "photo.wav",     // the theater's photo revealed
            [36] = "ufolaser.wav",
            [128] = "notool.wav",   // the beep of a tool the helicopter lacks
        };

        static string FileOf(int id) => files.TryGetValue(id, out string name) ? name : null;

        /// <summary>A one-shot at a point in sim units; null when the sound is missing.</summary>
        public static AudioSource Play(int id, Vector3 units)
        {
            string name = FileOf(id);
            if (AudioPlayer.GetClip(name) == null) return null;
            var anchor = new GameObject("Sound " + id);
            anchor.transform.position = SimSpace.ToWorld(units);
            AudioSource source = AudioPlayer.Play3D(name, anchor, Reach, Range, SoundCategory.Effects);
            // The anchor outlasts the sound, which a distant listener hears late.
            Object.Destroy(anchor, source != null
                ? AudioPlayer.Delay(anchor.transform.position) + source.clip.length / Mathf.Max(0.01f, source.pitch) + 0.5f : 0f);
            return source;
        }

        public static void Play2D(int id)
        {
            string name = FileOf(id);
            if (name != null) AudioPlayer.Play2D(name);
        }

        /// <summary>A loop on its own object under the anchor, which the caller destroys to stop it; null when missing.</summary>
        public static AudioSource Loop(int id, GameObject anchor)
        {
            string name = FileOf(id);
            return name != null ? AudioPlayer.Play3DLoop(name, anchor, Reach, Range, SoundCategory.Effects) : null;
        }
    }
}
