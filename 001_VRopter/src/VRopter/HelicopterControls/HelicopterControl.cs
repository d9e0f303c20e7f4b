using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Missions;
using VRopter.People;
using VRopter.UI;
using VRopter.World;
using VRopter2K.MAX;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// One helicopter in the city: its type, flight model and tools, and the body that puts it in
    /// the world (a rigidbody carrying its velocity, a box collider, the type's models). The fleet
    /// makes one per owned type; the player is aboard the fleet's active one unless on foot. The
    /// flight model and the effects step in 50 ms frames; the airframe flies each frame.
    /// </summary>
    public class HelicopterControl : MonoBehaviour
    {
        static readonly List<HelicopterControl> all = new();
        public static IEnumerable<HelicopterControl> All => all;

        const float Frame = 0.05f;
        /// <summary>Within this height (sim units) above the surface the helicopter stands on it.</summary>
        const float GroundSlack = 2f;
        /// <summary>The rotor model's turn per second for each unit of rotor speed, in degrees.</summary>
        const float RotorDegrees = 3f;
        // The body box in sim units, as the helicopter's sim node: 16 either side, 12 high.
        const float BodyRadius = 16f, BodyHeight = 12f;

        // Flight, in sim units and seconds (a unit is a quarter of a metre).
        const float Gravity = 39.2f;
        /// <summary>The rotor's push forward for each unit of the pitch's tangent.</summary>
        const float Thrust = 100f;
        /// <summary>The air's drag on the speed, per second: the pitch's thrust against it sets the top speed.</summary>
        const float Drag = 0.2f;
        const float MaxFall = 160f;
        /// <summary>The fastest meeting with the ground, the water or a wall that does not bounce.</summary>
        const float SafeImpact = 64f;
        /// <summary>A wall met faster than this is met in flight: the larger bang.</summary>
        const float FlownImpact = 128f;
        const float Restitution = 0.25f;
        /// <summary>The least rise a touch of the water throws the helicopter back up with.</summary>
        const float WaterKick = 16f;
        /// <summary>50 ms steps a bounce locks the controls for.</summary>
        const int BounceSteps = 10;
        /// <summary>From this forward speed up a bank turns the helicopter rather than sliding it.</summary>
        const float CarveSpeed = 96f;
        const float GroundFriction = 4f;
        const float PersonPounds = 170f;
        const float WreckSpin = 180f;
        /// <summary>The mouse's turn with MouseSteer, degrees per count, as the camera's look.</summary>
        const float MouseDegreesPerCount = 0.12f;
        /// <summary>A floor's normal points at least this far up; anything steeper is a wall.</summary>
        const float FloorNormal = 0.7f;
        // The engine loop's reach, in world units.
        const float EngineNear = 20f, EngineFar = 800f;

        public HelicopterType type { get; private set; }
        public HelicopterFlightModel model { get; private set; }
        public HelicopterTools Tools { get; private set; }
        public bool grounded { get; private set; } = true;
        /// <summary>The surface height under the helicopter, in the units of model.altitude.</summary>
        public float TerrainHeight { get; private set; }

        public bool PlayerOnBoard =>
            HelicopterFleet.Instance != null && HelicopterFleet.Instance.Active == this && !MissionWorld.PlayerOnFoot;

        readonly HelicopterEffects effects = new();
        Rigidbody body;
        Transform rotor, equipment;
        Vector3 lastPosition;
        HelicopterFlightModel.FlightState seenState;
        float clock;
        AudioSource engine;

        // The airframe in flight: its motion in sim units a second, its pitch (nose down) and
        // bank (right wing down) in degrees, its turn in degrees a second, and the fire's heat
        // not yet taken off the hull.
        Vector3 motion;
        float pitch, bank, turn, heat;
        static readonly RaycastHit[] hits = new RaycastHit[16];

        void Awake() => all.Add(this);

        void OnDestroy()
        {
            all.Remove(this);
            if (engine != null) Destroy(engine.gameObject);
        }

        /// <summary>Makes the helicopter a flying one of this type, with full tanks and hull.</summary>
        public void Setup(HelicopterType type)
        {
            this.type = type;
            model = new HelicopterFlightModel(type);
            seenState = model.state;
            name = type.displayName;
            body = gameObject.AddComponent<Rigidbody>();
            float wpu = SimSpace.WorldPerUnit;
            var box = gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, BodyHeight * wpu / 2f, 0f);
            box.size = new Vector3(2f * BodyRadius * wpu, BodyHeight * wpu, 2f * BodyRadius * wpu);
            Model(type.bodyModel, wpu);
            rotor = Model(type.rotorModel, wpu);
            equipment = new GameObject("Equipment").transform;
            equipment.SetParent(transform, false);
            lastPosition = transform.position;
            Tools = HelicopterTools.For(this);
        }

        // The type's models are drawn at four world units to the model unit, as the tools' models.
        Transform Model(string modelName, float wpu)
        {
            GameObject go = string.IsNullOrEmpty(modelName) ? null : MAX.SpawnObjectWithMesh(modelName, -1);
            if (go == null) return null;
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * (wpu * 4f);
            return go.transform;
        }

        /// <summary>The bucket, harness and tool renderers, which stay in sight from the cockpit.</summary>
        public bool IsEquipment(Renderer r) => r != null && equipment != null && r.transform.IsChildOf(equipment);

        /// <summary>A saved helicopter's place and state, put back; the fleet calls it after Setup.</summary>
        public void Restore(Vector3 world, float heading, HelicopterFlightModel.FlightState state)
        {
            transform.SetPositionAndRotation(world, Quaternion.Euler(0f, heading * 0.1f, 0f));
            lastPosition = world;
            model.Restore(state);
            seenState = model.state;
            // One saved in flight comes back with its rotor running, to fly on rather than fall.
            Vector3 sim = SimSpace.FromWorld(world);
            if (model.state == HelicopterFlightModel.FlightState.Flying && sim.y - Floor(sim, out _) > GroundSlack)
                model.rotorSpeed = HelicopterFlightModel.RotorRunning;
        }

        void Update()
        {
            if (model == null) return;
            float dt = Time.deltaTime;
            Fly(dt);
            float wpu = SimSpace.WorldPerUnit;
            Vector3 position = transform.position;
            if (dt > 0f) body.linearVelocity = (position - lastPosition) / dt;
            lastPosition = position;
            Vector3 velocity = body.linearVelocity;

            Vector3 sim = SimSpace.FromWorld(position);
            TerrainHeight = Floor(sim, out _);
            model.altitude = sim.y;
            float yaw = transform.eulerAngles.y;
            model.heading = Mathf.Repeat(yaw, 360f) * 10f;
            model.horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude / wpu;
            // The airframe's own speed: the dashboard adds the speed cheat's multiplier.
            model.forwardSpeed = Mathf.RoundToInt(Vector3.Dot(velocity, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward) / wpu
                / HelicopterCheats.SpeedMultiplier);
            grounded = model.altitude - TerrainHeight <= GroundSlack;

            clock += dt;
            for (int n = 0; clock >= Frame && n < 4; n++)
            {
                clock -= Frame;
                Step(sim);
            }
            // A longer stall is dropped rather than replayed.
            if (clock > Frame) clock = 0f;
            effects.Tick(dt, this, sim, TerrainHeight);
            if (rotor != null) rotor.Rotate(0f, model.rotorSpeed * RotorDegrees * dt, 0f);
            EngineSound();
        }

        /// <summary>The type's engine loop while the rotor turns, its pitch following the rotor.</summary>
        void EngineSound()
        {
            bool turning = model.rotorSpeed > 0f;
            if (turning && engine == null)
                engine = AudioPlayer.Play3DLoop(type.engineLoop, gameObject, EngineNear, EngineFar, SoundCategory.Engines);
            if (engine == null) return;
            if (turning) engine.pitch = model.rotorSpeed / HelicopterFlightModel.RotorRunning;
            else
            {
                Destroy(engine.gameObject);
                engine = null;
            }
        }

        void Step(Vector3 sim)
        {
            // Hits change the state between steps; the crash starts on the first step that sees it.
            if (model.state != seenState)
            {
                if (seenState == HelicopterFlightModel.FlightState.Flying) Crashed(sim);
                seenState = model.state;
            }
            if (model.state == HelicopterFlightModel.FlightState.Dying)
                HelicopterEffects.CrashSmoke(sim, model.crashSecondsLeft);
            model.Step(Frame, !grounded, PlayerOnBoard);
        }

        /// <summary>The wreck's first moment: the blast and debris, and everyone aboard lost.</summary>
        void Crashed(Vector3 sim)
        {
            HelicopterEffects.CrashStart(sim);
            Person.EjectAll(Tools, true);
        }

        /// <summary>
        /// Moves the airframe one frame. The pilot's keys tilt it toward the type's largest pitch and
        /// bank at its pitch and roll rates, turn it toward its largest turn at its yaw rate, and
        /// climb or descend it at its climb rate, slowed by the load carried; the rotor's speed
        /// gives the lift, so it falls with the engine off or out of fuel, and a wreck falls
        /// spinning. Pitch thrusts it forward against the air's drag; a bank slides it sideways at
        /// the slide rate up to the largest slide, and at speed turns it instead. It rests on the
        /// ground or a roof, bounces off a hard landing, the water and walls at a cost in hull,
        /// and the heat above a fire wears the hull too.
        /// </summary>
        void Fly(float dt)
        {
            if (dt <= 0f) return;
            var state = model.state;
            bool flying = state == HelicopterFlightModel.FlightState.Flying;
            Vector3 sim = SimSpace.FromWorld(transform.position);
            float ground = Floor(sim, out _);
            bool airborne = sim.y - ground > GroundSlack;
            float lift = flying ? model.rotorSpeed / HelicopterFlightModel.RotorRunning : 0f;
            Controls(flying, out float fore, out float side, out float yaw, out float climb);

            // Attitude and heading. On the ground the airframe sits level and does not turn.
            float heading = transform.eulerAngles.y;
            Vector3 ahead = Flat(SimSpace.DirectionFromWorld(Quaternion.Euler(0f, heading, 0f) * Vector3.forward));
            Vector3 right = new Vector3(ahead.z, 0f, -ahead.x);
            float along = Vector3.Dot(motion, ahead), across = Vector3.Dot(motion, right);
            pitch = Mathf.MoveTowards(pitch, airborne ? fore * type.maxPitch : 0f, type.pitchRate * dt);
            bank = Mathf.MoveTowards(bank, airborne ? side * type.maxBank : 0f, type.rollRate * dt);
            float banked = type.maxBank > 0f ? bank / type.maxBank : 0f;
            float carve = HelicopterCheats.EasyFlightModel ? 1f : Mathf.Clamp01(along / CarveSpeed);
            float turnTo = airborne ? Mathf.Clamp(yaw + carve * banked, -1f, 1f) * type.maxYawRate : 0f;
            turn = state == HelicopterFlightModel.FlightState.Dying && airborne ? WreckSpin : Mathf.MoveTowards(turn, turnTo, type.yawRate * dt);
            heading += turn * dt;
            if (flying && airborne && HelicopterCheats.MouseSteer && Steering && Mouse.current != null && !CursorCapture.CursorFree)
                heading += Mathf.Clamp(Mouse.current.delta.ReadValue().x * MouseDegreesPerCount, -type.maxYawRate * dt, type.maxYawRate * dt);

            // Forward and sideways: the pitch's thrust against the drag, the slide toward the bank's.
            float power = HelicopterCheats.SuperPower ? 2f : 1f;
            if (airborne)
            {
                along += (Thrust * power * lift * Mathf.Tan(pitch * Mathf.Deg2Rad) - Drag * along) * dt;
                float slide = (1f - carve) * banked * type.maxSlide * lift;
                across = HelicopterCheats.EasyFlightModel ? slide : Mathf.MoveTowards(across, slide, type.slideRate * dt);
            }
            else
            {
                float grip = Mathf.Exp(-GroundFriction * dt);
                along *= grip;
                across *= grip;
            }

            // Up and down: the collective's climb, slowed by the load, held up by the rotor's lift.
            float capacity = type.maxLoad + type.seats * PersonPounds;
            float laden = HelicopterCheats.SuperPower || capacity <= 0f ? 0f
                : Mathf.Clamp01((model.loadPounds + model.passengers * PersonPounds) / capacity) * 0.5f;
            float rise = climb * type.climbRate * power * (1f - laden) * lift - (1f - lift) * MaxFall;
            float push = lift * type.climbRate * power + (1f - lift) * Gravity;
            float up = Mathf.MoveTowards(motion.y, rise, push * dt);
            // Settling on the ground is no landing; a hard one still meets the floor below.
            if (!airborne && up < 0f && -up <= SafeImpact)
            {
                up = 0f;
                sim.y = ground;
            }
            motion = ahead * along + right * across + Vector3.up * up;
            if (flying) Heat(dt);

            // The speed cheat multiplies the way covered over the ground.
            float warp = HelicopterCheats.SpeedMultiplier;
            Vector3 next = sim + new Vector3(motion.x * warp, motion.y, motion.z * warp) * dt;
            if (state != HelicopterFlightModel.FlightState.Dead && Wall(sim, next - sim, out Vector3 normal, out Vector3 at))
            {
                // The wall turns the speed into it round, and the helicopter stays where it was.
                float into = -Vector3.Dot(motion, normal);
                motion += normal * (into * (flying ? 1f + Restitution : 1f));
                next = new Vector3(sim.x, next.y, sim.z);
                if (flying && into > SafeImpact)
                {
                    HelicopterEffects.WallImpact(at, into > FlownImpact);
                    Bounce(into);
                }
            }
            float floor = Floor(next, out bool water);
            if (next.y <= floor)
            {
                float impact = -motion.y;
                next.y = floor;
                motion.y = 0f;
                if (flying && water)
                {
                    HelicopterEffects.WaterBounce(next);
                    motion.y = Mathf.Max(impact * Restitution, WaterKick);
                    Bounce(impact);
                }
                else if (flying && impact > SafeImpact)
                {
                    HelicopterEffects.GroundBounce(next);
                    motion.y = impact * Restitution;
                    Bounce(impact);
                }
            }
            if (state == HelicopterFlightModel.FlightState.Dead && !airborne) motion = Vector3.zero;
            transform.SetPositionAndRotation(SimSpace.ToWorld(next), Quaternion.Euler(pitch, heading, -bank));
        }

        /// <summary>The pilot flies while aboard and not locked out by a bounce, the autopilot or a menu.</summary>
        bool Steering => PlayerOnBoard && model.bounceTimer <= 0 && !HelicopterAutopilot.Flying(this) && !CursorCapture.MenuOpen;

        /// <summary>The flight keys, each -1 to 1: forward, bank right, turn right, climb. None without a pilot.</summary>
        void Controls(bool flying, out float fore, out float side, out float yaw, out float climb)
        {
            fore = side = yaw = climb = 0f;
            if (!flying || !Steering) return;
            fore = Axis(OriginalInput.Action.Forward, OriginalInput.Action.Back);
            side = Axis(OriginalInput.Action.BankRight, OriginalInput.Action.BankLeft);
            yaw = Axis(OriginalInput.Action.TurnRight, OriginalInput.Action.TurnLeft);
            climb = Axis(OriginalInput.Action.Climb, OriginalInput.Action.Descend);
        }

        static float Axis(OriginalInput.Action plus, OriginalInput.Action minus) =>
            (OriginalInput.Down(plus) ? 1f : 0f) - (OriginalInput.Down(minus) ? 1f : 0f);

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0f ? v.normalized : Vector3.forward;
        }

        /// <summary>A hard meeting: the controls lock a moment and the hull pays a collision for each
        /// safe speed in it.</summary>
        void Bounce(float impact)
        {
            model.bounceTimer = BounceSteps;
            if (impact <= SafeImpact) return;
            int subtract = HelicopterFleetConfig.Instance != null ? HelicopterFleetConfig.Instance.collisionSubtract : 27;
            model.TakeHit(Mathf.RoundToInt(subtract * impact / SafeImpact));
        }

        /// <summary>The flames' heat up to the fleet's largest fire height over them: a collision's
        /// worth of hull a second in the flames, less the higher above them.</summary>
        void Heat(float dt)
        {
            var config = HelicopterFleetConfig.Instance;
            float over = Tools != null ? Tools.FireHeightDelta() : 0f;
            if (config == null || over == 0f || over >= config.maxFireAlt) return;
            heat += (1f - Mathf.Max(over, 0f) / config.maxFireAlt) * config.collisionSubtract * dt;
            int burn = (int)heat;
            heat -= burn;
            model.TakeHit(burn);
        }

        /// <summary>A building in the way of the body's move: the wall's normal (level, in sim
        /// axes) and where it was met. Floors, moving bodies and the walker do not count.</summary>
        bool Wall(Vector3 sim, Vector3 move, out Vector3 normal, out Vector3 at)
        {
            normal = at = Vector3.zero;
            float wpu = SimSpace.WorldPerUnit;
            Vector3 direction = SimSpace.DirectionToWorld(move);
            if (move.sqrMagnitude <= 0f) return false;
            Vector3 centre = SimSpace.ToWorld(sim + Vector3.up * (BodyHeight / 2f));
            int count = Physics.SphereCastNonAlloc(centre, BodyHeight / 2f * wpu, direction, hits, move.magnitude * wpu,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.distance <= 0f || hit.distance >= nearest || !Standing(hit.collider)) continue;
                Vector3 n = SimSpace.DirectionFromWorld(hit.normal);
                if (n.y >= FloorNormal || Vector3.Dot(n, move) >= 0f) continue;
                nearest = hit.distance;
                normal = Flat(n);
                at = SimSpace.FromWorld(hit.point);
            }
            return nearest < float.PositiveInfinity;
        }

        /// <summary>What the helicopter stands on at a point: the ground or the water (water tells
        /// which), or a roof higher than either under the body's middle, in sim units.</summary>
        float Floor(Vector3 sim, out bool water)
        {
            float floor = SimSpace.SurfaceHeight(sim, out water);
            float above = sim.y + BodyHeight / 2f - floor;
            if (above <= 0f) return floor;
            float wpu = SimSpace.WorldPerUnit;
            int count = Physics.RaycastNonAlloc(SimSpace.ToWorld(sim + Vector3.up * (BodyHeight / 2f)),
                SimSpace.DirectionToWorld(Vector3.down), hits, above * wpu, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!Standing(hits[i].collider)) continue;
                float y = SimSpace.FromWorld(hits[i].point).y;
                if (y > floor)
                {
                    floor = y;
                    water = false;
                }
            }
            return floor;
        }

        /// <summary>The city's own colliders: not a moving body (a helicopter), the walker or the player.</summary>
        static bool Standing(Collider c) =>
            c.attachedRigidbody == null && !(c is CharacterController) && !c.CompareTag("Player");
    }
}
