/*
 * Runs two ambient aircraft, an ordinary plane and a UFO, from a fixed two-slot pool. Tick drives
 * them each frame: an unspawned craft counts its timer up and respawns near the camera, and a
 * flying one follows straight legs whose climb rate is recomputed per leg. A crash request from a
 * hit or from RequestCrash turns the craft into a dive, and Impact ends that dive. Impact picks a
 * water, building-fire or open-ground outcome, spawns effects and mission events, then despawns
 * the craft so its timer starts over. Hits arrive through the SimNode interact callback wired in
 * Respawn and RestoreFromSave, and the PLAN save records store the pool at fixed byte offsets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Missions;
using VRopter.Fire;
using VRopter.Menus;
using VRopter.People;

namespace VRopter.World.Vehicles
{
    /// <summary>
    /// The cruise-height plane and the abducting UFO. Each craft keeps
    /// its own leg timing; the shared terrain query comes from
    /// AmbientVehicles and every crash leaves a blaze column and
    /// debris, and raises a mission event.
    /// </summary>
    public static class Planes
    {
        /// <summary>
        /// Horizontal speed in map units per second; Move scales it by dt, so at 120 a craft covers
        /// 2 units in a 1/60 s tick.
        /// </summary>
        public const float Cruise = 120f;
        /// <summary>
        /// Distance of one flight leg; StartSegment recomputes the climb rate each time this much
        /// distance is used up.
        /// </summary>
        public const float Leg = 32f;
        /// <summary>
        /// Seconds an unspawned craft waits before Tick tries Respawn; Reset starts the count at 60
        /// so the craft respawns at once, while Impact starts it at 0.
        /// </summary>
        public const float RespawnDelay = 60f;
        /// <summary>
        /// Seconds between the UFO laser shots fired in Move.
        /// </summary>
        public const float BeamInterval = 180f;

        /// <summary>
        /// Byte size of each PLAN save record; the attitude matrix ends at offset 124 + 16 * 4 =
        /// 188.
        /// </summary>
        const int PlaneSize = 188;

        /// <summary>
        /// Mutable state for one aircraft; the same two instances are reused for every flight, so
        /// Respawn, Impact and Reset overwrite what a new flight needs.
        /// </summary>
        public sealed class Plane
        {
            public bool ufo;
            public bool spawned;
            /// <summary>
            /// A pending crash that StartCrash may defer; it stays set across ticks and respawns
            /// until the dive starts.
            /// </summary>
            public bool crashRequested;
            public bool crashing;
            /// <summary>
            /// Set by a hit; lets StartCrash skip its in-view and on-map checks.
            /// </summary>
            public bool forced;
            public Vector3 pos, dir;
            public float speed = Cruise;
            public float segment;
            /// <summary>
            /// Height change applied once per Move call, not scaled by dt.
            /// </summary>
            public float dy;
            public float timer = RespawnDelay;
            public float beamTimer = BeamInterval;
            /// <summary>
            /// For the UFO, the count of mode-3 hits; a value of 10 or more keeps Tick from
            /// respawning it.
            /// </summary>
            public int hits;
            /// <summary>
            /// Ticks left of hit blinking; Tick counts it down and Draw hides the model on even
            /// non-zero values.
            /// </summary>
            public int flash;
            /// <summary>
            /// Mission id passed to crash effects and events; -1 when the crash belongs to no
            /// mission.
            /// </summary>
            public int eventId = -1;
            public float puffTimer, spin;
            /// <summary>
            /// Fractional carry of 0.05 s abduction ticks between frames.
            /// </summary>
            public float abductClock;
            /// <summary>
            /// Position source for the pedestrian system; it reads pos at each call, so it follows
            /// the craft.
            /// </summary>
            public Func<Vector3> track;
            public readonly SimNode node = new SimNode();
            /// <summary>
            /// Engine sound started by UpdateNode and destroyed in Despawn; anchor is the object it
            /// plays from, made once and kept.
            /// </summary>
            public AudioSource loop;
            public GameObject anchor;
        }

        // slot 0 the plane, slot 1 the UFO
        public static readonly Plane[] Pool = { new Plane(), new Plane { ufo = true } };

        /// <summary>
        /// Whether the UFO may spawn; recomputed only in Reset.
        /// </summary>
        public static bool UfoEnabled;

        /// <summary>
        /// Despawns both craft, clears crash state and hits, and sets timer to RespawnDelay so the
        /// first Tick with a positive dt exceeds it and respawns.
        /// </summary>
        public static void Reset()
        {
            UfoEnabled = HelicopterFleet.Instance != null && HelicopterFleet.Instance.Owns(2);
            foreach (var p in Pool)
            {
                Despawn(p);
                p.timer = RespawnDelay;
                p.crashRequested = p.crashing = p.forced = false;
                p.hits = 0;
                p.eventId = -1;
            }
        }

        /// <summary>
        /// Takes the craft out of the world and stops its node receiving hits, leaving timer, hits
        /// and any crash request for callers to set.
        /// </summary>
        static void Despawn(Plane p)
        {
            p.spawned = false;
            p.crashing = false;
            SimNodes.Remove(p.node);
            if (p.loop != null)
                UnityEngine.Object.Destroy(p.loop.gameObject);
            p.loop = null;
        }

        /// <summary>
        /// Processes each craft in a fixed order: abduction, pending crash start, dive or level
        /// flight, blink countdown, then the node and sound update.
        /// </summary>
        public static void Tick(float dt)
        {
            foreach (var p in Pool)
            {
                if (!p.spawned)
                {
                    // Once Impact has set hits to 10, the UFO stays down until Reset; while
                    // disabled its timer does not count.
                    if (p.ufo && !(UfoEnabled && p.hits <= 9)) continue;
                    p.timer += dt;
                    // If Respawn rejects the spot it leaves timer above the delay, so the next
                    // tick tries again.
                    if (p.timer > RespawnDelay)
                        Respawn(p);
                    continue;
                }

                if (p.ufo)
                    AbductTick(p, dt);

                // A deferred StartCrash leaves crashRequested set, and the craft keeps flying
                // through Move this tick.
                if (p.crashRequested && !p.crashing)
                    StartCrash(p);

                if (p.crashing)
                {
                    UpdateCrash(p, dt);
                }
                else
                {
                    Move(p, dt);
                }
                if (p.flash > 0) p.flash--;
                // A craft that came down or flew off this tick starts no engine loop where it was.
                if (p.spawned) UpdateNode(p);
            }
        }

        /// <summary>
        /// Places a craft at a random spawn point, above the tallest object there, heading roughly
        /// toward the camera tile, and registers its node.
        /// </summary>
        static void Respawn(Plane p)
        {
            var spot = AmbientVehicles.SpawnPoint(MsvcRand.Next() & 7, 3);
            // Spots outside tiles 3 to 125 on either axis are rejected before timer is reset, so
            // Tick retries.
            if (spot.x < 3 || spot.x > 125 || spot.y < 3 || spot.y > 125)
                return;
            p.timer = 0;
            var pos = SimSpace.TileCentre(spot.x, spot.y, 0);
            float ground = SimSpace.SurfaceHeight(pos, out _);
            float obj = 2 * AmbientVehicles.ObjectHeight(spot.x, spot.y);
            // Example: ground 100 with an object height of 100 doubles to 200, under 350, giving y
            // = 480; an object height of 200 doubles to 400, giving y = 530.
            pos.y = obj < 350f ? ground + 380f : ground + obj + 30f;
            p.pos = pos;
            MissionWorld.CameraTile(out int camX, out int camY);
            var toward = SimSpace.TileCentre(camX, camY, pos.y) - pos;
            // Flattening leaves a purely horizontal bearing to turn into an angle.
            toward.y = 0;
            // The bearing gets a random offset of MsvcRand.Next(61) - 30 degrees.
            float heading = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg + MsvcRand.Next(61) - 30;
            p.dir = AmbientVehicles.Dir(heading);
            p.speed = Cruise;
            p.spawned = true;
            p.crashing = false;
            // The UFO keeps its forced flag across respawns; only the plane clears it.
            if (!p.ufo)
                p.forced = false;
            StartSegment(p);
            p.node.flags = 256;
            p.node.radius = 24;
            p.node.height = 12;
            p.node.owner = p;
            var self = p;
            // Any interact mode is routed to HandleMessage for this craft; the other arguments are
            // ignored.
            p.node.interact = (mode, _, _, _) => HandleMessage(self, mode);
            SimNodes.Add(p.node);
        }

        /// <summary>
        /// Starts a new leg: resets the remaining distance to Leg and picks dy toward the ceiling
        /// over the point one leg ahead.
        /// </summary>
        static void StartSegment(Plane p)
        {
            // On one leg in eight (low three bits zero) the UFO turns by MsvcRand.Next(161) - 80
            // degrees.
            if (p.ufo && (MsvcRand.Next() & 7) == 0)
            {
                float heading = Mathf.Atan2(p.dir.x, p.dir.z) * Mathf.Rad2Deg
                    + MsvcRand.Next(161) - 80;
                p.dir = AmbientVehicles.Dir(heading);
            }
            var target = p.pos + p.dir * Leg;
            float ground = SimSpace.SurfaceHeight(target, out _);
            float obj = AmbientVehicles.ObjectHeight(SimSpace.TileX(target), SimSpace.TileY(target));
            // Example: ground 150 with no object above 350 gives a ceiling of 150 + 30 + 350 =
            // 530.
            float ceiling = ground + 30 + Mathf.Max(obj, 350f);
            // Spread over 16 ticks: from y 480 to a ceiling of 530, dy is 3.125. At dt 1/60 and
            // speed 120 a 32-unit leg lasts 16 ticks, so the craft arrives at the ceiling; other
            // frame rates over- or undershoot until the next leg.
            p.dy = (ceiling - p.pos.y) / 16;
            p.segment = Leg;
        }

        /// <summary>
        /// Level flight; a craft too far from the camera is despawned, and since timer was zeroed
        /// at spawn and does not advance in flight, it waits the full delay.
        /// </summary>
        static void Move(Plane p, float dt)
        {
            if (AmbientVehicles.TooFarFromCamera(new Vector2Int(SimSpace.TileX(p.pos), SimSpace.TileY(p.pos))))
            {
                Despawn(p);
                return;
            }
            float step = p.speed * dt;
            // dir.y is ignored here; height changes only through dy.
            p.pos += new Vector3(p.dir.x, 0, p.dir.z) * step;
            p.pos.y += p.dy;
            p.segment -= step;
            if (p.segment <= 0)
                StartSegment(p);
            if (p.ufo)
            {
                p.beamTimer -= dt;
                // The laser fires straight down and the timer restarts at 180 s.
                if (p.beamTimer <= 0)
                {
                    p.beamTimer = BeamInterval;
                    Emitters.Spawn(Emitters.UfoLaser, p.pos, Vector3.down, 1, p.node, 300, -1);
                }
            }
        }

        /// <summary>
        /// Draws nearby people up into the UFO, a few abduction ticks
        /// per frame at a 0.05 s interval.
        /// </summary>
        static void AbductTick(Plane p, float dt)
        {
            var ped = PedestrianSystem.Instance;
            // With no pedestrian system the clock does not advance.
            if (ped == null) return;
            // Example: dt 0.12 adds 2.4, running 2 ticks and carrying 0.4.
            p.abductClock += dt / 0.05f;
            int ticks = (int)p.abductClock;
            p.abductClock -= ticks;
            p.track ??= () => p.pos;
            // At most four run per frame; ticks beyond that are dropped, having already been
            // subtracted from the clock.
            for (int i = 0; i < Mathf.Min(ticks, 4); i++)
                ped.UfoAbductTick(p.track);
        }

        /// <summary>
        /// Only the plane in slot 0 can be crashed this way; returns false if a crash is pending or
        /// under way. An unspawned plane keeps the request and crashes after its next respawn.
        /// </summary>
        public static bool RequestCrash(int eventId)
        {
            var p = Pool[0];
            if (p.crashRequested || p.crashing) return false;
            p.crashRequested = true;
            p.eventId = eventId;
            return true;
        }

        /// <summary>
        /// Turns a pending request into a dive, or returns with the request still pending to retry
        /// next tick.
        /// </summary>
        static void StartCrash(Plane p)
        {
            // Raised before the checks below, so each attempt raises it.
            if (p.ufo)
                MissionSystem.Raise(MissionEvent.UfoDown, -1, 1);
            // Unforced crashes wait until the craft is in view.
            if (!p.forced && !AmbientVehicles.InView(p.pos))
                return;
            if (p.ufo)
            {
                // Tumbling dive: horizontal parts from MsvcRand.Next(3) - 1, always downward.
                p.dir = new Vector3(MsvcRand.Next(3) - 1, -1, MsvcRand.Next(3) - 1).normalized;
            }
            else
            {
                // Aims 768 units (12 * 64) ahead and dives toward the ground centre of that tile.
                var aim = p.pos + p.dir * (12f * 64f);
                var (tx, ty) = (SimSpace.TileX(aim), SimSpace.TileY(aim));
                // Unforced dives wait while the aim tile is off the map.
                if (!p.forced && !SimSpace.OnMap(tx, ty))
                    return;
                var centre = SimSpace.TileCentre(tx, ty, SimSpace.SurfaceHeight(SimSpace.TileCentre(tx, ty, 0), out _));
                p.dir = (centre - p.pos).normalized;
            }
            p.crashing = true;
            p.crashRequested = false;
            AudioPlayer.Play3DAt(p.ufo ? "ufo.wav" : "dive1.wav", SimSpace.ToWorld(p.pos), 30f, 1500f,
                SoundCategory.Vehicles);
        }

        /// <summary>
        /// Moves in full 3D along dir, puffs smoke every 0.2 s, spins the UFO 15 degrees per tick,
        /// then tests for impact.
        /// </summary>
        static void UpdateCrash(Plane p, float dt)
        {
            var from = p.pos;
            p.pos += p.dir * p.speed * dt;
            p.puffTimer -= dt;
            if (p.puffTimer <= 0)
            {
                p.puffTimer = 0.2f;
                WorldFx.SpawnPuff(p.pos, 4);
            }
            if (p.ufo) p.spin += 15;
            Impact(p, from);
        }

        /// <summary>
        /// Ends the dive when the path since last tick crosses a static collider or the craft is at
        /// or below the ground; otherwise the dive continues.
        /// </summary>
        static void Impact(Plane p, Vector3 from)
        {
            // trace between the pre-move and post-move positions
            var a = SimSpace.ToWorld(from);
            var b = SimSpace.ToWorld(p.pos);
            bool objectHit = false;
            var impact = p.pos;
            var segment = b - a;
            // The cast is skipped when the craft did not move, so a zero vector is never
            // normalised.
            if (segment.sqrMagnitude > 1e-8f)
            {
                var dir = segment.normalized;
                foreach (var hit in Physics.RaycastAll(a, dir, segment.magnitude, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Colliders on rigidbodies or under SimSpace.Xter do not count; the first
                    // remaining hit in the returned array is taken.
                    if (hit.collider.attachedRigidbody != null) continue;
                    var xter = SimSpace.Xter;
                    if (xter != null
                        && hit.collider.transform.IsChildOf(xter.transform)) continue;
                    objectHit = true;
                    impact = SimSpace.FromWorld(hit.point);
                    break;
                }
            }
            float ground = SimSpace.SurfaceHeight(p.pos, out bool water);
            // Not down yet: nothing on the path and still above ground.
            if (!objectHit && p.pos.y > ground) return;
            if (!objectHit)
                impact = new Vector3(p.pos.x, ground, p.pos.z);
            int tx = SimSpace.TileX(impact);
            int ty = SimSpace.TileY(impact);
            WorldFx.SpawnColumn(impact, 4, p.eventId);
            AudioPlayer.Play3DAt("crsh2.wav", SimSpace.ToWorld(impact), 40f, 2000f,
                SoundCategory.Vehicles);

            int eventId = p.eventId;
            // Water outcome applies only to ground hits; a 144 mission is created on the tile and
            // Crashed is raised with 4.
            if (!objectHit && (water || SimSpace.IsWater(tx, ty)))
            {
                MissionSystem.Create(tx, ty, 144);
                MissionSystem.Raise(MissionEvent.Crashed, eventId, 4);
            }
            else if (objectHit && FireSystem.IsTileBurnable(tx, ty)
                && !FireSystem.IsBurningNearby(tx, ty))
            {
                // Building outcome: the debris carries the new fire mission's id instead of the
                // crash's.
                int spawned = MissionSystem.Create(tx, ty, MissionType.BuildingFire);
                MissionSystem.Raise(MissionEvent.Crashed, eventId, 4);
                Debris(impact, spawned);
            }
            else
            {
                // Open-ground outcome: the debris keeps the crash's id and WaveEnter is raised at
                // the impact tile.
                Debris(impact, eventId);
                MissionSystem.Raise(MissionEvent.Crashed, eventId, 0);
                MissionSystem.RaiseCoords(MissionEvent.WaveEnter, eventId, tx, ty);
            }
            p.eventId = -1;
            // timer 0 makes the craft wait the full 60 s before respawning.
            p.timer = 0;
            // Ten hits blocks UFO respawn in Tick, whatever brought it down.
            if (p.ufo) p.hits = 10;
            Despawn(p);
        }

        // random angles against up, three to five debris pieces per
        // crash site
        static void Debris(Vector3 at, int eventId)
        {
            int count = MsvcRand.Next(3) + 3;
            for (int i = 0; i < count; i++)
            {
                // Tilt runs 65 to 84.9 degrees, pitched upward by the negative x rotation, then
                // turned by a random yaw of 0 to 359.9.
                float tilt = 65f + MsvcRand.Next(200) / 10f;
                float spin = MsvcRand.Next(3600) / 10f;
                var dir = Quaternion.Euler(0, spin, 0) * (Quaternion.Euler(-tilt, 0, 0) * Vector3.forward);
                int life = 25 + MsvcRand.Next(30);
                // Pieces start 8 units above the impact and live 25 + MsvcRand.Next(30).
                Emitters.Spawn(Emitters.Debris, at + Vector3.up * 8, dir, 8, null, life, eventId);
            }
        }

        /// <summary>
        /// Ignored while not flying or already diving. For the plane, mode 3 or 7 forces a crash on
        /// the next tick, clears the mission id and raises ShowRespons.
        /// </summary>
        static void HandleMessage(Plane p, int mode)
        {
            if (!p.spawned || p.crashing) return;
            if (!p.ufo)
            {
                if (mode == 3 || mode == 7)
                {
                    p.forced = true;
                    p.crashRequested = true;
                    p.eventId = -1;
                    MissionSystem.Raise(MissionEvent.ShowRespons, -1, 1);
                }
                return;
            }
            // the UFO flashes on any hit and crashes on the tenth
            if (mode == 7)
            {
                // Mode 7 only blinks; only mode 3 counts toward the crash.
                p.flash = 3;
            }
            else if (mode == 3)
            {
                p.flash = 3;
                p.hits++;
                if (p.hits > 9)
                {
                    // forced lets the dive start regardless of view.
                    p.forced = true;
                    p.crashRequested = true;
                    p.eventId = -1;
                }
            }
        }

        static void UpdateNode(Plane p)
        {
            p.node.position = p.pos;
            // Distance in map units; with no main camera it is 9999, so no loop starts.
            float dist = Camera.main != null
                ? Vector3.Distance(SimSpace.ToWorld(p.pos), Camera.main.transform.position)
                    / SimSpace.WorldPerUnit
                : 9999;
            // The loop starts inside 1920 units; beyond that the volume clamps to 0 but the loop
            // keeps playing.
            if (dist < 1920 && p.loop == null)
            {
                if (p.anchor == null)
                    p.anchor = new GameObject(p.ufo ? "UfoSound" : "PlaneSound");
                p.loop = AudioPlayer.Play3DLoop(p.ufo ? "ufo.wav" : "cesslp1.wav",
                    p.anchor, 25f, 600f, SoundCategory.Vehicles);
            }
            if (p.anchor != null)
                p.anchor.transform.position = SimSpace.ToWorld(p.pos);
            if (p.loop != null)
                p.loop.volume = Mathf.Clamp01(1 - dist / 1920);
        }

        /// <summary>
        /// Null while the UFO is not flying.
        /// </summary>
        public static Plane Ufo => Pool[1].spawned ? Pool[1] : null;

        public static void Draw()
        {
            // Equals WorldPerUnit * 4.
            float scale = SimSpace.WorldPerUnit * 64f / 16f;
            foreach (var p in Pool)
            {
                if (!p.spawned) continue;
                var dir = SimSpace.DirectionToWorld(p.dir);
                var rot = dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir) : Quaternion.identity;
                // The UFO ignores its heading and only spins about the vertical.
                if (p.ufo) rot = Quaternion.Euler(0, p.spin, 0);
                // Visible when flash is zero or odd; a hit sets 3, so the model is hidden while it
                // reads 2.
                if (p.flash <= 0 || (p.flash & 1) != 0)
                    FxDraw.Model(p.ufo ? "UFO" : "PLANE1", SimSpace.ToWorld(p.pos), rot, scale);
            }
        }

        /// <summary>
        /// Writes one 188-byte PLAN record per slot in slot order; RestoreFromSave matches records
        /// to slots by that order.
        /// </summary>
        public static void SaveChunks(List<WorldSave.Chunk> chunks)
        {
            for (int i = 0; i < Pool.Length; i++)
            {
                var p = Pool[i];
                var c = new ChunkWriter(PlaneSize);
                // Bit 0 is always set; spawned, crashRequested and crashing use 256, 65536 and
                // 16777216, the masks RestoreFromSave tests.
                c.Int(4,
                    1 | (p.spawned ? 256 : 0) | (p.crashRequested ? 65536 : 0) | (p.crashing ? 16777216 : 0));
                OriginalSpace.FromSim(p.dir, out int dx, out int dy, out int dz);
                c.Int(8, dx);
                c.Int(12, dy);
                c.Int(16, dz);
                c.Fixed(20, p.segment);
                c.Fixed(24, p.speed);
                c.Fixed(28, Cruise);
                // Tile coordinates are -1 for an unspawned craft.
                int rx = p.spawned ? OriginalSpace.Tile(SimSpace.TileX(p.pos)) : -1;
                int ry = p.spawned ? OriginalSpace.Tile(SimSpace.TileY(p.pos)) : -1;
                c.Int(32, rx);
                c.Int(36, ry);
                // Offsets 40, 44, 64 and 68 are written as -1 and not read back.
                c.Int(40, -1);
                c.Int(44, -1);
                c.Fixed(48, RespawnDelay);
                c.Fixed(52, p.timer);
                c.Fixed(56, p.dy);
                c.Int(60, p.eventId);
                c.Int(64, -1);
                c.Int(68, -1);
                // Offset 72 holds puffTimer during a dive and beamTimer otherwise; restore reads
                // it the same way.
                c.Fixed(72, p.crashing ? p.puffTimer : p.beamTimer);
                c.Int(76, p.flash);
                // Offset 80 holds hits for the UFO and forced as 1 or 0 for the plane.
                c.Int(80, p.ufo ? p.hits : p.forced ? 1 : 0);
                c.Int(84, p.ufo ? 380 : 302);
                c.Int(100, 257);
                c.Short(102, i);
                OriginalSpace.FromSim(p.pos, out int wx, out int wy, out int wz);
                c.Int(112, wx);
                c.Int(116, wy);
                c.Int(120, wz);
                // the flight heading goes into the record's rotation matrix
                float heading = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg * 10f;
                // dy is divided by 65536 and clamped to [-1, 1] before Asin; heading and pitch are
                // in tenths of a degree.
                float pitch = -Mathf.Asin(Mathf.Clamp(dy / 65536f, -1f, 1f)) * Mathf.Rad2Deg * 10f;
                var matrix = OriginalFrame.AttitudeMatrix(heading, pitch, 0f);
                // Sixteen entries from offset 124 fill the record to 188 bytes.
                for (int m = 0; m < 16; m++)
                    c.Fixed(124 + m * 4, matrix[m]);
                WorldSave.Add(chunks, "PLAN", c.Data);
            }
        }
        /// <summary>
        /// Loads slots in record order; with no list the pool is untouched, and extra records are
        /// ignored. Values the record lacks, such as spin, abductClock, the sound loop and the
        /// UFO's forced flag, stay as they were.
        /// </summary>
        public static void RestoreFromSave()
        {
            var list = WorldSave.Take("PLAN");
            if (list == null) return;
            for (int i = 0; i < Pool.Length && i < list.Count; i++)
            {
                var p = Pool[i];
                var c = new ChunkReader(list[i]);
                int flags = c.Int(4);
                p.spawned = (flags & 256) != 0;
                p.crashRequested = (flags & 65536) != 0;
                p.crashing = (flags & 16777216) != 0;
                p.dir = OriginalSpace.ToSim(
                    c.Int(8),
                    c.Int(12),
                    c.Int(16));
                p.segment = c.Fixed(20);
                p.speed = c.Fixed(24);
                p.timer = c.Fixed(52);
                p.dy = c.Fixed(56);
                p.eventId = c.Int(60);
                float anim = c.Fixed(72);
                if (p.crashing) p.puffTimer = anim;
                else p.beamTimer = anim;
                p.flash = c.Int(76);
                int hitsOrForced = c.Int(80);
                if (p.ufo) p.hits = hitsOrForced;
                else p.forced = hitsOrForced != 0;
                p.pos = OriginalSpace.ToSim(
                    c.Int(112),
                    c.Int(116),
                    c.Int(120));
                // Re-registers the node with the same settings as Respawn; UpdateNode starts the
                // engine loop once in range.
                if (p.spawned)
                {
                    p.node.flags = 256;
                    p.node.radius = 24;
                    p.node.height = 12;
                    p.node.owner = p;
                    var self = p;
                    p.node.interact = (mode, _, _, _) => HandleMessage(self, mode);
                    p.node.position = p.pos;
                    SimNodes.Add(p.node);
                }
            }
        }
    }
}
