using System.Collections.Generic;
using UnityEngine;
using VRopter.Missions;
using VRopter.People;
using VRopter.World;
using VRopter2K.MAX;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// One helicopter in the city: its type, flight model and tools, and the body that puts it in
    /// the world (a rigidbody carrying its velocity, a box collider, the type's models). The fleet
    /// makes one per owned type; the player is aboard the fleet's active one unless on foot. The
    /// flight model and the effects step in 50 ms frames.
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

        void Awake() => all.Add(this);

        void OnDestroy() => all.Remove(this);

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
            TerrainHeight = SimSpace.SurfaceHeight(sim, out _);
            model.altitude = sim.y;
            model.heading = Mathf.Repeat(transform.eulerAngles.y, 360f) * 10f;
            model.horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude / wpu;
            model.forwardSpeed = Mathf.RoundToInt(Vector3.Dot(velocity, transform.forward) / wpu);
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

        void Fly(float dt)
        {
            // TODO(heli): the flight dynamics: the pilot's controls, lift and drag from the type's
            // tuning, the fall with the engine off, bounces and wall impacts (HelicopterEffects),
            // the crash fall and the heat above fires (Tools.FireHeightDelta). Until then the
            // helicopter stays where it stands.
        }
    }
}
