/*
 * Turns player or autopilot input into winch, bucket, harness, water, weapon, spotlight and
 * megaphone actions for one helicopter. Each frame, Update latches key presses and then runs Frame
 * in fixed 0.05 s steps. Each step clears its requests and refills them from ReadControls or from
 * the stored autopilot request. UpdateWinch then moves the rope cursor and solves the rope,
 * UpdateBucketDrip spends water, and the muzzle, spotlight and fire checks run only while the
 * player is aboard. The water load and seat count are pushed to the flight model at the end of
 * each step, and Draw renders the rope every frame from the offsets the steps left. Tweak values,
 * the weapon cooldown and the megaphone timing are static, so every instance shares them.
 */
using System.Collections.Generic;
using VRopter.Fire;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.World;
using UnityEngine;
using VRopter.People;

namespace VRopter.HelicopterControls
{
    // The winch with its bucket and harness, the spotlight, the megaphone
    // and the muzzle tools. One object per helicopter, found or made by
    // HelicopterTools.For.
    [RequireComponent(typeof(HelicopterControl))]
    public class HelicopterTools : MonoBehaviour
    {
        /// <summary>
        /// Static, so heli.twk is read at most once per process, by whichever instance wakes first.
        /// </summary>
        static bool tweaksLoaded;

        // heli.twk values with the shipped defaults
        static int FillRate = 30, DumpRate = 21, RopeLoadFactor = 102, WaterThrow = 49;
        static float RopeTension = 0.5f, CannonForce = 128.6f;
        /// <summary>
        /// Local point on the helicopter, scaled by 0.25 in RopeRoot, where the harness rope hangs:
        /// (5,6,2) becomes (1.25,1.5,0.5).
        /// </summary>
        static readonly Vector3 HarnessRopeOffset = new(5, 6, 2);

        /// <summary>
        /// Reads indices 0 to 5 of section Heli Ropestuff into the six statics, passing each
        /// field's current value along with its index.
        /// </summary>
        static void LoadTweaks()
        {
            if (tweaksLoaded) return;
            // The flag is set before the load, so a load that throws is not retried by a later
            // Awake.
            tweaksLoaded = true;
            TweakFile t = TweakFile.Load("heli.twk");
            FillRate = t.Int("Heli Ropestuff", 0, FillRate);
            DumpRate = t.Int("Heli Ropestuff", 1, DumpRate);
            RopeLoadFactor = t.Int("Heli Ropestuff", 2, RopeLoadFactor);
            RopeTension = t.Float("Heli Ropestuff", 3, RopeTension);
            WaterThrow = t.Int("Heli Ropestuff", 4, WaterThrow);
            CannonForce = t.Float("Heli Ropestuff", 5, CannonForce);
        }

        /// <summary>
        /// Bits tested against Session.Equipment by Has. Being powers of two, they can be combined
        /// in one mask.
        /// </summary>
        public const int Bucket = 1, Megaphone = 2, Harness = 4, TearGas = 8, WaterCannon = 16;

        /// <summary>
        /// The tool request values are the Emitters kind codes, so Muzzle hands toolRequest
        /// straight to Emitters.Spawn.
        /// </summary>
        const int BazookaToolRequest = Emitters.Missile, MinigunToolRequest = Emitters.Gun, TearGasToolRequest = Emitters.TearGas, CannonToolRequest = Emitters.Cannon;
        /// <summary>
        /// Added to the aircraft's forward speed in Muzzle. The water cannon uses CannonForce
        /// instead.
        /// </summary>
        const float MissileMuzzleVelocity = 450, MinigunMuzzleVelocity = 600, TearGasMuzzleVelocity = 50;

        // Each helicopter latches its own presses, so an idle one clearing its latch loses none of
        // the player's.
        readonly HashSet<int> latched = new();
        /// <summary>
        /// Shared by all helicopters. It ticks down only in an active helicopter's step and is set
        /// to one second after a missile or tear gas round spawns.
        /// </summary>
        static float fireCooldown;
        /// <summary>
        /// Reused by every NodeFloor cast, so at most 16 hits are looked at per cast.
        /// </summary>
        static readonly RaycastHit[] floorHits = new RaycastHit[16];
        /// <summary>
        /// Looked up once, on the first NodeFloor call that finds it null, and reused after that.
        /// </summary>
        static ALTM altm;

        HelicopterControl heli;
        /// <summary>
        /// Registered in Awake and removed in OnDestroy. Update refreshes its position, and
        /// interactions aimed at it go to Interact.
        /// </summary>
        public readonly SimNode node = new SimNode();

        // Winch command: negative lowers, positive raises.
        int winchRequest;
        /// <summary>
        /// Reset at the start of each step. It is set by ReadControls, by the autopilot, or by rope
        /// impacts in SolveRope, and UpdateBucketDrip consumes it.
        /// </summary>
        bool dumpRequest;
        /// <summary>
        /// Last autopilot winch request, copied into winchRequest on every step while the autopilot
        /// flies.
        /// </summary>
        int autoWinch;
        /// <summary>
        /// Last autopilot dump request, copied into dumpRequest alongside autoWinch.
        /// </summary>
        bool autoDump;
        int toolRequest;    // tool fired this frame, 0 for none

        /// <summary>
        /// The rope has 20 nodes. Nodes up to the cursor sit at the root, the bucket or harness
        /// hangs at node 18, node 19 is the probe used for impacts and direction, and a cursor of
        /// 17 means reeled in.
        /// </summary>
        const int RopeNodes = 20, EndNode = 18, ProbeNode = 19, Stowed = 17;
        /// <summary>
        /// Lowest cursor value. With the cursor at 3, nodes 4 to 19 are solved and the end node
        /// sits 15 segments, or 60 units, below the root.
        /// </summary>
        const int FullyOut = 3;
        /// <summary>
        /// Each solved node is set exactly SegmentLength from its predecessor. RopeCollideRadius is
        /// both the floor sphere-cast radius and the extra reach added to an object's radius.
        /// </summary>
        const float SegmentLength = 4, RopeSag = 4, RopeCollideRadius = 4;
        const float MuzzleHeight = 3;
        /// <summary>
        /// Moves fractionally by the winch rate. cursor floors it with a small epsilon, so 16.99995
        /// reads as 17.
        /// </summary>
        float cursorPos = Stowed;
        /// <summary>
        /// With both true nothing hangs, so rope solving and drawing are skipped. Which one is
        /// false picks the bucket or the harness.
        /// </summary>
        public bool bucketStowed = true, harnessStowed = true;
        /// <summary>
        /// Node offsets from ropeRoot in sim space, starting as a straight vertical line at segment
        /// spacing.
        /// </summary>
        readonly Vector3[] rope = new Vector3[RopeNodes];
        /// <summary>
        /// Unit vector from the probe node to the end node, which points up along a hanging rope.
        /// The previous value is kept to derive throwFactor.
        /// </summary>
        Vector3 ropeDir = Vector3.up, ropeDirPrev = Vector3.up;
        /// <summary>
        /// Its flag 32 is among the bits AddRopeObjects skips, so rope ends never collide with one
        /// another.
        /// </summary>
        public readonly SimNode ropeEnd = new SimNode();
        public int cursor => Mathf.FloorToInt(cursorPos + 0.0001f);

        /// <summary>
        /// Recomputed each step before the rope is solved.
        /// </summary>
        Vector3 ropeRoot;
        /// <summary>
        /// End position from the step before, used to throw dripping water against the swing.
        /// </summary>
        Vector3 ropeEndPrev;
        /// <summary>
        /// Helicopter position at the last step, used to get this step's motion.
        /// </summary>
        Vector3 lastBody;
        /// <summary>
        /// False only before the first step, so the first motion counts as zero.
        /// </summary>
        bool haveLastBody;

        /// <summary>
        /// Kept so the fill sound is not restarted while it is still playing.
        /// </summary>
        AudioSource fillSplish;
        /// <summary>
        /// At most one scooped person rides the bucket at a time.
        /// </summary>
        Person bucketPerson;

        public Vector3 SpotPoint { get; private set; }
        public bool SpotHit { get; private set; }
        public Vector3 SpotHitPoint { get; private set; }
        public Vector3 SpotHitNormal { get; private set; } = Vector3.up;
        public int SpotBand { get; private set; } = 3;
        /// <summary>
        /// Tenths of a degree: pitch stays in -900..0 and yaw in -500..500, and the start pitch of
        /// -450 aims the beam 45 degrees down.
        /// </summary>
        public float spotYaw, spotPitch = -450;
        /// <summary>
        /// Set by CheckBurningContact and consumed, once, by FireHeightDelta.
        /// </summary>
        bool burningContact;

        AudioSource winchLoop, gunLoop, cannonLoop;

        /// <summary>
        /// Holds frame time not yet spent on fixed 0.05 s steps.
        /// </summary>
        float clock;
        /// <summary>
        /// In sim units, eased toward the measured beam distance by UpdateSpotlight.
        /// </summary>
        float smoothedSpotDistance = 256f;

        /// <summary>
        /// Copied to the flight model's loadPounds on every step. Filling caps it at MaxLoad.
        /// </summary>
        public int waterLoad;
        public bool Piloted => Active && heli.model != null && heli.model.state is not (HelicopterFlightModel.FlightState.Dying or HelicopterFlightModel.FlightState.Dead);
        /// <summary>
        /// Only the helicopter's heading is used, so its pitch and roll do not tilt the beam.
        /// </summary>
        public Quaternion SpotRotation => Quaternion.Euler(0, transform.eulerAngles.y, 0) *
                                          Quaternion.Euler(-spotPitch * 0.1f, spotYaw * 0.1f, 0);
        /// <summary>
        /// The type's seat count capped at 16, or zero with no helicopter or type.
        /// </summary>
        public int Capacity => heli != null && heli.type != null ? Mathf.Min(heli.type.seats, 16) : 0;
        public int FreeSeats => Mathf.Max(0, Capacity - seats.Count);
        /// <summary>
        /// Helicopter type index 2 switches the two fire buttons to missile and minigun.
        /// </summary>
        public bool IsApache => heli != null && heli.type != null && heli.type.typeIndex == 2;
        public bool RopeOut => cursor < Stowed;
        public bool HarnessDeployed => !harnessStowed && bucketStowed;
        public Vector3 RopeEndPosition => ropeEnd.position;
        /// <summary>
        /// toolRequest is cleared every step, so this reflects only the most recent step.
        /// </summary>
        public bool CannonFiring => toolRequest == CannonToolRequest;
        public Vector3 SimPosition => SimSpace.FromWorld(transform.position);

        /// <summary>
        /// Returns the existing component or adds one, and returns null for a null helicopter.
        /// </summary>
        public static HelicopterTools For(HelicopterControl h)
        {
            if (h == null) return null;
            HelicopterTools t = h.GetComponent<HelicopterTools>();
            return t != null ? t : h.gameObject.AddComponent<HelicopterTools>();
        }

        void Awake()
        {
            // Loads the tweaks first, so the rope constants are set before any step uses them.
            LoadTweaks();
            heli = GetComponent<HelicopterControl>();
            gameObject.AddComponent<HelicopterSpotlight>();
            // Node footprint: radius 16 and height 12 sim units, the sizes used by the box overlap
            // tests elsewhere.
            node.flags = 4;
            node.radius = 64f / 4f;
            node.height = 192f / 16f;
            node.owner = heli;
            // The lambda binds this instance, so SimNodes can deliver hits without knowing the
            // component.
            node.interact = (m, s, e, p) => Interact(m, s, e, p);
            ropeEnd.flags = 32;
            ropeEnd.owner = this;
            // Starts the rope hanging straight down at segment spacing.
            for (int i = 0; i < RopeNodes; i++) rope[i] = new Vector3(0, -SegmentLength * i, 0);
            SimNodes.Add(node);
        }

        /// <summary>
        /// Unregisters the node and destroys any looping sound objects this helicopter created.
        /// </summary>
        void OnDestroy()
        {
            SimNodes.Remove(node);
            StopLoop(ref winchLoop);
            StopLoop(ref gunLoop);
            StopLoop(ref cannonLoop);
        }

        /// <summary>
        /// Destroys the whole GameObject holding the source and nulls the reference, so UpdateLoops
        /// can create a new loop later.
        /// </summary>
        static void StopLoop(ref AudioSource s)
        {
            if (s != null) Destroy(s.gameObject);
            s = null;
        }

        /// <summary>
        /// Only the current mission helicopter with the player aboard counts as active. Others
        /// still step their rope, but read no controls and fire nothing.
        /// </summary>
        bool Active => heli != null && MissionWorld.Helicopter == heli && heli.PlayerOnBoard;

        void Interact(int mode, SimNode source, int eventId, int param)
        {
            // Hits are ignored with no flight model or while the no-damage cheat is on.
            if (heli.model == null || HelicopterCheats.NoDamage) return;
            // Damage base comes from the fleet config, or 27 without one. Mode 0 then costs 27/4 =
            // 6, modes 3, 6 and 9 cost 108, mode 15 costs 3, mode 16 destroys, and other modes do
            // nothing.
            int subtract = HelicopterFleetConfig.Instance != null ? HelicopterFleetConfig.Instance.collisionSubtract : 27;
            switch (mode)
            {
                case 0: heli.model.TakeHit(subtract / 4); break;
                case 3: case 6: case 9: heli.model.TakeHit(4 * subtract); break;
                case 7: case 12: case 19: heli.model.TakeHit(subtract); break;
                case 15: heli.model.TakeHit(subtract / 8); break;
                case 16: heli.model.Destroy(); break;
            }
        }

        public float FireHeightDelta()
        {
            float maxFireAlt = HelicopterFleetConfig.Instance != null ? HelicopterFleetConfig.Instance.maxFireAlt : 61.1f;
            // A burning contact is reported once: the flag is cleared and 7/8 of the ceiling is
            // returned, 53.4625 for the default 61.1.
            if (burningContact)
            {
                burningContact = false;
                return maxFireAlt - maxFireAlt / 8f;
            }
            return FireSystem.HeightOverFlames(SimPosition);
        }

        // The controls step at a fixed 20 Hz, at most four steps per frame.
        void Update()
        {
            // Refreshed each frame before the steps, so SimNodes queries see the current position.
            node.position = SimPosition;
            // Presses are caught every frame, even one that runs no step.
            LatchPresses();
            clock += Time.deltaTime;
            int n = 0;
            // A 0.13 s frame runs two steps and carries 0.03 s forward.
            while (clock >= 0.05f && n < 4) { clock -= 0.05f; n++; Frame(0.05f); }
            // After four steps any backlog larger than a step is dropped: a 0.3 s frame runs four
            // steps and resets the remaining 0.1 s to zero instead of catching up later.
            if (clock > 0.05f) clock = 0;
            Draw();
        }

        // Keys latch on the press and are consumed by the control they
        // drive, so a keypress shorter than one step still happens.
        void LatchPresses()
        {
            // Presses made while inactive or under autopilot are discarded, so they never fire
            // afterwards.
            if (!Active || HelicopterAutopilot.Flying(heli)) { latched.Clear(); return; }
            // The five megaphone actions have consecutive indices starting at Megaphone0.
            for (int m = 0; m < 5; m++) Latch((int)ActionIndex.Megaphone0 + m);
            Latch((int)ActionIndex.BucketRelease);
            Latch((int)ActionIndex.HarnessRelease);
            Latch((int)ActionIndex.BucketLeak);
            Latch((int)ActionIndex.Bazooka);
            Latch((int)ActionIndex.WaterCannon);
        }
        /// <summary>
        /// Pressed removes the latch, so each press reports true once.
        /// </summary>
        void Latch(int action) { if (OriginalInput.Pressed(action)) latched.Add(action); }
        bool Pressed(int action) => latched.Remove(action);
        // A latched press holds its key for the step that reads it, though the key is up again.
        bool Held(int action) => OriginalInput.Down(action) || latched.Contains(action);

        void Frame(float dt)
        {
            // The shared cooldown only runs down in the active helicopter, once per step.
            if (fireCooldown > 0 && Active) fireCooldown -= dt;
            // Requests last one step. Without this reset a held request would keep winching or
            // firing.
            winchRequest = 0;
            dumpRequest = false;
            toolRequest = 0;
            bool alive = heli.model != null && heli.model.state is not (HelicopterFlightModel.FlightState.Dying or HelicopterFlightModel.FlightState.Dead);
            // The autopilot's stored requests replace player input entirely while it flies.
            if (Active && HelicopterAutopilot.Flying(heli))
            {
                winchRequest = autoWinch;   // the autopilot drives the rope itself
                dumpRequest = autoDump;
            }
            else if (Active && alive && heli.model.bounceTimer <= 0)
                ReadControls(dt);
            // The winch and the drip run for every helicopter, so an unpiloted rope keeps hanging
            // and following the aircraft.
            UpdateWinch(dt);
            UpdateBucketDrip();
            // Firing, the spotlight and the fire-contact check are limited to the active
            // helicopter.
            if (Active)
            {
                Muzzle();
                UpdateSpotlight(dt);
                CheckBurningContact();
            }
            UpdateLoops();
            // The load and seat counts are pushed to the flight model every step.
            heli.model.loadPounds = waterLoad;
            heli.model.passengers = seats.Count;
        }

        public void RestoreWinch(int cursor, bool bucketIn, bool harnessIn, int water)
        {
            // The cursor is clamped to 3..17 and water kept non-negative. The load is not capped
            // to MaxLoad here.
            cursorPos = Mathf.Clamp(cursor, FullyOut, Stowed);
            bucketStowed = bucketIn;
            harnessStowed = harnessIn;
            waterLoad = Mathf.Max(0, water);
        }

        // Autopilot requests: winch (positive raises, negative lowers,
        // 0 holds) and dump. Used only while the autopilot flies.
        public void AutopilotRequest(int winch, bool dump)
        {
            // Held until the next call. Frame reads these only while the autopilot is flying.
            autoWinch = winch;
            autoDump = dump;
        }

        int MaxLoad => heli.type != null ? heli.type.maxLoad : 0;

        static bool Has(int bit) => (Session.Equipment & bit) != 0;

        /// <summary>
        /// Shows the given status string and plays sound 128 at the helicopter.
        /// </summary>
        void Missing(int stringId)
        {
            MissionPresenter.Status(stringId);
            SimSound.Play(128, SimPosition);
        }

        void ReadControls(float dt)
        {
            // Winch codes: 1 is the bucket and 2 the harness, with negative lowering. If the
            // harness is out, the bucket release first reels the harness in.
            if (Held((int)ActionIndex.BucketRelease))
            {
                if (!Has(Bucket)) { if (Pressed((int)ActionIndex.BucketRelease)) Missing(680); }
                else if (!harnessStowed) winchRequest = 2;
                else if (cursorPos > FullyOut) winchRequest = -1;
            }
            // Later assignments override earlier ones, so if several keys are down the harness
            // checks below win.
            if (OriginalInput.Down((int)ActionIndex.BucketStow) && !bucketStowed && cursorPos < Stowed) winchRequest = 1;
            if (Held((int)ActionIndex.HarnessRelease))
            {
                // Mirrors the bucket: a deployed bucket must be reeled in before the harness goes
                // out.
                if (!Has(Harness)) { if (Pressed((int)ActionIndex.HarnessRelease)) Missing(683); }
                else if (!bucketStowed) winchRequest = 1;
                else if (cursorPos > FullyOut) winchRequest = -2;
            }
            if (OriginalInput.Down((int)ActionIndex.HarnessStow) && !harnessStowed && cursorPos < Stowed) winchRequest = 2;

            // Leaking only works with the bucket out. first keeps the missing-item message to one
            // per press instead of one per held step.
            if (Held((int)ActionIndex.BucketLeak) && !bucketStowed)
            {
                bool first = Pressed((int)ActionIndex.BucketLeak);
                if (!Has(Bucket)) { if (first) Missing(680); }
                else if (waterLoad == 0) { if (first) Missing(679); }
                else dumpRequest = true;
            }

            for (int m = 0; m < 5; m++) if (Pressed((int)ActionIndex.Megaphone0 + m)) Broadcast(m);

            // Apache fires missiles. Others fire tear gas if equipped and stocked, and the request
            // repeats while held; Muzzle's cooldown limits it to one round per second.
            if (Held((int)ActionIndex.Bazooka))
            {
                if (IsApache) toolRequest = BazookaToolRequest;
                else if (Has(TearGas) &&
                         Session.TearGasRounds >= 1)
                    toolRequest = TearGasToolRequest;
                else if (Pressed((int)ActionIndex.Bazooka)) Missing(684);
            }
            else if (Held((int)ActionIndex.WaterCannon))
            {
                // Only checked when the bazooka key is not held. Holding the water cannon keeps
                // requesting it each step while water remains.
                bool first = Pressed((int)ActionIndex.WaterCannon);
                if (IsApache) toolRequest = MinigunToolRequest;
                else if (!Has(WaterCannon)) { if (first) Missing(681); }
                else if (waterLoad == 0) { if (first) Missing(679); }
                else toolRequest = CannonToolRequest;
            }
            // A press lasts the one step that reads it.
            latched.Clear();
        }

        void UpdateWinch(float dt)
        {
            // The winch covers the 14 cursor units in winchSeconds, floored at 0.1 s. With 2 s
            // that is 0.35 units per 0.05 s step.
            float rate = (Stowed - FullyOut) /
                         Mathf.Max(0.1f, GameManager.HelicopterTools.winchSeconds) * dt;
            if (winchRequest < 0)
            {
                cursorPos = Mathf.Max(cursorPos - rate, FullyOut);
                // Once the cursor leaves Stowed, only the tool named by the request is marked as
                // out.
                if (cursorPos < Stowed)
                {
                    if (winchRequest == -1 && bucketStowed) bucketStowed = false;
                    else if (winchRequest == -2 && harnessStowed) harnessStowed = false;
                }
            }
            else if (winchRequest > 0)
            {
                cursorPos += rate;
                // Reaching Stowed marks the requested tool as in: code 1 is the bucket, any other
                // code the harness.
                if (cursorPos >= Stowed)
                {
                    cursorPos = Stowed;
                    if (winchRequest == 1) bucketStowed = true; else harnessStowed = true;
                }
            }

            // Body motion is tracked even when stowed, so a newly deployed rope sees just one step
            // of motion.
            Vector3 body = SimPosition;
            Vector3 move = haveLastBody ? body - lastBody : Vector3.zero;
            lastBody = body;
            haveLastBody = true;
            if (bucketStowed && harnessStowed) return;

            ropeRoot = RopeRoot();
            // Ground is sampled under the root, not under the bucket, and the bucket is tested
            // against it.
            float groundY = SimSpace.SurfaceHeight(ropeRoot, out _);
            SolveRope(move);
            ropeEndPrev = ropeEnd.position;
            ropeEnd.position = ropeRoot + rope[EndNode];
            Vector3 end = ropeEnd.position;
            // The bucket fills when within 2 units of that ground and the surface under it is
            // water.
            if (!bucketStowed && end.y <= groundY + 2f)
            {
                SimSpace.SurfaceHeight(end, out bool water);
                if (water)
                {
                    // FillRate is added per step: 30 every 0.05 s is 600 per second, capped at
                    // MaxLoad.
                    waterLoad += FillRate;
                    ScoopPerson(0.05f);
                    // The splash sound and large puff play only while the load is below the cap.
                    // The small puff always plays.
                    if (waterLoad > MaxLoad) waterLoad = MaxLoad;
                    else
                    {
                        if (fillSplish == null || !fillSplish.isPlaying) fillSplish = SimSound.Play(10, end);
                        WorldFx.SpawnPuff(end, 8);
                    }
                    WorldFx.SpawnPuff(end, 3);
                }
            }

            ropeDirPrev = ropeDir;
            Vector3 spill = rope[EndNode] - rope[ProbeNode];
            ropeDir = spill.sqrMagnitude > 0 ? spill.normalized : Vector3.zero;
            // Grows only when the rope end swings upward. A direction y falling from 1.0 to 0.8
            // gives 0.2 × 49 = 9.8, and a rising rope gives zero.
            throwFactor = Mathf.Max(0, ropeDirPrev.y - ropeDir.y) * WaterThrow;
        }

        Vector3 RopeRoot()
        {
            // With the harness stowed the bucket hangs from the helicopter's centre. Otherwise the
            // rope starts at the harness offset point.
            if (harnessStowed) return SimPosition;
            return SimSpace.FromWorld(transform.TransformPoint(HarnessRopeOffset * 0.25f));
        }

        void SolveRope(Vector3 move)
        {
            // hold is also the interact mode sent on impact: 17 for the bucket, 18 for the
            // harness, and -1 sends nothing.
            int hold = -1;
            float nodeRadius = 8f;
            if (!bucketStowed)
            {
                hold = Stowed;
                // Water widens the divisor of each node's sideways span. With 300 of 600 and
                // factor 102 it is 51 + 8 = 59, so a full bucket swings out less and hangs
                // straighter.
                nodeRadius = (MaxLoad > 0 ? (int)(waterLoad / (float)MaxLoad * RopeLoadFactor) : 0) + 8;
            }
            else if (!harnessStowed) hold = EndNode;

            float absX = Mathf.Abs(move.x), absZ = Mathf.Abs(move.z);
            // Manhattan horizontal motion of the helicopter this step, used as the speed for
            // impact effects.
            float speed = absX + absZ;
            int start = Mathf.Clamp(cursor, 0, ProbeNode);
            // Nodes up to the cursor are pinned to the root, so only the paid-out part of the rope
            // is solved.
            for (int i = 0; i <= start; i++) rope[i] = Vector3.zero;
            // Gathered once per solve, before the nodes move.
            GatherRopeObjects();
            for (int i = start + 1; i < RopeNodes; i++)
            {
                Vector3 prev = rope[i - 1], cur = rope[i];
                // Offsets are relative to the moving root, so the helicopter's motion is added to
                // make each node lag behind.
                float dx = cur.x - prev.x + move.x, dz = cur.z - prev.z + move.z;
                float tx = dx * RopeTension, tz = dz * RopeTension;
                float spanX = Mathf.Abs(dx) / nodeRadius, spanZ = Mathf.Abs(dz) / nodeRadius;
                // A still node drops a full segment. A sideways span of 1 lifts it so it drops
                // only 3, and a span of 4 or more keeps it level with its predecessor.
                cur.y = prev.y + Mathf.Min(spanX + spanZ, SegmentLength) - SegmentLength;

                Vector3 lateral = ropeRoot + cur;
                float floor = NodeFloor(lateral, out bool building);
                float floorOffset = floor - ropeRoot.y;
                // Only the probe reports impacts: moving into a building below it plays a thud and
                // makes the bucket spill.
                if (i == ProbeNode && cur.y < floorOffset && building && speed > 1f)
                {
                    SimSound.Play(22, ropeEnd.position);
                    if (hold == Stowed) dumpRequest = true;
                }

                float bestY = 0;
                for (int c = 0; c < ropeObjects.Count; c++)
                {
                    SimNode o = ropeObjects[c];
                    float top;
                    // Objects without flag 8 block within their radius plus 4, up to their height.
                    // Objects with flag 8 block only the probe, within their radius, 3 units above
                    // their position.
                    if ((o.flags & 8) == 0)
                    {
                        float reach = o.radius + RopeCollideRadius;
                        if (Mathf.Abs(lateral.x - o.position.x) >= reach ||
                            Mathf.Abs(lateral.z - o.position.z) >= reach) continue;
                        top = o.position.y + o.height - floor;
                    }
                    else
                    {
                        if (i != ProbeNode ||
                            Mathf.Abs(lateral.x - o.position.x) >= o.radius ||
                            Mathf.Abs(lateral.z - o.position.z) >= o.radius) continue;
                        top = o.position.y + 3f - floor;
                    }
                    if (top <= bestY) continue;
                    bestY = top;
                    // While the probe is below the highest top so far, the object gets the hold
                    // interaction on every such step. Above speed 1.1 the bucket also spills and
                    // thuds.
                    if (hold != -1 && i == ProbeNode && cur.y < floorOffset + top)
                    {
                        SimNodes.Interact(hold, ropeEnd, o, -1, 0);
                        if (speed > 1.1f)
                        {
                            if (hold == Stowed) dumpRequest = true;
                            SimSound.Play(22, ropeEnd.position);
                        }
                    }
                }

                // A node below the floor or an object top is lifted onto it and dragged back
                // horizontally instead of keeping its lag.
                if (cur.y < floorOffset + bestY)
                {
                    cur.y = floorOffset + bestY;
                    cur.x -= spanX <= absX ? move.x : tx;
                    cur.z -= spanZ > absZ ? tz : move.z;
                }
                else { cur.x -= tx; cur.z -= tz; }

                Vector3 seg = cur - prev;
                float len = seg.magnitude;
                // Renormalising keeps every segment exactly SegmentLength long. A zero-length
                // segment places the node on its predecessor.
                rope[i] = len > 0 ? prev + seg / len * SegmentLength : prev;
            }
        }

        // Searching both cable endpoints covers objects that straddle the
        // tile boundary.
        void GatherRopeObjects()
        {
            // The list is cleared first, so objects never carry over from the previous step.
            ropeObjects.Clear();
            AddRopeObjects(SimSpace.TileX(ropeRoot), SimSpace.TileY(ropeRoot));
            // The probe position comes from the previous step's rope, since this step's solve runs
            // after the gather.
            Vector3 end = ropeRoot + rope[ProbeNode];
            if (SimSpace.TileX(end) != SimSpace.TileX(ropeRoot) ||
                SimSpace.TileY(end) != SimSpace.TileY(ropeRoot))
                AddRopeObjects(SimSpace.TileX(end), SimSpace.TileY(end));
        }

        void AddRopeObjects(int x, int y)
        {
            List<SimNode> found = SimNodes.OnTile(x, y);
            for (int i = 0; i < found.Count; i++)
            {
                SimNode n = found[i];
                // Skips this helicopter's own node and any node with bit 32 or 64 set.
                if (n == node || (n.flags & 96) != 0)
                    continue;
                ropeObjects.Add(n);
            }
        }

        float NodeFloor(Vector3 w, out bool building)
        {
            building = false;
            float ground = SimSpace.SurfaceHeight(w, out _);
            // The cast starts 4 units above the higher of the node and the root. If even that
            // start is underground, the terrain height is the floor.
            float startY = Mathf.Max(w.y, ropeRoot.y) + RopeCollideRadius;
            if (startY <= ground) return ground;

            float scale = SimSpace.WorldPerUnit;
            Vector3 from = SimSpace.ToWorld(new(w.x, startY, w.z));
            Vector3 down = SimSpace.DirectionToWorld(Vector3.down).normalized;
            // The sweep runs from the start down to the terrain plus one radius, converted to
            // world units.
            int count = Physics.SphereCastNonAlloc(from,
                RopeCollideRadius * scale, down, floorHits,
                (startY - ground) * scale + RopeCollideRadius * scale,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (altm == null) altm = FindAnyObjectByType<ALTM>();
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = floorHits[i];
                // Sphere casts report shapes overlapping the start with distance zero. Those are
                // skipped.
                if (hit.distance <= 0f) continue;
                var col = hit.collider;
                // skips movable objects, characters, the player and the
                // ALTM overlay
                if (col.attachedRigidbody != null || col is CharacterController || col.CompareTag("Player") ||
                    (SimSpace.Xter != null && col.transform.IsChildOf(SimSpace.Xter.transform)) ||
                    (altm != null && col.transform.IsChildOf(altm.transform))) continue;
                float y = SimSpace.FromWorld(hit.point).y;
                // The highest collider above the terrain becomes the floor and marks it as a
                // building.
                if (y > ground) { ground = y; building = true; }
            }
            return ground;
        }

        /// <summary>
        /// A quarter of the people divisor, computed by shifting right two bits.
        /// </summary>
        static int ScoopOneIn => PeopleRules.Divisor >> 2;

        void ScoopPerson(float dt)
        {
            if (bucketPerson != null && !bucketPerson.Alive) bucketPerson = null;
            if (bucketPerson != null || PedestrianSystem.Instance == null) return;
            // Per-step chance giving about one scoop per ScoopOneIn steps of filling. With 20, 1 -
            // e^-0.05 ≈ 0.049.
            float chance = 1 - Mathf.Exp(-dt / (ScoopOneIn * 0.05f));
            if (Random.value >= chance) return;
            // The carrier follows the rope end for as long as this component exists.
            var carrier = new HostCarrier(
                () => RopeEndPosition, () => this != null, 8);
            bucketPerson = PedestrianSystem.Instance.SpawnMission(
                PeopleEgg.SwimmerClass, 15, SimSpace.TileX(RopeEndPosition),
                SimSpace.TileY(RopeEndPosition), -1, carrier);
        }

        void ReleasePerson()
        {
            // The field is cleared before the checks, so a dead or missing person is dropped as
            // well.
            Person released = bucketPerson;
            bucketPerson = null;
            if (released == null || !released.Alive) return;
            released.Context.PushProgram(293);
            released.Detach(true);
        }

        void UpdateBucketDrip()
        {
            // Drains only while water remains and a dump is requested this step.
            if (waterLoad == 0 || !dumpRequest) return;
            int before = waterLoad;
            // DumpRate comes off per step, so 100 becomes 79, and a person riding the bucket is
            // released once it empties.
            waterLoad = Mathf.Max(0, waterLoad - DumpRate);
            if (before > 0 && waterLoad == 0) ReleasePerson();

            Vector3 tip = ropeEnd.position;
            // The drip starts two segments from the tip against ropeDir. It is pushed opposite to
            // the tip's last motion, times throwFactor and a random factor from MsvcRand.
            Vector3 step = tip - ropeDir * SegmentLength * 2;
            step.x += (1 + MsvcRand.Next(2)) * (ropeEndPrev.x - tip.x) * throwFactor;
            step.z += (1 + MsvcRand.Next(2)) * (ropeEndPrev.z - tip.z) * throwFactor;
            Emitters.Spawn(Emitters.Drip, step, -ropeDir, 1, ropeEnd, 15, -1);
        }

        void Muzzle()
        {
            if (toolRequest == 0) return;
            // Only missiles and tear gas wait on the shared one-second cooldown. The minigun and
            // cannon fire every step.
            if ((toolRequest == BazookaToolRequest ||
                 toolRequest == TearGasToolRequest) &&
                fireCooldown > 0) return;       // the one-per-second rate
            Vector3 pos = SimPosition + Vector3.up * MuzzleHeight;
            Vector3 dir = SimSpace.DirectionFromWorld(transform.forward).normalized;
            float aircraftSpeed = heli.model != null ? heli.model.forwardSpeed : 0;
            float speed;
            switch (toolRequest)
            {
                case BazookaToolRequest: speed = MissileMuzzleVelocity; break;
                case MinigunToolRequest: speed = MinigunMuzzleVelocity; break;
                case TearGasToolRequest: speed = TearGasMuzzleVelocity; break;
                default: speed = CannonForce; break;
            }
            if (toolRequest == CannonToolRequest)
                waterLoad = Mathf.Max(0, waterLoad - (DumpRate >> 1));
            if (toolRequest == TearGasToolRequest &&
                Session.TearGasRounds <= 0) return;
            // Rounds are spent and the cooldown starts only when Emitters.Spawn reports success.
            if (!Emitters.Spawn(toolRequest, pos, dir, 1, node,
                                aircraftSpeed + speed, -1)) return;
            if (toolRequest == TearGasToolRequest)
                Session.TearGasRounds = Mathf.Max(0, Session.TearGasRounds - 1);
            if (toolRequest == BazookaToolRequest ||
                toolRequest == TearGasToolRequest) fireCooldown = 1f;
        }

        void UpdateLoops()
        {
            // Loops are made on demand and destroyed when their request ends. They follow the last
            // step run this frame, and the winch plays at a higher pitch while raising.
            bool winching = winchRequest != 0;
            if (winching && winchLoop == null)
                winchLoop = SimSound.Loop(21, gameObject);
            if (winchLoop != null)
            {
                if (!winching) StopLoop(ref winchLoop);
                else winchLoop.pitch = winchRequest > 0 ? 1.05f : 1f;
            }

            bool spraying = toolRequest == MinigunToolRequest;
            if (spraying && gunLoop == null)
                gunLoop = SimSound.Loop(5, gameObject);
            if (!spraying && gunLoop != null) StopLoop(ref gunLoop);

            bool firing = toolRequest == CannonToolRequest;
            if (firing && cannonLoop == null) cannonLoop = SimSound.Loop(31, gameObject);
            if (!firing && cannonLoop != null) StopLoop(ref cannonLoop);
        }

        void UpdateSpotlight(float dt)
        {
            // Each held key moves the beam 40 tenths, 4 degrees, per step, within the ranges kept
            // on spotYaw and spotPitch.
            if (OriginalInput.Down((int)ActionIndex.LaserPitchUp)) spotPitch = Mathf.Min(spotPitch + 40, 0);
            if (OriginalInput.Down((int)ActionIndex.LaserPitchDown)) spotPitch = Mathf.Max(spotPitch - 40, -900);
            if (OriginalInput.Down((int)ActionIndex.LaserYawLeft)) spotYaw = Mathf.Max(spotYaw - 40, -500);
            if (OriginalInput.Down((int)ActionIndex.LaserYawRight)) spotYaw = Mathf.Min(spotYaw + 40, 500);

            Vector3 beam = SpotRotation * Vector3.forward;
            Vector3 origin = transform.position;
            float wpu = SimSpace.WorldPerUnit;
            float range = 512f * wpu;
            float distance = 511f;
            RaycastHit[] all = Physics.RaycastAll(origin, beam, range,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            float bestT = float.PositiveInfinity;
            RaycastHit best = default;
            for (int i = 0; i < all.Length; i++)
            {
                var r = all[i];
                // Ignores colliders on this helicopter's own rigidbody, so the beam does not hit
                // the aircraft.
                if (r.collider.attachedRigidbody != null &&
                    r.collider.attachedRigidbody.gameObject == gameObject) continue;
                if (r.distance < bestT) { bestT = r.distance; best = r; }
            }
            if (bestT < float.PositiveInfinity)
                distance = Mathf.Min (511f,
                    bestT / SimSpace.WorldPerUnit);
            SpotHit = bestT < float.PositiveInfinity;
            SpotHitPoint = SpotHit ? best.point : origin + beam * range;
            SpotHitNormal = SpotHit ? best.normal : Vector3.up;
            // Eases an eighth of the way per step, so 256 toward 0 becomes 224. It snaps at once
            // when the helicopter is grounded.
            smoothedSpotDistance = heli.grounded ? distance :
                smoothedSpotDistance + (distance - smoothedSpotDistance) / 8f;
            // Bands in 128-unit steps: up to 128 is 0, up to 256 is 1, up to 384 is 2, and beyond
            // that 3.
            SpotBand = smoothedSpotDistance <= 128f ? 0 :
                smoothedSpotDistance <= 256f ? 1 :
                smoothedSpotDistance <= 384f ? 2 : 3;
            // The point lies on the beam at the smoothed distance, not at the raw hit, and the
            // scan is centred on its tile.
            SpotPoint = SimSpace.FromWorld(origin + beam *
                smoothedSpotDistance * SimSpace.WorldPerUnit);
            SimNodes.SpiralScan(1, SimSpace.TileX(SpotPoint),
                SimSpace.TileY(SpotPoint), 3, node, -1,
                SpotBand, 100);
        }

        void CheckBurningContact()
        {
            Vector3 p = SimPosition;
            foreach (SimNode n in SimNodes.OnTile(SimSpace.TileX(p), SimSpace.TileY(p)))
            {
                // Only nodes with flag 4096 count. Overlap is a box test on the two radii and the
                // two heights.
                if ((n.flags & 4096) == 0) continue;
                Vector3 d = n.position - p;
                if (Mathf.Abs(d.x) < node.radius + n.radius &&
                    Mathf.Abs(d.z) < node.radius + n.radius &&
                    Mathf.Abs(d.y) < node.height + n.height) { burningContact = true; return; }
            }
        }

        /// <summary>
        /// Tile radii of the two areas: 3×3 tiles around the spot and 5×5 around the aircraft.
        /// </summary>
        const int MegaphoneSpotRadius = 1, MegaphoneHeliRadius = 2;
        /// <summary>
        /// Number of clips for each of the five messages.
        /// </summary>
        static readonly int[] MegaphoneClips = { 10, 8, 9, 9, 10 };
        /// <summary>
        /// Shared across helicopters. It cycles through each message's clips.
        /// </summary>
        static readonly int[] megaphoneNext = new int[5];
        static float megaphoneFreeAt;
        /// <summary>
        /// Shared by both areas, so a node inside both hears one message only once.
        /// </summary>
        static readonly HashSet<SimNode> megaphoneHit = new();
        public static bool MegaphoneBusy => Time.time < megaphoneFreeAt;
        public static bool HasMegaphone => Has(Megaphone);

        // The message reaches the area around the spotlight point and the
        // area around the aircraft.
        public bool Broadcast(int message)
        {
            if (!Has(Megaphone))
            {
                Missing(682);
                return false;
            }
            // While a clip is still playing, a new message is refused silently.
            if (MegaphoneBusy) return false;
            // Message 1 has 8 clips, so successive calls play clips 1 to 7 and then 0. For
            // example, message 1, clip 1 plays english/mg_01_01.wav.
            megaphoneNext[message] = (megaphoneNext[message] + 1) % MegaphoneClips[message];
            AudioSource broadcast = AudioPlayer.Play3D($"english/mg_{message:00}_{megaphoneNext[message]:00}.wav", gameObject,
                40f, 1000f, SoundCategory.Effects);
            // The megaphone stays busy for the clip's length. If nothing played, no lock is set.
            if (broadcast != null && broadcast.clip != null)
                megaphoneFreeAt = Time.time + broadcast.clip.length;
            megaphoneHit.Clear();
            MegaphoneArea(SimSpace.TileX(SpotPoint), SimSpace.TileY(SpotPoint), MegaphoneSpotRadius, message);
            Vector3 p = SimPosition;
            MegaphoneArea(SimSpace.TileX(p), SimSpace.TileY(p), MegaphoneHeliRadius, message);
            return true;
        }

        void MegaphoneArea(int cx, int cy, int radius, int message)
        {
            // Tiles are visited ring by ring outward by Chebyshev distance, so each tile is
            // visited once.
            for (int ring = 0; ring <= radius; ring++)
                for (int x = -ring; x <= ring; x++)
                    for (int y = -ring; y <= ring; y++)
                    {
                        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) != ring) continue;
                        List<SimNode> found = SimNodes.OnTile(cx + x, cy + y);
                        for (int i = found.Count - 1; i >= 0; i--)
                        {
                            SimNode m = found[i];
                            // Skips this helicopter, nodes with bit 4, 32 or 64, and nodes already
                            // reached. The rest get interaction mode 2 with the message number.
                            if (m == node || (m.flags & 100) != 0 || !megaphoneHit.Add(m)) continue;
                            SimNodes.Interact(2, node, m, -1, message);
                        }
                    }
        }

        public bool Board(object person)
        {
            // Boarding is idempotent: a person already seated succeeds without taking another
            // seat.
            if (seats.Contains(person)) return true;
            if (seats.Count >= Capacity) return false;
            seats.Add(person);
            SeatsDirty = true;
            return true;
        }

        /// <summary>
        /// Starts true and is set whenever boarding or alighting changes the seats.
        /// </summary>
        public bool SeatsDirty { get; set; } = true;

        public void Alight(object person)
        {
            if (seats.Remove(person)) SeatsDirty = true;
        }

        readonly List<SimNode> ropeObjects = new();
        public readonly List<object> seats = new();
        float throwFactor;

        void Draw()
        {
            if (bucketStowed && harnessStowed)
            {
                return;
            }
            float wpu = SimSpace.WorldPerUnit;
            Vector3 root = RopeRoot();
            // Streaks run from the cursor node to the end node, 0.6 sim units wide.
            for (int i = Mathf.Max(cursor, 0); i < EndNode; i++)
                FxDraw.Streak(
                    SimSpace.ToWorld(root + rope[i]),
                    SimSpace.ToWorld(root + rope[i + 1]),
                    0.6f * wpu, 14);
            Vector3 end = SimSpace.ToWorld(root + rope[EndNode]);
            // The harness model is drawn when the bucket is stowed, otherwise the bucket. Either
            // is oriented by RopeEndRotation.
            FxDraw.Model(bucketStowed ? "HARNESS" : "BUCKET", end, RopeEndRotation(), wpu * 64f / 16f);
        }

        Quaternion RopeEndRotation()
        {
            Vector3 d = ropeDir;
            // (d.y, -d.x, 0)/rxy is a unit vector perpendicular to d. Crossing it with d gives a
            // forward axis, so the end model's up axis follows the rope. When d has no x or y
            // part, a fixed orientation is used.
            float rxy = Mathf.Sqrt(d.x * d.x + d.y * d.y);
            if (rxy <= 0)
                return Quaternion.LookRotation(SimSpace.DirectionToWorld(Vector3.forward), SimSpace.DirectionToWorld(Vector3.up));
            return Quaternion.LookRotation(SimSpace.DirectionToWorld(Vector3.Cross(new(d.y / rxy, -d.x / rxy, 0), d)), SimSpace.DirectionToWorld(d));
        }
    }
}
