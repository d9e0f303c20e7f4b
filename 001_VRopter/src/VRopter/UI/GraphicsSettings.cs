/*
 * Stores each graphics option as an int in PlayerPrefs, under a key built from its Option name,
 * falling back to the High preset's value when unset. Apply pushes all options to
 * GraphicsFeatures. Setters and ApplyPreset both write, apply and raise Changed, and Current
 * compares the stored values with each preset row in turn.
 */
using System;
using UnityEngine;
using AntiAliasing = GraphicsFeatures.AntiAliasing;
using ShadowLevel = GraphicsFeatures.ShadowLevel;

namespace VRopter.UI
{
    /// <summary>
    /// The graphics options, kept in PlayerPrefs and passed on to GraphicsFeatures: at start, after
    /// every scene load and city load (so a new global volume or water gets them) and on each change.
    /// The four presets set every option at once; Current names the one that matches, else Custom.
    /// </summary>
    public static class GraphicsSettings
    {
        /// <summary>
        /// The first four values index Presets' rows; Custom has no row and is only reported by
        /// Current.
        /// </summary>
        public enum Preset { Low, Medium, High, Ultra, Custom }

        public static event Action Changed;

        /// <summary>
        /// Each value's number is its column in Presets, and its name, appended to Prefix, is its
        /// PlayerPrefs key, such as "VRopter.Graphics.Bloom". Renaming a member loses that saved
        /// value, and reordering misreads the table.
        /// </summary>
        enum Option
        {
            RayTracing, VolumetricClouds, VolumetricFog, ScreenSpaceGI, Reflections, AmbientOcclusion,
            ContactShadows, Bloom, MotionBlur, WaterReflections, WaterLighting, Shadows, AntiAliasing,
        }

        const string Prefix = "VRopter.Graphics.";
        /// <summary>
        /// This preset's row supplies the value of every option that has never been stored.
        /// </summary>
        const Preset Default = Preset.High;

        // One row per preset, in Option order; the last two are the ShadowLevel and AntiAliasing values.
        static readonly int[][] Presets =
        {
            new[] { 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, (int)ShadowLevel.Low, (int)AntiAliasing.FXAA },
            new[] { 0, 0, 1, 0, 1, 1, 0, 1, 0, 1, 0, (int)ShadowLevel.Medium, (int)AntiAliasing.SMAA },
            new[] { 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1, (int)ShadowLevel.High, (int)AntiAliasing.TAA },
            new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, (int)ShadowLevel.High, (int)AntiAliasing.TAA },
        };

        public static bool RayTracing { get => Get(Option.RayTracing) != 0; set => Set(Option.RayTracing, value ? 1 : 0); }
        public static bool VolumetricClouds { get => Get(Option.VolumetricClouds) != 0; set => Set(Option.VolumetricClouds, value ? 1 : 0); }
        public static bool VolumetricFog { get => Get(Option.VolumetricFog) != 0; set => Set(Option.VolumetricFog, value ? 1 : 0); }
        public static bool ScreenSpaceGI { get => Get(Option.ScreenSpaceGI) != 0; set => Set(Option.ScreenSpaceGI, value ? 1 : 0); }
        public static bool Reflections { get => Get(Option.Reflections) != 0; set => Set(Option.Reflections, value ? 1 : 0); }
        public static bool AmbientOcclusion { get => Get(Option.AmbientOcclusion) != 0; set => Set(Option.AmbientOcclusion, value ? 1 : 0); }
        public static bool ContactShadows { get => Get(Option.ContactShadows) != 0; set => Set(Option.ContactShadows, value ? 1 : 0); }
        public static bool Bloom { get => Get(Option.Bloom) != 0; set => Set(Option.Bloom, value ? 1 : 0); }
        public static bool MotionBlur { get => Get(Option.MotionBlur) != 0; set => Set(Option.MotionBlur, value ? 1 : 0); }
        public static bool WaterReflections { get => Get(Option.WaterReflections) != 0; set => Set(Option.WaterReflections, value ? 1 : 0); }
        public static bool WaterLighting { get => Get(Option.WaterLighting) != 0; set => Set(Option.WaterLighting, value ? 1 : 0); }

        public static ShadowLevel Shadows
        {
            // Clamped to 0 to 3, so an out-of-range stored number still yields one of the first
            // four enum values; AntiAliasingMode does the same.
            get => (ShadowLevel)Mathf.Clamp(Get(Option.Shadows), 0, 3);
            set => Set(Option.Shadows, (int)value);
        }

        public static AntiAliasing AntiAliasingMode
        {
            get => (AntiAliasing)Mathf.Clamp(Get(Option.AntiAliasing), 0, 3);
            set => Set(Option.AntiAliasing, (int)value);
        }

        /// <summary>
        /// Ray tracing counts as matching when the hardware cannot do it, since ApplyPreset leaves it
        /// off there.
        /// </summary>
        public static Preset Current
        {
            get
            {
                // The first row whose every column equals the stored value wins, and the inner
                // loop stops at the first mismatch. With ray tracing unsupported, the Ultra row
                // expects 0 for it, so Ultra can still match.
                for (int p = 0; p < Presets.Length; p++)
                {
                    bool same = true;
                    for (int o = 0; o < Presets[p].Length && same; o++)
                        same = Get((Option)o) == Wanted((Preset)p, (Option)o);
                    if (same) return (Preset)p;
                }
                return Preset.Custom;
            }
        }

        public static void ApplyPreset(Preset preset)
        {
            // Custom only names a mismatch, so there is nothing to apply.
            if (preset == Preset.Custom) return;
            for (int o = 0; o < Presets[(int)preset].Length; o++)
                PlayerPrefs.SetInt(Prefix + (Option)o, Wanted(preset, (Option)o));
            PlayerPrefs.Save();
            Apply();
            Changed?.Invoke();
        }

        /// <summary>
        /// Ray tracing is wanted as 0 on hardware without support, whatever the row says.
        /// </summary>
        static int Wanted(Preset preset, Option option) =>
            option == Option.RayTracing && !GraphicsFeatures.RayTracingSupported ? 0 : Presets[(int)preset][(int)option];

        static int Get(Option option) => PlayerPrefs.GetInt(Prefix + option, Presets[(int)Default][(int)option]);

        static void Set(Option option, int value)
        {
            // When Store returns false, nothing is applied or announced.
            if (!SavedSetting.Store(Prefix + option, Presets[(int)Default][(int)option], value)) return;
            Apply();
            Changed?.Invoke();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Removing first keeps a second Install from subscribing Apply twice.
            GameEvents.OnCityLoaded -= Apply;
            GameEvents.OnCityLoaded += Apply;
            // Applies the stored options at start, before any city load.
            Apply();
        }

        /// <summary>Passes every option to GraphicsFeatures.</summary>
        static void Apply()
        {
            // A stored true is still passed on as false without hardware support.
            GraphicsFeatures.RayTracing = RayTracing && GraphicsFeatures.RayTracingSupported;
            GraphicsFeatures.VolumetricCloudsEnabled = VolumetricClouds;
            GraphicsFeatures.VolumetricFogEnabled = VolumetricFog;
            GraphicsFeatures.ScreenSpaceGIEnabled = ScreenSpaceGI;
            GraphicsFeatures.Reflections = Reflections;
            GraphicsFeatures.AmbientOcclusion = AmbientOcclusion;
            GraphicsFeatures.ContactShadows = ContactShadows;
            GraphicsFeatures.Bloom = Bloom;
            GraphicsFeatures.MotionBlur = MotionBlur;
            GraphicsFeatures.WaterReflections = WaterReflections;
            GraphicsFeatures.WaterLighting = WaterLighting;
            GraphicsFeatures.Shadows = Shadows;
            GraphicsFeatures.AntiAliasingMode = AntiAliasingMode;
        }
    }
}
