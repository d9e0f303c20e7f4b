using UnityEngine;
using VRopter.Missions;
using VRopter.World;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// Debug toggles and the override for the helicopter every sortie starts with.
    /// </summary>
    public static class HelicopterCheats
    {
        static public bool NoDamage;
        static public bool InfiniteFuel;
        static public bool SuperPower;
        static public bool EasyFlightModel;
        static public bool MouseSteer;
        // When set, replaces the fleet configuration's starting helicopter.
        static public HelicopterType StarterOverride;
        static public HelicopterType Starter
        {
            get
            {
                if (StarterOverride != null) return StarterOverride;
                var config = HelicopterFleetConfig.Instance;
                return config != null ? config.starter : null;
            }
        }
        static public float SpeedMultiplier = 1f;
    }

    /// <summary>
    /// The rotor wash, the damage smoke and engine warning, the death's puffs and smoke columns,
    /// thrown debris, and the puffs of bounces, wall hits and crashes. Stepped in 50 ms frames.
    /// </summary>
    public sealed class HelicopterEffects
    {
        const float Frame = 0.05f;
        const float DyingPuffPeriod = 1.1f;
        const float DyingColumnPeriod = 0.8f;
        /// <summary>
        /// Starting at the full period makes the first puff land straight away in the "else" band.
        /// </summary>
        float dyingTimer = DyingPuffPeriod;

        const float WashHeight = 20f;       // the wash only shows this close above the surface
        const float WashRotor = 280f;       // the rotor speed the wash needs
        const float WashScatterTenthDeg = 1500f;    // tenths of a degree, about +/-150
        const float WashRadius = 32f;       // behind the tail
        int smokeCounter;
        float clock;

        /// <summary>Steps once each 50 ms frame; the caller keeps the rest for next time.</summary>
        public void Tick(float dt, HelicopterControl heli, Vector3 simPos, float surface)
        {
            clock += dt;
            for (int steps = 1; clock >= Frame; steps++)
            {
                clock -= Frame;
                // After five owed frames, more than 250 ms behind, the rest is dropped. The fifth
                // frame is not stepped either.
                if (steps > 4) { clock = 0f; return; }   // a stall: do not owe it all back
                Step(heli, simPos, surface);
            }
        }

        void Step(HelicopterControl heli, Vector3 pos, float surface)
        {
            var model = heli.model;
            RotorWash(heli, pos, surface);
            DamageSmoke(heli, model, pos);
        }

        void RotorWash(HelicopterControl heli, Vector3 pos, float surface)
        {
            var m = heli.model;
            if (m.state == HelicopterFlightModel.FlightState.Dead || m.rotorSpeed <= WashRotor) return;

            surface = Mathf.Max(surface, SimSpace.SurfaceHeight(pos, out _));
            if (m.altitude - surface >= WashHeight) return;

            // A fresh scatter each step, about the reverse of the heading.
            float degrees = (WashScatterTenthDeg - MsvcRand.Next(3000)) * 0.1f;
            var direction = Quaternion.Euler(0f, m.heading * 0.1f + 180f + degrees, 0f) * Vector3.forward;
            var at = SimSpace.FromWorld(heli.transform.position + direction * (WashRadius * SimSpace.WorldPerUnit));
            // on the surface under the scatter point.
            WorldFx.SpawnPuff(new Vector3(at.x, surface, at.z), 8);
        }

        /// <summary>The death's puffs and the smoke columns it lays behind, on their own clocks.</summary>
        void DyingSmoke(HelicopterControl heli, Vector3 pos)
        {
            dyingTimer -= Frame;
            // The timer counts 1.1 down by 0.05. Above 1.0 the puff is kind 5, from 1.0 to 0.9
            // kind 4, from 0.2 to 0.1 kind 1, below 0.1 kind 2, and otherwise none.
            if (dyingTimer < 0f) dyingTimer = DyingPuffPeriod;

            // The puff kind follows the point in the cycle.
            float phase = dyingTimer;
            int kind = -1;
            if (phase <= 1f) { if (phase >= 0.9f) kind = 4; else if (phase < 0.1f) kind = 2; else if (phase <= 0.2f) kind = 1; }
            else kind = 5;
            if (kind >= 0) WorldFx.SpawnPuff(pos, kind);

            columnTimer -= Frame;
            // A column follows every 0.8 s, on its own clock that is independent of the puff
            // cycle.
            if (columnTimer >= 0f) return;
            columnTimer = DyingColumnPeriod;

            // The column's origin: ahead along the wreck's heading with the player aboard, else scattered about it.
            var origin = heli.PlayerOnBoard
                ? pos + SimSpace.DirectionFromWorld(heli.transform.forward).normalized * 16f
                : pos + new Vector3(10 - MsvcRand.Next(20), 10 - MsvcRand.Next(20), 10 - MsvcRand.Next(20));

            // 1 to 4 columns, taken from the low two bits.
            int columns = (MsvcRand.Next() & 3) + 1;
            // 1-in-6 throws the wreck's own debris.
            if (MsvcRand.Next(6) == 0) ThrowDebris(origin);
            WorldFx.SpawnColumn(origin, columns);
            SimSound.Play(EmitterData.SmokeGold, origin);
        }

        float columnTimer;

        /// <summary>A stick of the aircraft's wreckage and smoke, flung on a ballistic arc in a
        /// random direction.</summary>
        public static void ThrowDebris(Vector3 at)
        {
            const float pitchBase = 65f, pitchRange = 20f;
            float yaw = MsvcRand.Next(3600) * 0.1f * Mathf.Deg2Rad;
            // The pitch is between 65 and 84.9 degrees above level, so the debris goes mostly
            // upward.
            float pitch = (pitchBase + MsvcRand.Next((int)(pitchRange * 10)) * 0.1f) * Mathf.Deg2Rad;
            var direction = new Vector3(
                Mathf.Cos(pitch) * Mathf.Sin(yaw), Mathf.Sin(pitch), Mathf.Cos(pitch) * Mathf.Cos(yaw));
            Emitters.Spawn(EmitterData.SmokeWreckage, at, direction, 3, null,
                MsvcRand.Next(100) + 50, -1);
        }

        /// <summary>A bounce on the ground: a puff at the hit.</summary>
        public static void GroundBounce(Vector3 pos) => WorldFx.SpawnPuff(pos, Part.Smoke);

        /// <summary>A bounce in the water: the splash puff.</summary>
        public static void WaterBounce(Vector3 pos) => WorldFx.SpawnPuff(pos, Part.Splash);

        void DamageSmoke(HelicopterControl heli, HelicopterFlightModel m, Vector3 pos)
        {
            switch (m.state)
            {
                // Smoke starts once the hit points fall below half of maxDamage, using an integer
                // shift.
                case HelicopterFlightModel.FlightState.Flying when m.hitPoints < heli.type.maxDamage >> 1:
                    // For the first seven steps there is a smoke puff. After that the counter
                    // waits until it passes hitPoints/8 + 7, so more damage brings a quicker
                    // warning.
                    if (++smokeCounter > 7)
                    {
                        // Below half the hull the engine warning (motorold.wav) takes over, at a
                        // rate set by the hitpoints left.
                        if (smokeCounter < (m.hitPoints >> 3) + 7) break;
                        // A new warning plays only when the last one has finished, so they never
                        // overlap.
                        if (warning == null || !warning.isPlaying)
                            warning = AudioPlayer.Play3D("motorold.wav", heli.gameObject, 12f, 1000f, SoundCategory.Effects);
                        smokeCounter = 0;
                    }
                    else WorldFx.SpawnPuff(pos, Part.Smoke);       // the aircraft's own smoke
                    break;
                case HelicopterFlightModel.FlightState.Flying:
                    // Back above half, the cycle restarts from its puff phase.
                    smokeCounter = 0;
                    break;
                case HelicopterFlightModel.FlightState.Dying:
                    DyingSmoke(heli, pos);
                    break;
            }
        }

        AudioSource warning;

        // Set on a column's count to leave the sparks out.
        public const int ColumnNoSparks = unchecked((int)0x80000000);

        /// <summary>The heavy bang of a wall hit: a column without sparks, the larger one when
        /// <paramref name="flown"/>.</summary>
        public static void WallImpact(Vector3 at, bool flown)
        {
            // The sign bit flags no sparks. The low bits carry the count, 2 for flown and 1
            // otherwise.
            WorldFx.SpawnColumn(at, ColumnNoSparks | (flown ? 2 : 1));
        }

        public static void CrashStart(Vector3 pos)
        {
            WorldFx.SpawnPuff(pos, 1);
            for (int i = 0; i < 5; i++) ThrowDebris(pos);
            WorldFx.SpawnColumn(pos, 4);
        }

        public static void CrashSmoke(Vector3 pos, float secondsLeft)
        {
            // In the last second of the crash the puff changes to kind 4.
            WorldFx.SpawnPuff(pos, secondsLeft <= 1f ? 4 : 1);
        }
    }
}
