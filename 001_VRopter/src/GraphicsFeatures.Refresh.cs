/*
 * Copies the static graphics toggles onto one HDRP camera's custom frame settings, marking each
 * field in the override mask. It then records the CameraVersion it used, so later calls for that
 * camera return at once until the version changes.
 */
using UnityEngine.Rendering.HighDefinition;

public static partial class GraphicsFeatures
{
    /// <summary>Writes the camera-facing toggles into the camera's custom frame settings, once per
    /// CameraVersion.</summary>
    public static void Refresh(HDAdditionalCameraData data)
    {
        // A null camera, or one already stamped with the current version, is left untouched.
        if (data == null
            || stamped.TryGetValue(data, out int version) && version == CameraVersion)
        {
            return;
        }

        // Without custom rendering settings HDRP ignores the camera's own frame settings.
        data.customRenderingSettings = true;
        ref FrameSettings settings = ref data.renderingPathCustomFrameSettings;
        ref FrameSettingsOverrideMask mask = ref data.renderingPathCustomFrameSettingsOverrideMask;
        Set(ref settings, ref mask, FrameSettingsField.SSR, reflections);
        Set(ref settings, ref mask, FrameSettingsField.SSAO, ambientOcclusion);
        Set(ref settings, ref mask, FrameSettingsField.ContactShadows, contactShadows);
        Set(ref settings, ref mask, FrameSettingsField.Bloom, bloom);
        Set(ref settings, ref mask, FrameSettingsField.MotionBlur, motionBlur);
        // Ray tracing is only requested when the hardware supports it, whatever the toggle says.
        Set(ref settings, ref mask, FrameSettingsField.RayTracing, rayTracing && RayTracingSupported);
        Set(ref settings, ref mask, FrameSettingsField.ShadowMaps, shadows != ShadowLevel.Off);
        data.antialiasing = AaModes[(int)antiAliasing];
        // The stamp is written last, so a camera is marked only after every field is written.
        stamped[data] = CameraVersion;
    }
}
