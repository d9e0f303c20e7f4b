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

        // TODO(world): the original's sound table, id to wav file (4 collapse, 5 minigun, 6 missile,
        // 7 explosion, 9 impact, 10 splash, 13 fire, 21 winch, 31 cannon, 33 photo, ...).
        static readonly Dictionary<int, string> files = new Dictionary<int, string>();

        static string FileOf(int id) => files.TryGetValue(id, out string name) ? name : null;

        /// <summary>A one-shot at a point in sim units; null when the sound is missing.</summary>
        public static AudioSource Play(int id, Vector3 units)
        {
            string name = FileOf(id);
            if (AudioPlayer.GetClip(name) == null) return null;
            var anchor = new GameObject("Sound " + id);
            anchor.transform.position = SimSpace.ToWorld(units);
            AudioSource source = AudioPlayer.Play3D(name, anchor, Reach, Range, SoundCategory.Effects);
            Object.Destroy(anchor, source != null ? source.clip.length / Mathf.Max(0.01f, source.pitch) + 0.5f : 0f);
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
