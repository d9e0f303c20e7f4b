/*
 * A pedestrian whose behaviour lives in a PersonContext: an attribute array, a stack of program
 * frames and a current state, all stepped by BehaviorVM. Each simulation tick, Tick first moves
 * the person along with any carrier. It then runs exactly one of three things: the road-clearing
 * run, the walk back to an owning vehicle, or a VM step that calls back into the many IPersonWorld
 * methods below. Positions are kept in grid space at one unit per tile and scaled by UnitsPerTile
 * into sim units for the shared SimNode, saves and projectiles. ApplyTransform interpolates
 * between the previous and current grid positions once per frame. Other people, the helicopter
 * body, the harness and vehicles can carry a person, and a person can carry others.
 */
using System.Collections.Generic;
using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Missions;
using VRopter.World;
using VRopter.World.Vehicles;

namespace VRopter.People
{
    // A pedestrian driven by the behaviour VM. The simulation moves it in
    // grid units per tick; the rendered Transform is interpolated between
    // ticks for frame-rate-independent motion.
    public sealed class Person : MonoBehaviour, IPersonWorld, ICarrier
    {
        // Record layout of a saved Person.
        internal const int PersonSize = 0x22C;
        /// <summary>
        /// A saved frame holds its program and record as two bytes each, then six two-byte locals,
        /// so 2 + 2 + 6 × 2 = 20 bytes. Frame k starts at FrameBase + 20k; for example, frame 2
        /// sits at byte 44.
        /// </summary>
        internal const int FrameSize = 20;
        internal const int FrameBase = 4;
        internal const int FrameLocals = 6;

        /// <summary>
        /// Grid coordinates count tiles; multiplying by 64 gives the sim units used by the node,
        /// the save record, voice rates and emitters, and Unit converts one sim unit back into a
        /// tile fraction.
        /// </summary>
        public const float UnitsPerTile = 64f;
        private const float Unit = 1f / UnitsPerTile;
        private const float DropSlack = 0.5f;
        /// <summary>
        /// Handed to the simulation node as its height, in sim units.
        /// </summary>
        private const float BodyHeight = 16f;
        private const float SurfaceProbe = 60f;

        private PedestrianSystem system;
        private IPersonVisual visual;
        private PersonLook look;
        private string clip;

        /// <summary>
        /// Measured in sim units. It is multiplied by Unit wherever it meets grid positions, such
        /// as the edge probe in MoveCore and the reach in Touches, and SyncNode republishes it
        /// every tick.
        /// </summary>
        private float bodyRadius = 3f;
        /// <summary>
        /// -1 means no dialogue slot is held. voiceEvent records the last event started on the slot
        /// so that PlayVoice can avoid restarting it and StopVoice can clear it.
        /// </summary>
        public int voiceSlot = -1;
        private int voiceEvent = -1;
        /// <summary>
        /// The mission event this person acts for, or -1 for none. It is saved at 0x10A and passed
        /// to every MissionSystem.Raise in PostOutcome.
        /// </summary>
        public int OwnerEvent = -1;

        // Gap between a kissing pair, as a share of the standing height.
        private const float KissGapPerHeight = 0.45f;

        // This person's node in the shared simulation.
        private readonly SimNode node = new SimNode();

        /// <summary>
        /// The current position in tiles, with y as height. previousLocal is the position at the
        /// start of the current tick, and ApplyTransform blends between the two.
        /// </summary>
        private Vector3 local;
        private Vector3 previousLocal;

        // Every facing starts here; FacingLocal and FacingToward share it.
        private static readonly Vector3[] Facings =
        {
            new Vector3(-1, 0, 0),
            new Vector3(-0.7071f, 0, 0.7071f),
            new Vector3(0, 0, 1),
            new Vector3(0.7071f, 0, 0.7071f),
            new Vector3(1, 0, 0),
            new Vector3(0.7071f, 0, -0.7071f),
            new Vector3(0, 0, -1),
            new Vector3(-0.7071f, 0, -0.7071f)
        };
        // The chat voice lines, picked at random.
        private static readonly int[] ChatLines = { 10, 1, 4, 11, 2, 18, 6, 7, 3 };

        /// <summary>
        /// tileX is taken from local.z and tileY from local.x, so code that turns tiles back into
        /// positions swaps the axes, as SelectObject and FaceNearestFire do.
        /// </summary>
        private int tileX, tileY;

        private const float KissSeconds = 2.5f;
        /// <summary>
        /// Compared against Time.time, so a kiss lasts real seconds rather than simulation ticks.
        /// </summary>
        private float kissUntil;
        /// <summary>
        /// seeking is true only while StepTowardSelection runs its MoveStep. During that step
        /// MoveCore may set touchedSelection when the next position reaches the selected point.
        /// </summary>
        private bool seeking;
        private bool touchedSelection;
        public IMissionVehicle OwnerVehicle;
        /// <summary>
        /// Set by OrderReturnToVehicle. From then on Tick hands control to TickReturnToVehicle
        /// instead of the behaviour VM.
        /// </summary>
        private bool returningToVehicle;
        private Vector3 clearAway;
        /// <summary>
        /// Ticks left of running away along clearAway, and ticks left of the whole hold. While
        /// either is positive, Tick runs TickClearRoad instead of the VM.
        /// </summary>
        private int clearTicks;
        private int holdTicks;
        private const int ClearRunSpeed = 12;
        /// <summary>
        /// The current carrier. carrierOffset is the grid offset kept from it, carrierSnapshot is
        /// its position last tick, and carrierMoved is its horizontal travel that tick in sim
        /// units.
        /// </summary>
        private ICarrier carrier;
        private Vector3 carrierOffset;
        private Vector3 carrierSnapshot;
        private float carrierMoved;
        /// <summary>
        /// Fall state used by FallAndDie across ticks. fallFrom is the starting height in sim
        /// units, and fallSpeed grows by 3.2 each tick.
        /// </summary>
        private bool falling;
        private float fallFrom;
        private float fallSpeed;
        private bool injured;
        /// <summary>
        /// A carrier counts as standing still when it moved less than 0.1 sim units in the last
        /// tick.
        /// </summary>
        private const float MasterSlow = 0.1f;
        public const int AbducteeState = 16;

        /// <summary>
        /// Encodes a carrier as an integer for the save record. The helicopter body, the harness,
        /// the player person, the boat in pool slot 0 and the train get fixed ids. A carrying
        /// person becomes 200000 plus its save slot, so slot 5 gives 200005. A null carrier, an
        /// unslotted person and any other host carrier all give 0.
        /// </summary>
        public static int CarrierId(ICarrier c, Dictionary<Person, int> slots)
        {
            if (c is HeliBodyCarrier) return 100000;
            if (c is HarnessCarrier) return 100001;
            if (c is Person p)
                return slots.TryGetValue(p, out int slot) ? 200000 + slot : 0;
            if (c is PlayerPerson) return 232000;
            if (c is HostCarrier h)
            {
                if (h == Boats.Pool[0].carrier) return 100002;
                if (h == Train.Carrier) return 100003;
            }
            return 0;
        }

        /// <summary>
        /// Writes the person into its save chunk at fixed byte offsets. Each attribute takes two
        /// bytes from 0x140, so attribute i lands at 0x140 + 2i. The following write then forces
        /// the two bytes of attribute 1 to 1. The stack count is written in full, but only frames
        /// up to MaxDepth are written, and ReadSave clamps the count it reads back to that same
        /// limit.
        /// </summary>
        internal void WriteSave(ChunkWriter w, int slot, Dictionary<Person, int> slots)
        {
            ushort[] a = Context.attrs;
            for (int i = 0; i < a.Length; i++) w.Short(0x140 + i * 2, a[i]);
            w.Short(0x142, 1);
            w.Short(0x0F4, Context.stack.Count);
            w.Short(0x0F6, 12);
            for (int k = 0; k < Context.stack.Count && k < PersonContext.MaxDepth; k++)
            {
                PersonContext.Frame f = Context.stack[k];
                int at = FrameBase + k * FrameSize;
                w.Short(at, f.program);
                w.Short(at + 2, f.record);
                for (int j = 0; j < FrameLocals; j++) w.Short(at + 4 + j * 2, f.locals[j]);
            }
            w.Int(0x10A, OwnerEvent);
            // The tile is stored as (127 − tile) & 255, since subtraction binds tighter than &.
            // Tile 10 is stored as 117, and tile 130 gives −3 & 255 = 253.
            w.Short(0x12A, 127 - tileX & 255);
            w.Short(0x12C, 127 - tileY & 255);
            w.Short(0x12E, slot);
            // The grid position is scaled to sim units and then converted into the record's
            // integer axes.
            OriginalSpace.FromSim(local * UnitsPerTile, out int x, out int y, out int z);
            w.Int(0x1CC, x);
            w.Int(0x1D0, y);
            w.Int(0x1D4, z);
            w.Int(0x1A0, CarrierId(carrier, slots));
            // The direction attribute becomes the orientation matrix; the trailing int is the bit
            // pattern the existing comment names.
            WriteOrientation(w, Context.attrs[(int)PA.Direction]);
            w.Int(0x228, 0x3F800000); // a float 1.0
        }

        // The facing as the 16-entry orientation matrix of the save record.
        // Pitch and roll stay zero, so only the yaw is derived.
        internal static void WriteOrientation(ChunkWriter w, int facing)
        {
            // FacingLocal already masks the facing to 0–7. Only the converted x and z feed the
            // yaw, and Atan2 turns them into degrees. The yaw is passed to AttitudeMatrix scaled
            // by ten with zero pitch and roll. The 16 results go out as fixed-point values four
            // bytes apart, from 0x1D8 up to 0x214.
            OriginalSpace.FromSim(FacingLocal(facing), out int x, out _, out int z);
            float yaw = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
            float[] m = OriginalFrame.AttitudeMatrix(yaw * 10f, 0f, 0f);
            for (int i = 0; i < 16; i++) w.Fixed(0x1D8 + i * 4, m[i]);
        }

        /// <summary>
        /// Restores a record written by WriteSave. Attributes come back from 0x140 and frames from
        /// the same offsets, with the depth clamped to 0..MaxDepth. An empty stack restarts the
        /// program of the saved NewState so the VM has something to run. The tile is recomputed
        /// from the position rather than read back. Both previousLocal and local get the loaded
        /// point, so the first frame does not interpolate from an older spot. The carrier id is not
        /// read here; BindCarrier attaches the person separately.
        /// </summary>
        internal void ReadSave(ChunkReader d)
        {
            ushort[] a = Context.attrs;
            for (int i = 0; i < a.Length; i++) a[i] = (ushort)d.Short(0x140 + i * 2);
            a[(int)PA.IsMoving] = 0; // sim-side; never saved as live
            int depth = Mathf.Clamp(d.Short(0x0F4), 0, PersonContext.MaxDepth);
            Context.stack.Clear();
            for (int k = 0; k < depth; k++)
            {
                int at = FrameBase + k * FrameSize;
                var f = new PersonContext.Frame
                {
                    program = d.Short(at),
                    record = d.Short(at + 2),
                };
                for (int j = 0; j < FrameLocals; j++) f.locals[j] = (ushort)d.Short(at + 4 + j * 2);
                Context.stack.Add(f);
            }
            if (Context.stack.Count == 0) Context.StartProgram(PeopleRules.StateProgram(a[(int)PA.NewState]));
            OwnerEvent = d.Int(0x10A);
            local = OriginalSpace.ToSim(d.Int(0x1CC), d.Int(0x1D0), d.Int(0x1D4)) / UnitsPerTile;
            previousLocal = local;
            UpdateTile();
            // SetClothes rebuilds the visual with the loaded clothing. ApplyTransform(1) then
            // places it at the loaded position straight away.
            SetClothes(a[(int)PA.ClothingType]);
            ApplyTransform(1f);
        }

        internal void BindCarrier(int id, ICarrier target)
        {
            if (target == null) return;
            // With snap off, the rider keeps its loaded position and rides at its current offset
            // from the carrier. The loaded carry count already holds the seat AttachTo counts.
            ushort carried = Context.attrs[(int)PA.CarryCount];
            // AttachTo resets carrierOffset to zero and, for the helicopter body, adds one to
            // CarryCount. The code therefore restores the offset from the loaded position and puts
            // back the saved count. If 2 was saved, AttachTo makes it 3 and this line returns it
            // to 2.
            if (AttachTo(target, snap: false))
            {
                carrierOffset = local - target.Local;
                Context.attrs[(int)PA.CarryCount] = carried;
            }
        }

        /// <summary>
        /// Owns the attributes, frame stack, selection and state that both the VM and these
        /// callbacks read and write.
        /// </summary>
        public PersonContext Context { get; private set; }
        public int BehaviourClass => Context.attrs[(int)PA.Goodness];

        public bool Ambient => Context.State == PS.AMBIENT;
        public bool Alive { get; private set; }
        public bool CountedAmbient { get; set; }

        // A fireman or paramedic working the roof.
        public bool IsRoofCrew
        {
            // True only when the building class attribute is 209 or 210 and the state is one of
            // the two crew states; either condition alone gives false.
            get
            {
                int b = Context.attrs[(int)PA.BuildingClass];
                return (b == 209 || b == 210)
                    && (Context.State == PS.PARAMEDIC_CREW || Context.State == PS.POLICE_CREW);
            }
        }

        public int TileX => tileX;
        public int TileY => tileY;
        public Vector3 Local => local;
        public float BodyRadius => bodyRadius;

        /// <summary>
        /// Builds the GameObject under the pedestrian system's transform and initialises it. If no
        /// visual exists for the chosen look, Remove has already released the person by the time
        /// null is returned, so callers must handle null.
        /// </summary>
        public static Person Create(PedestrianSystem system, int behaviourClass,
            int state, Vector3 gridLocal, PeopleRandom rng)
        {
            var go = new GameObject("Person");
            go.transform.SetParent(system.transform, worldPositionStays: false);
            var person = go.AddComponent<Person>();
            person.system = system;
            person.Init(behaviourClass, state, gridLocal, rng);
            // A look with no visual can't be shown, so the person is removed, its node and tile
            // entry with it, and the caller gets null.
            if (person.visual == null)
            {
                // No visual for this look: drop the person.
                person.Remove();
                return null;
            }
            return person;
        }

        /// <summary>
        /// Sets attribute defaults, the state, the appearance, the home tile and the simulation
        /// node in that order. The direction starts at a random facing 0–7, and a negative
        /// behaviourClass asks PeopleRules for a street class.
        /// </summary>
        private void Init(int behaviourClass, int state, Vector3 gridLocal, PeopleRandom rng)
        {
            Context = new PersonContext { rng = rng };

            // Attribute defaults.
            ushort[] a = Context.attrs;
            a[(int)PA.OnOff] = 1;
            a[(int)PA.Health] = 100;
            a[(int)PA.PersonHeight] = 3;
            a[(int)PA.Vocal] = 1;
            a[(int)PA.Direction] = (ushort)rng.Next(8);
            a[(int)PA.Participant] = 914;
            a[(int)PA.Visible] = 1;

            if (behaviourClass < 0) behaviourClass = PeopleRules.ChooseStreetClass(rng);
            Context.SetState(state);
            BindAppearance(behaviourClass, rng);

            local = previousLocal = gridLocal;
            // The tile change check in UpdateTile returns early only while Alive is true. This
            // first call therefore always reaches system.MoveTile, even at tile (0,0), and passes
            // Alive as false.
            UpdateTile();
            a[(int)PA.HomeX] = (ushort)tileX;
            a[(int)PA.HomeY] = (ushort)tileY;

            // Alive must be true before MissionInit, since the node's interact callback goes
            // through React, which ignores dead people.
            Alive = true;
            MissionInit();
            // Starts the idle clip; clip is null after BindAppearance, so this always reaches the
            // visual.
            SetClip("NoMo");
            ApplyTransform(1f);
        }

        /// <summary>
        /// Chooses the per-class appearance and voice attributes and rebuilds the visual. The
        /// double roll passes with a chance of one in Divisor squared. The pitch is cast through
        /// short so that a negative value survives in the ushort array; PlayVoice reads it back as
        /// short. Clothing is 0–13.
        /// </summary>
        private void BindAppearance(int behaviourClass, PeopleRandom rng)
        {
            // A rare double roll turns anyone into class 21.
            if (rng.Next(PeopleRules.Divisor) == 0 && rng.Next(PeopleRules.Divisor) == 0)
                behaviourClass = PeopleEgg.SwimmerClass;

            ushort[] a = Context.attrs;
            a[(int)PA.Goodness] = (ushort)behaviourClass;
            // A medevac victim keeps its head; everyone else picks one.
            if (a[(int)PA.NewState] != PS.MEDEVAC_VICTIM)
                a[(int)PA.HeadNo] = (ushort)PeopleRules.Head(behaviourClass);
            a[(int)PA.Pitch] = (ushort)(short)PeopleRules.Pitch(behaviourClass);
            a[(int)PA.FootstepNo] = (ushort)PeopleRules.ChooseFootstepVoice(behaviourClass, rng);
            a[(int)PA.ClothingType] = (ushort)rng.Next(14);

            look = new PersonLook
            {
                figure = PeopleRules.Figure(behaviourClass),
                headImage = PeopleRules.HeadImage(a[(int)PA.HeadNo]),
                clothes = a[(int)PA.ClothingType],
            };

            // Clearing clip after creating a fresh visual makes the next SetClip start its
            // animation even if the mnemonic is unchanged.
            visual?.Destroy();
            visual = PersonVisuals.Create(look, transform);
            clip = null;
        }

        /// <summary>
        /// Writes the clothing attribute and the look together, then rebuilds the visual so the
        /// change shows while the current clip carries on.
        /// </summary>
        public void SetClothes(int clothes)
        {
            Context.attrs[(int)PA.ClothingType] = (ushort)clothes;
            look.clothes = clothes;
            Rebuild();
        }

        public void StartProgram(int program) => Context.StartProgram(program);

        private void OnDestroy() => visual?.Destroy();

        /// <summary>
        /// Only the first call does anything, because Alive gates it. Riders and the carrier link
        /// are detached and the node removed before the system releases the person and the
        /// GameObject is destroyed.
        /// </summary>
        public void Remove()
        {
            if (!Alive) return;
            Alive = false;
            MissionRemove();
            system.Release(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// With simulate false, only the carrier follow, the pending clip, the node sync, the frame
        /// step and the head check run. Road clearing takes priority over returning to a vehicle,
        /// which takes priority over the VM. A Stopped result or the despawn flag removes the
        /// person. A Failed result restarts the current state's program.
        /// </summary>
        public void Tick(bool simulate)
        {
            // Taken before FollowCarrier, so a carried person's motion is interpolated like a step
            // of its own.
            previousLocal = local;
            FollowCarrier();

            if (simulate && (clearTicks > 0 || holdTicks > 0))
                TickClearRoad();
            else if (simulate && returningToVehicle)
            {
                TickReturnToVehicle();
                if (!Alive) return;
            }
            else if (simulate)
            {
                TickResult r = BehaviorVM.Tick(Context, system.Behaviors, this);
                if (r == TickResult.Stopped || Context.despawn)
                {
                    Remove();
                    return;
                }
                if (r == TickResult.Failed)
                    Context.ResetToState(Context.State);
            }

            // Several setters may write pendingAnim within one tick; only the last value is
            // played, and only once.
            if (Context.pendingAnim != null)
            {
                SetClip(Context.pendingAnim);
                Context.pendingAnim = null;
            }

            SyncNode();
            visual?.StepFrame();

            // The VM can change HeadNo at any time, so the head image is compared each tick and
            // the visual is rebuilt only when it changes.
            int head = PeopleRules.HeadImage(Context.attrs[(int)PA.HeadNo]);
            if (head != look.headImage)
            {
                look.headImage = head;
                Rebuild();
            }
        }

        // Recreates the visual and resumes the current clip.
        private void Rebuild()
        {
            visual?.Destroy();
            visual = PersonVisuals.Create(look, transform);
            string resume = clip;
            clip = null;
            SetClip(resume ?? "NoMo");
        }

        /// <summary>
        /// alpha 0 shows previousLocal and 1 shows local. The rotation comes from the direction
        /// attribute masked to eight facings and flattened to the horizontal. A degenerate forward
        /// leaves the rotation as it was. The Visible attribute switches the visual's root on or
        /// off only when its state differs.
        /// </summary>
        public void ApplyTransform(float alpha)
        {
            Transform grid = system.Grid;
            transform.position = grid.TransformPoint(Vector3.Lerp(previousLocal, local, alpha));

            Vector3 forward = grid.TransformDirection(FacingLocal(Context.attrs[(int)PA.Direction] & 7));
            forward.y = 0f;
            if (forward.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

            bool show = Context.attrs[(int)PA.Visible] != 0;
            if (visual != null && visual.Root.gameObject.activeSelf != show)
                visual.Root.gameObject.SetActive(show);
        }

        /// <summary>
        /// Requests for the clip already playing return early, so a clip set again each tick keeps
        /// running instead of restarting.
        /// </summary>
        private void SetClip(string mnemonic)
        {
            // Only those allowed to kiss play the kiss clip.
            if (mnemonic == "Yumm" && !PeopleRules.CanKiss(BehaviourClass))
                mnemonic = "2Gab";
            if (mnemonic == clip) return;
            clip = mnemonic;
            visual?.SetAnimation(mnemonic);
        }

        // --- movement --------------------------------------------------------

        // The unit step for each of the eight facings.
        public static Vector3 FacingLocal(int facing) => Facings[facing & 7];

        // The facing closest to a direction, or -1 when there is none.
        public static int FacingToward(Vector3 delta)
        {
            delta.y = 0f;
            if (delta.sqrMagnitude < 1e-10f) return -1;
            int best = 0;
            float bestDot = float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                float dot = Vector3.Dot(Facings[i], delta);
                if (dot > bestDot) { bestDot = dot; best = i; }
            }
            return best;
        }

        // The whole tile a grid coordinate falls in.
        private static int TileOf(float v) => Mathf.FloorToInt(v);

        /// <summary>
        /// For local (3.2, 0, 7.9), tileX is 7 and tileY is 3. The system's tile index is told only
        /// when the tile changes, or when the person is not yet alive.
        /// </summary>
        private void UpdateTile()
        {
            int x = TileOf(local.z);
            int y = TileOf(local.x);
            if (x == tileX && y == tileY && Alive) return;
            system.MoveTile(this, tileX, tileY, x, y, Alive);
            tileX = x;
            tileY = y;
        }

        public int TileClass => system.TileClass(tileX, tileY);
        public int TileBuilding => system.TileBuilding(tileX, tileY);
        public int TickCounter => system.TickCounter;

        /// <summary>
        /// The tile is always known here, so this always succeeds.
        /// </summary>
        public bool TryGetTile(out int x, out int y)
        {
            x = tileX;
            y = tileY;
            return true;
        }

        public bool IsTileServiceable => !system.IsWater(tileX, tileY) && system.TileClass(tileX, tileY) != -1;

        // Settles the person onto the surface below.
        public void SnapToSurface()
        {
            if (system.TrySurface(local, out float surface)) local.y = surface;
        }

        public void SetBodyRadius(float units) => bodyRadius = units;

        /// <summary>
        /// Steps along the current facing. The distance is speed / 12 sim units scaled by
        /// PaceScale, so speed 12 at a pace of 1 moves one sim unit, or 1/64 tile. With CurbStick
        /// set, a refused step turns one facing clockwise in index and retries, for at most nine
        /// attempts. A speed of zero or less skips the move but still plays the idle clip. A
        /// kissing person returns true without moving or changing clip.
        /// </summary>
        public bool MoveStep(PersonContext c)
        {
            // A kissing person stands still.
            if (Kissing) return true;
            int speed = (short)c.attrs[(int)PA.MoveSpeed];
            int result = 0;
            Person hit = null;

            if (speed > 0)
            {
                float distance = speed / 12f * Unit * PeopleSettings.PaceScale;
                // On a curb-stick walk a refused step turns one facing and
                // tries again.
                for (int turn = 0; ; turn++)
                {
                    result = MoveCore(FacingLocal(c.attrs[(int)PA.Direction]) * distance, out Person got);
                    if (got != null) hit = got;
                    if (c.attrs[(int)PA.CurbStick] == 0
                        || result == 0 || result == 10 || result == 8 || result == 7
                        || turn >= 8) break;
                    c.attrs[(int)PA.Direction] = (ushort)(c.attrs[(int)PA.Direction] + 1 & 7);
                }
            }

            PostMove(speed, result, hit);
            return result == 0;
        }

        // One step: 0 on success, otherwise the reason it was refused.
        private int MoveCore(Vector3 delta, out Person bumped)
        {
            bumped = null;
            Vector3 at = local + delta;
            if (!system.TrySurface(at, out float surface)) return 11;
            at.y = surface;

            if (seeking && Context.hasSelection && Touches(at, Context.selectedPoint))
            {
                touchedSelection = true;
                return 10;
            }

            // Only a new overlap counts; someone already overlapping at the current position is
            // ignored so the pair can walk apart. The bumped person gets reaction mode 13 with
            // this person's Participant attribute as the program. With MovingOverGrid set, the
            // step continues despite the bump.
            Person other = system.FindOverlap(this, at);
            if (other != null && other != system.FindOverlap(this, local))
            {
                other.React(13, this, (short)Context.attrs[(int)PA.Participant]);
                bumped = other;
                if (Context.attrs[(int)PA.MovingOverGrid] == 0) return 5;
            }

            // head is PersonHeight in sim units converted to tiles. The default 3 gives 3/64 tile,
            // and step becomes 0.5/64 + 3/64 = 3.5/64 tile. A rise above head is refused unless
            // MovingOverGrid is set, in which case the person keeps its current height. A descent
            // greater than step is refused.
            float head = (short)Context.attrs[(int)PA.PersonHeight] * Unit;
            float step = Unit / 2f + head;
            float drop = surface - local.y;
            if (drop > head)
            {
                if (Context.attrs[(int)PA.MovingOverGrid] == 0) return 1;
                at.y = local.y;
            }
            else if (drop < -step) return 2; // can't drop that far

            // A second probe one body radius ahead refuses the step when the ground there is
            // missing or falls away by more than step. This keeps the body from hanging over an
            // edge.
            var ground = new Vector3(delta.x, 0f, delta.z);
            if (ground.sqrMagnitude > 1e-12f)
            {
                Vector3 edge = at + ground.normalized * (bodyRadius * Unit);
                if (!system.TrySurface(edge, out float ahead) || ahead - at.y < -step)
                    return 2;
            }

            int tx = TileOf(at.z);
            int ty = TileOf(at.x);
            if (tx != tileX || ty != tileY)
            {
                int next = system.TileClass(tx, ty);
                // Water refuses the move only when the person is within 0.3125 tile (20 sim units)
                // of the terrain height at its current spot.
                if (system.IsWater(tx, ty) && local.y - system.TerrainHeight(local) <= 0.3125f)
                    return 11;
                if (next == -1) return 11;

                int current = system.TileClass(tileX, tileY);
                // Without FollowRows, only a cop leaving a class 7 tile for another class is
                // refused. With it, the next tile must belong to the behaviour row and be under
                // its occupancy cap. That is enforced only while the current tile is in the row,
                // so someone already off its row can walk anywhere.
                if (Context.attrs[(int)PA.FollowRows] == 0)
                {
                    if (Context.attrs[(int)PA.Cop] != 0 && current == 7 && next != 7)
                        return 12;
                }
                else
                {
                    int row = BehaviourClass;
                    bool onOwnRow = PeopleRules.InBehaviourRow(row, next)
                        && system.CellOccupancy(tx, ty) < PeopleRules.OccupancyCap(next);
                    if (!onOwnRow && PeopleRules.InBehaviourRow(row, current))
                        return 3;
                }
            }

            local = at;
            UpdateTile();
            return 0;
        }

        // The clip and voice for a step's outcome.
        private void PostMove(int speed, int result, Person bumped)
        {
            bool visible = Context.attrs[(int)PA.OnOff] != 0;
            bool talking = Context.attrs[(int)PA.Vocal] != 0;

            switch (result)
            {
                case 0:
                case 8:
                    if (visible) Context.pendingAnim = speed <= 0 ? "NoMo"
                        : speed < 7 ? "1Wal" : "1Run";
                    if (speed <= 0)
                    {
                        // The slot is released only if the footstep is what it is playing, so
                        // another line already sounding is not cut off.
                        if (voiceEvent == Context.attrs[(int)PA.FootstepNo] && talking) StopVoice(Context);
                    }
                    else if (talking) PlayVoice(Context, Context.attrs[(int)PA.FootstepNo], false, false, false);
                    break;
                case 1:
                    if (visible) Context.pendingAnim = "FaCl";
                    if (talking) PlayVoice(Context, 8, false, false, false);
                    break;
                case 2:
                case 6:
                    if (visible) Context.pendingAnim = "Whoa";
                    if (talking) PlayVoice(Context, 9, false, false, false);
                    break;
                case 4:
                    if (visible) Context.pendingAnim = "Whoa";
                    if (talking) PlayVoice(Context, 42, false, false, false);
                    break;
                case 5:
                    Chat(bumped);
                    break;
                case 11:
                    if (visible) Context.pendingAnim = "NoMo";
                    if (talking) PlayVoice(Context, 9, false, false, false);
                    break;
                default:
                    if (visible) Context.pendingAnim = "NoMo";
                    break;
            }
        }

        public bool Kissing => Time.time < kissUntil;

        // Both step to meet halfway, face to face.
        private void SlideIntoKiss(Person other)
        {
            if (carrier != null || other.carrier != null || !other.Alive) return;
            int facing = Context.attrs[(int)PA.Direction] & 7;
            float half = KissGapPerHeight * PrivAnimFigureVisual.StandingHeight / system.Grid.lossyScale.x / 2f;
            Vector3 meet = (local + other.local) * 0.5f;
            Vector3 along = FacingLocal(facing) * half;
            PlaceAt(meet - along);
            other.PlaceAt(meet + along);
            other.Context.attrs[(int)PA.Direction] = (ushort)(facing + 4 & 7);
        }

        /// <summary>
        /// Takes the surface height at the new spot, or keeps the current height when there is
        /// none.
        /// </summary>
        private void PlaceAt(Vector3 at)
        {
            at.y = system.TrySurface(at, out float ground) ? ground : local.y;
            local = at;
            UpdateTile();
        }

        // A bumped pair may kiss; anyone else plays a random chat clip and
        // line.
        private void Chat(Person other)
        {
            if (other != null)
            {
                int face = FacingToward(other.local - local);
                if (face >= 0) Context.attrs[(int)PA.Direction] = (ushort)face;

                if (PeopleEgg.Kisses(BehaviourClass, other.BehaviourClass, other.Kissing, Context.rng))
                {
                    SlideIntoKiss(other);
                    kissUntil = Time.time + KissSeconds;
                    if (Context.attrs[(int)PA.OnOff] != 0) Context.pendingAnim = "Yumm";
                    if (Context.attrs[(int)PA.Vocal] != 0) PlayVoice(Context, 39, false, false, false);
                    return;
                }
            }

            string mnemonic = Context.rng.Next(2) == 0 ? "2Gab" : "HipH";
            int line = ChatLines[Context.rng.Next(9)];
            if (Context.attrs[(int)PA.OnOff] != 0) Context.pendingAnim = mnemonic;
            if (Context.attrs[(int)PA.Vocal] != 0) PlayVoice(Context, line, false, false, false);
        }

        // --- reactions and personal effects ------------------------------

        public bool React(int mode, object source, int parameter)
        {
            if (!Alive || source == this) return false;
            if (Context.attrs[(int)PA.ManType] != 0 || Context.State == PS.MEDEVAC_VICTIM) return false;

            // A rider aboard the helicopter doesn't react.
            if (carrier is HeliBodyCarrier) return false;

            // A hit only sometimes gets a reaction.
            if (mode == 1 && Random.Range(0, PeopleRules.Divisor) != 0) return false;

            int program = mode == 13 && parameter != 0
                ? parameter : PeopleRules.ReactionProgram(mode);
            if (program < 0 || system.Behaviors.Find(program) == null) return false;
            if (!Context.PushReaction(program)) return false;

            Context.reactionParameter = parameter;
            Context.interactionSource = source;
            if (mode == 2) Context.attrs[(int)PA.IamAMurderer] = (ushort)parameter;
            return true;
        }

        /// <summary>
        /// Returns true without turning when there is no living source person. When the source
        /// stands exactly here, a random facing is picked and false is returned. toward false turns
        /// to the opposite facing, (face + 4) &amp; 7.
        /// </summary>
        public bool FaceInteractionSource(PersonContext c, bool toward)
        {
            if (c.interactionSource is not Person source || !source.Alive) return true;
            int face = FacingToward(source.local - local);
            if (face < 0)
            {
                c.attrs[(int)PA.Direction] = (ushort)c.rng.Next(8);
                return false;
            }
            c.attrs[(int)PA.Direction] = (ushort)(toward ? face : face + 4 & 7);
            return true;
        }

        // Chats back at the person who interacted.
        public void ReactToInteractionSource(PersonContext c)
        {
            if (c.interactionSource is Person source && source.Alive) Chat(source);
        }

        /// <summary>
        /// Stores the chosen object and its grid point as the selection. A failed case returns
        /// false and leaves the old selection intact. tileDistance is the larger axis gap in tiles,
        /// with point.z compared to tileX. A point of (5.5, 0, 9.5) seen from tile (7,3) gives
        /// max(|9−7|, |5−3|) = 2.
        /// </summary>
        public bool SelectObject(PersonContext c, int objectClass, out int tileDistance)
        {
            tileDistance = 0;
            object selected = null;
            Vector3 point = default;

            switch (objectClass)
            {
                case 1: // the last selection
                    if (!c.hasSelection) return false;
                    selected = c.selected;
                    point = c.selectedPoint;
                    break;
                case 2: // the player's helicopter
                    if (!system.TryGetPlayerHelicopter(out HelicopterControl heli)) return false;
                    selected = heli;
                    point = system.Grid.InverseTransformPoint(heli.transform.position);
                    break;
                case 9: // the player's point
                    if (!system.TryGetPlayerPoint(out point, out _)) return false;
                    selected = system;
                    // The system object stands for the player's point so that RefreshSelection can
                    // look it up again.
                    break;
                case 4: // the interaction source
                    if (c.interactionSource is not Person attacker || !attacker.Alive) return false;
                    selected = attacker;
                    point = attacker.local;
                    break;
                case 14: // an ambient person
                    Person ambient = system.FindNearest(this, p => p.Context.State == PS.AMBIENT);
                    if (ambient == null) return false;
                    selected = ambient;
                    point = ambient.local;
                    break;
                case 5: // a medevac victim on foot
                    Person civilian = system.FindNearest(this, p =>
                        p.Context.State == PS.MEDEVAC_VICTIM && p.carrier == null
                        && p.Context.attrs[(int)PA.Visible] != 0);
                    if (civilian == null) return false;
                    selected = civilian;
                    point = civilian.local;
                    break;
                case 0: // the current mission
                    MissionRecord mission = MissionSystem.Find(OwnerEvent);
                    if (mission == null || !mission.HasSecondary) return false;
                    selected = mission;
                    // The mission's tile is turned into the tile centre with y2 on x and x2 on z,
                    // matching how tiles are taken from positions.
                    point = new Vector3(mission.y2 + .5f, local.y, mission.x2 + .5f);
                    break;
                case 3: // the harness
                    if (!system.TryGetPlayerHelicopter(out HelicopterControl player)
                        || player.Tools == null) return false;
                    var harness = HarnessCarrier.For(player.Tools);
                    selected = harness;
                    point = harness.Local;
                    break;
                case 6:
                    Person burning = system.FindNearest(this, p =>
                        PeopleRules.StateLoopFlag(p.Context.State) == 0
                        && p.Context.attrs[(int)PA.Burning] == 0
                        && p.Context.attrs[(int)PA.Visible] != 0);
                    if (burning == null) return false;
                    selected = burning;
                    point = burning.local;
                    break;
                case 8:
                    Person fighter = system.FindNearest(this, p =>
                        PeopleRules.StateLoopFlag(p.Context.State) == 1
                        && p.Context.attrs[(int)PA.Visible] != 0);
                    if (fighter == null) return false;
                    selected = fighter;
                    point = fighter.local;
                    break;
                case 10:
                case 11:
                case 12:
                case 13: // mission vehicles
                    // Classes 10–13 ask MissionVehicles for vehicle kinds 0–3 near this tile; its
                    // position is in sim units and is scaled to tiles.
                    IMissionVehicle vehicle = MissionVehicles.FindNearest(
                        objectClass - 10, tileX, tileY);
                    if (vehicle == null) return false;
                    selected = vehicle;
                    point = vehicle.SimPosition / UnitsPerTile;
                    break;
                case 15: // a rioter
                    Person inRiot = system.FindNearest(this, p =>
                        p.Context.attrs[(int)PA.Visible] != 0 && p.carrier == null
                        && system.TileBuilding(p.TileX, p.TileY) != 209
                        && (p.Context.attrs[(int)PA.ManType] != 0 || p.Context.State == PS.MEDEVAC_VICTIM));
                    if (inRiot == null) return false;
                    selected = inRiot;
                    point = inRiot.local;
                    break;
                case 16: // the drop point
                    if (!system.TryGetPlayerHelicopter(out HelicopterControl helicopter)
                        || helicopter.Tools == null) return false;
                    selected = helicopter.Tools;
                    point = helicopter.Tools.SpotPoint / UnitsPerTile;
                    break;
                default:
                    return false;
            }

            c.selected = selected;
            c.selectedPoint = point;
            c.hasSelection = true;
            tileDistance = Mathf.Max(
                Mathf.Abs(TileOf(point.z) - tileX),
                Mathf.Abs(TileOf(point.x) - tileY));
            return true;
        }

        // Updates the selected point from the selected object's current
        // position; false when the object is gone.
        private bool RefreshSelection(PersonContext c)
        {
            switch (c.selected)
            {
                case Person person:
                    if (!person.Alive) return false;
                    c.selectedPoint = person.local;
                    return true;
                case HelicopterControl heli:
                    if (heli == null) return false;
                    c.selectedPoint = system.Grid.InverseTransformPoint(heli.transform.position);
                    return true;
                case PedestrianSystem:
                    if (!system.TryGetPlayerPoint(out Vector3 sidewalk, out _)) return false;
                    c.selectedPoint = sidewalk;
                    return true;
                case HarnessCarrier harness:
                    if (!harness.Alive) return false;
                    c.selectedPoint = harness.Local;
                    return true;
                case HelicopterTools tools:
                    if (tools == null) return false;
                    c.selectedPoint = tools.SpotPoint / UnitsPerTile;
                    return true;
                case IMissionVehicle vehicle:
                    if (!vehicle.Spawned) return false;
                    c.selectedPoint = vehicle.SimPosition / UnitsPerTile;
                    return true;
                default:
                    return c.hasSelection;
            }
        }

        public bool FaceSelection(PersonContext c)
        {
            if (!c.hasSelection || !RefreshSelection(c)) return false;
            int face = FacingToward(c.selectedPoint - local);
            if (face < 0) return false;
            c.attrs[(int)PA.Direction] = (ushort)face;
            return true;
        }

        /// <summary>
        /// Unlike FaceSelection, having no selection returns true, so the caller carries on as if
        /// already turned away.
        /// </summary>
        public bool FaceAwayFromSelection(PersonContext c)
        {
            if (!c.hasSelection) return true;
            if (!RefreshSelection(c)) return false;
            int face = FacingToward(c.selectedPoint - local);
            if (face < 0) return false;
            c.attrs[(int)PA.Direction] = (ushort)(face + 4 & 7);
            return true;
        }

        // Arrival: the body within 3 units of the point on either axis, on
        // the same floor.
        private bool Touches(Vector3 at, Vector3 point)
        {
            float reach = (bodyRadius + 3f) * Unit;
            return Mathf.Abs(at.x - point.x) < reach
                && Mathf.Abs(at.z - point.z) < reach
                && Mathf.Abs(at.y - point.y) < 0.25f;
        }

        /// <summary>
        /// A lost selection is cleared and reported as NoTarget. Arrival needs the selected point
        /// within 0.078125 tile (5 sim units) in height, and either Touches already holding or
        /// MoveCore reporting code 10 during this step. A refused step reports Blocked.
        /// </summary>
        public StepResult StepTowardSelection(PersonContext c)
        {
            if (!c.hasSelection || !RefreshSelection(c))
            {
                c.ClearSelection();
                return StepResult.NoTarget;
            }

            bool sameFloor = Mathf.Abs(c.selectedPoint.y - local.y) < 0.078125f;

            // A selection already within reach counts as arrived.
            if (sameFloor && Touches(local, c.selectedPoint)) return StepResult.Arrived;

            // Facing is set before MoveStep so the step goes toward the refreshed point. The
            // seeking flag is raised only around this one call.
            FaceSelection(c);
            seeking = true;
            touchedSelection = false;
            bool moved = MoveStep(c);
            seeking = false;

            if (touchedSelection && sameFloor) return StepResult.Arrived;
            if (!moved) return StepResult.Blocked;
            return StepResult.Moving;
        }

        public bool PushReactionOnSelection(PersonContext c, int program)
        {
            return c.selected is Person person && person.Alive
                && person.React(13, this, program);
        }

        public bool IsSelectionPlayerHelicopter(PersonContext c) => c.selected is HelicopterControl;

        /// <summary>
        /// A Manhattan distance in sim units that includes height. A delta of (0.5, 0, 0.25) tiles
        /// is 32 + 16 = 48, which is within 50.
        /// </summary>
        public bool IsSelectionWithinUnits(PersonContext c, int units)
        {
            if (!c.hasSelection || !RefreshSelection(c)) return false;
            Vector3 delta = (c.selectedPoint - local) * UnitsPerTile;
            return Mathf.Abs(delta.x) + Mathf.Abs(delta.y) + Mathf.Abs(delta.z) < units;
        }

        /// <summary>
        /// Succeeds only when the player is aboard and the tools' spot point, in sim units, falls
        /// on this person's tile. When the helicopter is straight above, the current direction is
        /// reported as the facing.
        /// </summary>
        public bool TryProbePlayerTile(PersonContext c, out int band, out int facing)
        {
            band = facing = 0;
            if (!system.TryGetPlayerHelicopter(out HelicopterControl heli)) return false;
            if (heli.Tools == null || !heli.PlayerOnBoard) return false;

            Vector3 spot = heli.Tools.SpotPoint;
            if (SimSpace.TileX(spot) != tileX || SimSpace.TileY(spot) != tileY) return false;

            band = heli.Tools.SpotBand;
            int face = FacingToward(system.Grid.InverseTransformPoint(heli.transform.position) - local);
            facing = face < 0 ? c.attrs[(int)PA.Direction] : face;
            return true;
        }

        /// <summary>
        /// Near the ground means within 4 sim units of the surface. Case 4 passes when the
        /// selection is anything other than a helicopter, and case 3 passes with no carrier.
        /// </summary>
        public bool ProximityTest(PersonContext c, int test)
        {
            switch (test)
            {
                case 0: // the player's helicopter is grounded
                    return system.TryGetPlayerHelicopter(out HelicopterControl heli) && heli.grounded;

                case 1: // the helicopter is near the ground
                    return HeliNearGround();

                case 2: // the carrier is near the ground
                    return carrier != null && system.TrySurface(carrier.Local, out float surface)
                        && (carrier.Local.y - surface) * UnitsPerTile <= 4f;

                case 3: // the carrier isn't moving
                    return MasterIsSlow;

                case 4: // a selected helicopter is near the ground
                    if (!c.hasSelection) return false;
                    if (c.selected is not HelicopterControl) return true;
                    return HeliNearGround();

                default:
                    return false;
            }
        }

        private bool HeliNearGround()
        {
            if (!system.TryGetPlayerHelicopter(out HelicopterControl heli)) return false;
            if (heli.grounded) return true;
            Vector3 at = system.Grid.InverseTransformPoint(heli.transform.position);
            return system.TrySurface(at, out float ground)
                && Mathf.Abs(at.y - ground) * UnitsPerTile <= 4f;
        }

        /// <summary>
        /// The rigidbody's world speed is divided by the grid's x scale to get tiles per second,
        /// then scaled to sim units. Ten world units per second on a grid scaled by 2 gives 5 × 64
        /// = 320. With no helicopter or rigidbody, the result is 0.
        /// </summary>
        public int PlayerHelicopterSpeed
        {
            get
            {
                if (!system.TryGetPlayerHelicopter(out HelicopterControl heli)
                    || !heli.TryGetComponent(out Rigidbody body)) return 0;
                return Mathf.RoundToInt(body.linearVelocity.magnitude / system.Grid.lossyScale.x * UnitsPerTile);
            }
        }

        // Plays a voice event on this person's dialogue slot.
        public void PlayVoice(PersonContext c, int e, bool allocate, bool nonPositional, bool force)
        {
            if (e < 0) { StopVoice(c); return; }
            if (e == 39 && !PeopleRules.CanKiss(BehaviourClass)) return;
            // Heard only while the player is on foot, unless positionless or
            // forced.
            if (!system.PlayerOnFoot && !nonPositional && !force) return;

            if (voiceSlot < 0)
            {
                if (!allocate) return;
                voiceSlot = system.AcquireDialogueSlot(this);
                if (voiceSlot < 0) return; // pool exhausted
            }
            var source = system.VoiceSource(voiceSlot);
            bool isFootstep = e == c.attrs[(int)PA.FootstepNo];

            // Asking again for the event already playing does not restart it. A footstep only has
            // its pitch retuned to the current move speed.
            if (voiceEvent == e && source.isPlaying)
            {
                if (isFootstep && source.clip != null)
                    source.pitch = WalkRate((short)c.attrs[(int)PA.MoveSpeed]) / source.clip.frequency;
                return;
            }

            AudioClip voiceClip = PeopleVoices.Pick(e, c.rng);
            // The event is recorded before the clip check, so an event with no clip still counts
            // as the current one.
            voiceEvent = e;
            source.Stop();
            if (voiceClip == null) return;

            source.clip = voiceClip;
            source.loop = PeopleVoices.IsLooping(e) | isFootstep;
            float rate = PeopleVoices.IsLooping(e) && e != 58
                ? WalkRate((short)c.attrs[(int)PA.MoveSpeed])
                : voiceClip.frequency + (short)c.attrs[(int)PA.Pitch];
            source.pitch = Mathf.Clamp(rate / voiceClip.frequency, 0.1f, 3f);
            source.transform.position = transform.position;
            source.Play();
        }

        // The footstep playback rate for a move speed, never below 1000.
        internal static float WalkRate(int moveSpeed)
            => Mathf.Max(1000f, (moveSpeed * 4 + 84) * 125);

        /// <summary>
        /// Releases the pooled slot if one is held and forgets the event, so the next PlayVoice
        /// must allocate again.
        /// </summary>
        public void StopVoice(PersonContext c)
        {
            if (voiceSlot >= 0) system.ReleaseVoiceSlot(voiceSlot);
            voiceSlot = -1;
            voiceEvent = -1;
        }

        // The pool gave our slot to another person, so the next PlayVoice
        // must acquire a slot again rather than play on the slot's new owner.
        public void VoiceSlotLost()
        {
            voiceSlot = -1;
            voiceEvent = -1;
        }

        public bool VoiceIsPlaying => voiceSlot >= 0 && system.VoiceSource(voiceSlot).isPlaying;

        // --- miscellaneous systems ---------------------------------------------

        public bool ReturningToVehicle => returningToVehicle;
        public void OrderReturnToVehicle() => returningToVehicle = true;

        /// <summary>
        /// Only a free-standing, unmarked, uninjured person who belongs to no vehicle and stands on
        /// a class 7 tile can be told to clear the road.
        /// </summary>
        public bool CanClearRoad => Alive && carrier == null && OwnerVehicle == null
            && !returningToVehicle && !falling && !injured && Context.State != PS.MEDEVAC_VICTIM
            && Context.attrs[(int)PA.ManType] == 0 && TileClass == 7;
        public bool HoldingOffRoad => holdTicks > 0;

        /// <summary>
        /// Both counters take the larger value, so a second order can lengthen a run or hold but
        /// never shorten one.
        /// </summary>
        public void ClearRoad(Vector3 away, int runTicks, int waitTicks)
        {
            clearAway = away;
            clearTicks = Mathf.Max(clearTicks, runTicks);
            holdTicks = Mathf.Max(holdTicks, waitTicks);
        }

        // Extends a hold that is already running.
        public void HoldOffRoad(int waitTicks)
        {
            if (holdTicks > 0) holdTicks = Mathf.Max(holdTicks, waitTicks);
        }

        // Runs off the road at the clearing speed, curb-stick on, until the
        // hold ends.
        private void TickClearRoad()
        {
            if (clearTicks > 0) clearTicks--;
            if (holdTicks > 0) holdTicks--;
            if (TileClass != 7)
            {
                clearTicks = 0;
                // Off the road: stand idle for the rest of the hold.
                if (holdTicks > 0) PostMove(0, 0, null);
                return;
            }
            ushort[] a = Context.attrs;
            ushort speed = a[(int)PA.MoveSpeed];
            ushort curb = a[(int)PA.CurbStick];
            int face = FacingToward(clearAway);
            if (face >= 0) a[(int)PA.Direction] = (ushort)face;
            a[(int)PA.MoveSpeed] = ClearRunSpeed;
            a[(int)PA.CurbStick] = 1;
            MoveStep(Context);
            a[(int)PA.MoveSpeed] = speed;
            a[(int)PA.CurbStick] = curb;
        }
        public ICarrier Carrier => carrier;

        Vector3 ICarrier.Local => local;
        bool ICarrier.Alive => Alive;

        /// <summary>
        /// Registers the node in the shared simulation. Its interact callback forwards to React,
        /// passing the node's owner when there is one, so a Person source reaches React as that
        /// Person.
        /// </summary>
        private void MissionInit()
        {
            node.flags = 8;
            node.radius = bodyRadius;
            node.height = BodyHeight;
            node.owner = this;
            node.interact = (mode, src, ev, param) => React(mode, src?.owner ?? (object)src, param);
            SimNodes.Add(node);
        }

        /// <summary>
        /// Points the selection at the owning vehicle each tick and walks toward it, visible. The
        /// person is removed once the vehicle is gone, on arrival, or when the step returns the
        /// enum's default value.
        /// </summary>
        private void TickReturnToVehicle()
        {
            if (OwnerVehicle == null || !OwnerVehicle.Spawned) { Remove(); return; }
            Context.selected = OwnerVehicle;
            Context.hasSelection = true;
            Context.attrs[(int)PA.Visible] = 1;
            StepResult result = StepTowardSelection(Context);
            if (result == StepResult.Arrived || result == default(StepResult)) Remove();
        }

        /// <summary>
        /// Drops this person's own carrier link and every rider it carries, without landing, so no
        /// one keeps following a removed person.
        /// </summary>
        private void MissionRemove()
        {
            if (carrier != null) Detach(land: false);
            foreach (Person rider in system.CarriedBy(this)) rider.Detach(land: false);
            SimNodes.Remove(node);
        }

        // Rides along with the carrier and measures how far it moved.
        private void FollowCarrier()
        {
            if (carrier == null) return;
            if (!carrier.Alive) { Detach(land: false); return; }

            Vector3 at = carrier.Local;
            carrierMoved = (Mathf.Abs(at.x - carrierSnapshot.x)
                          + Mathf.Abs(at.z - carrierSnapshot.z)) * UnitsPerTile;
            carrierSnapshot = at;

            local = at + carrierOffset;
            UpdateTile();
        }

        // Publishes the position and size to the simulation node.
        private void SyncNode()
        {
            node.position = local * UnitsPerTile;
            node.radius = bodyRadius;
        }

        // --- outcomes -----------------------------------------------------------

        // Sets the state and the owning event.
        public void ChangeState(int state, int owner)
        {
            Context.SetState(state);
            OwnerEvent = owner;
        }

        // Back to the ambient walk with no owner.
        public void ReturnToAmbient(PersonContext c) => ChangeState(PS.AMBIENT, -1);

        // Back to the ambient walk, marked and shown.
        public void LeaveTheMap(PersonContext c)
        {
            ChangeState(PS.AMBIENT, -1);
            Context.attrs[(int)PA.ManType] = 1;
            Context.attrs[(int)PA.Visible] = 1;
        }

        public void PostMissionOutcome(PersonContext c, int outcome) => PostOutcome(outcome);

        // Raises the owning event's mission event for an outcome; the state
        // the person was acting under selects the event type.
        public void PostOutcome(int outcome)
        {
            int owner = OwnerEvent;
            switch (outcome)
            {
                case 0:
                    MissionSystem.Raise(19, owner, 1, false);
                    break;
                case 1:
                    switch (Context.State)
                    {
                        case PS.ROOF_VICTIM:
                        case PS.BOAT_CIVILIAN:
                        case PS.HOST_PASSENGER:
                            MissionSystem.Raise(16, owner, 1, false); break;
                        case PS.RIOT_MILLING_AROUND:
                            MissionSystem.Raise(21, owner, 1, false); break;
                        case PS.OP_44:
                            MissionSystem.Raise(17, owner, 1, false); break;
                        case PS.MEDEVAC_VICTIM:
                            MissionSystem.Raise(18, owner, 1, false); break;
                    }
                    break;
                case 2:
                    MissionSystem.RaiseCoords(30, owner, tileX, tileY);
                    break;
                case 4:
                    MissionSystem.Raise(20, owner, 1, false);
                    break;
                case 5:
                    MissionSystem.Raise(21, owner, 1, false);
                    break;
                case 6:
                    MissionSystem.RaiseCoords(0, owner, tileX, tileY);
                    break;
                case 7:
                    MissionSystem.Raise(18, owner, 1, false);
                    break;
                case 8:
                    MissionSystem.Raise(19, owner, 1, false);
                    break;
                case 9:
                    MissionSystem.Raise(37, owner, 1, false);
                    break;
                case 10:
                    MissionSystem.Raise(23, owner, 1, false);
                    break;
                case 11:
                    MissionSystem.Raise(31, owner, 1, false);
                    break;
            }
        }

        // Posts an outcome on behalf of the selected person.
        public void PostSelectionOutcome(PersonContext c, int outcome)
        {
            if (c.selected is Person person && person.Alive) person.PostOutcome(outcome);
        }

        // The mean agitation of the people nearby, and the facing toward
        // their mean position.
        public bool MeasureRiotCrowd(PersonContext c, int radius,
            out int facing, out int agitation, out int count)
        {
            facing = 65535;
            agitation = count = 0;
            if (MissionSystem.FindEventOfType(4096) == -1) return false;
            int sum = 0;
            Vector3 centre = Vector3.zero;
            foreach (Person person in system.PeopleNear(tileX, tileY, radius))
            {
                if (person == this) continue;
                count++;
                sum += (short)person.Context.attrs[(int)PA.Makes_People_Angry];
                centre += person.local;
            }
            if (count == 0 || sum == 0) return true;
            agitation = sum / count;
            int toward = FacingToward(centre / count - local);
            facing = toward < 0 ? 65535 : toward;
            return true;
        }

        public bool JoinRiot(PersonContext c)
        {
            int riot = MissionSystem.FindEventOfType(4096);
            if (riot == -1) return false;
            MissionSystem.Raise(11, riot, 1, false);
            ChangeState(PS.RIOT_MILLING_AROUND, riot);
            return true;
        }

        // Turns toward the nearest burning tile within the radius and
        // reports its distance in tiles.
        public bool FaceNearestFire(PersonContext c, int radius, out int distance)
        {
            distance = 0;
            int best = int.MaxValue, bestX = 0, bestY = 0;
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                {
                    int manhattan = Mathf.Abs(dx) + Mathf.Abs(dy);
                    if (manhattan >= best || !Fire.FireSystem.IsTileBurning(tileX + dx, tileY + dy)) continue;
                    best = manhattan;
                    bestX = tileX + dx;
                    bestY = tileY + dy;
                }
            if (best == int.MaxValue) return false;
            int face = FacingToward(new Vector3(bestY + .5f, 0f, bestX + .5f) - local);
            if (face >= 0) c.attrs[(int)PA.Direction] = (ushort)face;
            distance = best;
            return true;
        }

        public int ActiveMedevacCount => MissionSystem.CountActiveOfType(32);

        // Turns the person into a medevac victim with a fresh incident.
        public bool CollapseIntoMedevacVictim(PersonContext c)
        {
            if (OwnerEvent != -1) PostOutcome(10);
            Context.attrs[(int)PA.Makes_People_Angry] = 0;
            int medevac = MissionSystem.CreateIncident(32);
            ChangeState(PS.MEDEVAC_VICTIM, medevac);
            Context.attrs[(int)PA.Health] = 100;
            MissionSystem.RaiseCoords(0, medevac, tileX, tileY);
            return true;
        }

        // --- carrying and vehicles ----------------------------------------

        public bool IsRiding => carrier != null;
        /// <summary>
        /// Having no carrier counts as slow, so a free-standing person passes this test.
        /// </summary>
        private bool MasterIsSlow => carrier == null || carrierMoved < MasterSlow;

        // Alighting needs serviceable ground, a carrier that isn't moving,
        // and a surface less than 6 units below.
        public bool CanAlightHere()
        {
            if (!IsTileServiceable || !MasterIsSlow) return false;
            if (!system.TrySurface(local, out float surface)) return false;
            return (local.y - surface) * UnitsPerTile < 6f;
        }

        public bool TryAlightHere()
        {
            if (!CanAlightHere()) return false;
            Detach(land: true);
            return true;
        }

        // Sets the person down on the surface below.
        private void Land()
        {
            if (system.TrySurface(local, out float surface))
                local.y = surface + 0.046875f;
            previousLocal = local;
            UpdateTile();
        }

        /// <summary>
        /// Only the helicopter body undoes its seating: the seat is released, the person is shown,
        /// CarryCount drops by one but not below zero, and a voice plays. Any other carrier just
        /// loses the link and leaves the person where it is, unless land is set.
        /// </summary>
        public void Detach(bool land)
        {
            ICarrier was = carrier;
            carrier = null;
            if (was is HeliBodyCarrier body)
            {
                body.tools?.Alight(this);
                Context.attrs[(int)PA.Visible] = 1;
                Context.attrs[(int)PA.CarryCount] = (ushort)Mathf.Max(0, (short)Context.attrs[(int)PA.CarryCount] - 1);
                PlayVoice(Context, 60, allocate: true, nonPositional: false, force: false);
            }
            if (land) Land();
        }

        // The harness takes one rider while deployed; the helicopter body
        // takes a rider it can seat. snap=false keeps the current position.
        public bool AttachTo(ICarrier target, bool snap = true)
        {
            if (target == null || target == this) return false;
            if (target is HarnessCarrier winch)
            {
                if (Context.State != PS.ENTER_HELICOPTER
                    && (winch.tools == null || !winch.tools.HarnessDeployed))
                    return false;
                if (system.RiderOf(target) != null) return false;
            }
            if (target is HeliBodyCarrier body && (body.tools == null || !body.tools.Board(this)))
                return false;
            if (carrier != null && carrier != target) Detach(land: false);

            carrier = target;
            carrierSnapshot = target.Local;
            carrierMoved = 0f;
            carrierOffset = Vector3.zero;
            if (target is HeliBodyCarrier)
            {
                // Seated aboard: hidden and counted.
                Context.attrs[(int)PA.Visible] = 0;
                Context.attrs[(int)PA.CarryCount]++;
            }
            if (snap)
            {
                local = target.Local;
                UpdateTile();
            }
            return true;
        }

        // Attaches and rides at a fixed offset from the carrier.
        public void AttachWithOffset(ICarrier target, Vector3 offset)
        {
            // The offset is set only after a successful attach, since AttachTo zeroes it.
            if (AttachTo(target)) carrierOffset = offset;
        }

        /// <summary>
        /// A helicopter selection maps to its body carrier. Any other selection is used only if it
        /// is itself a carrier, otherwise null.
        /// </summary>
        private ICarrier CarrierOf(object selection)
        {
            if (selection is HelicopterControl heli) return HeliBodyCarrier.For(heli.Tools);
            return selection as ICarrier;
        }

        // Mounts the current selection.
        public bool BoardSelection(PersonContext c)
        {
            ICarrier target = CarrierOf(c.selected);
            if (target == null || !AttachTo(target)) return false;
            return true;
        }

        // Picks up the selected person.
        public bool PickUpSelection(PersonContext c)
        {
            if (c.selected is not Person civilian || !civilian.Alive) return false;
            // The selected person is attached to this one with snap, so it jumps to this person's
            // position and then follows it.
            civilian.AttachTo(this);
            return true;
        }

        public bool PutDownSelection(PersonContext c)
        {
            if (c.selected is not Person civilian || !civilian.Alive) return false;
            civilian.Detach(land: false);
            return true;
        }

        /// <summary>
        /// Takes the first rider this person carries. With setDown, the rider is landed; otherwise
        /// it is moved onto the carrier behind the current selection. Either way the rider becomes
        /// the new selection.
        /// </summary>
        public bool SelectCarried(PersonContext c, bool setDown)
        {
            Person rider = null;
            foreach (Person candidate in system.CarriedBy(this)) { rider = candidate; break; }
            if (rider == null) return false;

            if (setDown)
            {
                rider.Detach(land: true);
            }
            else
            {
                ICarrier target = CarrierOf(c.selected);
                if (target == null || !rider.AttachTo(target)) return false;
            }

            c.selected = rider;
            c.selectedPoint = rider.local;
            c.hasSelection = true;
            return true;
        }

        public bool IsCarrying
        {
            get { foreach (Person _ in system.CarriedBy(this)) return true; return false; }
        }

        public void ShowCarried()
        {
            foreach (Person rider in system.CarriedBy(this)) rider.Context.attrs[(int)PA.Visible] = 1;
        }

        public void RemoveSelection(PersonContext c)
        {
            if (c.selected is Person person && person.Alive) person.Remove();
        }

        public bool GetOnHelicopterIfHarnessRaised(PersonContext c)
        {
            // Returns true as a no-op until the person hangs from a harness whose tools are
            // stowed; only then does it move onto the helicopter body.
            if (carrier is not HarnessCarrier harness || harness.tools == null) return true;
            if (!harness.tools.harnessStowed) return true;
            return AttachTo(HeliBodyCarrier.For(harness.tools));
        }

        public bool IsCarrierPlayerHelicopter =>
            carrier is HeliBodyCarrier body && body.tools != null && body.Heli == MissionWorld.Helicopter;

        public bool IsCarrierHarness => carrier is HarnessCarrier;

        // On the home tile, or in the same building as the home tile.
        public bool IsOnHomeTile
        {
            // The home tile counts directly. Otherwise both tiles must resolve to the same
            // building in the city building map.
            get
            {
                int homeX = Context.attrs[(int)PA.HomeX];
                int homeY = Context.attrs[(int)PA.HomeY];
                if (homeX == tileX && homeY == tileY) return true;
                XBLD city = SimSpace.Xbld;
                return city != null
                    && city.TryGetBuildingAt(homeX, homeY, out Vector2Int home)
                    && city.TryGetBuildingAt(tileX, tileY, out Vector2Int here)
                    && home == here;
            }
        }

        // Selects the first medevac victim or marked person seated aboard
        // the player's helicopter.
        public bool SelectMedevacVictimAboard(PersonContext c)
        {
            // Picks the first living seat occupant who is a medevac victim or has ManType set.
            // When a paramedic crew member finds none, the seat roster is written to the log.
            HelicopterTools boarded = Missions.MissionWorld.Helicopter != null
                ? Missions.MissionWorld.Helicopter.Tools : null;
            if (boarded == null) return false;
            foreach (object occupant in boarded.seats)
            {
                if (occupant is not Person victim || !victim.Alive) continue;
                if (victim.Context.State == PS.MEDEVAC_VICTIM || victim.Context.attrs[(int)PA.ManType] != 0)
                {
                    c.selected = victim;
                    c.selectedPoint = victim.local;
                    c.hasSelection = true;
                    return true;
                }
            }
            if (Context.State == PS.PARAMEDIC_CREW)
            {
                string roster = "";
                foreach (object occupant in boarded.seats)
                    roster += occupant is Person o
                        ? $" [{o.Context.State} wo={o.Context.attrs[(int)PA.ManType]} alive={o.Alive}]"
                        : $" [{occupant}]";
                Debug.Log($"[medic] op84 found no victim aboard: building 0x{TileBuilding:x} tile ({tileX},{tileY}) seats:{(roster.Length == 0 ? " none" : roster)}");
            }
            return false;
        }

        // Signals the owning vehicle that the orders are done.
        public void MessageOwningVehicle(int message) => OwnerVehicle?.SignalDone(message);

        // The owning vehicle while one still sits on the map, otherwise the
        // player's helicopter.
        public bool SelectOwningVehicle(PersonContext c)
        {
            // Falls back to the player's helicopter when the owning vehicle is missing or no
            // longer spawned. RefreshSelection fills in the selected point straight away.
            object target = OwnerVehicle == null || !OwnerVehicle.Spawned
                ? (object)MissionWorld.Helicopter : OwnerVehicle;
            if (target == null) { return false; }
            if (Context.State == PS.PARAMEDIC_CREW && !(target is IMissionVehicle))
                Debug.Log($"[medic] op62 no crew vehicle: boarding the helicopter, building 0x{TileBuilding:x} tile ({tileX},{tileY})");
            c.selected = target;
            c.hasSelection = true;
            RefreshSelection(c);
            return true;
        }

        public int SeatFace = 1;
        public void SetSeatPortraitMood(int mood)
        {
            // Marks the seats dirty when seated in the helicopter body, so the seat display picks
            // up the new mood.
            SeatFace = mood;
            if (carrier is HeliBodyCarrier body && body.tools != null) body.tools.SeatsDirty = true;
        }

        public bool HasHiddenPersonInState(int state)
        {
            // FindNearest is used only as an existence test for a hidden person in the given
            // state.
            return system.FindNearest(this, p =>
                p.Context.State == state && p.Context.attrs[(int)PA.Visible] == 0) != null;
        }

        // The room the selection has for another passenger: the helicopter's
        // free seats, a fixed large count for a ground vehicle, else -1.
        public int SelectionRoomForBoarding(PersonContext c)
        {
            if (c.selected is HelicopterControl heli && heli.Tools != null) return heli.Tools.FreeSeats;
            if (c.selected is IMissionVehicle) return 5921;
            return -1;
        }

        // Throws at the selection, or ahead at a random upward angle.
        public void ThrowProjectile(PersonContext c, bool atSelection, bool incendiary)
        {
            if (c.attrs[(int)PA.OnOff] != 0) c.pendingAnim = "Thro";
            Vector3 from = local * UnitsPerTile + Vector3.up * 12f;

            Vector3 velocity;
            if (atSelection)
            {
                if (!c.hasSelection || !RefreshSelection(c)) return;
                FaceSelection(c);
                PlayVoice(c, 57, true, false, false);
                Vector3 delta = c.selectedPoint * UnitsPerTile - from;
                Emitters.Spawn(14, from, delta, 1, node, 300f, -1);
                return;
            }

            float pitch = (750 + MsvcRand.Next(200)) / 10f;
            Vector3 facing = FacingLocal(c.attrs[(int)PA.Direction]);
            velocity = Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, facing)) * facing;
            Emitters.Spawn(incendiary ? 4 : 10, from, velocity, 1, node,
                50 + MsvcRand.Next(50), -1);
        }

        /// <summary>
        /// Returns 2 while falling, 3 when the fall ended in death or collapse, and 1 for a safe
        /// landing. The first call only starts the fall and detaches from any carrier.
        /// </summary>
        public int FallAndDie(PersonContext c)
        {
            if (!falling)
            {
                if (carrier != null) Detach(land: false);
                falling = true;
                fallFrom = local.y * UnitsPerTile;
                fallSpeed = 0f;
                PlayVoice(c, 32, true, false, force: true);
                return 2;
            }

            // Each tick adds 3.2 to the speed and drops speed × 0.08 sim units. From rest, the
            // total passes 20 units after 13 ticks (23.3) and 40 units after 18 ticks (43.8).
            fallSpeed += 3.1999998f;
            local.y -= fallSpeed * 0.08f / UnitsPerTile;

            float ground = system.TrySurface(local, out float surface) ? surface : local.y;
            if (local.y > ground) return 2;

            local.y = ground;
            falling = false;
            float dropped = fallFrom - ground * UnitsPerTile;
            bool inWater = system.IsWater(tileX, tileY);
            bool killed = false;

            // Death needs an unmarked person landing in water or after a drop of more than 40
            // units. A drop of more than 20 injures anyone but a medevac victim, and that injury
            // turns straight into a medevac collapse.
            if (c.attrs[(int)PA.ManType] == 0 && (inWater || dropped > 40f))
            {
                PostOutcome(10);
                c.attrs[(int)PA.ManType] = 1;
                PlayVoice(c, 29, true, false, force: true);
                killed = true;
            }
            else if (dropped > 20f && c.State != PS.MEDEVAC_VICTIM)
            {
                injured = true;
            }

            Land();
            if (killed)
            {
                PeopleEgg.NoteDeath();
                if (c.attrs[(int)PA.OnOff] != 0) c.pendingAnim = "Dead";
                LeaveTheMap(c);
                return 3;
            }
            if (injured)
            {
                injured = false;
                CollapseIntoMedevacVictim(c);
                return 3;
            }
            return 1;
        }

        /// <summary>
        /// The behaviour restarts from the current state. If alighting is not allowed, the person
        /// leaves the seat without landing, reaction 909 runs and event 47 is raised. Otherwise it
        /// lands and searches rings of 10, 18 and 26 sim units around the helicopter. Each ring is
        /// tried in 10-degree steps starting 90 degrees from the helicopter's yaw. A spot must be
        /// within 5 sim units of the deck height and free of overlap. If none is found, the person
        /// stays where it landed.
        /// </summary>
        public void UnloadFromHelicopter()
        {
            if (carrier is not HeliBodyCarrier body || body.tools == null) return;

            Context.ResetToState(Context.State);
            if (!CanAlightHere())
            {
                // No landing here: off the seat without landing, and the
                // no-landing reaction runs.
                Detach(land: false);
                Context.PushReaction(909);
                MissionSystem.Raise(47, -1, 1, false);
                return;
            }
            Detach(land: true);

            // Look for a free spot on the same deck in rings around the
            // helicopter, starting to its side.
            Transform heli = body.tools.transform;
            Vector3 at = system.Grid.InverseTransformPoint(heli.position);
            float deck = system.TrySurface(at, out float onDeck) ? onDeck : at.y;
            float aim = heli.eulerAngles.y + 90f;
            for (float range = 10f; range <= 26f; range += 8f)
                for (int step = 0; step < 36; step++)
                {
                    float angle = (aim + step * 10f) * Mathf.Deg2Rad;
                    Vector3 spot = at + system.Grid.InverseTransformDirection(new Vector3(
                        Mathf.Sin(angle), 0f, Mathf.Cos(angle))) * (range / UnitsPerTile);
                    if (!system.TrySurface(spot, out float surface)
                        || Mathf.Abs(surface - deck) * UnitsPerTile > 5f) continue;
                    if (system.FindOverlap(this, spot) != null) continue;
                    local = previousLocal = new Vector3(spot.x, surface + 0.046875f, spot.z);
                    UpdateTile();
                    return;
                }
        }

        public static void EjectAll(HelicopterTools tools, bool kill)
        {
            if (tools == null) return;
            // The seats are copied before the loop, so seat changes made while unloading do not
            // affect the iteration.
            foreach (object occupant in tools.seats.ToArray())
            {
                if (occupant is not Person person || !person.Alive) continue;
                // A killed occupant is marked, reported and sent back to the ambient state before
                // unloading, and UnloadFromHelicopter then restarts that state.
                if (kill)
                {
                    person.Context.attrs[(int)PA.ManType] = 1;
                    person.PostOutcome(10);
                    person.LeaveTheMap(person.Context);
                }
                person.UnloadFromHelicopter();
            }
        }

        // --- abduction ------------------------------------------------------

        private bool UfoEligible()
        {
            // A person who is not ambient passes the first test only when RandMod(3000) returns 0.
            // The person must then be unmarked, inside the view sphere, within 8 tiles of the
            // camera tile on each axis, and not riding the player's helicopter.
            if (!Alive || Context.State != PS.AMBIENT && system.RandMod(3000) != 0) return false;
            if (Context.attrs[(int)PA.ManType] != 0) return false;
            if (!system.IsSphereInView(local, bodyRadius)) return false;

            MissionWorld.CameraTile(out int cameraX, out int cameraY);
            if (Mathf.Abs(cameraX - tileX) >= 9 || Mathf.Abs(cameraY - tileY) >= 9) return false;

            return !IsCarrierPlayerHelicopter;
        }

        // Abducts this person toward the player's helicopter, if eligible.
        public bool TryAbduct(PersonContext c)
        {
            if (!system.TryGetPlayerHelicopter(out HelicopterControl heli)) return false;
            Vector3 last = SimSpace.FromWorld(heli.transform.position);
            // The closure keeps the last known helicopter position, so the pull point stays put if
            // the helicopter is destroyed.
            return TryAbductBy(() =>
            {
                if (heli != null) last = SimSpace.FromWorld(heli.transform.position);
                return last;
            });
        }

        // TryAbduct with an explicit pull target in sim units.
        public bool TryAbductBy(System.Func<Vector3> target)
        {
            if (!UfoEligible()) return false;
            if (carrier != null) Detach(land: false);

            // The abductee state is set with no owning event. The person is made visible,
            // CurbStick is set, and the pull target is stored for AdvanceAbduction.
            ChangeState(AbducteeState, -1);
            Context.attrs[(int)PA.Visible] = 1;
            Context.attrs[(int)PA.MessagesAreOkay] = 1;
            Context.attrs[(int)PA.CurbStick] = 1;
            abductTarget = target;
            return true;
        }

        // One straight-line step toward the pull target per tick, at the
        // move speed.
        private System.Func<Vector3> abductTarget;

        // True while the abductee is still on its way and near the camera.
        public bool AdvanceAbduction(PersonContext c)
        {
            if (abductTarget == null) return false;
            Vector3 now = local * UnitsPerTile;
            Vector3 delta = abductTarget() - now;
            float distance = delta.magnitude;
            float step = c.attrs[(int)PA.MoveSpeed];
            if (distance > 0f) now += delta / distance * step;
            local = now / UnitsPerTile;
            UpdateTile();

            MissionWorld.CameraTile(out int cameraX, out int cameraY);
            return distance >= step
                && Mathf.Abs(cameraX - tileX) < 21 && Mathf.Abs(cameraY - tileY) < 21;
        }
    }
}
