using System;
using UnityEngine;

namespace VRopter.UI
{
    /// <summary>
    /// The HUD and presentation options. Each value is kept in PlayerPrefs, so it lasts between runs,
    /// and every change raises Changed.
    /// </summary>
    public static class HudSettings
    {
        /// <summary>The track in the options shows Original, Mixed, Modern from left to right.</summary>
        public enum SmokeStyle { Original, Modern, Mixed }

        public static event Action Changed;

        const string Prefix = "VRopter.Hud.";
        /// <summary>A 480-high original page fills the 1080-high canvas at HUD size 100 %.</summary>
        const float BaseScale = 1080f / 480f;

        /// <summary>The scale of the original-pixel pages on the 1920x1080 canvas.</summary>
        public static float PageScale => HudScale * BaseScale;

        /// <summary>0.5..2; kept in whole percent.</summary>
        public static float HudScale
        {
            get => Read("Scale", 100) / 100f;
            set => Write("Scale", 100, Mathf.RoundToInt(Mathf.Clamp(value, 0.5f, 2f) * 100f));
        }

        public static bool ShowAllFlaps
        {
            get => Read("AllFlaps", 0) != 0;
            set => Write("AllFlaps", 0, value ? 1 : 0);
        }

        /// <summary>Passed on to GraphicsFeatures, which CloudPixelatePass reads.</summary>
        public static bool PixelatedClouds
        {
            get => Read("PixelatedClouds", 0) != 0;
            set { Write("PixelatedClouds", 0, value ? 1 : 0); ApplyClouds(); }
        }

        /// <summary>2..16 pixels.</summary>
        public static int CloudPixelSize
        {
            get => Read("CloudPixelSize", 4);
            set { Write("CloudPixelSize", 4, Mathf.Clamp(value, 2, 16)); ApplyClouds(); }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyClouds()
        {
            GraphicsFeatures.PixelatedClouds = PixelatedClouds;
            GraphicsFeatures.CloudPixelSize = CloudPixelSize;
        }

        public static bool DayNightCycle
        {
            get => Read("DayNightCycle", 1) != 0;
            set => Write("DayNightCycle", 1, value ? 1 : 0);
        }

        public static SmokeStyle Smoke
        {
            get => (SmokeStyle)Mathf.Clamp(Read("Smoke", 0), 0, 2);
            set => Write("Smoke", 0, (int)value);
        }

        public static bool BuildingsFaceRoads
        {
            get => Read("BuildingsFaceRoads", 0) != 0;
            set => Write("BuildingsFaceRoads", 0, value ? 1 : 0);
        }

        static int Read(string key, int fallback) => PlayerPrefs.GetInt(Prefix + key, fallback);

        static void Write(string key, int fallback, int value)
        {
            if (SavedSetting.Store(Prefix + key, fallback, value)) Changed?.Invoke();
        }
    }
}
