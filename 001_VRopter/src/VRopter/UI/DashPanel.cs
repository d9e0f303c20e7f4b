/*
 * DashPanel builds a helicopter dashboard from loaded art pages under a parent transform. Each
 * Refresh then turns flight-model values into needle angles, sprite frames and strip offsets, so
 * Build must run first to create the objects Refresh moves. Pointer areas feed input back: the aim
 * strips hold OriginalInput actions, and the tuner and fader drive RadioPlayer. FigurePreview
 * renders the player's figure into a RenderTexture shown by a RawImage. SetLook swaps in a new
 * figure, dresses it with cached unlit materials and frames the camera; Tick turns and animates
 * it, and OnDestroy releases everything the preview made.
 */
using System;
using System.Collections.Generic;
using HelicopterCheats = VRopter.HelicopterControls.HelicopterCheats;
using HelicopterControl = VRopter.HelicopterControls.HelicopterControl;
using HelicopterFlightModel = VRopter.HelicopterControls.HelicopterFlightModel;
using HelicopterSpotlight = VRopter.HelicopterControls.HelicopterSpotlight;
using HelicopterTools = VRopter.HelicopterControls.HelicopterTools;
using HelicopterType = VRopter.HelicopterControls.HelicopterType;
using OriginalInput = VRopter.World.OriginalInput;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using VRopter.People;

namespace VRopter.UI
{
    public class DashPanel
    {
        /// <summary>
        /// Needle geometry in panel pixels, with y growing downward: the hub position, the rod
        /// length, the angle in degrees at value zero, and the degrees turned per unit of value.
        /// </summary>
        struct Dial
        {
            public int cx;
            public int cy;
            public int radius;
            public int start;
            public float perUnit;
            public RectTransform needle;
        }

        public const int Width = 458;
        public const int Height = 125;

        /// <summary>
        /// Palette indices passed to OriginalArt.PaletteColor for the dial needles and for the
        /// radio's tuner and volume marks.
        /// </summary>
        const int NeedleColor = 63;
        const int RadioColor = 100;

        /// <summary>
        /// With the fuel dial, 100 percent gives an angle of 258 - 100 × 3.35 = -77 degrees.
        /// SetDial then rotates the rod by -167.
        /// </summary>
        Dial fuelDial = new Dial { cx = 161, cy = 47, radius = 28, start = 258, perUnit = 3.35f };
        Dial altDial = new Dial { cx = 316, cy = 38, radius = 24, start = 90, perUnit = 3.6f };
        Dial speedDial = new Dial { cx = 398, cy = 32, radius = 26, start = 90, perUnit = 14f };

        /// <summary>
        /// Six damage lamp images, each showing one of the three lampFrames.
        /// </summary>
        readonly Image[] lamps = new Image[6];
        readonly Sprite[] lampFrames = new Sprite[3];
        readonly Sprite[] fuelFrames = new Sprite[3];
        const int Dash4Height = 43;
        const int Dash6Height = 82;
        /// <summary>
        /// The dash6 page is placed at y = Dash4Height, directly below the dash4 page.
        /// </summary>
        const int Dash6Top = Dash4Height;

        // Per damage lamp: at or above the first value it shows frame 0, below the second frame 2.
        static readonly int[,] LampThresholds = { { 14, 8 }, { 13, 7 }, { 12, 6 }, { 11, 5 }, { 10, 4 }, { 9, 3 } };

        Image fuelLamp;
        RectTransform altDigits;
        RectTransform compassStrip;
        TextMeshProUGUI money;
        // Mission point counter in dash6's upper band: full/current/empty boxes, fifteen slots.
        readonly Sprite[] pointFrames = new Sprite[3];
        Image[] pointCells;

        /// <summary>
        /// Creates every dashboard object once; Refresh relies on the fields set here. Most parts
        /// are parented to dash6, but the compass and the radio sit on the outer parent.
        /// </summary>
        public void Build(Transform parent)
        {
            HudUi.Page(OriginalArt.Load("dash4"), parent, 0, 0);

            Transform dash6 = HudUi.Page(OriginalArt.Load("dash6"), parent, 0, Dash6Top).transform;

            money = HudUi.Text("Money", dash6, 20, 12, 74, 14, 12, new Color(1, 0.86f, 0.42f),
                TextAlignmentOptions.MidlineRight);
            money.fontStyle = FontStyles.Bold;

            ArtPage managge = OriginalArt.Load("managge");
            // Three 5×13 frames side by side in the art page: full, current and empty. The fifteen
            // slots sit 5 px apart from x = 20 and stay hidden until a mission needs points.
            for (int cell = 0; cell < 3; cell++) pointFrames[cell] = managge.Sprite(cell * 5, 0, 5, 13);
            pointCells = new Image[15];
            for (int slot = 0; slot < 15; slot++)
            {
                pointCells[slot] = HudUi.Image("Point" + slot, dash6, pointFrames[2], 20 + slot * 5, 37, 5, 13);
                pointCells[slot].gameObject.SetActive(false);
            }

            ArtPage damage = OriginalArt.Load("damage");
            // Lamp sprites are 15 px wide but placed 14 px apart, so neighbouring lamps overlap by
            // one pixel.
            for (int cell = 0; cell < 3; cell++) lampFrames[cell] = damage.Sprite(cell * 15, 0, 15, 14);
            for (int lamp = 0; lamp < 6; lamp++)
                lamps[lamp] = HudUi.Image("Damage" + lamp, dash6, lampFrames[0], 11 + lamp * 14, 63, 15, 14);

            ArtPage fuelcolr = OriginalArt.Load("fuelcolr");
            // The fuel lamp frames are stacked vertically in their art page, 7 px apart.
            for (int frame = 0; frame < 3; frame++) fuelFrames[frame] = fuelcolr.Sprite(0, frame * 7, 12, 7);
            fuelLamp = HudUi.Image("FuelLamp", dash6, fuelFrames[0], 136, 59, 12, 7);

            // The altimeter digit drum scrolls behind a small masked window.
            RectTransform digitWindow = HudUi.Node("AltDigits", dash6, 300, 34, 8, 9);
            // RectMask2D clips the digit drum to the 8×9 window, so only the current digits show.
            digitWindow.gameObject.AddComponent<RectMask2D>();
            altDigits = HudUi.Page(OriginalArt.Load("altnumbr"), digitWindow, 0, 0).rectTransform;

            BuildSpotlight(dash6);   // before the needles, so they draw over the aim dot

            fuelDial.needle = Needle("FuelNeedle", dash6, fuelDial);
            altDial.needle = Needle("AltNeedle", dash6, altDial);
            speedDial.needle = Needle("SpeedNeedle", dash6, speedDial);

            // The compass strip slides behind a masked window as the heading changes.
            RectTransform window = HudUi.Node("Compass", parent, 402, 11, 37, 16);
            window.gameObject.AddComponent<RectMask2D>();
            compassStrip = HudUi.Page(OriginalArt.Load("compass1"), window, 0, 0).rectTransform;

            BuildRadio(parent);
        }

        const float BoxX = 221f;
        const float BoxY = 18f;
        const float BoxW = 37f;
        const float BoxH = 42f;

        // The spotlight aim box: four strips around it hold the matching aim input while pressed,
        // and the dot inside it shows where the spotlight points.
        void BuildSpotlight(Transform dash6)
        {
            // The four strips frame the aim box at BoxX, BoxY, BoxW, BoxH; each one holds a
            // different aim action.
            Strip(dash6, 222, 7, 36, 11, (int)OriginalInput.Action.LaserPitchUp);    // above the box
            Strip(dash6, 258, 18, 10, 43, (int)OriginalInput.Action.LaserYawRight);   // right of the box
            Strip(dash6, 221, 60, 37, 11, (int)OriginalInput.Action.LaserPitchDown);   // below the box
            Strip(dash6, 210, 17, 11, 53, (int)OriginalInput.Action.LaserYawLeft);   // left of the box

            aimDotImage = HudUi.Rect("SpotlightAim", dash6, Color.white, BoxX, BoxY, 3, 3);
            aimDotImage.raycastTarget = false;   // the strips the dot sits above are the clickable things
            aimDot = aimDotImage.rectTransform;
        }

        // Pressing raises and holds the given input action; releasing lets it go.
        static void Strip(Transform parent, float x, float y, float w, float h, int action)
        {
            PointerArea area = HudUi.Area("Aim" + action, parent, x, y, w, h);
            area.down = (p, b) => OriginalInput.SetHeld(action, true);
            area.up = (p, b) => OriginalInput.SetHeld(action, false);
        }

        RectTransform aimDot;
        Image aimDotImage;

        void RefreshSpotlight(HelicopterTools tools)
        {
            if (tools == null || aimDot == null) return;
            // A yaw of 0 puts the 3 px dot at 221 + 18.5 - 1.5 = 238, centred in the box; a yaw of
            // ±500 shifts it 16.5 px either way. The vertical offset is clamped, so a spotPitch of
            // 0 or more keeps the dot at the box's top edge. A spotPitch of -900 or less puts it
            // 39 px down.
            float x = BoxX + BoxW / 2 + tools.spotYaw / 500f * 16.5f - 1.5f;
            float up = Mathf.Clamp01(-tools.spotPitch / 900f) * 39f;
            aimDot.anchoredPosition = new Vector2(x, -(BoxY + up));
            // The dot turns warm yellow while the spotlight is on and grey while it is off.
            aimDotImage.color = HelicopterSpotlight.SwitchedOn ? new Color(1, 0.9f, 0.4f) : new Color(0.45f, 0.45f, 0.45f);
        }

        RectTransform Needle(string name, Transform parent, Dial dial)
        {
            // The rod is 1.5 px wide and dial.radius tall. Its pivot is changed afterwards, so its
            // position must be set again below.
            RectTransform t = HudUi.Rect(name, parent, OriginalArt.PaletteColor(NeedleColor), dial.cx, dial.cy, 1.5f, dial.radius).rectTransform;
            t.pivot = new Vector2(0.5f, 0);                    // the rod rotates about its hub
            // The position is reapplied after the pivot change so the rod's base lands exactly on
            // the hub at (cx, cy).
            t.anchoredPosition = new Vector2(dial.cx, -dial.cy);
            return t;
        }

        static void SetDial(Dial dial, float value)
        {
            // Dial is a struct passed by copy, but needle is a reference, so the rotation still
            // reaches the real rod. The rod points straight up at zero rotation, so the angle has
            // 90 subtracted: an angle of 90 leaves the rod upright. For example, the altimeter at
            // value 25 gives 90 - 90 = 0, which becomes a rotation of -90.
            float angle = dial.start - value * dial.perUnit;
            dial.needle.localRotation = Quaternion.Euler(0, 0, angle - 90);
        }

        /// <summary>
        /// Reads the helicopter from the context every frame; context.heli must not be null, and
        /// Build must already have run.
        /// </summary>
        public void Refresh(HudContext context)
        {
            HelicopterControl heli = context.heli;
            HelicopterFlightModel model = heli.model;
            HelicopterType type = heli.type;

            // A MaxFuel of zero shows empty. The lamp shows frame 0 from 31 percent up, frame 1
            // from 11 to 30, and frame 2 at 10 or below. For example, 45 of 150 fuel is 30
            // percent, which gives frame 1.
            int fuelPercent = model.MaxFuel > 0 ? Mathf.Clamp((int)(model.fuel / model.MaxFuel * 100), 0, 100) : 0;
            SetDial(fuelDial, fuelPercent);
            fuelLamp.sprite = fuelFrames[fuelPercent >= 31 ? 0 : fuelPercent >= 11 ? 1 : 2];

            // Height above the terrain, floored at 0. The drum moves 9 px per 100 units and wraps
            // every 1000 units: 1234 gives 11106 / 100 = 111, and 111 % 90 = 21 px.
            int altitude = Mathf.Max(0, (int)(model.altitude - heli.TerrainHeight));
            SetDial(altDial, altitude);
            altDigits.anchoredPosition = new Vector2(0, altitude * 9 / 100 % 90);

            // Forward speed is scaled and clamped to the dial's 0–25 range. At 25 the needle angle
            // is 90 - 25 × 14 = -260.
            float knots = Mathf.Clamp(model.forwardSpeed * HelicopterCheats.SpeedMultiplier * 0.9f / 16f, 0, 25);
            SetDial(speedDial, knots);

            // Hit points are rescaled to 0–15; a maxDamage of zero counts as undamaged (15). For
            // example, 40 of 60 hit points gives 600 / 60 = 10. Lamp 0 (thresholds 14, 8) then
            // shows frame 1, and lamp 4 (thresholds 10, 4) shows frame 0.
            int damage = type.maxDamage > 0 ? Mathf.Max(0, model.hitPoints) * 15 / type.maxDamage : 15;
            for (int lamp = 0; lamp < 6; lamp++)
            {
                int threshold = LampThresholds[lamp, 0];
                int danger = LampThresholds[lamp, 1];
                int state = damage >= threshold ? 0 : damage < danger ? 2 : 1;
                lamps[lamp].sprite = lampFrames[state];
            }

            // The heading is scaled by 0.1 and wrapped into [0, 360). One full turn spans 120 px
            // of strip, and the strip is shifted so the current heading sits at x = 18.5, the
            // middle of the 37 px window. For example, 900 becomes 90 degrees, which gives 50.47
            // px and an offset of -31.97.
            float heading = Mathf.Repeat(model.heading * 0.1f, 360);
            float headingPixel = 20.46875f + heading / 360f * 120f;
            compassStrip.anchoredPosition = new Vector2(18.5f - headingPixel, 0);

            money.text = context.HasCash ? "$" + context.Cash : "";
            int needed = context.PointsNeeded;
            bool visible = needed > 0;
            // Points are capped at the number needed and scaled to 15 slots. For example, 3 of 10
            // gives 45 / 10 = 4: slots 0–3 are full, slot 4 is current and the rest are empty.
            // Once the goal is reached, lit is 15 and no slot is current.
            int lit = visible ? Mathf.Min(context.Points, needed) * 15 / needed : 0;
            for (int slot = 0; slot < 15; slot++)
            {
                pointCells[slot].gameObject.SetActive(visible);
                if (!visible) continue;
                pointCells[slot].sprite = pointFrames[slot < lit ? 0 : slot == lit ? 1 : 2];
            }

            RefreshSpotlight(heli.Tools);
            RefreshRadio();
        }

        RectTransform tunerNeedle;
        Image tunerImage;
        RectTransform volumeMarker;
        Image volumeImage;

        /// <summary>
        /// The tuner scale runs from x 22 to 84. The fader spans y 13 to 45, and any y of 34 or
        /// more is the off position.
        /// </summary>
        const float TunerFirstX = 22f;
        const float TunerLastX = 84f;
        const int FaderX = 98;
        const int FaderTop = 13;
        const int FaderBottom = 45;
        const int OffDetentY = 34;

        void BuildRadio(Transform parent)
        {
            Color colour = OriginalArt.PaletteColor(RadioColor);
            tunerImage = HudUi.Rect("TunerNeedle", parent, colour, TunerFirstX, 24, 1, 7);
            tunerNeedle = tunerImage.rectTransform;
            volumeImage = HudUi.Rect("VolumeMarker", parent, colour, 100, 19, 2, 2);
            volumeMarker = volumeImage.rectTransform;

            // Clicking the tuner scale tunes to the nearest station; a right click switches
            // the radio on or off.
            PointerArea tuner = HudUi.Area("RadioTuner", parent, 20, 15, 66, 23);
            tuner.down = (p, button) =>
            {
                RadioPlayer radio = RadioPlayer.Instance;
                if (radio == null || radio.Stations.Length == 0) return;
                // A right click only toggles power and never retunes.
                if (button == PointerEventData.InputButton.Right) { radio.SetPower(!radio.PoweredOn); return; }
                // p is measured from the area's origin, and the area starts at x = 20, so adding
                // 20 gives a panel x. With five stations, p.x = 33 gives x = 53, which is halfway
                // along the scale; 0.5 × 4 rounds to station 2.
                float x = 20 + p.x;
                if (radio.Stations.Length == 1) { radio.SetStation(0); return; }
                radio.SetStation(Mathf.RoundToInt(Mathf.InverseLerp(TunerFirstX, TunerLastX, x) * (radio.Stations.Length - 1)));
            };

            // Volume fader: the marker's height maps to gain on a logarithmic scale, and at or
            // below the off detent the radio switches off.
            PointerArea volume = HudUi.Area("RadioVolume", parent, FaderX, FaderTop, 12, FaderBottom - FaderTop);
            // Panel y 19 gives a gain of 10000 and level 10000. Panel y 29 gives gain 5000, one
            // halving, so level 10000 - 1 / 0.0005 = 8000. Just above the detent, gain stays above
            // 2500, so levels range roughly from 6000 to 10000. Points above y 19 clamp to full
            // volume.
            void SetVolume(float panelY)
            {
                RadioPlayer radio = RadioPlayer.Instance;
                if (radio == null) return;
                if (panelY >= OffDetentY) { radio.SetPower(false); return; }
                float gain = Mathf.Clamp((39 - panelY) * 10000f / 20f, 1, 10000);
                int level = Mathf.RoundToInt(10000 - Mathf.Log(10000f / gain, 2) / 0.0005f);
                radio.SetPower(true);
                radio.SetVolume(level);
            }
            // Both the press and the drag feed the same mapping, so the fader follows the pointer
            // while held.
            volume.down = (p, b) => SetVolume(FaderTop + p.y);
            volume.drag = p => SetVolume(FaderTop + p.y);
        }

        void RefreshRadio()
        {
            RadioPlayer radio = RadioPlayer.Instance;
            // Both marks hide when there is no radio, no station list, or a negative station
            // index.
            bool visible = radio != null && radio.Stations.Length > 0 && radio.StationIndex >= 0;
            tunerImage.enabled = volumeImage.enabled = visible;
            if (!visible) return;

            int stations = radio.Stations.Length;
            // With a single station the needle rests at the first tick.
            float fraction = stations > 1 ? (float)radio.StationIndex / (stations - 1) : 0;
            tunerNeedle.anchoredPosition = new Vector2(Mathf.Lerp(TunerFirstX, TunerLastX, fraction), -24);
            Color colour = OriginalArt.PaletteColor(RadioColor);
            // While the radio is off, the tuner needle is dimmed to 45 percent and made partly
            // transparent.
            tunerImage.color = radio.PoweredOn ? colour : new Color(colour.r * 0.45f, colour.g * 0.45f, colour.b * 0.45f, 0.65f);

            float gain = radio.PoweredOn ? 10000f * Mathf.Pow(0.5f, (10000 - radio.Volume) * 0.0005f) : 0;
            // This inverts SetVolume: level 8000 gives gain 5000 and a mark at 39 - 10 = 29, where
            // that level was set. Power off puts the mark at 39, below the off detent.
            float mark = radio.PoweredOn ? 39 - gain * 20f / 10000f : 39;   // same curve in reverse: mark height from gain
            volumeMarker.anchoredPosition = new Vector2(100, -mark);
        }
    }

    // Renders the player's figure into a RenderTexture shown in a menu pane. The figure stands on
    // a turntable away from the world, is drawn unlit and is framed by its bounds so it fits the pane.
    [RequireComponent(typeof(RectTransform))]
    public sealed partial class FigurePreview : MonoBehaviour
    {
        /// <summary>
        /// Dress moves every transform of the figure onto this layer.
        /// </summary>
        public const int Layer = 31;
        const float FieldOfView = 20;                 // degrees, vertical
        const float Tilt = 10;                        // degrees above the figure's midline
        const float Margin = 1.15f;                   // space kept either side of the figure

        readonly Dictionary<Material, Material> unlit = new Dictionary<Material, Material>();

        RawImage image;
        RenderTexture texture;
        GameObject stage;
        Transform turntable;
        /// <summary>
        /// The turning angle in degrees; it starts facing front.
        /// </summary>
        float yaw = 180;
        const float FrontYaw = 180;

        /// <summary>
        /// Holding snaps the figure to front at once. Releasing keeps the current yaw, and Tick
        /// resumes turning from there.
        /// </summary>
        public void HoldFront(bool hold)
        {
            holdFront = hold;
            if (!hold) return;
            yaw = FrontYaw;
            if (turntable != null) turntable.localRotation = Quaternion.Euler(0, yaw, 0);
        }
        Camera cam;
        VolumeProfile profile;

        IPersonVisual visual;                     // the player's figure
        const float TurnDegreesPerSecond = 40;
        bool holdFront;                           // the figure faces front instead of turning
        float clock;                              // time toward the next animation frame; poses step at 12.5 fps

        static readonly Vector3 StagePosition = new Vector3(0, -20000, 0);
        static readonly Color Background = new Color(0.55f, 0.60f, 0.66f);
        /// <summary>
        /// The texture is twice the pane's size in each direction, at least 16 px: a 200×300 pane
        /// gets 400×600.
        /// </summary>
        const float Supersample = 2;

        void Awake()
        {
            image = gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;

            Vector2 size = ((RectTransform)transform).sizeDelta;
            texture = new RenderTexture(Mathf.Max(16, Mathf.RoundToInt(size.x * Supersample)),
                                        Mathf.Max(16, Mathf.RoundToInt(size.y * Supersample)), 24,
                                        RenderTextureFormat.ARGB32)
            {
                name = "Character preview"
            };
            texture.Create();
            image.texture = texture;

            // The pane's aspect ratio is passed to the stage; the Max guards against a zero
            // height.
            BuildStage(size.x / Mathf.Max(1, size.y));
        }

        /// <summary>
        /// Disabling the camera stops rendering while the pane is hidden. Before the camera exists,
        /// the call does nothing.
        /// </summary>
        public void SetShown(bool shown) { if (cam != null) cam.enabled = shown; }

        const float ExposureEV100 = -0.263f;

        /// <summary>
        /// The old figure is destroyed before the new one is created on the turntable. If creation
        /// returns null, the preview stays empty, and Tick does nothing until a figure exists.
        /// </summary>
        public void SetLook(PersonLook look)
        {
            visual?.Destroy();
            visual = PersonVisuals.Create.Invoke(look, turntable);
            if (visual == null) return;
            visual.Root.localPosition = Vector3.zero;
            visual.Root.localRotation = Quaternion.identity;

            visual.SetAnimation(PlayerLook.ClipFor(look.figure, new[] { "1Wal", "NoMo" }));
            // Dress runs before Frame, and Frame runs after the root's position is reset, so
            // framing measures the final meshes from a known origin.
            Dress(visual.Root);
            Frame();
            turntable.localRotation = Quaternion.Euler(0, yaw, 0);
            LogDiagnostics(look);
        }

        /// <summary>
        /// Writes one Debug.Log entry describing the camera and every renderer and material of the
        /// new figure, including inactive ones.
        /// </summary>
        void LogDiagnostics(PersonLook look)
        {
            var text = new System.Text.StringBuilder(
                "[FigurePreview] " + look.figure + " head " + look.headImage +
                " clothes " + look.clothes +
                " cam enabled=" + cam.enabled + " pos=" + cam.transform.position +
                " mask=" + cam.cullingMask);
            foreach (Renderer renderer in visual.Root.GetComponentsInChildren<Renderer>(true))
            {
                text.Append("\n  renderer " + renderer.name + " layer=" + renderer.gameObject.layer +
                    " enabled=" + renderer.enabled + " active=" + renderer.gameObject.activeInHierarchy +
                    " bounds=" + renderer.bounds);
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        text.Append("\n    null material");
                        continue;
                    }
                    text.Append("\n    " + material.name + " shader=" +
                        (material.shader != null ? material.shader.name : "null") +
                        " supported=" + (material.shader != null && material.shader.isSupported) +
                        " unlit=" + (material.HasProperty("_UnlitColor") ? material.GetColor("_UnlitColor").ToString() : "-") +
                        " emissive=" + (material.HasProperty("_EmissiveColor") ? material.GetColor("_EmissiveColor").ToString() : "-") +
                        " weight=" + (material.HasProperty("_EmissiveExposureWeight") ? material.GetFloat("_EmissiveExposureWeight").ToString() : "-") +
                        " base=" + (material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor").ToString() : "-") +
                        " keywords=" + string.Join(",", material.shaderKeywords));
                }
            }
            Debug.Log(text.ToString());
        }

        // Turns the figure unless it is held facing front, and steps its animation at 12.5 fps.
        public void Tick(float seconds)
        {
            if (visual == null) return;
            // At 40 degrees per second, one full turn takes 9 seconds; Repeat keeps yaw in [0,
            // 360).
            if (!holdFront) yaw = Mathf.Repeat(yaw + TurnDegreesPerSecond * seconds, 360);
            turntable.localRotation = Quaternion.Euler(0, yaw, 0);
            clock += seconds;
            // The loop catches up after long frames: 0.2 s steps twice and carries 0.04 s forward.
            while (clock >= 0.08f)
            {
                clock -= 0.08f;
                visual.StepFrame();
            }
        }

        // An unlit copy of a lit material that shows its base colour and albedo as emission,
        // cached per source material.
        Material Unlit(Material lit)
        {
            // A null slot stays null. Each source material is copied once, so repeated SetLook
            // calls and figures that share materials reuse the same copy.
            if (lit == null) return null;
            if (unlit.TryGetValue(lit, out Material cached)) return cached;

            Texture albedo = lit.HasProperty("_BaseColorMap") ? lit.GetTexture("_BaseColorMap") : lit.mainTexture;
            // The emissive-map shader is used only when there is an albedo texture to show.
            cached = RuntimeMaterials.Unlit(albedo != null ? "HDRP/UnlitEmissiveMap" : "HDRP/UnlitOpaque",
                lit.name + " (preview)");
            // A black unlit colour leaves the emission as the only visible colour. The lit
            // material's base colour becomes the emissive colour.
            cached.SetColor("_UnlitColor", Color.black);
            cached.SetColor("_EmissiveColor", lit.HasProperty("_BaseColor") ? lit.GetColor("_BaseColor") : lit.color);
            cached.SetFloat("_EmissiveExposureWeight", 0);
            if (albedo != null) cached.SetTexture("_EmissiveColorMap", albedo);
            // HDMaterial.ValidateMaterial sets up the HDRP keywords and passes that match the
            // properties set above.
            HDMaterial.ValidateMaterial(cached);
            unlit[lit] = cached;
            return cached;
        }

        // Moves the figure onto the preview layer, turns its shadows off and swaps its materials
        // for unlit copies.
        void Dress(Transform root)
        {
            // Includes inactive children, so parts that show up later also render on the preview
            // layer.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = Layer;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Material[] shared = renderer.sharedMaterials;
                // Renderer.sharedMaterials returns a copy of the array, so the edited array must
                // be assigned back.
                for (int i = 0; i < shared.Length; i++) shared[i] = Unlit(shared[i]);
                renderer.sharedMaterials = shared;
            }
        }

        // The union of every mesh's eight bounds corners in the turntable's frame is the figure's
        // bounding box - and because the turntable turns about its vertical axis, the height and
        // the footprint radius hold for every angle the preview is seen from.
        void Frame()
        {
            bool any = false;
            Bounds local = default;
            Matrix4x4 toTable = turntable.worldToLocalMatrix;
            foreach (MeshFilter filter in visual.Root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Bounds bounds = filter.sharedMesh.bounds;
                Matrix4x4 fromMesh = toTable * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three bits of i pick min or max per axis: i = 5 (binary 101) gives max
                    // x, min y, max z.
                    Vector3 corner = fromMesh.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z));
                    if (!any) local = new Bounds(corner, Vector3.zero);
                    else local.Encapsulate(corner);
                    any = true;
                }
            }
            // With no meshes, a default box 1 wide, 1.8 tall and 1 deep stands in.
            if (!any) local = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(1, 1.8f, 1));

            // The footprint is centred on the turntable's axis so the figure spins in place; y
            // stays 0 so the feet keep the turntable's height.
            visual.Root.localPosition = new Vector3(-local.center.x, 0, -local.center.z);

            // How far back the camera must sit so the figure fits the pane, both in height and in width.
            float radius = Mathf.Max(0.05f, new Vector2(local.extents.x, local.extents.z).magnitude);
            float sine = Mathf.Sin(Tilt * Mathf.Deg2Rad);
            float top = (local.extents.y + radius * sine) * Margin;
            float bottom = radius * Margin;
            float toHalfHeight = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            float distance = Mathf.Max(top / toHalfHeight, bottom / (toHalfHeight * cam.aspect)) + radius;

            Quaternion tilted = Quaternion.Euler(Tilt, 0, 0);
            // A positive x rotation pitches the camera down by Tilt, so it sits above and behind
            // the figure's centre.
            cam.transform.localRotation = tilted;
            cam.transform.localPosition = new Vector3(0, local.center.y, 0) + tilted * new Vector3(0, 0, -distance);   // the same height, `distance` back along the lens
        }

        // RenderTexture.ReleaseTemporary is not it: this one was made with new, so only its own
        // Release gives the memory back before Unity's GC gets around to the object itself.
        void OnDestroy()
        {
            visual?.Destroy();
            visual = null;
            if (stage != null) Destroy(stage);
            if (profile != null) Destroy(profile);
            // Only the unlit copies made by Unlit are destroyed; the figure's source materials are
            // left alone.
            foreach (Material lit in unlit.Values) if (lit != null) Destroy(lit);
            unlit.Clear();
            if (texture != null) { texture.Release(); Destroy(texture); }
        }
    }
}
