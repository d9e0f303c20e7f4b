using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VRopter.UI
{
    // The stage half of FigurePreview (the rest is in DashPanel.cs).
    public sealed partial class FigurePreview
    {
        Volume volume;

        // A turntable and a camera on the preview layer, far below the world. The camera sees only
        // that layer, clears to the background colour and renders into the texture; its own volume
        // fixes the exposure. It stays off until SetShown turns it on.
        void BuildStage(float aspect)
        {
            stage = new GameObject("Character preview stage") { layer = Layer };
            stage.transform.position = StagePosition;
            turntable = new GameObject("Turntable") { layer = Layer }.transform;
            turntable.SetParent(stage.transform, false);
            turntable.localRotation = Quaternion.Euler(0, yaw, 0);

            var eye = new GameObject("Preview camera") { layer = Layer };
            eye.transform.SetParent(stage.transform, false);
            cam = eye.AddComponent<Camera>();
            cam.enabled = false;
            cam.cullingMask = 1 << Layer;
            cam.fieldOfView = FieldOfView;
            cam.aspect = aspect;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 100;
            cam.targetTexture = texture;
            var data = eye.AddComponent<HDAdditionalCameraData>();
            data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            data.backgroundColorHDR = Background;
            // Only the stage's volume reaches this camera, and the world's volumes never reach it.
            data.volumeLayerMask = 1 << Layer;

            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            Exposure exposure = profile.Add<Exposure>();
            exposure.mode.Override(ExposureMode.Fixed);
            exposure.fixedExposure.Override(ExposureEV100);
            volume = stage.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.sharedProfile = profile;
            volume.enabled = false;
        }

        // The stage's volume is global, so it is on only while the camera renders; otherwise
        // GraphicsFeatures could take it for the world's global volume.
        void LateUpdate()
        {
            if (volume != null) volume.enabled = cam.enabled;
        }
    }
}
