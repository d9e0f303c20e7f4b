using UnityEngine;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// A helicopter's flight state: fuel, hit points, what it carries, the readings the dashboard
    /// and camera show, and whether it flies, is going down or is a wreck. Stepped in 50 ms frames
    /// by its HelicopterControl, which also fills in the readings from the airframe.
    /// </summary>
    public class HelicopterFlightModel
    {
        public enum FlightState { Flying, Dying, Dead }

        /// <summary>The rotor's running speed; the wash shows above 280.</summary>
        public const float RotorRunning = 320f;
        /// <summary>Rotor speed gained or lost per second while the engine starts or stops.</summary>
        const float RotorSpool = 160f;
        /// <summary>How long a helicopter takes to go down once wrecked.</summary>
        public const float CrashSeconds = 3f;

        public readonly HelicopterType type;
        public FlightState state { get; private set; }

        public int hitPoints;
        public float fuel;
        public int MaxFuel => type != null ? Mathf.CeilToInt(type.fuelGallons) : 0;
        /// <summary>Seconds in the air over the helicopter's life; the trade-in value falls with them.</summary>
        public float flightSeconds;

        // Readings, in sim units: height, heading in tenths of a degree, speeds per second.
        public float altitude;
        public float heading;
        public float horizontalSpeed;
        public int forwardSpeed;
        public float rotorSpeed;

        /// <summary>50 ms steps left with the controls locked after a bounce.</summary>
        public int bounceTimer;
        public int loadPounds;
        public int passengers;
        public float crashSecondsLeft;

        public HelicopterFlightModel(HelicopterType type)
        {
            this.type = type;
            hitPoints = type != null ? type.maxDamage : 0;
            fuel = MaxFuel;
        }

        public bool EngineRunning(bool pilotAboard) => state == FlightState.Flying && pilotAboard && fuel > 0f;

        /// <summary>One 50 ms step: the rotor spools toward the engine's state, fuel burns and the
        /// flight clock runs while airborne, and a crash counts down to the wreck.</summary>
        public void Step(float dt, bool airborne, bool pilotAboard)
        {
            bool engine = EngineRunning(pilotAboard);
            rotorSpeed = Mathf.MoveTowards(rotorSpeed, engine ? RotorRunning : 0f, RotorSpool * dt);
            if (bounceTimer > 0) bounceTimer--;
            if (state == FlightState.Dying)
            {
                crashSecondsLeft -= dt;
                if (crashSecondsLeft <= 0f) { crashSecondsLeft = 0f; state = FlightState.Dead; }
                return;
            }
            if (state != FlightState.Flying || !airborne) return;
            flightSeconds += dt;
            if (engine && !HelicopterCheats.InfiniteFuel && type != null)
                fuel = Mathf.Max(0f, fuel - type.fuelRate * dt);
        }

        /// <summary>Takes hit points off a flying helicopter; the last one sends it down.</summary>
        public void TakeHit(int damage)
        {
            if (state != FlightState.Flying || damage <= 0 || HelicopterCheats.NoDamage) return;
            hitPoints = Mathf.Max(0, hitPoints - damage);
            if (hitPoints == 0) Crash();
        }

        /// <summary>Wrecks the helicopter at once, whatever its hit points.</summary>
        public void Destroy()
        {
            if (state != FlightState.Flying || HelicopterCheats.NoDamage) return;
            hitPoints = 0;
            Crash();
        }

        void Crash()
        {
            state = FlightState.Dying;
            crashSecondsLeft = CrashSeconds;
        }

        /// <summary>A saved helicopter's state: one saved going down comes back a wreck.</summary>
        public void Restore(FlightState saved)
        {
            state = saved == FlightState.Flying ? FlightState.Flying : FlightState.Dead;
        }
    }
}
