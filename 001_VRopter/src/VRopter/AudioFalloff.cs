using UnityEngine;

namespace VRopter
{
    /// <summary>
    /// How a 3D sound fades with distance: full loudness up to the reference distance, then down to
    /// silence at the range, with the spatial blend of its category.
    /// </summary>
    public static class AudioFalloff
    {
        public static void Apply(AudioSource source, float reference, float range, SoundCategory category)
        {
            if (source == null) return;
            source.spatialBlend = AudioPlayer.Spatial.Blend(category);
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = Mathf.Max(0f, reference);
            // The range is kept beyond the reference, so the fade never runs backwards.
            source.maxDistance = Mathf.Max(source.minDistance + 0.01f, range);
        }
    }
}
