/*
 * Runs short-lived projectiles and effects (missiles, gunfire, tear gas, water, sparks, lasers and
 * building debris) in fixed pools of reusable slots, and keeps a separate list of speckle smoke
 * plumes for burning buildings. Spawn claims a free slot in the pool for its type. Tick advances
 * every live slot: type-specific rules run first, then Move tests the path against people and
 * vehicles, scene colliders and terrain. Hits feed FireSystem, MissionSystem, sounds and puffs.
 * Debris slots register a SimNode so water and searches can find burning pieces, and only the tear
 * gas and debris pools are written to and read back from save chunks.
 */
using System.Collections.Generic;
using UnityEngine;
using VRopter.Core;
using VRopter.Fire;
using VRopter.Menus;
using VRopter.Missions;

namespace VRopter.World
{
    /// <summary>Smoke for burning buildings: the level's smoke prefab
    /// where one is set, otherwise a speckle plume drawn each frame.</summary>
    public static class BuildingSmoke
    {
        /// <summary>
        /// One speckle plume, kept as a position local to a parent transform so it follows the
        /// parent until that parent is destroyed.
        /// </summary>
        private struct Emitter
        {
            public Transform at;
            public Vector3 local;
            public int cls;
        }

        /// <summary>
        /// Holds only the speckle plumes; prefab plumes are parented objects and are not tracked
        /// here.
        /// </summary>
        private static readonly List<Emitter> emitters = new List<Emitter>();

        /// <summary>
        /// Clears the static list when Unity registers subsystems at play start, so plumes from an
        /// earlier play session do not survive when static state is kept between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void Reset() => emitters.Clear();

        /// <summary>Places a prefab plume under the parent, or records a
        /// speckle emitter when no prefab applies.</summary>
        public static GameObject Add(Transform parent, Vector3 local,
            int cls, int tileByte)
        {
            // The override is looked up by the tile byte. Without an override, prefab stays null
            // and the plume becomes a speckle emitter.
            BuildingSmokeOverride ov = GameManager.BuildingSmokeFor(tileByte);
            GameObject prefab = null;
            if (ov != null)
            {
                // An override with no prefab of its own falls back to the shared smoke prefab, so
                // with a shared prefab set, every tile that has an override gets a real object.
                prefab = ov.prefab != null ? ov.prefab
                    : VRopter2K.MAX.MAX.smokePrefab;
            }
            if (prefab == null)
            {
                // No prefab: the plume is drawn as speckles in Draw.
                emitters.Add(new Emitter { at = parent,
                    local = local, cls = cls });
                // Callers get null here and must not expect an object for speckle plumes.
                return null;
            }
            // Parented so the plume moves with and is destroyed with the building. The offset and
            // scale come only from the override, defaulting to zero and 1.
            GameObject fx = Object.Instantiate(prefab, parent);
            fx.transform.localPosition = local +
                (ov != null ? ov.offset : Vector3.zero);
            fx.transform.localScale = Vector3.one *
                (ov != null ? ov.scale : 1f);
            return fx;
        }

        /// <summary>
        /// Counts recorded speckle plumes, including ones whose parent is already destroyed until
        /// the next Draw removes them.
        /// </summary>
        public static int SpeckleCount => emitters.Count;

        /// <summary>Draws the speckle plumes within range of the main
        /// camera and drops those whose parent is gone.</summary>
        public static void Draw()
        {
            Camera cam = Camera.main;
            if (cam == null || emitters.Count == 0)
                return;
            // Draw range is 1424 sim units converted to world units. It is squared once so the
            // per-plume test can compare squared distances without a square root.
            float world = 1424f * SimSpace.WorldPerUnit;
            float far = world * world;
            // Iterating backwards keeps swap-with-last removal correct: the element moved into
            // slot i comes from a higher index, which this pass has already visited, so nothing is
            // skipped or drawn twice.
            for (int i = emitters.Count - 1; i >= 0; i--)
            {
                Emitter em = emitters[i];
                // Parent destroyed: swap-with-last removal.
                if (em.at == null)
                {
                    emitters[i] = emitters[emitters.Count - 1];
                    emitters.RemoveAt(emitters.Count - 1);
                    continue;
                }
                // Recomputed every frame from the parent, so a moving parent carries its plume.
                Vector3 p = em.at.TransformPoint(em.local);
                if ((p - cam.transform.position).sqrMagnitude > far)
                    continue;
                // The seed mixes frame number and list index, so the speckle pattern changes every
                // frame but is repeatable within one frame. An index shifts when an earlier
                // removal swaps a plume into its place.
                Speckles.Point(SimSpace.FromWorld(p), em.cls,
                    new System.Random(Time.frameCount * 31 + i));
            }
        }
    }

    public static class Emitters
    {
        /// <summary>
        /// Emitter type ids passed to Spawn. ClassOf maps each one to a single class bit.
        /// </summary>
        public const int Missile = 1, Gun = 2, TearGas = 3, Debris = 4,
            Cannon = 5, Drip = 6, BoatSpray = 7, Spark = 9,
            InertDebris = 10, UfoLaser = 11, PersonGun = 14;

        /// <summary>
        /// Slot counts per pool. Gun, PersonGun, Cannon, Drip, BoatSpray and Spark share the 70
        /// tracer slots, and both debris types share the 30 debris slots.
        /// </summary>
        private const int MissileSlots = 10, TracerSlots = 70,
            TearGasSlots = 10, DebrisSlots = 30, LaserSlots = 2;

        private const float Gravity = 40f;
        /// <summary>
        /// Drag fractions removed from speed on each Drag call. Drag1 is used for drips, tear gas
        /// and flying debris, and Drag2 for cannon water.
        /// </summary>
        private const float Drag1 = 0.009994507f;
        private const float Drag2 = 0.019989014f;
        private const float SparkDrag = 0.039978027f;
        /// <summary>
        /// Speed kept after a bounce. For example, 50 becomes about 37.9.
        /// </summary>
        private const float Bounce = 0.7579956f;
        /// <summary>
        /// Flying debris below this speed counts as landed and switches to its resting phase.
        /// </summary>
        private const float LandedSpeed = 4f;

        // Emitter-class bits.
        private const int Bouncers = 1 << 3 | 1 << 4 | 1 << 7 | 1 << 8
            | 1 << 9 | 1 << 10;
        /// <summary>
        /// Class masks for ClassOf results. Incendiary is Missile and UfoLaser, Water is Cannon,
        /// Drip and BoatSpray, and DieOnHit is Gun, Missile and PersonGun.
        /// </summary>
        private const int Incendiary = 1 << 1 | 1 << 11;
        private const int Water = 1 << 5 | 1 << 6 | 1 << 7;
        private const int DieOnHit = 1 << 1 | 1 << 2 | 1 << 14;

        // Node flag bits.
        private const int DebrisNodeFlags = 1025;
        /// <summary>
        /// Nodes carrying any of these bits are ignored by HitDynamic.
        /// </summary>
        private const int NoHitFlags = 96;
        private const int PersonFlag = 8;
        /// <summary>
        /// Set on debris nodes while landed debris burns. FindBurningDebris, DebrisTouched and the
        /// wider touch radius in HitDynamic all test this bit.
        /// </summary>
        private const int Torching = 4096;

        // Interaction modes.
        private const int TouchMode = 4;
        private const int GasMode = 5;

        /// <summary>Size of one saved slot in bytes.</summary>
        private const int SlotSize = 72;

        /// <summary>Empty rotor-wash slots kept in the save format.</summary>
        private const int RotorWashSlots = 20;

        /// <summary>
        /// Bit 0 is never returned, which lets the save format use it as the live marker. An
        /// unknown type yields class 0, which has no interaction mode.
        /// </summary>
        private static int ClassOf(int type)
        {
            switch (type)
            {
                case Missile: return 1 << 1;
                case Gun: return 1 << 2;
                case PersonGun: return 1 << 14;
                case TearGas: return 1 << 3;
                case Debris: return 1 << 4;
                case InertDebris: return 1 << 10;
                case Cannon: return 1 << 5;
                case Drip: return 1 << 6;
                case BoatSpray: return 1 << 7;
                case Spark: return 1 << 9;
                case UfoLaser: return 1 << 11;
                default: return 0;
            }
        }

        /// <summary>
        /// One reusable emitter. The same Slot object, and its single SimNode, is reused for every
        /// spawn in its pool position, so any closure holding the slot must check live.
        /// </summary>
        public sealed class Slot
        {
            public bool live;
            public int type, cls;
            /// <summary>
            /// life counts down in seconds and ends the slot or its phase. timer paces puffs and
            /// gas releases. speed is a scalar applied along dir.
            /// </summary>
            public float life, timer, speed;
            public Vector3 dir, pos; // sim
            /// <summary>
            /// phase 0 is flight. For tear gas and debris, phase 1 is lying on the ground. cycle
            /// steps through the landed puff tables.
            /// </summary>
            public int cycle;
            public int phase;
            /// <summary>
            /// The spawning node, skipped by HitDynamic so an emitter does not hit what fired it.
            /// </summary>
            public SimNode owner;
            public int size;
            /// <summary>
            /// Set to the slot index by Make and replaced with a random value on every Spawn. Draw
            /// uses it for the debris orientation.
            /// </summary>
            public int seed;
            /// <summary>
            /// Mission event id carried into fires, mission raises and interactions; -1 when none.
            /// </summary>
            public int eventId = -1;
            /// <summary>
            /// Created once per slot and re-registered with SimNodes only while a debris slot is
            /// live.
            /// </summary>
            public readonly SimNode node = new SimNode();
        }

        /// <summary>
        /// Builds a pool of n dead slots.
        /// </summary>
        private static Slot[] Make(int n)
        {
            Slot[] a = new Slot[n];
            for (int i = 0; i < n; i++)
                a[i] = new Slot { seed = i };
            return a;
        }

        private static readonly Slot[] missiles = Make(MissileSlots);
        private static readonly Slot[] tracers = Make(TracerSlots);
        private static readonly Slot[] tearGas = Make(TearGasSlots);
        private static readonly Slot[] debris = Make(DebrisSlots);
        private static readonly Slot[] lasers = Make(LaserSlots);

        /// <summary>
        /// Chooses the pool by type. Any type not listed falls into the tracer pool.
        /// </summary>
        private static Slot[] PoolOf(int type)
        {
            switch (type)
            {
                case Missile: return missiles;
                case TearGas: return tearGas;
                case Debris:
                case InertDebris: return debris;
                case UfoLaser: return lasers;
                default: return tracers;
            }
        }

        /// <summary>
        /// Fixed pool order used by Clear, Tick and Draw.
        /// </summary>
        private static IEnumerable<Slot[]> Pools()
        {
            yield return missiles;
            yield return tracers;
            yield return tearGas;
            yield return debris;
            yield return lasers;
        }

        // ---- Management ----

        public static void Clear()
        {
            // Kill skips dead slots, so clearing twice is harmless.
            foreach (Slot[] pool in Pools())
                foreach (Slot s in pool)
                    Kill(s);
        }

        /// <summary>Takes a free slot of the type's pool and launches it;
        /// false when the pool is full.</summary>
        public static bool Spawn(int type, Vector3 pos, Vector3 dir,
                                 int size, SimNode owner, float speed,
                                 int eventId = -1)
        {
            // The search is first-free from index 0, so low indices are reused first. A full pool
            // returns false with no slot changed and no sound or puff.
            Slot[] pool = PoolOf(type);
            Slot s = null;
            foreach (Slot c in pool)
                if (!c.live)
                {
                    s = c;
                    break;
                }
            if (s == null)
                return false; // pool exhaustion, caller accepts

            s.live = true;
            s.type = type;
            s.cls = ClassOf(type);
            s.life = 5f;
            s.timer = 0.5f;
            s.speed = speed;
            // A zero or tiny direction falls back to forward, so dir is always unit length after
            // spawn.
            s.dir = dir.sqrMagnitude > 1e-8f
                ? dir.normalized
                : Vector3.forward;
            s.pos = pos;
            s.cycle = 0;
            s.phase = 0;
            s.owner = owner;
            s.eventId = eventId;
            s.size = size;
            // The random seed replaces the index seed set by Make, so debris orientation differs
            // between spawns.
            s.seed = MsvcRand.Next();

            int puff = -1;
            switch (type)
            {
                case Missile:
                    SimSound.Play(6, pos);
                    puff = 1;
                    break;
                case Gun:
                case PersonGun:
                    // Gun, PersonGun and Cannon shots start a random MsvcRand.Next(32) distance
                    // behind the muzzle along their direction, staggering the tracers. The puff
                    // still uses the unshifted pos.
                    s.pos -= s.dir * MsvcRand.Next(32);
                    puff = 4;
                    break;
                case TearGas:
                    SimSound.Play(23, pos);
                    puff = 4;
                    break;
                case Cannon:
                    s.pos -= s.dir * MsvcRand.Next(32);
                    puff = 8;
                    break;
                case Drip:
                    puff = 8;
                    break;
                case BoatSpray:
                    s.life = 1.8f;
                    break;
                case Spark:
                    s.life = 0.9f;
                    // Size doubles the spark speed per step, clamped to 0 to 8. Size 3 gives speed
                    // × 8, and size 20 or more gives speed × 256.
                    s.speed = speed * (1 << Mathf.Clamp(size, 0, 8));
                    puff = 4;
                    break;
                case Debris:
                    // Debris of size under 3 gets puff 4 and larger pieces get puff 1. Every
                    // thrown piece raises DebrisThrown with its event id, or -1.
                    s.life = 30f; // upper bound while sliding
                    puff = size < 3 ? 4 : 1;
                    if (eventId != -1)
                        MissionSystem.Raise(MissionEvent.DebrisThrown, eventId, 1, false);
                    else
                        MissionSystem.Raise(MissionEvent.DebrisThrown, -1, 1, false);
                    break;
                case InertDebris:
                    s.life = 4f;
                    puff = size < 3 ? 4 : 1;
                    break;
                case UfoLaser:
                    SimSound.Play(36, pos);
                    puff = 1;
                    break;
            }
            // Types left at -1 (BoatSpray) spawn no puff. The puff sits 10 units ahead along dir.
            if (puff >= 0)
                WorldFx.SpawnPuff(pos + s.dir * 10f, puff);

            SimNode n = s.node;
            n.position = s.pos;
            n.owner = s;
            n.interact = null;
            // Only debris joins SimNodes, which gives it a touch radius and height of 3 and a
            // handler. Other types keep interact cleared so a reused node carries no stale
            // handler.
            if (type == Debris || type == InertDebris)
            {
                n.flags = DebrisNodeFlags;
                n.radius = 3;
                n.height = 3;
                // The lambda captures this slot object. Because slots are reused, DebrisTouched
                // rechecks live and the Torching flag before acting.
                n.interact = (mode, src, ev, param) =>
                        DebrisTouched(s, mode, src);
                SimNodes.Add(n);
            }
            return true;
        }

        /// <summary>
        /// Removing the node even for types that never added it relies on Remove tolerating absent
        /// nodes. The early return makes Kill idempotent.
        /// </summary>
        private static void Kill(Slot s)
        {
            if (!s.live)
                return;
            s.live = false;
            SimNodes.Remove(s.node);
        }

        // ---- Burning debris ----

        /// <summary>The burning debris in the nearest ring of tiles around
        /// the position, picked at random among equally near ones.</summary>
        public static Slot FindBurningDebris(Vector3 simPos, int rings,
            out int ring)
        {
            // Searches only live burning Debris (not InertDebris) with the Torching flag. The
            // distance is a Chebyshev ring in tiles.
            int x = SimSpace.TileX(simPos), y = SimSpace.TileY(simPos);
            Slot best = null;
            int bestRing = int.MaxValue, matches = 0;
            foreach (Slot s in debris)
            {
                if (!s.live || s.type != Debris
                    || (s.node.flags & Torching) == 0)
                    continue;
                // For example, a search at tile (12,7) and debris at (10,9) give ring max(2,2) =
                // 2.
                int r = Mathf.Max(Mathf.Abs(SimSpace.TileX(s.pos) - x),
                    Mathf.Abs(SimSpace.TileY(s.pos) - y));
                // Debris beyond the search radius or farther than the best ring found is ignored.
                // An equal ring counts as a tie.
                if (r > rings || r > bestRing)
                    continue;
                if (r < bestRing)
                {
                    bestRing = r;
                    matches = 0;
                }
                // Reservoir choice: the k-th equally near candidate replaces the pick when
                // MsvcRand.Next(k) returns 0. If Next(k) is uniform over 0..k-1, each tie ends up
                // equally likely. A nearer ring resets the count.
                if (MsvcRand.Next(++matches) == 0)
                    best = s;
            }
            // With no match, ring comes back as int.MaxValue and the result is null.
            ring = bestRing;
            return best;
        }

        /// <summary>Touching burning debris puts it out: the flag clears,
        /// the mission event is raised and the slot is freed.</summary>
        private static void DebrisTouched(Slot s, int mode, SimNode src)
        {
            // Only a touch-mode interaction on landed, burning debris does anything. Water
            // emitters get TouchMode from InteractModeOf, so water hits are what douse debris.
            if (!s.live || mode != TouchMode
                || (s.node.flags & Torching) == 0)
                return;
            s.node.flags = s.node.flags & ~Torching;
            SimSound.Play(15, s.pos);
            MissionSystem.Raise(MissionEvent.DebrisDoused, s.eventId, 1, false);
            Kill(s);
        }

        /// <summary>Advances every live slot by dt seconds.</summary>
        public static void Tick(float dt)
        {
            // Slots spawned during this pass into a later index of a pool are stepped in the same
            // tick.
            foreach (Slot[] pool in Pools())
                foreach (Slot s in pool)
                    if (s.live)
                        Step(s, dt);
        }

        /// <summary>
        /// The drag fraction is taken once per call while gravity scales with dt. For example,
        /// speed 100 with Drag1 gives about 99.0, then dt 0.05 lowers the vertical velocity by 2.
        /// Speed and dir are then recombined from the new velocity.
        /// </summary>
        private static void Drag(Slot s, float k, float dt, bool gravity)
        {
            s.speed -= s.speed * k;
            Vector3 v = s.dir * s.speed;
            if (gravity)
                v.y -= Gravity * dt;
            s.speed = v.magnitude;
            if (s.speed > 1e-6f)
                s.dir = v / s.speed;
        }

        /// <summary>
        /// Ages the slot, applies its type rules, then moves it. Helpers return false when the slot
        /// is dead or must not move this tick.
        /// </summary>
        private static void Step(Slot s, float dt)
        {
            // Life falls before any type check, so a slot spawned with life 5 dies on the step
            // where life reaches 0 or below.
            s.life -= dt;
            switch (s.type)
            {
                case Missile:
                    s.timer -= dt;
                    if (s.timer <= 0)
                    {
                        s.timer = 0.2f;
                        WorldFx.SpawnPuff(s.pos, 4);
                    }
                    if (s.life <= 0)
                    {
                        Kill(s);
                        return;
                    }
                    break;
                case Gun:
                case BoatSpray:
                case UfoLaser:
                case PersonGun:
                    if (s.life <= 0)
                    {
                        Kill(s);
                        return;
                    }
                    break;
                case Spark:
                    s.speed *= 0.960022f;
                    if (s.life <= 0)
                    {
                        Kill(s);
                        return;
                    }
                    break;
                case Cannon:
                    Drag(s, Drag2, dt, true);
                    if (s.life <= 0)
                    {
                        Kill(s);
                        return;
                    }
                    break;
                case Drip:
                    Drag(s, Drag1, dt, true);
                    if (s.life <= 0)
                    {
                        Kill(s);
                        return;
                    }
                    break;
                case TearGas:
                    // Tear gas returns false only when it has just been killed.
                    if (!StepTearGas(s, dt))
                        return;
                    break;
                case Debris:
                case InertDebris:
                    // Debris returns false every tick once landed, so resting debris never moves
                    // or collides.
                    if (!StepDebris(s, dt))
                        return;
                    break;
            }
            Move(s, dt);
        }

        /// <summary>Tear gas flies puffing until its life runs out, then
        /// lies releasing gas that affects people nearby.</summary>
        private static bool StepTearGas(Slot s, float dt)
        {
            // Drag and gravity also apply while the canister lies on the ground, and Move's
            // surface clamp then holds it at the surface.
            Drag(s, Drag1, dt, true);
            s.timer -= dt;
            if (s.phase == 0)
            {
                if (s.timer <= 0)
                {
                    s.timer = 0.5f;
                    WorldFx.SpawnPuff(s.pos, 4);
                }
                if (s.life <= 0)
                {
                    // The flight life ending switches the canister to its ground phase with 30
                    // seconds of gas. The timer is zeroed so the first release happens on the next
                    // step.
                    s.phase = 1;
                    s.life = 30f;
                    s.timer = 0;
                    SimSound.Play(24, s.pos);
                }
                return true;
            }
            if (s.life <= 0)
            {
                Kill(s);
                return false;
            }
            if (s.timer <= 0)
            {
                s.timer = 0.3f;
                // Each release lands at a random offset, about ±20 units on x and z, from the
                // canister.
                Vector3 jump = s.pos + new Vector3(
                    MsvcRand.Next(40) - 20, 0,
                    MsvcRand.Next(40) - 20);
                WorldFx.SpawnPuff(jump, 9);
                List<SimNode> ls = SimNodes.OnTile(
                    SimSpace.TileX(jump), SimSpace.TileY(jump));
                // Every node with the person flag on the puff's tile receives a gas interaction
                // carrying the canister's event id.
                for (int i = ls.Count - 1; i >= 0; i--)
                    if ((ls[i].flags & PersonFlag) != 0)
                        SimNodes.Interact(
                            GasMode, s.node, ls[i],
                            s.eventId, 0);
            }
            return true;
        }

        /// <summary>Debris tumbles until it slows to LandedSpeed; then
        /// burning debris smoulders for a minute, inert debris goes.</summary>
        private static bool StepDebris(Slot s, float dt)
        {
            // Phase 0 with enough speed is flight. Each step adds drag and a random tilt of about
            // ±22 degrees per axis, so the tumbling piece wanders.
            if (s.phase == 0 && s.speed > LandedSpeed)
            {
                Drag(s, Drag1, dt, true);
                s.dir = Quaternion.Euler(
                            MsvcRand.Next(45) - 22,
                            MsvcRand.Next(45) - 22,
                            MsvcRand.Next(45) - 22)
                        * s.dir;
                s.timer -= dt;
                if (s.timer <= 0)
                {
                    s.timer = 0.5f;
                    WorldFx.SpawnPuff(s.pos, s.size < 3 ? 4 : 1);
                    WorldFx.SpawnPuff(s.pos, Part.Shard);
                }
                // Burning debris ignores life while flying and keeps going until it slows. Inert
                // debris dies when its 4-second life runs out mid-air.
                if (s.type == Debris)
                    return true;
                if (s.life <= 0)
                {
                    Kill(s);
                    return false;
                }
                return true;
            }
            // First step below LandedSpeed: the piece stops. Burning debris gets 60 seconds and
            // the Torching flag, and inert debris gets life 0, so it is killed on this same step.
            if (s.phase == 0)
            {
                s.phase = 1;
                s.speed = 0;
                s.life = s.type == Debris
                    ? 60f : 0;
                s.timer = 0;
                if (s.type == Debris)
                {
                    s.node.flags = s.node.flags | Torching;
                    SimSound.Play(11, s.pos);
                }
            }
            s.timer -= dt;
            if (s.type == Debris && s.timer <= 0)
            {
                s.timer = 0.2f;
                // The cycle advances before indexing, so the first landed puff uses entry 1. A
                // full pass over the 8 entries takes 1.6 seconds at 0.2 s each.
                s.cycle = (s.cycle + 1) & 7;
                WorldFx.SpawnPuff(
                    s.pos + Vector3.up * LandedPuffY[s.cycle],
                    LandedPuffClass[s.cycle]);
            }
            // Still burning: keep resting without moving.
            if (s.life > 0)
                return false;
            if (s.type == Debris)
                DebrisExpired(s);
            Kill(s);
            return false;
        }

        /// <summary>Burnt-out debris may set its tile alight or open a new
        /// mission there, then counts its end.</summary>
        private static void DebrisExpired(Slot s)
        {
            // Runs only for burning Debris at the end of its 60 seconds. It acts only on a
            // burnable tile that is not already burning.
            int x = SimSpace.TileX(s.pos), y = SimSpace.TileY(s.pos);
            int tier = MissionSystem.Tier;
            if (!FireSystem.IsTileBurning(x, y)
                && FireSystem.IsTileBurnable(x, y))
            {
                MissionRecord cause = MissionSystem.Find(s.eventId);
                // The branch depends on whether the debris's mission exists and whether bit 0 of
                // its type is set.
                if (cause == null || (cause.type & 1) == 0)
                {
                    // The chance grows with mission tier. For example, tier 2 gives
                    // MsvcRand.Next(6) == 0. A new building-fire mission is created only if
                    // nothing is burning nearby. Otherwise the tile is ignited under the debris's
                    // own event id.
                    if (MsvcRand.Next(8 - tier) == 0
                        && !FireSystem.IsBurningNearby(x, y))
                        MissionSystem.Create(x, y, MissionType.BuildingFire);
                }
                else if (MsvcRand.Next(8 - tier) == 0)
                    FireSystem.Ignite(x, y, s.eventId, 0);
            }
            // Raised for every expired burning piece, whether or not a fire started.
            MissionSystem.Raise(MissionEvent.DebrisOut, s.eventId, 1,
                false);
        }

        // ---- Ray march and collision ----

        private static void Move(Slot s, float dt)
        {
            // A near-zero step skips collision entirely but still syncs the node position.
            Vector3 from = s.pos;
            Vector3 to = from + s.dir * s.speed * dt;
            if ((to - from).sqrMagnitude < 1e-10f)
            {
                s.node.position = s.pos;
                return;
            }

            // Collide kills the slot on any result 2, so a slot still live here had result 0 (free
            // path) or 1 (bounce).
            int hit = Collide(s, from, to);
            if (!s.live)
                return;
            // A bounce does not advance the position: the slot stays at its start with a reflected
            // direction and less speed.
            if (hit == 1)
            {
                s.speed *= Bounce;
                if (s.speed > 20f)
                    SimSound.Play(22, s.pos);
            }
            else
                s.pos = to;

            // Debris and tear gas stay on the surface.
            if (s.type == Debris || s.type == InertDebris
                || s.type == TearGas)
            {
                // Ground-bound types are lifted to the surface after the move so they never sink
                // below it.
                float gh = SimSpace.SurfaceHeight(s.pos, out _);
                if (s.pos.y < gh)
                    s.pos.y = gh;
            }
            s.node.position = s.pos;
        }

        /// <summary>Interaction mode a hit by this emitter class causes,
        /// -1 for none.</summary>
        private static int InteractModeOf(int cls)
        {
            // Checked in priority order. Missile and UfoLaser give 3, Gun 7, PersonGun 19, TearGas
            // 14, both debris types 0, water types 4 (TouchMode) and Spark 15.
            if ((cls & Incendiary) != 0)
                return 3;
            if ((cls & (1 << 2)) != 0)
                return 7;
            if ((cls & (1 << 14)) != 0)
                return 19;
            if ((cls & (1 << 3)) != 0)
                return 14;
            if ((cls & ((1 << 4) | (1 << 10))) != 0)
                return 0;
            if ((cls & Water) != 0)
                return 4;
            if ((cls & (1 << 9)) != 0)
                return 15;
            return -1;
        }

        private static int Collide(Slot s, Vector3 from, Vector3 to)
        {
            // Returns 0 for no hit, 1 for a bounce with the slot still live, or 2 with the slot
            // killed.
            int mode = InteractModeOf(s.cls);

            // People and vehicles on the tiles of both ends.
            if ((s.cls & ((1 << 8) | (1 << 11))) == 0)
            {
                // Class bits 8 and 11 skip people and vehicles, so lasers pass through them. Only
                // the start and end tiles of the step are searched.
                int x0 = SimSpace.TileX(from), y0 = SimSpace.TileY(from);
                int x1 = SimSpace.TileX(to), y1 = SimSpace.TileY(to);
                if (HitDynamic(s, mode, from, to, x0, y0))
                    return 2;
                if ((x0 != x1 || y0 != y1)
                        && HitDynamic(s, mode, from, to, x1, y1))
                    return 2;
            }

            // Static scene geometry.
            Vector3 w0 = SimSpace.ToWorld(from), wd = SimSpace.ToWorld(to) - w0;
            // The step is converted to world space and cast as a ray of its own length, so only
            // colliders along this step count.
            float wlen = wd.magnitude;
            if (wlen > 1e-6f
                && TryStaticHit(w0, wd / wlen, wlen, out RaycastHit rh))
            {
                Vector3 hitPos = SimSpace.FromWorld(rh.point);
                Vector3 normal = SimSpace.DirectionFromWorld(rh.normal)
                    .normalized;
                return HitStatic(s, hitPos, normal, building: true);
            }

            // Terrain surface.
            float ground = SimSpace.SurfaceHeight(to, out bool land);
            // Terrain counts as hit within 4 units above the surface height at the step's end.
            if (to.y < ground + 4)
            {
                Vector3 g = new Vector3(to.x, ground, to.z);
                int wx = SimSpace.TileX(g), wy = SimSpace.TileY(g);
                // On land or water tiles the emitter ends here. BoatSpray and Spark classes
                // instead pass with result 0 and live on.
                if (land || SimSpace.IsWater(wx, wy))
                {
                    if ((s.cls & ((1 << 7) | (1 << 8) | (1 << 9))) != 0)
                        return 0;
                    WorldFx.SpawnPuff(g, 8);
                    if ((s.cls & (1 << 7)) == 0)
                        SimSound.Play(15, g);
                    if (s.type == Debris)
                        MissionSystem.Raise(MissionEvent.DebrisFell,
                            s.eventId, 1, false);
                    Kill(s);
                    return 2;
                }
                // Otherwise bouncers reflect off a flat surface only when moving down and are held
                // at or above ground height.
                if ((s.cls & Bouncers) != 0)
                {
                    if (s.dir.y < 0)
                        s.dir = Vector3.Reflect(s.dir, Vector3.up);
                    s.pos.y = Mathf.Max(s.pos.y, ground);
                    return 1;
                }
                // Non-bouncers on other surfaces are handled as a ground impact, with no debris
                // thrown.
                return HitStatic(s, g, Vector3.up, false);
            }
            return 0;
        }

        /// <summary>
        /// Tests every node on one tile against the step. Several nodes can be hit in one step
        /// unless the class dies on hit.
        /// </summary>
        private static bool HitDynamic(Slot s, int mode, Vector3 from,
                                       Vector3 to, int tx, int ty)
        {
            List<SimNode> ls = SimNodes.OnTile(tx, ty);
            for (int j = ls.Count - 1; j >= 0; j--)
            {
                SimNode n = ls[j];
                // Nodes skipped are the slot's own debris node, the spawning owner, and nodes with
                // no-hit flags.
                if (n == s.node || n == s.owner
                        || (n.flags & NoHitFlags) != 0)
                    continue;
                float radius = n.radius;
                // Burning debris is easier to touch.
                if (mode == TouchMode
                    && (n.flags & Torching) != 0)
                    radius += 15;
                // The sphere is centred at half the node's height. For TouchMode against burning
                // debris the radius grows by 15, so radius 3 becomes 18.
                if (SegmentHitsSphere(from, to,
                        n.position + Vector3.up * (n.height * 0.5f), radius))
                {
                    // Incendiary hits spawn a fire column. Gun hits play one sound for people and
                    // another for other nodes.
                    if ((s.cls & Incendiary) != 0)
                    {
                        WorldFx.SpawnColumn(n.position, 2, s.eventId);
                        SimSound.Play(7, n.position);
                    }
                    else if ((s.cls & ((1 << 2) | (1 << 14))) != 0)
                    {
                        SimSound.Play((n.flags & PersonFlag) != 0
                            ? 8 : 16,
                            n.position);
                        WorldFx.SpawnColumn(n.position, int.MinValue + 1,
                            s.eventId);
                    }
                    // The interaction runs for every class, even when the mode is -1.
                    SimNodes.Interact(mode, s.node, n, s.eventId, 0);
                    // Missile, Gun and PersonGun stop at their first hit. Other classes keep
                    // testing the remaining nodes.
                    if ((s.cls & DieOnHit) != 0)
                    {
                        Kill(s);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Projects the centre onto the segment and clamps to its ends. For example, a=(0,0,0),
        /// b=(10,0,0), c=(5,3,0) and r=4 give t=0.5 and a closest point (5,0,0), so the squared
        /// distance is 9 ≤ 16, which is a hit.
        /// </summary>
        private static bool SegmentHitsSphere(Vector3 a, Vector3 b,
                                               Vector3 c, float r)
        {
            Vector3 d = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(c - a, d)
                    / Mathf.Max(d.sqrMagnitude, 1e-6f));
            return (a + d * t - c).sqrMagnitude <= r * r;
        }

        /// <summary>
        /// Shared buffer. RaycastNonAlloc stores at most 16 hits, so hits beyond that are not seen.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];


        /// <summary>
        /// Casts against all layers, ignoring triggers. The results come unordered, so the loop
        /// keeps the nearest accepted hit.
        /// </summary>
        private static bool TryStaticHit(Vector3 origin, Vector3 dir,
                                         float len, out RaycastHit best)
        {
            best = default;
            int n = Physics.RaycastNonAlloc(origin, dir, hits, len, -1,
                QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            XTER xter = SimSpace.Xter;
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || hits[i].distance >= nearest)
                    continue;
                // The XTER and everything under it is never hit.
                if (xter != null && c.transform.IsChildOf(xter.transform))
                    continue;
                // Moving bodies, character controllers and the player
                // are not static geometry.
                if (c.attachedRigidbody != null || c is CharacterController
                    || c.CompareTag("Player"))
                    continue;
                nearest = hits[i].distance;
                best = hits[i];
            }
            return nearest < float.PositiveInfinity;
        }

        /// <summary>Impact on a building or the ground: bounce, fire,
        /// water or explosion by the emitter's class.</summary>
        private static int HitStatic(Slot s, Vector3 at, Vector3 normal,
                                     bool building)
        {
            // Returns 1 after a bounce with the slot still live, and 2 with the slot killed for
            // every other class.
            int wx = SimSpace.TileX(at), wy = SimSpace.TileY(at);

            // A bounce reflects only when moving into the surface, so a slot already moving away
            // keeps its direction.
            if ((s.cls & Bouncers) != 0)
            {
                if (Vector3.Dot(s.dir, normal) < 0)
                    s.dir = Vector3.Reflect(s.dir, normal);
                return 1;
            }

            // Incendiary impact on a fresh burnable tile: a missile ignites it directly and raises
            // MissileFire, while a laser opens a building-fire mission unless fire is near.
            if ((s.cls & Incendiary) != 0)
            {
                if (FireSystem.IsTileBurnable(wx, wy)
                    && !FireSystem.IsTileBurning(wx, wy))
                {
                    if (s.type == Missile)
                    {
                        FireSystem.Ignite(wx, wy, s.eventId, 0);
                        MissionSystem.Raise(MissionEvent.MissileFire, -1, 1, false);
                    }
                    else if (!FireSystem.IsBurningNearby(wx, wy))
                    {
                        // The new mission's id replaces the slot's event id, so the column and
                        // thrown debris below belong to that mission.
                        s.eventId = MissionSystem.Create(wx, wy, MissionType.BuildingFire);
                    }
                    WorldFx.SpawnColumn(at, 4, s.eventId);
                    SimSound.Play(7, at);
                    if (building)
                        ThrowDebris(at, wx, wy, s.eventId, 100f, 75f, 12f);
                    Kill(s);
                    return 2;
                }
                // An incendiary hit on a tile that is not ignitable or already burning, with
                // building value 203, flags a pending meltdown at the hit point.
                if (SimSpace.Building(wx, wy) == 203)
                {
                    FireSystem.MeltdownPending = true;
                    Meltdown.Origin = at;
                }
                WorldFx.SpawnColumn(at, 4, s.eventId);
                SimSound.Play(7, at);
                Kill(s);
                return 2;
            }

            // Water impact: the puff kind depends on remaining life. The douse amount is life for
            // Cannon and life/4 for Drip, so a drip with 3.2 seconds left douses 0.8.
            if (s.type == Drip || s.type == Cannon)
            {
                WorldFx.SpawnPuff(at, s.life < 2f
                    ? 8 : 9);
                FireSystem.Douse(wx, wy, at,
                    s.type == Drip ? s.life / 4 : s.life);
                SimSound.Play(10, at);
                Kill(s);
                return 2;
            }

            // The remaining classes, Gun and PersonGun among them, end with column 0 and an impact
            // sound.
            WorldFx.SpawnColumn(at, 0, s.eventId);
            SimSound.Play(9, at);
            Kill(s);
            return 2;
        }

        /// <summary>Throws 3 or more debris pieces from a building tile,
        /// more and larger for taller buildings.</summary>
        public static void ThrowDebris(Vector3 at, int x, int y, int eventId,
                                       float speed, float pitchMin,
                                       float pitchSpread)
        {
            // Storey count comes from the tile's building, with a minimum of 1. The count is
            // MsvcRand.Next(h) + 3, so a one-storey building throws exactly 3 pieces if Next(1)
            // returns 0.
            int h = Mathf.Max(1, BuildingFlagTable.Storeys(
                SimSpace.Building(x, y)));
            int count = MsvcRand.Next(h) + 3;
            for (int i = 0; i < count; i++)
            {
                // Pitch varies in 0.1-degree steps. For example, pitchSpread 12 feeds
                // MsvcRand.Next(120)/10 into the angle added to pitchMin.
                float pitch = pitchMin
                        + MsvcRand.Next((int)(pitchSpread * 10)) / 10f;
                float heading = MsvcRand.Next(3600) / 10f;
                // Negative x rotation tilts forward upward by pitch, and the heading then spins it
                // around the vertical axis.
                Vector3 dir = Quaternion.Euler(0, heading, 0)
                        * (Quaternion.Euler(-pitch, 0, 0) * Vector3.forward);
                // Pieces have size h*2 and no owner. A full debris pool drops pieces silently
                // because the return value is ignored.
                Spawn(Debris, at, dir, h * 2, null, speed, eventId);
            }
        }

        // ---- Render ----

        public static void Draw()
        {
            // Missiles, tear gas, lasers and debris draw as models. Every other type is passed to
            // the particle visual, and nothing draws when no visual is set.
            IWorldFxVisual fx = WorldFx.Visual;
            // Model scale converts sim size into world units through WorldPerUnit.
            float scale = SimSpace.WorldPerUnit * 64f / 16f;
            foreach (Slot[] pool in Pools())
                for (int i = 0; i < pool.Length; i++)
                {
                    Slot s = pool[i];
                    if (!s.live)
                        continue;
                    if (s.type == Missile)
                    {
                        FxDraw.Model("MISSILE",
                            SimSpace.ToWorld(s.pos),
                            Quaternion.LookRotation(
                                SimSpace.DirectionToWorld(s.dir)),
                            scale);
                        continue;
                    }
                    if (s.type == TearGas)
                    {
                        FxDraw.Model("TEARGAS", SimSpace.ToWorld(s.pos),
                            Quaternion.identity, scale);
                        continue;
                    }
                    if (s.type == UfoLaser)
                    {
                        FxDraw.Model("LASER", SimSpace.ToWorld(s.pos),
                            Quaternion.identity, scale);
                        continue;
                    }
                    if (s.type == Debris || s.type == InertDebris)
                    {
                        // The model is picked by slot index and the orientation by seed. Both stay
                        // fixed for the slot's life, so the debris is not drawn tumbling.
                        FxDraw.Model(DebrisModels[i % 3],
                            SimSpace.ToWorld(s.pos),
                            Quaternion.Euler(s.seed % 360,
                                (s.seed >> 3) % 360, 0),
                            scale * Mathf.Max(1, s.size) * 0.5f);
                        continue;
                    }
                    // Particles receive the sim-space state directly.
                    fx?.Particle(s.type, s.pos, s.dir, s.speed, s.size, s.life,
                        s.seed);
                }
        }

        private static readonly string[] DebrisModels =
        {
            "DEBRIS1", "DEBRIS2", "DEBRIS3"
        };
        /// <summary>
        /// Per-cycle puff kind and height for landed burning debris. Both tables have 8 entries,
        /// matching the &amp; 7 wrap of cycle.
        /// </summary>
        private static readonly int[] LandedPuffClass =
        {
            5, 4, 10, 11, 11, 10, 2, 1
        };

        private static readonly float[] LandedPuffY =
        {
            0, 5, 5, 15, 10, 5, 10, 30
        };

        // ---- Save/load ----

        public static void SaveChunks(List<WorldSave.Chunk> chunks)
        {
            // Pool order is the save format: tear gas, debris, then
            // the empty rotor-wash slots.
            WriteSlots(chunks, "TGAS", tearGas, TearGasSlots);
            WriteSlots(chunks, "DBRS", debris, DebrisSlots);
            // Zero-filled placeholder chunks keep the record count of the save format.
            // RestoreFromSave takes and discards them.
            for (int i = 0; i < RotorWashSlots; i++)
                WorldSave.Add(chunks, "TRAJ", new byte[SlotSize]);
        }

        /// <summary>
        /// Writes one fixed-size chunk per slot, in pool order, so the slot index is the chunk
        /// index on reload. Missiles, tracers and lasers are not saved.
        /// </summary>
        private static void WriteSlots(List<WorldSave.Chunk> chunks,
                                       string tag, Slot[] pool, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Slot s = pool[i];
                var w = new ChunkWriter(SlotSize);
                if (s.live)
                {
                    // Bit 0 marks a live slot; ClassOf never uses it. A dead slot writes the
                    // writer's data with nothing set.
                    w.Int(0, s.cls | 1);
                    w.Fixed(4, s.life);
                    w.Fixed(8, s.timer);
                    w.Fixed(12, s.speed);
                    int dx, dy, dz;
                    // Direction and position are stored as integer triples from
                    // OriginalSpace.FromSim, and the tile coordinates are stored beside them.
                    OriginalSpace.FromSim(s.dir, out dx, out dy, out dz);
                    w.Int(16, dx);
                    w.Int(20, dy);
                    w.Int(24, dz);
                    int px, py, pz;
                    OriginalSpace.FromSim(s.pos, out px, out py, out pz);
                    w.Int(28, px);
                    w.Int(32, py);
                    w.Int(36, pz);
                    w.Int(44, OriginalSpace.Tile(SimSpace.TileX(s.pos)));
                    w.Int(48, OriginalSpace.Tile(SimSpace.TileY(s.pos)));
                    w.Int(52, s.phase);
                    w.Int(56, s.cycle);
                    w.Int(64, s.eventId);
                    w.Int(68, s.size);
                }
                WorldSave.Add(chunks, tag,
                    w.Data);
            }
        }

        /// <summary>Restores the tear gas and debris pools; the rotor-wash
        /// series is read and discarded.</summary>
        public static void RestoreFromSave()
        {
            // Each Take is assumed to return the saved chunk series for its tag, or null when
            // there is none.
            ReadSlots(WorldSave.Take("TGAS"), tearGas);
            ReadSlots(WorldSave.Take("DBRS"), debris);
            WorldSave.Take("TRAJ");
        }


        /// <summary>Rebuilds live slots from saved chunks; the type follows
        /// from the saved class bits.</summary>
        private static void ReadSlots(List<byte[]> series, Slot[] pool)
        {
            // A missing series leaves the pool as it was. Only as many slots as both the pool and
            // the series hold are read.
            if (series == null)
                return;
            for (int i = 0; i < pool.Length && i < series.Count; i++)
            {
                ChunkReader r = new ChunkReader(series[i]);
                int cls = r.Int(0);
                // Chunks without the live bit are skipped and leave their slot untouched.
                if ((cls & 1) == 0)
                    continue;
                Slot s = pool[i];
                s.live = true;
                s.cls = cls & ~1;
                // Type is not saved, so it is rebuilt from the class. Bit 10 gives InertDebris,
                // bit 4 gives Debris and anything else gives TearGas. For this reason only these
                // pools can be restored.
                s.type = (s.cls & (1 << 10)) != 0
                    ? InertDebris
                    : (s.cls & (1 << 4)) != 0 ? Debris : TearGas;
                s.life = r.Fixed(4);
                s.timer = r.Fixed(8);
                s.speed = r.Fixed(12);
                s.dir = OriginalSpace.ToSim(r.Int(16), r.Int(20), r.Int(24));
                s.pos = OriginalSpace.ToSim(r.Int(28), r.Int(32), r.Int(36));
                s.phase = r.Int(52);
                s.cycle = r.Int(56);
                s.eventId = r.Int(64);
                s.size = r.Int(68);
                s.owner = null;
                SimNode n = s.node;
                n.position = s.pos;
                n.owner = s;
                n.interact = null;
                if (s.type == Debris || s.type == InertDebris)
                {
                    n.flags = DebrisNodeFlags;
                    // Landed burning debris gets its Torching flag back, so it can again be found
                    // and doused after loading.
                    if (s.type == Debris && s.phase == 1)
                        n.flags |= Torching;
                    n.radius = n.height = 3;
                    n.interact = (mode, src, ev, param) =>
                        DebrisTouched(s, mode, src);
                    SimNodes.Add(n);
                }
            }
        }
    }
}
