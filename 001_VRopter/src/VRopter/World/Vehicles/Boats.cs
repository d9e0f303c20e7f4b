/*
 * Simulates a fixed pool of boats that move over open-water tiles one neighbouring tile at a time,
 * and saves and restores them. Tick drives each boat. Unspawned launches count toward a respawn
 * near the camera, and spawned boats go through Move. Move steps toward the target tile centre and
 * checks for blocking nodes; on arrival, GetExits finds the open legs and PickExit and Take choose
 * the next heading from Turns before Aim recomputes direction and distance. Each spawned boat
 * registers its SimNode, whose interact callback routes to Destroy, and Despawn removes that node
 * again. The capsized boat in slot 0 has its own lifecycle (StartRescue, a countdown, then Sink or
 * Destroy) and carries mission civilians.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRopter.Missions;
using VRopter.Menus;
using VRopter.People;
using VRopter.World;

namespace VRopter.World.Vehicles
{
    // Harbour launches drift the open water one tile at a time.  Three boats
    // exist: Pool[0] is the capsized rescue boat, placed only by StartRescue;
    // the other two respawn near the camera.
    public static class Boats
    {
        public sealed class Boat
        {
            /// <summary>
            /// Fixed per slot by the Pool initialiser; Spawn, Despawn and RestoreFromSave never
            /// change it, and it selects the rescue behaviour everywhere.
            /// </summary>
            public bool capsized;
            public bool spawned;
            public Vector3 pos;
            /// <summary>
            /// Tile the boat is counted on, which can differ from the tile under pos for part of a
            /// leg.
            /// </summary>
            public Vector2Int tile;
            /// <summary>
            /// Neighbour tile being steered to; equals tile when ChooseHeading found no open
            /// neighbour.
            /// </summary>
            public Vector2Int target;
            /// <summary>
            /// A single N, S, E or W bit when set by ChooseHeading or Take, or 0 for no heading.
            /// </summary>
            public int heading;
            /// <summary>
            /// Horizontal distance left to the target tile centre, set by Aim and reduced by Move.
            /// </summary>
            public float remaining;
            public float baseSpeed;
            /// <summary>
            /// Per-tick speed: baseSpeed plus any boost from UpdateSpeed.
            /// </summary>
            public float speed;
            /// <summary>
            /// Seconds spent unspawned, compared against RespawnDelay in Tick.
            /// </summary>
            public float respawn;
            /// <summary>
            /// Countdown to the next wake puff or emitter; reset to 0.9 seconds each time one
            /// fires.
            /// </summary>
            public float wake;
            /// <summary>
            /// Rescue countdown in seconds; only capsized boats run it down.
            /// </summary>
            public float timer;
            public Vector3 dir = Vector3.right;
            /// <summary>
            /// Direction the model is drawn with; Aim leaves it at its spawn value for the capsized
            /// boat.
            /// </summary>
            public Vector3 facing = Vector3.right;
            public int eventId = -1;              // rescue boat: who owns its people
            public HostCarrier carrier;
            /// <summary>
            /// Created once per boat and re-added to SimNodes on every spawn or restore.
            /// </summary>
            public readonly SimNode node = new SimNode();
        }

        public static readonly Boat[] Pool = new[]
        {
            new Boat { capsized = true }, new Boat(), new Boat(),
        };

        /// <summary>
        /// Seconds an unspawned launch waits before each attempt to respawn.
        /// </summary>
        private const float RespawnDelay = 10f;
        /// <summary>
        /// Distinct bits, so a heading can be tested with masks in GetExits and Take.
        /// </summary>
        private const int N = 1, S = 2, E = 4, W = 8;

        // Per turn choice (row 0 ahead, rows 1 and 2 the two turns), the
        // heading bit to take from each heading column N, S, E, W.
        private static readonly int[,] Turns = new[,]
        {
            { N, S, E, W },
            { W, E, N, S },
            { E, W, S, N },
        };

        /// <summary>
        /// Despawns every slot, including the rescue boat, which removes each node from SimNodes.
        /// </summary>
        public static void Reset()
        {
            foreach (Boat boat in Pool)
                Despawn(boat);
        }

        private static void Despawn(Boat b)
        {
            // Despawn clears eventId, so callers that need the event's people must use eventId
            // before calling it, as Sink and Destroy do.
            b.spawned = false;
            b.eventId = -1;
            b.respawn = 0;
            SimNodes.Remove(b.node);
        }

        // One tile along a heading bit.
        private static Vector2Int Step(int bit)
        {
            // The default arm covers W and also any value that is not a single known bit.
            switch (bit)
            {
                case N: return new Vector2Int(0, 1);
                case S: return new Vector2Int(0, -1);
                case E: return new Vector2Int(-1, 0);
                default: return new Vector2Int(1, 0);
            }
        }

        private static bool OpenWater(int x, int y)
        {
            XTER xter = SimSpace.Xter;
            // With no terrain loaded, no tile counts as water, so spawning and every leg are
            // refused.
            if (xter == null) return false;
            int t = xter.GroundTypeAt(x, y);
            return t > 4 && t < 10;
        }

        private static bool HasModel(int x, int y)
        {
            // Any building id above zero counts as an obstacle for GetExits.
            return SimSpace.Building(x, y) > 0;
        }

        private static float WaterHeight(Vector3 at)
        {
            bool water;
            // Only the height is used; the water flag is discarded.
            return SimSpace.SurfaceHeight(at, out water);
        }

        private static Vector3 Centre(Vector2Int t, float y)
        {
            return SimSpace.TileCentre(t.x, t.y, y);
        }

        public static void Tick(float dt)
        {
            for (int i = 0; i < Pool.Length; i++)
            {
                Boat b = Pool[i];
                if (!b.spawned)
                {
                    // The rescue boat never respawns on its own; only StartRescue places it.
                    if (b.capsized)
                        continue;
                    // RespawnNearCamera resets this to 0 when its search fails, giving another
                    // full RespawnDelay before the next try.
                    b.respawn += dt;
                    if (b.respawn > RespawnDelay)
                        RespawnNearCamera(b);
                    continue;
                }
                // The rescue boat is exempt from the camera-distance despawn and leaves only by
                // sinking or being destroyed.
                if (b.capsized)
                {
                    // The rescue boat sinks once its timer runs out.
                    b.timer -= dt;
                    if (b.timer < 0)
                    {
                        Sink(b);
                        continue;
                    }
                }
                else if (AmbientVehicles.TooFarFromCamera(b.tile))
                {
                    Despawn(b);
                    continue;
                }
                Move(b, dt);
            }
        }

        private static void Spawn(Boat b, int x, int y)
        {
            b.spawned = true;
            b.tile = new Vector2Int(x, y);
            b.pos = SimSpace.TileCentre(x, y, 0);
            b.pos.y = WaterHeight(b.pos);
            // Gives 10 to 17. The rescue boat is then slowed by the mission tier; for example, a
            // base of 14 at Tier 2 becomes 14 / 3, about 4.67.
            b.baseSpeed = (MsvcRand.Next() & 7) + 10;
            if (b.capsized)
                b.baseSpeed /= 5 - MissionSystem.Tier;
            b.speed = b.baseSpeed;
            b.facing = Vector3.right;

            // The heading must be chosen before Aim, because Aim reads target to set dir and
            // remaining.
            ChooseHeading(b);
            Aim(b);

            b.node.flags = 512;
            b.node.radius = 16;
            b.node.height = 8;
            b.node.owner = b;
            Boat boat = b;
            // The node's interact callback only forwards the interaction mode to Destroy, which
            // decides whether the hit counts.
            b.node.interact = (mode, src, ev, param) => Destroy(boat, mode);
            b.node.position = b.pos;
            SimNodes.Add(b.node);
        }

        private static void RespawnNearCamera(Boat b)
        {
            // If the point is off the map, respawn is left above the delay, so the attempt repeats
            // on the next tick.
            Vector2Int s = AmbientVehicles.SpawnPoint(MsvcRand.Next() & 15, 3);
            if (!SimSpace.OnMap(s.x, s.y))
                return;
            // Searches outward from the point for the first open-water tile with no building and
            // no nodes, and spawns there.
            if (AmbientVehicles.SquareSpiral(s.x, s.y, 6, (x, y) =>
            {
                if (!OpenWater(x, y) || HasModel(x, y) || SimNodes.OnTile(x, y).Count > 0)
                    return false;
                Spawn(b, x, y);
                return true;
            }))
                return;
            b.respawn = 0;
        }

        // A random open neighbour of N, S, E, W, or none.
        private static void ChooseHeading(Boat b)
        {
            // Open neighbours are packed into the front of dirs, and legs counts them.
            var dirs = new int[4];
            int legs = 0;
            foreach (int bit in new[] { N, S, E, W })
            {
                Vector2Int n = b.tile + Step(bit);
                if (OpenWater(n.x, n.y))
                    dirs[legs++] = bit;
            }
            // Set first so that, with no open neighbour, the boat holds still on its own tile with
            // heading 0.
            b.target = b.tile;
            b.heading = 0;
            if (legs == 0)
                return;
            // The random value is reduced modulo the number of open neighbours; with two open
            // legs, for example, an even value takes the first.
            b.heading = dirs[(short)MsvcRand.Next() % legs];
            b.target = b.tile + Step(b.heading);
        }

        /// <summary>
        /// Returns a mask where 1 is the leg straight ahead, 2 the leg Take reaches with Turns row
        /// 1, and 4 the leg reached with Turns row 2. That is why PickExit maps 1, 2 and 4 to
        /// Take(b, 0), Take(b, 1) and Take(b, 2).
        /// </summary>
        private static int GetExits(Boat b)
        {
            Vector2Int t = b.tile;
            bool here = OpenWater(t.x, t.y);

            // A leg counts only if the boat's own tile is open water and the neighbour is open
            // water without a building.
            int Leg(int bit, int result)
            {
                Vector2Int n = t + Step(bit);
                if (!here || HasModel(n.x, n.y) || !OpenWater(n.x, n.y))
                    return 0;
                return result;
            }

            int h = b.heading;
            // These masks include the N, S, E and W bits, so a heading holding two bits takes one
            // of the diagonal branches below.
            bool north = (h & 0x11) != 0, south = (h & 0x22) != 0;
            if (north && (h & 0x44) != 0)   // diagonal: round the corner
                return Leg(N, 1) | Leg(E, 4);
            if (north && (h & 0x88) != 0)
                return Leg(N, 1) | Leg(W, 2);
            if (south && (h & 0x44) != 0)
                return Leg(S, 1) | Leg(E, 2);
            if (south && (h & 0x88) != 0)
                return Leg(S, 1) | Leg(W, 4);
            // Heading north: N is ahead, W is row 1 and E is row 2 of the N column in Turns.
            if (north)
                return Leg(N, 1) | Leg(W, 2) | Leg(E, 4);
            if (south)
                return Leg(S, 1) | Leg(E, 2) | Leg(W, 4);
            if ((h & 0x44) != 0)
                return Leg(E, 1) | Leg(N, 2) | Leg(S, 4);
            if ((h & 0x88) != 0)
                return Leg(W, 1) | Leg(S, 2) | Leg(N, 4);
            // A heading of 0 reports no exits, which sends PickExit to ChooseHeading.
            return 0;
        }

        private static void PickExit(Boat b, int exits)
        {
            switch (exits)
            {
                // With no exit, a fresh random heading is chosen and the boat snaps to its tile
                // centre at the current water height.
                case 0:
                    ChooseHeading(b);
                    b.pos = Centre(b.tile, b.pos.y);
                    b.pos.y = WaterHeight(b.pos);
                    break;
                case 1: Take(b, 0); break;
                case 2: Take(b, 1); break;
                // Ahead or the first turn: ahead unless the random value is a multiple of 10.
                case 3: Take(b, (short)MsvcRand.Next() % 10 != 0 ? 0 : 1); break;
                case 4: Take(b, 2); break;
                case 5: Take(b, (short)MsvcRand.Next() % 10 != 0 ? 0 : 2); break;
                // Both turns open but not ahead: an even or odd random value picks between them.
                case 6: Take(b, (MsvcRand.Next() & 1) == 0 ? 2 : 1); break;
                case 7:
                    // All three open: a value of 0 turns by row 1, a value of 1 turns by row 2,
                    // and every other value goes ahead.
                    int pick = (short)MsvcRand.Next() % 12;
                    Take(b, pick == 0 ? 1 : pick == 1 ? 2 : 0);
                    break;
            }
        }

        private static void Take(Boat b, int turn)
        {
            int bit = b.heading;
            // Takes the column for the heading's first matching bit, testing N, then S, then E,
            // then W; the leg taken becomes the heading. A heading of 0 gives -1 and leaves target
            // unchanged.
            int column = (bit & 0x11) != 0 ? 0
                       : (bit & 0x22) != 0 ? 1
                       : (bit & 0x44) != 0 ? 2
                       : (bit & 0x88) != 0 ? 3
                       : -1;
            if (column >= 0)
            {
                b.heading = Turns[turn, column];
                b.target = b.tile + Step(b.heading);
            }
        }

        // Re-aim at the centre of the target tile, for the new Y level.
        private static void Aim(Boat b)
        {
            // Only the horizontal offset counts; y is zeroed so water height changes do not add
            // distance.
            Vector3 direction = Centre(b.target, b.pos.y) - b.pos;
            direction.y = 0;
            b.remaining = direction.magnitude;
            // When the boat already sits on the target centre, dir keeps its previous value rather
            // than becoming a zero vector.
            if (b.remaining > 0.0001f)
                b.dir = direction / b.remaining;
            if (!b.capsized)
                b.facing = b.dir;
        }

        private static void Move(Boat b, float dt)
        {
            // A blocked boat does not move this tick; it re-picks an exit and re-aims, which may
            // keep the same leg if nothing else is open.
            if (Blocked(b))
            {
                PickExit(b, GetExits(b));
                Aim(b);
                return;
            }

            // The step is clamped so the boat stops exactly on the target centre. For example,
            // speed 12 and dt 0.5 give 6, but with 4 remaining only 4 is taken.
            float step = Mathf.Min(b.speed * dt, b.remaining);
            b.pos += b.dir * step;
            b.remaining -= step;
            b.pos.y = WaterHeight(b.pos);
            b.node.position = b.pos;

            b.wake -= dt;
            if (b.wake <= 0)
            {
                b.wake = 0.9f;
                // The wake is placed behind the boat, opposite its direction of travel.
                Vector3 wake = -b.dir;
                if (b.capsized)
                    WorldFx.SpawnPuff(b.pos, Part.Splash);
                else
                    Emitters.Spawn(Smk.Launch,
                                   b.pos + wake * 12, wake + Vector3.up * 0.3f,
                                   1, b.node, 20);
            }

            var tile = new Vector2Int(SimSpace.TileX(b.pos), SimSpace.TileY(b.pos));
            // The tile is switched mid-leg only onto open water, so a boat crossing a tile corner
            // keeps its last water tile.
            if (tile != b.tile && OpenWater(tile.x, tile.y))
                EnterTile(b, tile);

            if (b.remaining <= 0.0001f)
            {
                // This covers arrival when the mid-leg check never switched tile, so the exits are
                // computed from the target tile.
                if (b.tile != b.target)
                    EnterTile(b, b.target);
                PickExit(b, GetExits(b));
                Aim(b);
            }
            // Runs every tick, so a boost lasts only while the helicopter stays over the tile.
            UpdateSpeed(b);
        }

        private static void EnterTile(Boat b, Vector2Int t)
        {
            b.tile = t;
            // The rescue boat reports each tile it enters.
            if (b.capsized)
                MissionSystem.RaiseCoords(MissionEvent.WaveEnter, b.eventId, t.x, t.y);
        }

        // Any node near the bow, on this tile or on the target tile.
        private static bool Blocked(Boat b)
        {
            // The test point is one node radius ahead, at the bow.
            Vector3 ahead = b.pos + b.dir * b.node.radius;
            for (int leg = 0; leg < 2; leg++)
            {
                // When target equals tile, the second pass would repeat the first, so it is
                // skipped.
                if (leg == 1 && b.target == b.tile) break;
                Vector2Int tile = leg == 0 ? b.tile : b.target;
                List<SimNode> list = SimNodes.OnTile(tile.x, tile.y);
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    SimNode node = list[i];
                    // The boat's own node and nodes carrying flag bit 32 never block.
                    if (node == b.node || (node.flags & 32) != 0)
                        continue;
                    Vector3 delta = ahead - node.position;
                    float radius = node.radius + 5;
                    // This is a box test rather than a distance test. A node of radius 10 blocks
                    // when the bow is within 15 on every axis.
                    if (Mathf.Abs(delta.x) <= radius && Mathf.Abs(delta.y) <= radius && Mathf.Abs(delta.z) <= radius)
                        return true;
                }
            }
            return false;
        }

        // A helicopter low over the boat's tile speeds it up.
        private static void UpdateSpeed(Boat b)
        {
            // Reset first, so the boost from an earlier tick does not persist.
            b.speed = b.baseSpeed;
            if (!MissionWorld.HelicopterTile(out int hx, out int hy) || hx != b.tile.x || hy != b.tile.y)
                return;
            float over = SimSpace.FromWorld(MissionWorld.Helicopter.transform.position).y - WaterHeight(b.pos);
            // The boost scales linearly with how low the helicopter is. For example, 35 above the
            // water gives baseSpeed + 30 × 35 / 70 = baseSpeed + 15.
            if (over < 70)
                b.speed = b.baseSpeed + 30 * (70 - over) / 70;
        }

        // Places the rescue boat near (x, y) with a few civilians aboard,
        // carried by the boat.
        public static bool StartRescue(int x, int y, int eventId, float timer)
        {
            Boat b = Pool[0];
            // Only one rescue can be active, because the pool holds a single capsized boat.
            if (b.spawned)
                return false;

            int ex = 0, ey = 0;
            if (!AmbientVehicles.SquareSpiral(x, y, 30, (cx, cy) =>
            {
                // The search needs the whole 3x3 block to be open water and the tile itself to
                // hold no node, so the boat starts with room around it.
                if (!Block3x3(cx, cy) || SimNodes.OnTile(cx, cy).Count > 0)
                    return false;
                ex = cx; ey = cy;
                return true;
            }))
                return false;

            // Spawn does not touch eventId or timer, so they are set after it. Spawn must run
            // first so the carrier and civilians start at the boat's position.
            Spawn(b, ex, ey);
            b.eventId = eventId;
            b.timer = timer;
            // The carrier follows the boat's live position and reports whether the boat is still
            // spawned.
            b.carrier = new HostCarrier(() => b.pos, () => b.spawned, 32f);

            int count = 0;
            PedestrianSystem people = PedestrianSystem.Instance;
            int wanted = MsvcRand.Next(3) + 3;
            // Each civilian is spawned separately; failures are skipped and only successes are
            // counted.
            for (int i = 0; i < wanted && people != null; i++)
            {
                if (people.SpawnMission(MissionParty.CIVILIAN, 1,
                        ex, ey, eventId, b.carrier) != null)
                    count++;
            }
            if (count == 0)
            {
                // If no civilian came aboard, the boat is withdrawn and the caller sees failure.
                Despawn(b);
                return false;
            }
            // Reports the start tile as the first entered tile, matching what EnterTile reports on
            // later moves.
            MissionSystem.RaiseCoords(MissionEvent.WaveEnter, eventId, ex, ey);
            MissionSystem.Raise(MissionEvent.MapPickup, eventId, count);
            return true;
        }

        // The whole 3x3 around (x, y) is open water.
        private static bool Block3x3(int x, int y)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (!OpenWater(x + dx, y + dy))
                        return false;
                }
            }
            return true;
        }

        private static void Sink(Boat b)
        {
            // Uses the same effects and sound as Destroy.
            WorldFx.SpawnPuff(b.pos, Part.Shard);
            WorldFx.SpawnPuff(b.pos, Part.Smoke);
            SimSound.Play(SimSound.Shatter, b.pos);
            // Must precede Despawn, which clears eventId.
            AmbientVehicles.RemovePeople(b.eventId);
            Despawn(b);
        }

        // Explosive hits destroy a boat; a destroyed launch leaves a mission
        // on its tile.
        private static void Destroy(Boat b, int mode)
        {
            // Guards against interactions arriving after the boat has already been removed.
            if (!b.spawned)
                return;
            switch (mode)
            {
                case 0:
                case 3:
                case 6:
                case 7:
                case 9:
                case 12:
                case 15:
                    break;
                default:
                    return;
            }
            // Of the accepted modes, only 3, 7 and 12 raise this extra event.
            if (mode == 3 || mode == 7 || mode == 12)
                MissionSystem.Raise(MissionEvent.ShowRespons, -1, 1);

            WorldFx.SpawnPuff(b.pos, Part.Shard);
            WorldFx.SpawnPuff(b.pos, Part.Smoke);
            SimSound.Play(SimSound.Shatter, b.pos);

            if (b.capsized)
            {
                // The rescue boat takes its people with it.
                AmbientVehicles.RemovePeople(b.eventId);
                Despawn(b);
                return;
            }

            // The three harbour launches.
            Vector2Int at = b.tile;
            Despawn(b);
            MissionSystem.Create(at.x, at.y, MissionTypes.ToQuayToBuilding);
        }

        // Each spawned boat's model, turned toward its facing.
        public static void Draw()
        {
            // A fixed scale applied to every boat model, derived from SimSpace.WorldPerUnit.
            float cubeToMetres = SimSpace.WorldPerUnit * 64f / 16f;
            foreach (Boat b in Pool)
            {
                if (!b.spawned) continue;
                // The capsized boat's facing stays fixed, so only launches turn visually.
                Vector3 toward = SimSpace.DirectionToWorld(b.facing);
                FxDraw.Model(b.capsized ? "CAPBOAT1" : "BOAT1", SimSpace.ToWorld(b.pos),
                             Quaternion.LookRotation(toward), cubeToMetres);
            }
        }

        /// <summary>
        /// The chunk ends exactly after the matrix: 0xA3 is 163, and 16 entries of 4 bytes add 64,
        /// giving 227.
        /// </summary>
        private const int BoatSize = 227;

        public static void SaveChunks(List<WorldSave.Chunk> chunks)
        {
            // One chunk is written per pool slot in slot order, including unspawned boats;
            // RestoreFromSave relies on this order.
            for (int slot = 0; slot < Pool.Length; slot++)
            {
                Boat b = Pool[slot];
                var w = new ChunkWriter(BoatSize);
                w.Byte(0x04, 1);
                // The spawned flag is written at two offsets, and RestoreFromSave reads back only
                // 0x05.
                w.Byte(0x05, b.spawned ? 1 : 0);
                w.Byte(0x07, b.spawned ? 1 : 0);
                w.Fixed(0x0B, b.wake);
                w.Int(0x0F, b.heading);
                OriginalSpace.FromSim(b.dir, out int bx, out int by, out int bz);
                w.Int(0x13, bx);
                w.Int(0x17, by);
                w.Int(0x1B, bz);
                w.Fixed(0x1F, b.remaining);
                w.Fixed(0x2B, b.speed);
                w.Fixed(0x2F, b.baseSpeed);
                // Unspawned boats store -1 for tile and target coordinates.
                int tx = b.spawned ? OriginalSpace.Tile(b.tile.x) : -1;
                int ty = b.spawned ? OriginalSpace.Tile(b.tile.y) : -1;
                w.Int(0x33, tx); w.Int(0x37, ty);
                // The tile is written a second time here; RestoreFromSave does not read this copy.
                w.Int(0x3B, tx); w.Int(0x3F, ty);
                w.Int(0x43, b.spawned ? OriginalSpace.Tile(b.target.x) : -1);
                w.Int(0x47, b.spawned ? OriginalSpace.Tile(b.target.y) : -1);
                w.Fixed(0x4B, b.respawn);
                w.Int(0x53, b.eventId);
                w.Fixed(0x57, b.timer);
                w.Int(0x7B, b.capsized ? 0x163 : 0x12F);          // type id
                w.Short(0x8B, 513);
                w.Short(0x8D, slot);
                OriginalSpace.FromSim(b.pos, out int mx, out int my, out int mz);
                w.Int(0x97, mx); w.Int(0x9B, my); w.Int(0x9F, mz);
                OriginalSpace.FromSim(b.facing, out int hx, out int _, out int hz);
                // The facing becomes a heading angle in degrees scaled by 10, and only that
                // heading goes into the attitude matrix.
                float heading = Mathf.Atan2(hx, hz) * Mathf.Rad2Deg * 10;
                float[] matrix = OriginalFrame.AttitudeMatrix(heading, 0, 0);
                for (int e = 0; e < 16; e++)
                    w.Fixed(0xA3 + e * 4, matrix[e]);
                WorldSave.Add(chunks, "BOAT", w.Data);
            }
        }

        public static void RestoreFromSave()
        {
            List<byte[]> read = WorldSave.Take("BOAT");
            if (read == null) return;
            // Slots with no saved chunk are left as they were.
            for (int slot = 0; slot < Pool.Length && slot < read.Count; slot++)
            {
                Boat b = Pool[slot];
                var r = new ChunkReader(read[slot]);
                b.spawned = r.Byte(0x05) != 0;
                b.wake = r.Fixed(0x0B);
                b.heading = r.Int(0x0F);
                b.dir = OriginalSpace.ToSim(r.Int(0x13), r.Int(0x17), r.Int(0x1B));
                // A zero saved direction is replaced so later steps always have a unit direction
                // to move along.
                if (b.dir.sqrMagnitude < 1e-6f) b.dir = Vector3.right;
                b.remaining = r.Fixed(0x1F);
                // capsized is not stored, so it comes from the slot itself; the rescue boat keeps
                // its fixed facing.
                b.facing = b.capsized ? Vector3.right : b.dir;
                b.speed = r.Fixed(0x2B);
                b.baseSpeed = r.Fixed(0x2F);
                b.tile = new Vector2Int(OriginalSpace.Tile(r.Int(0x33)), OriginalSpace.Tile(r.Int(0x37)));
                b.target = new Vector2Int(OriginalSpace.Tile(r.Int(0x43)), OriginalSpace.Tile(r.Int(0x47)));
                b.respawn = r.Fixed(0x4B);
                b.eventId = r.Int(0x53);
                b.timer = r.Fixed(0x57);
                b.pos = OriginalSpace.ToSim(r.Int(0x97), r.Int(0x9B), r.Int(0x9F));
                // This repeats the node setup in Spawn, so any change to the node values there
                // must also be made here.
                if (b.spawned)
                {
                    // Back into the node pool, as Spawn does.
                    b.node.flags = 512;
                    b.node.radius = 16;
                    b.node.height = 8;
                    b.node.owner = b;
                    Boat self = b;
                    b.node.interact = (mode, src, ev, param) => Destroy(self, mode);
                    b.node.position = b.pos;
                    SimNodes.Add(b.node);
                    if (b.capsized)
                    {
                        // Only the rescue boat gets a carrier; it tracks this boat's live position
                        // and spawned state, as in StartRescue.
                        b.carrier = new HostCarrier(() => self.pos, () => self.spawned, 32f);
                    }
                }
            }
        }
    }
}
