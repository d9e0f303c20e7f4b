/*
 * Gives the helicopter a spotlight the pilot can switch on and off. Awake builds a child spot
 * Light and, if a decal material can be found, a child DecalProjector that paints a glow where the
 * beam lands. Each Update runs only while the helicopter is piloted and the shared SwitchedOn flag
 * is set. It aims the lamp by tools.SpotRotation, raycasts along the beam and eases a distance
 * toward the hit. It then scales the lamp intensity by that distance squared, so the lit surface
 * gets about the illuminance SunLux picks for the current sun height. The decal is moved onto the
 * hit point and tinted from the lamp's colour temperature.
 */
using KWS;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using VRopter;

namespace VRopter.HelicopterControls
{
    [RequireComponent(typeof(HelicopterTools))]
    public class HelicopterSpotlight : MonoBehaviour
    {
        /// <summary>
        /// Static, so every spotlight shares it, and one Toggle switches them all.
        /// </summary>
        public static bool SwitchedOn = true;
        /// <summary>
        /// Sim units; each frame it is multiplied by WorldPerUnit to give world distances.
        /// </summary>
        private const float RangeUnits = 512f;
        private const string GlowTemplatePath = "HDRP/SpotlightGlow";
        private HelicopterTools tools = null!;
        private Light lamp = null!;
        private Transform glow = null!;
        private DecalProjector? decal;
        private Material? glowMaterial;
        // Distance to whatever the beam currently hits, eased in the Update's tail.
        private float lampDistance = 25f;
        /// <summary>
        /// Backing field for Disc, built on first access and then reused by all instances.
        /// </summary>
        private static Texture2D? disc;
        private void Awake()
        {
            tools = GetComponent<HelicopterTools>();

            var lampObject = new GameObject("Helicopter Spotlight");
            lampObject.transform.SetParent(transform, false);
            lamp = lampObject.AddComponent<Light>();
            if (!lampObject.TryGetComponent<HDAdditionalLightData>(out _))
                lampObject.AddComponent<HDAdditionalLightData>();
            lamp.type = LightType.Spot;
            lamp.lightUnit = LightUnit.Candela;
            // `colorTemperature` picks the beam colour, and HDRP only honours it while this is on.
            lamp.useColorTemperature = true;
            lamp.shadows = LightShadows.None;
            // Starts dark; Update turns it on only while piloted and switched on.
            lamp.enabled = false;

            // A child of the lamp, so one transform aims both beam and splat.
            var glowObject = new GameObject("Helicopter Spotlight Glow");
            glowObject.transform.SetParent(lampObject.transform, false);
            glow = glowObject.transform;
            Material? glowMaterialAsset = Resources.Load<Material>(GlowTemplatePath);
            // The shader is looked up only when the template material is missing.
            Shader? glowShader = glowMaterialAsset != null ? null : Shader.Find("HDRP/Decal");
            if (glowMaterialAsset == null && glowShader == null)
            {
                // Miss the decal's splat, keep the beam.
                Debug.LogWarning($"[HelicopterSpotlight] Resources/{GlowTemplatePath} and HDRP/Decal missing; no ground glow.");
                // This leaves decal and glowMaterial null, and Update returns at its decal null
                // check before it uses the material.
                return;
            }
            // A per-instance copy, so the colour set each frame leaves the asset untouched;
            // OnDestroy frees it.
            glowMaterial = glowMaterialAsset != null
                ? new Material(glowMaterialAsset)
                : new Material(glowShader);
            glowMaterial.name = "Helicopter Spotlight Glow";
            glowMaterial.SetTexture("_EmissiveColorMap", Disc);
            glowMaterial.EnableKeyword("_EMISSIVEMAP");
            // Only emission is written, so the splat adds light without changing the surface's
            // colour, normals or gloss.
            glowMaterial.SetFloat("_AffectAlbedo", 0f);
            glowMaterial.SetFloat("_AffectNormal",    0f);
            glowMaterial.SetFloat("_AffectMetal", 0f);
            glowMaterial.SetFloat("_AffectSmoothness",0f);
            glowMaterial.SetFloat("_AffectEmission",  1f);
            glowMaterial.SetFloat("_EmissiveExposureWeight", 0f);
            // Black until Update sets the real tint.
            glowMaterial.SetColor(RuntimeMaterials.EmissiveColor, Color.black);
            glowMaterial.enableInstancing = true;

            decal = glowObject.AddComponent<DecalProjector>();
            decal.material = glowMaterial;
            decal.enabled = false;
        }

        private void OnDestroy()
        {
            if (glowMaterial != null) Destroy(glowMaterial);
        }

        private void Update()
        {
            bool piloted = tools.Piloted;
            if (piloted && VRopter.World.OriginalInput.Pressed(UnityEngine.InputSystem.Key.LeftShift)) Toggle();
            bool on = piloted && SwitchedOn;
            // Assigned only on change.
            if (lamp.enabled != on) lamp.enabled = on;
            if (!on)
            {
                if (decal != null) decal.enabled = false;
                return;
            }

            var settings = GameManager.HelicopterTools;
            // With no TimeOfDay instance, the sun height counts as 1.
            float sun = TimeOfDay.Instance != null ? TimeOfDay.Instance.SunHeight : 1f;
            float worldPerUnit = VRopter.World.SimSpace.WorldPerUnit;
            lamp.transform.SetPositionAndRotation(transform.position, tools.SpotRotation);
            lamp.range     = RangeUnits * worldPerUnit;
            lamp.spotAngle = settings.spotAngle;
            // The inner angle may not exceed the outer one.
            lamp.innerSpotAngle  = Mathf.Min(settings.spotInnerAngle, settings.spotAngle);
            lamp.colorTemperature = settings.spotColorTemperature;

            bool hits = Cast(lamp.transform.position, lamp.transform.forward, RangeUnits * worldPerUnit, out RaycastHit nearest);
            float wanted = hits ? nearest.distance : settings.luxDistance;
            // A hit at 0.5 becomes 2; a miss or a far hit becomes luxDistance.
            float target = Mathf.Clamp(wanted, 2f, settings.luxDistance);
            // Frame-rate independent easing: at 60 fps, 1 - e^(-8/60) ≈ 0.125 of the gap is closed
            // each frame.
            lampDistance = Mathf.Lerp(lampDistance, target, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // Inverse square: candela = lux × d², so 2 lux at 10 gives 200.
            lamp.intensity = SunLux(settings, sun) * lampDistance * lampDistance;

            if (decal == null) return;
            decal.enabled = hits;
            if (!hits) return;
            // Uses the raw hit distance, not the eased one. With a distance of 20 and a spot angle
            // of 60: 20 × tan 30° × 0.8 ≈ 9.24.
            float radius    = Mathf.Clamp(wanted * Mathf.Tan(settings.spotAngle * 0.5f * Mathf.Deg2Rad) * 0.8f, 0.5f, 30f);
            Vector3 normal  = nearest.normal;
            // When the surface is nearly flat, its normal is almost vertical, so world up would be
            // a degenerate up vector; helicopter forward is used instead.
            Vector3 up      = Mathf.Abs(normal.y) > 0.99f ? transform.forward : Vector3.up;
            // The projector sits 1 unit off the surface facing into it; with depth 4 and pivot z 2
            // it spans 0 to 4 along its forward, so the surface lies inside it.
            glow.SetPositionAndRotation(nearest.point + normal * 1f, Quaternion.LookRotation(-normal, up));
            decal.size      = new Vector3(radius * 2f, radius * 2f, 4f);
            decal.pivot     = new Vector3(0f, 0f, 2f);
            Color warmth = Mathf.CorrelatedColorTemperatureToRGB(settings.spotColorTemperature);
            // Runs from 1 at zero distance down to 0.5 at full range.
            float fade = 1f - 0.5f * Mathf.Clamp01(wanted / (RangeUnits * worldPerUnit));
            glowMaterial.SetColor(RuntimeMaterials.EmissiveColor, warmth * (GlowStrength(settings, sun) * settings.glowAlpha * fade));
        }

        // Nearest collider along the beam, ignoring the helicopter's own body and triggers.
        private bool Cast(Vector3 origin, Vector3 direction, float range, out RaycastHit nearest)
        {
            nearest = default;
            float found = float.PositiveInfinity;
            // RaycastAll returns hits in no guaranteed order, so the nearest one is picked by
            // hand.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.attachedRigidbody != null &&
                    hit.collider.attachedRigidbody.gameObject == gameObject) continue;
                if (hit.distance < found) { found = hit.distance; nearest = hit; }
            }
            return found < float.PositiveInfinity;
        }

        public static void Toggle()
        {
            SwitchedOn = !SwitchedOn;
            AudioPlayer.Play2D("menu.wav");
        }

        private static float SunLux(HelicopterToolSettings s, float sun)
        {
            // Above dayAboveSun it returns dayLux and below nightBelowSun nightLux. In between,
            // twilightLux is smoothly log-blended toward dayLux or nightLux, depending on which
            // side of twilightSun the sun is.
            if (sun >= s.dayAboveSun) return s.dayLux;
            if (sun <= s.nightBelowSun) return s.nightLux;
            if (sun >= s.twilightSun)
                return LogLerp(s.twilightLux, s.dayLux, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.twilightSun, s.dayAboveSun, sun)));
            return LogLerp(s.twilightLux, s.nightLux, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.twilightSun, s.nightBelowSun, sun)));
        }

        private static float GlowStrength(HelicopterToolSettings s, float sun)
            => Mathf.Lerp(s.glowDusk, s.glowDay, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.twilightSun, s.dayAboveSun, sun)));

        private static float LogLerp(float a, float b, float t)
            => Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(a, 0.001f)), Mathf.Log(Mathf.Max(b, 0.001f)), t));

        // A soft round spot, generated once and shared.
        private static Texture2D Disc
        {
            get
            {
                if (disc != null) return disc;
                var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.name     = "Spotlight Glow";
                texture.wrapMode = TextureWrapMode.Clamp;
                // Cached before the pixels are filled.
                disc = texture;

                var pixels = new Color32[64 * 64];
                for (int row = 0; row < 64; row++)
                    for (int column = 0; column < 64; column++)
                    {
                        // Maps pixel centres to the range -1 to 1.
                        float x = ((column + 0.5f) / 64f) * 2f - 1f;
                        float y = ((row    + 0.5f) / 64f) * 2f - 1f;
                        float distance = Mathf.Sqrt(x * x + y * y);   // 0 at the centre
                        // White within radius 0.15, falling smoothly to black at 1, so the corners
                        // are black.
                        byte intensity = (byte)(255f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, distance))));
                        pixels[row * 64 + column] = new Color32(intensity, intensity, intensity, 255);
                    }
                texture.SetPixels32(pixels);
                // Without mipmaps; making it non-readable frees the CPU copy.
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return disc;
            }
        }
    }
}
