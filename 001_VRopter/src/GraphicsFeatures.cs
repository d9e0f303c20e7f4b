using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using VRopter.Missions;

/// <summary>
/// Graphics toggles. Volume-based ones are written to the scene's global
/// volume; camera-based ones bump CameraVersion so every game camera picks
/// them up at the start of its next rendering context.
/// </summary>
public static partial class GraphicsFeatures
{
    static Volume volume;

    /// <summary>Enables the cloud pixelation custom pass.</summary>
    public static bool PixelatedClouds;

    public static bool VolumetricCloudsEnabled
    {
        get => TryGet(out VolumetricClouds v) && v.enable.value;
        set
        {
            if (TryGet(out VolumetricClouds v))
            {
                v.enable.Override(value);
            }
        }
    }

    public static bool VolumetricFogEnabled
    {
        get => TryGet(out Fog v) && v.enableVolumetricFog.value;
        set
        {
            if (TryGet(out Fog v))
            {
                v.enableVolumetricFog.Override(value);
            }
        }
    }

    public static bool ScreenSpaceGIEnabled
    {
        get => TryGet(out GlobalIllumination v) && v.enable.value;
        set
        {
            if (TryGet(out GlobalIllumination v))
            {
                v.enable.Override(value);
            }
        }
    }

    /// <summary>Whether the active HDRP pipeline (or, without one, the GPU)
    /// supports ray tracing.</summary>
    public static bool RayTracingSupported
    {
        get
        {
            return RenderPipelineManager.currentPipeline is HDRenderPipeline hd
                ? hd.rayTracingSupported
                : SystemInfo.supportsRayTracing;
        }
    }

    /// <summary>Switches reflections and GI on the global volume between
    /// ray tracing and ray marching.</summary>
    public static bool RayTracing
    {
        get => rayTracing;
        set
        {
            rayTracing = value;
            ApplyVolume();
            CameraChanged();
        }
    }

    public static bool Reflections
    {
        get => reflections;
        set
        {
            reflections = value;
            CameraChanged();
        }
    }

    public static bool AmbientOcclusion
    {
        get => ambientOcclusion;
        set
        {
            ambientOcclusion = value;
            CameraChanged();
        }
    }

    public static bool ContactShadows
    {
        get => contactShadows;
        set
        {
            contactShadows = value;
            CameraChanged();
        }
    }

    public static bool Bloom
    {
        get => bloom;
        set
        {
            bloom = value;
            CameraChanged();
        }
    }

    public static bool MotionBlur
    {
        get => motionBlur;
        set
        {
            motionBlur = value;
            CameraChanged();
        }
    }

    public static AntiAliasing AntiAliasingMode
    {
        get => antiAliasing;
        set
        {
            antiAliasing = value;
            CameraChanged();
        }
    }

    /// <summary>Shadow quality; sets the cascade count on the global
    /// volume.</summary>
    public static ShadowLevel Shadows
    {
        get => shadows;
        set
        {
            shadows = value;
            ApplyVolume();
            CameraChanged();
        }
    }

    public enum AntiAliasing { Off, FXAA, SMAA, TAA }

    public enum ShadowLevel { Off, Low, Medium, High }

    // Cascade count per ShadowLevel.
    static readonly int[] Cascades = { 0, 1, 2, 4 };
    /// <summary>
    /// Indexed by the AntiAliasing enum value, so both lists must keep the same order.
    /// </summary>
    static readonly HDAdditionalCameraData.AntialiasingMode[] AaModes =
    {
        HDAdditionalCameraData.AntialiasingMode.None,
        HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
        HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
        HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
    };

    /// <summary>Block size of the cloud pixelation pass, in pixels.</summary>
    public static int CloudPixelSize = 4;

    static bool rayTracing, reflections, ambientOcclusion, contactShadows,
        bloom, motionBlur, waterReflections, waterLighting;
    static AntiAliasing antiAliasing;
    static ShadowLevel shadows = ShadowLevel.High;

    /// <summary>Bumped whenever a camera-facing setting changes.</summary>
    public static int CameraVersion { get; private set; } = 1;

    /// <summary>
    /// Cameras compare their stamped version against this; any change makes every stamp stale, so
    /// each camera refreshes once on its next context.
    /// </summary>
    static void CameraChanged() => CameraVersion++;

    /// <summary>Writes the tracing mode and the shadow cascade count to the
    /// global volume.</summary>
    public static void ApplyVolume()
    {
        // Falls back to ray marching when ray tracing is requested but unsupported, so the volume
        // never asks for a tracing mode the pipeline cannot run.
        RayCastingMode mode = rayTracing && RayTracingSupported
            ? RayCastingMode.RayTracing
            : RayCastingMode.RayMarching;

        if (TryGet(out ScreenSpaceReflection ssr))
        {
            ssr.tracing.Override(mode);
        }

        if (TryGet(out GlobalIllumination gi))
        {
            gi.tracing.Override(mode);
        }

        // With shadows off the cascade count is left as it was; Cascades[0] is never written to
        // the volume.
        if (shadows != ShadowLevel.Off
            && GetOrAdd(out HDShadowSettings s))
        {
            // The enum value indexes Cascades, so ShadowLevel and Cascades must stay in the same
            // order and length; Medium gives 2 cascades.
            s.cascadeShadowSplitCount.Override(Cascades[(int)shadows]);
        }
    }

    /// <summary>Overrides one frame setting and marks it in the override
    /// mask.</summary>
    static void Set(ref FrameSettings settings, ref FrameSettingsOverrideMask mask,
        FrameSettingsField field, bool on)
    {
        // The mask bit must be set as well as the value, otherwise HDRP ignores the custom frame
        // setting and keeps the default.
        mask.mask[(byte)field] = true;
        settings.SetEnabled(field, on);
    }

    /// <summary>Subscribes once; removing first keeps the handler from being
    /// added twice.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Hook()
    {
        // Static state survives a domain-reload-free play mode, so stamps from an earlier session
        // are cleared before cameras render again.
        stamped.Clear();
        RenderPipelineManager.beginContextRendering -= OnBeginContext;
        RenderPipelineManager.beginContextRendering += OnBeginContext;
    }

    // Game cameras rendering to the screen only; render-texture cameras
    // never get overrides.
    static readonly Dictionary<HDAdditionalCameraData, int> stamped = new();

    static void OnBeginContext(ScriptableRenderContext context, List<Camera> cameras)
    {
        foreach (Camera cam in cameras)
        {
            // Scene-view, preview and render-texture cameras are skipped, so only on-screen game
            // cameras receive overrides.
            if (cam != null && cam.cameraType == CameraType.Game
                && cam.targetTexture == null
                && cam.TryGetComponent(out HDAdditionalCameraData data))
            {
                Refresh(data);
            }
        }
    }

    /// <summary>Off by default.</summary>
    public static bool WaterReflections
    {
        get => waterReflections;
        set { waterReflections = value; ApplyAllWater(); }
    }
    public static bool WaterLighting
    {
        get => waterLighting;
        set { waterLighting = value; ApplyAllWater(); }
    }

    public static void ApplyAllWater()
    {
        foreach (KWS.WaterSystem w in UnityEngine.Object.FindObjectsByType<KWS.WaterSystem>(
            FindObjectsSortMode.None))
        {
            ApplyWater(w);
        }
    }

    /// <summary>Writes the water toggles to the water's settings asset and
    /// forces the water system to re-apply them.</summary>
    public static void ApplyWater(KWS.WaterSystem water)
    {
        if (water == null || water.Settings == null)
        {
            return;
        }

        // Reflections and lighting go to the shared settings asset; volumetric light and caustics
        // both follow WaterLighting.
        water.Settings.UseScreenSpaceReflection = waterReflections;
        water.Settings.UseVolumetricLight = waterLighting;
        water.Settings.UseCausticEffect = waterLighting;
        // Changing the settings alone does not reach the running water; the forced update
        // re-applies the lighting and advanced tabs.
        water.ForceUpdateWaterSettings(
            KWS.WaterSystem.WaterTab.Lighting | KWS.WaterSystem.WaterTab.Advanced);
    }

    public static Volume GlobalVolume
    {
        get
        {
            // Cached while it stays active; otherwise the highest-priority
            // active global volume other than the sky rotation volume.
            if (volume != null && volume.isActiveAndEnabled)
            {
                return volume;
            }
            // Cleared before the search so a volume that became inactive is never returned; null
            // is returned if no candidate qualifies.
            volume = null;

            foreach (Volume candidate in UnityEngine.Object.FindObjectsByType<Volume>(
                FindObjectsSortMode.None))
            {
                // The sky rotation volume is global too and must not receive game toggles, so it
                // is never picked.
                if (candidate == TimeOfDay.SkyRotationVolume
                    || !candidate.isGlobal || !candidate.isActiveAndEnabled)
                {
                    continue;
                }

                // Strictly greater keeps the first volume found on equal priority, and find order
                // is unsorted, so ties resolve arbitrarily.
                if (volume == null || candidate.priority > volume.priority)
                {
                    volume = candidate;
                }
            }

            return volume;
        }
    }

    public static bool TryGet<T>(out T component) where T : VolumeComponent
    {
        component = null;
        Volume v = GlobalVolume;
        // Without any profile, reading v.profile would have nothing to instantiate from, so the
        // lookup fails instead.
        if (v == null || !v.HasInstantiatedProfile() && v.sharedProfile == null)
        {
            return false;
        }
        // Reading profile instantiates a per-volume copy, so overrides do not touch the shared
        // asset.
        return v.profile.TryGet(out component);
    }

    /// <summary>Gets the component from the global volume's profile, adding
    /// it if the profile lacks it.</summary>
    static bool GetOrAdd<T>(out T component) where T : VolumeComponent
    {
        if (TryGet(out component))
        {
            return true;
        }

        Volume v = GlobalVolume;
        if (v == null || !v.HasInstantiatedProfile() && v.sharedProfile == null)
        {
            return false;
        }

        // Added components start with no parameters overridden; the caller sets the one it needs.
        component = v.profile.Add<T>(false);
        return true;
    }
}
