using Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Menus;
using VRopter.UI;
using VRopter.World;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// A chase eye that trails the helicopter the player is aboard, in place of the CineMachine rig,
    /// which is switched off while this camera drives. Three trailing presets cycle on the camera-view
    /// key, and each preset's distance, rise and aim height can be adjusted by key. The View key
    /// switches to the first-person cockpit, where the mouse turns the view about the helicopter's
    /// own axes. The horizontal distance eases in while the aim point and the height follow the
    /// airframe directly, and the eye is kept clear of the ground.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class HelicopterCamera : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Only one camera driver is made per load. None is made in the menu, and none when one
            // already exists.
            if (GameFlow.InMenu || Instance != null) return;
            new GameObject("Helicopter Camera").AddComponent<HelicopterCamera>();
        }

        public static HelicopterCamera Instance { get; private set; }

        // Per preset: the trail behind the helicopter (growing with speed), the eye's rise above it
        // and the aim height relative to the helicopter.
        static readonly float[] PresetDistance = { 70f, 78f, 82f };
        static readonly float[] PresetRise = { 20f, 32f, 60f };
        static readonly float[] PresetAim = { -8f, -16f, -8f };
        static int preset;

        // The shortest trail; camera.twk may override it.
        static float minDistance = 8.8f;

        // The View key's first-person eye, in the helicopter's own space.
        static readonly Vector3 CockpitEye = new Vector3(0f, 4f, -1f);
        static bool cockpit;
        public static bool CockpitView { get => cockpit; set => cockpit = value; }

        const float MaxDistance = 200f;
        const float MaxRise = 100f;
        const float AdjustStep = 4f;
        const float SnapGap = 5f;     // within this horizontal gap the eye goes straight to its place
        const float GroundClearance = 20f;  // keep-off-the-surface height
        const float OriginalFrame = 0.05f;  // relatives are per 50 ms frame; both rates come from this
        const float MouseDegreesPerCount = 0.12f;
        const float LookRestStill = 5f;     // seconds at a standstill before the look recentres...
        const float LookRestFast = 1f;      // ...or ~1 s at 120+
        const float LookFastSpeed = 120f;
        const float LookReturnHalfLife = 0.3f;
        float lookYaw, lookPitch, lookIdle;     // the mouse look's own angles: where the mouse put them

        Camera cam;
        CinemachineBrain brain;
        HelicopterControl driving;
        Vector3 offset;     // camera minus helicopter, carried with it: the eye the last frame left
        float clearance;    // the climb above the rigid offset, and how it eases away over motion
        bool placed;        // the first frame snaps to place + aim

        float savedNear;
        Renderer[] hidden;        // the body while the cockpit view flies, shown again after

        void Awake()
        {
            Instance = this;
            // The tweak file is read once per run, because the flag is static. Later instances
            // keep whatever minimum was loaded first.
            if (!loaded)
            {
                loaded = true;
                minDistance = Missions.TweakFile.Load("camera.twk").Float("Camera Parms", 1, minDistance);
            }
        }
        static bool loaded;

        static float W => 0.25f;

        void LateUpdate()
        {
            var heli = Aboard();
            // Switching helicopters, boarding or leaving first hands the camera back, and then
            // takes it for the new one. So a change of aircraft always restores the near plane and
            // the CineMachine brain before anything is taken over again.
            if (heli != driving) Switch(heli);
            // With no helicopter aboard, or no main camera, nothing below runs and the scene's own
            // camera rig keeps the view.
            if (heli == null || cam == null) return;

            ReadKeys();
            // The mouse look runs on unscaled time, so it still recentres while the game is paused
            // or slowed. The chase below uses scaled time.
            ReadMouse(Time.unscaledDeltaTime, HorizontalSpeed(heli));

            if (cockpit) { Cockpit(heli); return; }
            Chase(heli, Time.deltaTime);
        }

        HelicopterControl Aboard()
        {
            var fleet = HelicopterFleet.Instance;
            var heli = fleet != null ? fleet.Active : null;
            return heli != null && heli.PlayerOnBoard && heli.model != null ? heli : null;
        }

        void Switch(HelicopterControl heli)
        {
            // Whatever the cockpit view hid on the old helicopter is shown again, before the
            // driven helicopter changes.
            ShowBody(true);
            if (driving != null && cam != null)
            {
                // The near plane is restored only if it was saved from this same camera.
                cam.nearClipPlane = savedNear;
                if (brain != null) brain.enabled = true;   // give the scene's camera back to CineMachine
            }

            driving = heli;
            placed = false;
            // Clearing placed makes the next chase frame snap, and the look starts centred on the
            // new aircraft.
            lookYaw = lookPitch = 0f;
            if (heli == null) return;

            cam = Camera.main;
            if (cam == null) return;
            brain = cam.GetComponent<CinemachineBrain>();
            if (brain != null) brain.enabled = false;      // drive a plain camera; CineMachine owns it otherwise
            savedNear = cam.nearClipPlane;

            // A switch made while the cockpit flag is still set goes straight in. The body is
            // hidden, and the near plane is brought close enough for the cockpit.
            if (cockpit) { ShowBody(false); cam.nearClipPlane = OriginalFrame; }
        }

        void ReadKeys()
        {
            if (CursorCapture.MenuOpen) return;
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.RaiseCamera))
            {
                // The View key flips the camera rather than cycling anything.
                cockpit = !cockpit;
                ShowBody(!cockpit);
                // The saved near plane comes back only when leaving the cockpit. Entering it uses
                // the short 0.05 plane.
                cam.nearClipPlane = cockpit ? OriginalFrame : savedNear;
                placed = false;
                // Status ids: 670 is the cockpit, 672 to 674 the three presets.
                VRopter.Missions.MissionPresenter.Status(cockpit ? 670 : 672 + preset);   // the cockpit's status line, else the preset's own
            }
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.CameraView))
            {
                // The presets wrap around, 0 to 1 to 2 and back to 0.
                preset = (preset + 1) % PresetDistance.Length;
                if (!cockpit) VRopter.Missions.MissionPresenter.Status(672 + preset);
            }
            // Presets are static, so adjustments live for the whole session across helicopters.
            // The distance stays within minDistance and 200, and the rise within 0 and 100. The
            // aim has no bound.
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.BackUp)) PresetDistance[preset] = Mathf.Max(minDistance, PresetDistance[preset] - AdjustStep);
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.TakeUp)) PresetDistance[preset] = Mathf.Min(MaxDistance, PresetDistance[preset] + AdjustStep);
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.BubbleUp)) PresetRise[preset] = Mathf.Min(MaxRise, PresetRise[preset] + AdjustStep);
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.BubbleDown)) PresetRise[preset] = Mathf.Max(0f, PresetRise[preset] - AdjustStep);
            // Aim up/down keys, one step a tap.
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.RotateRightWithPan)) PresetAim[preset] += AdjustStep;
            if (VRopter.World.OriginalInput.Pressed(OriginalInput.Action.RotateLeftWithPan)) PresetAim[preset] -= AdjustStep;
        }

        static float HorizontalSpeed(HelicopterControl heli)
        {
            var body = heli.GetComponent<Rigidbody>();
            if (body == null) return 0f;
            var v = body.linearVelocity;
            v.y = 0f;
            // Dividing by W, which is 0.25, turns world units into the sim units that
            // LookFastSpeed is measured in. For example, 30 world units/s reads as 120.
            return v.magnitude / W;
        }

        void ReadMouse(float dt, float speed)
        {
            var delta = Mouse.current != null && !CursorCapture.CursorFree ? Mouse.current.delta.ReadValue() : Vector2.zero;
            // Tiny deltas count as no movement, so sensor jitter does not hold the recentre timer
            // at zero.
            if (delta.sqrMagnitude > 0.01f)
            {
                // mouse x swings the view across, y tips it; the look holds where it was left.
                lookYaw = Mathf.Repeat(lookYaw + delta.x * MouseDegreesPerCount + 180f, 360f) - 180f;
                lookPitch = Mathf.Clamp(lookPitch - delta.y * MouseDegreesPerCount, -60f, 60f);
                lookIdle = 0f;
                return;
            }
            lookIdle += dt;
            // At a standstill the look recentres after five seconds, at 120+ after one,
            // interpolated between the two.
            float rest = Mathf.Lerp(LookRestStill, LookRestFast, Mathf.Clamp01(speed / LookFastSpeed));
            // For example, at speed 60 the wait is Lerp(5, 1, 0.5) = 3 s of no mouse motion.
            if (lookIdle < rest) return;
            // and then smoothly back to neutral.
            float keep = Mathf.Pow(0.5f, dt / LookReturnHalfLife);
            lookYaw *= keep;
            lookPitch *= keep;
        }

        void Chase(HelicopterControl heli, float dt)
        {
            var heliPos = heli.transform.position;
            var heading = Quaternion.Euler(0f, heli.model.heading * 0.1f, 0f) * Vector3.forward;

            float speed = heli.model.horizontalSpeed;   // sim units/sec
            var tools = heli.Tools;
            int pitch = tools != null ? Mathf.Max(0, 17 - tools.cursor) : 0;
            bool boomDown = tools != null && !tools.bucketStowed;

            // Speed lengthens the trail. At 320 sim units/s preset 0 trails 10 + 70 = 80 units
            // behind, which is 20 world units after W.
            float back = -(speed / 32f) - PresetDistance[preset];
            // back is negative, so this caps the trail at no shorter than minDistance.
            if (back > -minDistance) back = -minDistance;
            // With the bucket out, the boom's pitch lifts the eye 4 units per step of cursor below
            // 17.
            float rise = boomDown ? pitch * 4f : 0f;
            // The preset's rise is reduced by speed, more slowly while the bucket is out.
            const float RiseVelocityDivisor = 8f, CarryRiseVelocity = 4f;
            float rising = boomDown ? speed / RiseVelocityDivisor : speed / CarryRiseVelocity;
            // For example, preset 1 (rise 32) at speed 64 while carrying: 64/4 = 16 is taken off,
            // leaving 16. At 128 or more, none of the preset rise is left.
            if (rising < PresetRise[preset]) rise += PresetRise[preset] - rising;

            var target = heliPos + heading * (back * W) + Vector3.up * (rise * W);

            if (!placed)
            {
                // The first frame takes the target outright and drops any pending ground climb.
                offset = target - heliPos;      // snap to the current placement and aim
                clearance = 0f;
                placed = true;
            }

            // Horizontal only: within SnapGap the eye goes straight to its place, beyond it it eases
            // in. The height follows the target directly.
            var carried = heliPos + offset;
            var drift = target - carried;
            drift.y = 0f;
            // At 20 ms frames frac is 1 - 0.5^0.4, about 0.24 of the gap per frame. That means
            // half the gap closes in each 50 ms, whatever the frame rate.
            float frac = drift.magnitude > SnapGap * W ? 1f - Mathf.Pow(0.5f, dt / OriginalFrame) : 1f;
            var eyePos = carried + drift * frac;
            eyePos.y = target.y;

            // No flying into the ground or whatever stands on it.
            float limit = TopSurface(eyePos) + GroundClearance * W;
            float climb = Mathf.Max(0f, limit - eyePos.y);
            // The climb eases toward the needed amount, keeping 75% of the difference per 50 ms.
            // So rising off the ground is smoothed rather than popped.
            clearance += (climb - clearance) * (1f - Mathf.Pow(0.75f, dt / OriginalFrame));
            eyePos.y += clearance;

            // The offset is stored after the clearance and before the mouse look. The next frame
            // then trails from the unrotated eye, and the look never feeds into the chase.
            offset = eyePos - heliPos;

            // The aim point sits PresetAim above the helicopter, lowered further as the boom tips.
            var aim = heliPos + Vector3.up * ((PresetAim[preset] - pitch) * W);
            // look around: swing the whole placement about the aim, kept above the ground.
            if (lookYaw != 0f || lookPitch != 0f)
            {
                var off = eyePos - aim;
                // Looking straight down along the up axis gives a zero cross product, and the
                // pitch turn then does nothing.
                var right = Vector3.Cross(Vector3.up, off).normalized;
                off = Quaternion.AngleAxis(lookYaw, Vector3.up) * (Quaternion.AngleAxis(-lookPitch, right) * off);
                eyePos = aim + off;
                float floor = TopSurface(eyePos) + 2f * W;
                // The looked-around eye keeps only a 2-unit floor, lower than the chase's 20.
                if (eyePos.y < floor) eyePos.y = floor;
            }

            cam.transform.position = eyePos;
            var look = aim - eyePos;
            if (look.sqrMagnitude > 1e-6f)
                cam.transform.rotation = Quaternion.LookRotation(look, Vector3.up);
        }

        static float TopSurface(Vector3 world)
        {
            // The highest static surface under the point, ignoring bodies, characters and the player.
            const int StartAbove = 400;
            const int FallbackDepth = 1000;
            const int RayLength = 2000;

            // The ray starts 400 above the point and reaches 2000 down. Surfaces more than 400
            // above the eye are therefore missed.
            var hits = Physics.RaycastAll(new Vector3(world.x, world.y + StartAbove, world.z),
                                          Vector3.down, RayLength, ~0, QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            foreach (var hit in hits)
                if (hit.collider.attachedRigidbody == null && !(hit.collider is CharacterController)
                    && !hit.collider.CompareTag("Player") && hit.point.y > top)
                    top = hit.point.y;
            // A hit at exactly negative infinity cannot happen, so this marks that no surface was
            // found.
            if (top == float.NegativeInfinity)
            {
                // Nothing hit: fall back on the terrain's heightfield. Without one the answer is a
                // thousand units below.
                var xter = VRopter.World.SimSpace.Xter;
                if (xter != null && xter.RaycastGround(world, out var ground))
                    top = ground.point.y;
                else
                    top = world.y - FallbackDepth;
            }
            return top;
        }

        /// <summary>The View key: the helicopter's own cockpit camera, no second camera.</summary>
        void Cockpit(HelicopterControl heli)
        {
            var heliTransform = heli.transform;
            cam.transform.position = heliTransform.TransformPoint(CockpitEye * W);
            cam.transform.rotation = heliTransform.rotation * Quaternion.Euler(lookPitch, lookYaw, 0f);
        }

        void ShowBody(bool show)
        {
            // Everything that draws on the helicopter except its equipment. The collection is taken
            // while the body shows so it holds all of them.
            if (!show && driving != null) hidden = driving.GetComponentsInChildren<Renderer>();
            if (hidden == null) return;
            foreach (var r in hidden)
                if (r != null && (driving == null || !driving.IsEquipment(r)))
                    r.enabled = show;
            // Calling show twice is harmless, because the list is cleared after the first.
            if (show) hidden = null;
        }
    }
}
