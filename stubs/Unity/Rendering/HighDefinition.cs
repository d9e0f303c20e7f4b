// Stand-in for Unity's High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition): keeps the values it is given and draws nothing; only the members this project calls.
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition
{
    // Nothing renders here, so the pipeline never calls a pass's Setup, Execute or Cleanup.
    public abstract class CustomPass
    {
        public string name = "Custom Pass";

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
        }

        protected virtual void Execute(CustomPassContext ctx)
        {
        }

        protected virtual void Cleanup()
        {
        }
    }

    public struct CustomPassContext
    {
        public readonly CommandBuffer cmd;
        public readonly RTHandle cameraColorBuffer;
        public readonly MaterialPropertyBlock propertyBlock;
    }

    public enum CustomPassInjectionPoint
    {
        BeforeRendering,
        BeforeTransparent,
        BeforePostProcess,
        AfterPostProcess
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public Camera targetCamera;
        public List<CustomPass> customPasses = new List<CustomPass>();
    }

    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
    }

    public enum FrameSettingsField
    {
        ShadowMaps,
        ContactShadows,
        SSR,
        SSAO,
        Bloom,
        MotionBlur,
        RayTracing
    }

    public struct FrameSettings
    {
        BitArray128 bits;

        public void SetEnabled(FrameSettingsField field, bool value) => bits[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode
        {
            None,
            FastApproximateAntialiasing,
            TemporalAntialiasing,
            SubpixelMorphologicalAntiAliasing
        }

        public enum ClearColorMode
        {
            Sky,
            Color,
            None
        }

        public AntialiasingMode antialiasing;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
        // The volumes' layers this camera takes its effects from; Default only, as in HDRP.
        public LayerMask volumeLayerMask = 1;

        public void CopyTo(HDAdditionalCameraData data)
        {
            data.clearColorMode = clearColorMode;
            data.backgroundColorHDR = backgroundColorHDR;
            data.volumeLayerMask = volumeLayerMask;
            data.antialiasing = antialiasing;
            data.customRenderingSettings = customRenderingSettings;
            data.renderingPathCustomFrameSettings = renderingPathCustomFrameSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
        }
    }

    public class HDRenderPipeline : RenderPipeline
    {
        /// <summary>
        /// This is always false in this stub, so every check on it sees false. HDRP reports whether
        /// the pipeline asset and the hardware support ray tracing.
        /// </summary>
        public bool rayTracingSupported => false;
    }

    public static class HDUtils
    {
        /// <summary>
        /// Nothing is copied in this stub, and both handles are left as they were. HDRP blits the
        /// source texture into the destination.
        /// </summary>
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, float mipLevel = 0f, bool bilinear = false)
        {
        }
    }

    public enum RayCastingMode
    {
        RayMarching = 1,
        RayTracing = 2
    }

    public class RayCastingModeParameter : VolumeParameter<RayCastingMode>
    {
        public RayCastingModeParameter(RayCastingMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class Fog : VolumeComponent
    {
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
    }

    public class GlobalIllumination : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public RayCastingModeParameter tracing = new RayCastingModeParameter(RayCastingMode.RayMarching);
    }

    public class ScreenSpaceReflection : VolumeComponent
    {
        public RayCastingModeParameter tracing = new RayCastingModeParameter(RayCastingMode.RayMarching);
    }

    public class VolumetricClouds : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
    }

    public enum ExposureMode
    {
        Fixed = 0,
        Automatic = 1,
        CurveMapping = 2,
        UsePhysicalCamera = 3,
        AutomaticHistogram = 4
    }

    public sealed class ExposureModeParameter : VolumeParameter<ExposureMode>
    {
        public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public sealed class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
    }

    public class HDShadowSettings : VolumeComponent
    {
        public ClampedIntParameter cascadeShadowSplitCount = new ClampedIntParameter(4, 1, 4);
    }

    public enum SkyType
    {
        PhysicallyBased = 4
    }

    // Which sky the volumes draw.
    public sealed class VisualEnvironment : VolumeComponent
    {
        public VolumeParameter<int> skyType = new VolumeParameter<int>();
    }

    // The sky's space: its emission (the stars) turned by Euler angles in degrees and scaled.
    public sealed class PhysicallyBasedSky : VolumeComponent
    {
        public VolumeParameter<Vector3> spaceRotation = new VolumeParameter<Vector3>();
        public FloatParameter spaceEmissionMultiplier = new FloatParameter(1f);
    }
}
