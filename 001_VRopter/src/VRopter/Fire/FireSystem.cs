using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Missions;
using VRopter.Menus;
using VRopter.People;
using VRopter.World;
using VRopter2K.MAX;

namespace VRopter.Fire
{
    /// <summary>
    /// The fire model. A burning building holds flames seated on its walls;
    /// each flame has hp/ttl and a climb step. When its ttl runs out a flame
    /// climbs a level, or, with no level left, burns out; the last flame of a
    /// building to burn out demolishes it. Every 0.5 s a flame damages nodes
    /// around it (mode 6, or 16 on demolition), and every 34.7 s (+4 per
    /// difficulty below 1) a flame may spread to an orthogonal tile.
    /// Extinguishing happens in Douse.
    /// </summary>
    public static class FireSystem
    {
        private const int FlameSize = 0xa0;
        private const int ObjectSize = 0xc;
        public const int MaxFlames = 140;

        // Defaults, overridden by fire.twk.
        public static float DousePoints = 37.3f;
        public static float TimeToLive = 190.3f;
        public static float SpreadInterval = 34.7f;
        public static float Radius = 43.9f;
        public static int DouseMult = 21;
        public static int SpreadProb = 224;

        public static int ActiveFlames { get; private set; }

        /// <summary>Set when the power plant burned out; Tick then triggers
        /// the meltdown.</summary>
        public static bool MeltdownPending;

        /// <summary>
        /// Below tier 1 the douse radius grows 8 per step; with the default 43.9 and tier 0 it is
        /// 51.9.
        /// </summary>
        public static float DouseRadius => Radius + (1 - Tier) * 8f;

        public sealed class Cell
        {
            public int ax, ay, size, building;
            public Vector3 origin;
            public float height;
            public bool burning;
        }

        public sealed class FireObject
        {
            public Cell cell;
            public int flames;
            public bool rescueSpawned;
        }

        public sealed class Flame
        {
            public bool live;
            public int side;
            public float ttl, hp, step;
            public Vector3 pos;
            public int steps;
            public int tx, ty;
            public FireObject obj;
            public float sweep;
            public int seed;
            public int eventId = -1;
        }

        private struct Seat
        {
            public int dx, dz;
            public int side, oneIn;
            public Seat(int dx, int dz, int side, int oneIn)
            { this.dx = dx; this.dz = dz; this.side = side; this.oneIn = oneIn; }
        }

        // Flame seats per footprint size (1 to 4); a seat with oneIn > 1 is
        // used with a chance of 1 in oneIn.
        private static readonly Seat[][] Seats =
        {
            new[] { new Seat(0, -16, 0, 10), new Seat(0, 16, 0, 1) },
            new[]
            {
                new Seat(-32, 48, 2, 1), new Seat(32, 48, 2, 10),
                new Seat(-32, -48, 4, 5), new Seat(32, -48, 4, 10),
                new Seat(-48, 32, 10, 7), new Seat(48, 32, 8, 10),
                new Seat(-48, -32, 10, 6), new Seat(48, -32, 8, 10),
            },
            new[]
            {
                new Seat(80, 64, 8, 1), new Seat(80, 0, 8, 10),
                new Seat(80, -64, 8, 3), new Seat(-80, 64, 10, 10),
                new Seat(-80, 0, 10, 4), new Seat(-80, -64, 10, 10),
                new Seat(64, 80, 2, 10), new Seat(0, 80, 2, 8),
                new Seat(-64, 80, 2, 10), new Seat(64, -80, 4, 9),
                new Seat(0, -80, 4, 3), new Seat(-64, -80, 4, 1),
            },
            new[]
            {
                new Seat(112, 96, 8, 1), new Seat(112, 32, 8, 3),
                new Seat(112, -32, 8, 1), new Seat(112, -96, 8, 5),
                new Seat(-112, 96, 10, 10), new Seat(-112, 32, 10, 7),
                new Seat(-112, -32, 10, 1), new Seat(-112, -96, 10, 7),
                new Seat(96, 112, 2, 8), new Seat(32, 112, 2, 10),
                new Seat(-32, 112, 2, 10), new Seat(-96, 112, 2, 4),
                new Seat(96, -112, 4, 10), new Seat(32, -112, 4, 6),
                new Seat(-32, -112, 4, 3), new Seat(-96, -112, 4, 1),
            },
        };

        // Orthogonal neighbours a flame may spread to.
        private static readonly int[,] Offsets = { { -1, 0 }, { 1, 0 }, { 0, -1 }, { 0, 1 } };

        private static readonly Flame[] flames = new Flame[MaxFlames];
        private static readonly FireObject[] objects = new FireObject[MaxFlames];
        private static readonly System.Collections.Generic.Dictionary<int, Cell> cells = new();
        private static readonly System.Collections.Generic.List<GameObject> remains = new();
        private static float spreadAccumulator;
        private static AudioSource loop;
        private static GameObject loopAnchor;
        private static bool loaded;

        static FireSystem()
        {
            for (int i = 0; i < MaxFlames; i++)
            {
                // A fixed seed per slot keeps each flame slot's visual variation the same across
                // frames.
                flames[i] = new Flame { seed = i * 31 + 7 };
                objects[i] = new FireObject();
            }
        }

        // ---------------- save: FIRE and CFID chunks, one per slot ----------------

        private static int SideToFile(int side) => side == 10 ? 16 : side;

        /// <summary>
        /// Inverse of SideToFile: side 10 is stored as 16 and every other side passes through, so a
        /// save round trip keeps the seat side.
        /// </summary>
        private static int SideFromFile(int bits) => bits == 16 ? 10 : bits;

        /// <summary>Writes one FIRE chunk per flame slot (flags bit 0 burning,
        /// the flame's tile in file coordinates) and one CFID chunk per fire
        /// object.</summary>
        public static void SaveChunks(System.Collections.Generic.List<WorldSave.Chunk> chunks)
        {
            // Maps each fire object to its slot index so a flame can store which object it belongs
            // to; objects and flames share the same 140 slots.
            var record = new System.Collections.Generic.Dictionary<FireObject, int>();
            for (int i = 0; i < MaxFlames; i++) record[objects[i]] = i;
            for (int i = 0; i < MaxFlames; i++)
            {
                var f = flames[i];
                var fc = new ChunkWriter(FlameSize);
                if (f.live && f.obj != null && f.obj.cell != null)
                {
                    fc.Int(0x0, SideToFile(f.side) | 1);
                    fc.Fixed(0x4, f.ttl);
                    fc.Fixed(0x8, f.hp);
                    fc.Fixed(0xc, f.step);
                    OriginalSpace.FromSim(f.pos - f.obj.cell.origin, out int xx, out int yy, out int zz);
                    fc.Int(0x10, xx); fc.Int(0x14, yy); fc.Int(0x18, zz);
                    // The relative position is written twice; restore reads only the copy at 0x3c.
                    fc.Int(0x3c, xx); fc.Int(0x40, yy); fc.Int(0x44, zz);
                    fc.Int(0x1c, f.steps);
                    fc.Fixed(0x88, f.sweep);
                    fc.Int(0x8c, OriginalSpace.Tile(f.tx));
                    fc.Int(0x90, OriginalSpace.Tile(f.ty));
                    fc.Int(0x94, -1);
                    // The object index written here is read back on restore to rebind the flame to
                    // the same FireObject slot.
                    fc.Int(0x98, record[f.obj]);
                    fc.Int(0x9c, f.eventId);
                }
                WorldSave.Add(chunks, "FIRE", fc.Data);
                var oc = new ChunkWriter(ObjectSize);
                var o = objects[i];
                // Every object slot is written, including unused ones, so CFID chunk i always
                // lines up with slot i.
                oc.Int(0x4, o.flames);
                oc.Int(0x8, o.rescueSpawned ? 1 : 0);
                WorldSave.Add(chunks, "CFID", oc.Data);
            }
        }

        /// <summary>Restores the flames from a save that has both chunk kinds;
        /// a save without them leaves the fire state untouched.</summary>
        public static void RestoreFromSave()
        {
            var flameChunks = WorldSave.Take("FIRE"); var objectChunks = WorldSave.Take("CFID");
            if (flameChunks == null || objectChunks == null) return;
            // Reset runs only once both chunk kinds are present, so a save lacking either keeps
            // the running fire state.
            Reset();
            // Each object's rescue flag comes back from its CFID chunk, so a crew already sent is not
            // sent again.
            for (int i = 0; i < MaxFlames && i < objectChunks.Count; i++)
                objects[i].rescueSpawned = new ChunkReader(objectChunks[i]).Int(0x8) != 0;
            for (int i = 0; i < MaxFlames && i < flameChunks.Count; i++)
            {
                var fc = new ChunkReader(flameChunks[i]);
                // Bit 0 of the first field marks a burning slot; an unset bit leaves the slot dead
                // after Reset, so empty FIRE chunks written for free slots restore as nothing.
                if ((fc.Int(0x0) & 1) == 0) continue;
                int x = OriginalSpace.Tile(fc.Int(0x8c));
                int y = OriginalSpace.Tile(fc.Int(0x90));
                int record = fc.Int(0x98);
                // A record outside 0..139 would index past the object array, so such a flame is
                // skipped.
                if (record < 0 || record >= MaxFlames) continue;
                var cell = CellAt(x, y);
                // A flame whose tile no longer resolves to a building cell is dropped rather than
                // restored without a cell.
                if (cell == null) continue;
                var obj = objects[record];
                // The cell is set from the flame, so several flames naming the same record all
                // bind that object to the last flame's cell.
                obj.cell = cell;
                var f = flames[i];
                f.live = true;
                // The side occupies the bits above bit 0; masking with 0x1e drops the burning flag
                // before mapping 16 back to side 10.
                f.side = SideFromFile(fc.Int(0x0) & 0x1e);
                f.ttl = fc.Fixed(0x4);
                f.hp = fc.Fixed(0x8);
                f.step = fc.Fixed(0xc);
                f.pos = cell.origin + OriginalSpace.ToSim(fc.Int(0x3c), fc.Int(0x40), fc.Int(0x44));
                f.steps = fc.Int(0x1c);
                f.tx = x; f.ty = y;
                f.sweep = fc.Fixed(0x88);
                f.obj = obj;
                f.eventId = fc.Int(0x9c);
                // Object flame counts and ActiveFlames are rebuilt by counting restored flames
                // rather than trusting the CFID counts.
                obj.flames++;
                cell.burning = true;
                ActiveFlames++;
            }
        }

        private static int Tier => MissionSystem.Tier;
        /// <summary>
        /// Tier adds at most a tiny amount here: 20 / 65536 per tier, about 0.0003 hp per tier
        /// level.
        /// </summary>
        private static float FullHp => DousePoints + Tier * 20 / 65536f;
        /// <summary>
        /// Lower tiers give longer-lived flames: tier 0 adds 20 s, tier 2 removes 20 s from
        /// TimeToLive.
        /// </summary>
        private static float FullTtl => TimeToLive + (1 - Tier) * 20f;

        public static void Install()
        {
            // The tweak file is read once per run; later Install calls only rewire the mission
            // hooks.
            if (!loaded)
            {
                loaded = true;
                var t = TweakFile.Load("fire.twk");
                DousePoints = t.Float("Fire Parms", 0, DousePoints);
                DouseMult = t.Int("Fire Parms", 1, DouseMult);
                TimeToLive = t.Float("Fire Parms", 2, TimeToLive);
                SpreadInterval = t.Float("Fire Parms", 3, SpreadInterval);
                SpreadProb = t.Int("Fire Parms", 4, SpreadProb);
                Radius = t.Float("Fire Parms", 5, Radius);
            }

            MissionHooks.IsTileBurnableHook = IsTileBurnable;
            MissionHooks.HasNearbyFireMissionHook = IsBurningNearby;
            // Mission-started fires pass flag 1, so Ignite also raises the money and point events.
            MissionHooks.StartBuildingFireHook = (x, y, id) => Ignite(x, y, id, 1);
        }

        public static void Reset()
        {
            foreach (var flame in flames) flame.live = false;
            foreach (var o in objects) { o.flames = 0; o.cell = null; }
            cells.Clear();
            foreach (var remain in remains)
                if (remain != null) Object.Destroy(remain);
            remains.Clear();
            ActiveFlames = 0;
            spreadAccumulator = 0;
            MeltdownPending = false;
            if (loop != null) Object.Destroy(loop.gameObject);
            loop = null;
        }

        // ---------------- cells ----------------

        private static int Key(int x, int y) => x * 128 + y;

        /// <summary>The building cell at a tile, cached per anchor tile: its
        /// footprint size, origin and height.</summary>
        public static Cell CellAt(int x, int y)
        {
            var xbld = SimSpace.Xbld;
            if (xbld == null || !SimSpace.OnMap(x, y) || !xbld.TryGetBuildingAt(x, y, out var anchor))
                return null;
            int key = Key(anchor.x, anchor.y);
            // A cached cell is reused only while the building byte at its anchor is unchanged, so
            // a rebuilt or replaced building gets a fresh cell.
            if (cells.TryGetValue(key, out var cell) && cell.building == xbld.bytes[anchor.x, anchor.y])
                return cell;
            var placement = xbld.placements[anchor.x, anchor.y];
            if (!placement.exists) return null;
            cell = new Cell
            {
                ax = anchor.x,
                ay = anchor.y,
                building = xbld.bytes[anchor.x, anchor.y],
            };
            // A footprint of 0 or less is treated as 1 so seats and climb steps stay valid.
            cell.size = Mathf.Max(1, PeopleRules.FootprintSize(cell.building));
            cell.origin = placement.localPosition * SimSpace.UnitsPerTile;
            var mesh = MAX.GetMesh(placement.model);
            // Without a mesh the building is taken as 32 units tall.
            cell.height = mesh != null ? mesh.bounds.max.y * placement.scale * (1f / SimSpace.WorldPerUnit) : 32f;
            cells[key] = cell;
            return cell;
        }

        public static bool IsTileBurnable(int x, int y)
        {
            if (!SimSpace.OnMap(x, y)) return false;
            int b = SimSpace.Building(x, y);
            // Building ids below 5 and from 29 to 0x6b never burn, nor do the five listed ids.
            if (b < 5 || (b >= 29 && b <= 0x6b)) return false;
            if (b is 222 or 209 or 210 or 211 or 246) return false;
            return true;
        }

        public static bool IsTileBurning(int x, int y)
        {
            var c = CellAt(x, y);
            return c != null && c.burning;
        }

        public static bool IsBurningNearby(int x, int y)
        {
            // Scans a 9 by 9 tile square centred on the tile.
            for (int dx = -4; dx <= 4; dx++)
                for (int dy = -4; dy <= 4; dy++)
                    if (IsTileBurning(x + dx, y + dy))
                        return true;
            return false;
        }

        // ---------------- ignition and flame management ----------------

        private static Vector3 OffsetToSim(int dx, int dz) => new(dz, 0, -dx);

        private static FireObject AllocObject()
        {
            // An object is free once its flame count is 0; the first free one is reused and its
            // rescue flag cleared.
            foreach (var o in objects)
                if (o.flames == 0)
                {
                    o.rescueSpawned = false;
                    o.cell = null;
                    return o;
                }
            return null;
        }

        /// <summary>
        /// Rejects burning or unburnable cells, allocates a fire object and
        /// binds its seat flames; if any flame bound, raises the fire start,
        /// and with flag bit 0 also raises the footprint-scaled money and points.
        /// </summary>
        public static bool Ignite(int x, int y, int eventId, int flags)
        {
            var cell = CellAt(x, y);
            // A cell already burning is refused, so one building never gets a second fire object.
            if (cell == null || cell.burning || !IsTileBurnable(x, y)) return false;
            var obj = AllocObject();
            if (obj == null) return false;
            obj.cell = cell;
            bool silent = (flags & 1) != 0;
            bool bound = false;
            // Footprint sizes above 4 use the size-4 seat table, and the oneIn roll picks which
            // optional seats get flames.
            foreach (var s in Seats[Mathf.Clamp(cell.size, 1, 4) - 1])
                if (s.oneIn <= 1 || MsvcRand.Next(s.oneIn) == 0)
                    bound |= Bind(obj, x, y, OffsetToSim(s.dx, s.dz), s.side, eventId, silent);
            if (bound)
            {
                MissionSystem.Raise(MissionEvent.BuildingLit, eventId, silent: silent);
                if (silent)
                {
                    MissionSystem.Raise(MissionEvent.AwardMoney, eventId,
                        cell.size * MissionTweaks.FireEndMoney, true);
                    MissionSystem.Raise(MissionEvent.AwardPoints, eventId,
                        cell.size * MissionTweaks.FireEndPoints, true);
                }
            }
            // True once an object was allocated, even if no flame could bind; such an object stays
            // at 0 flames and is free again.
            return true;
        }

        private static bool Bind(FireObject obj, int x, int y, Vector3 offset, int side, int eventId, bool silent)
        {
            // Flames and objects share the 140-slot limit; with every flame slot live a seat
            // simply gets no flame.
            if (ActiveFlames >= MaxFlames) return false;
            Flame flame = null;
            foreach (var f in flames)
                if (!f.live) { flame = f; break; }
            if (flame == null) return false;
            var cell = obj.cell;
            flame.live = true;
            flame.side = side;
            // The climb step splits the building height into one level per footprint unit; a
            // 3-wide building 96 tall climbs 32 per level, size 1 always 32.
            flame.step = cell.size < 2 ? 32f : cell.height / cell.size;
            // A flame climbs size - 1 times before burning out, so a size-1 building's flames burn
            // out on their first ttl expiry.
            flame.steps = cell.size - 1;
            flame.hp = FullHp;
            flame.ttl = FullTtl;
            flame.pos = SnapToWall(cell, cell.origin + offset);
            flame.tx = x; flame.ty = y;
            flame.obj = obj;
            flame.eventId = eventId;
            flame.sweep = 0.5f;
            obj.flames++;
            ActiveFlames++;
            cell.burning = true;
            MissionSystem.Raise(MissionEvent.FlameLit, eventId, silent: silent);
            return true;
        }

        /// <summary>The wall point in the seat's direction: a ray cast from
        /// outside the footprint toward its centre, ignoring rigidbodies and
        /// terrain. The seat itself when it lies on the centre, null when
        /// nothing is hit.</summary>
        private static Vector3? WallAt(Cell cell, Vector3 seat)
        {
            Vector3 mid = new(cell.origin.x, seat.y, cell.origin.z);
            Vector3 dir = seat - mid;
            dir.y = 0;
            // A seat on the footprint centre has no direction to cast from, so it is kept as
            // given.
            if (dir.sqrMagnitude < 1e-4f) return seat;
            // The ray starts one footprint width (size * 64) outward from the centre, 2 units up,
            // so it begins outside the walls.
            Vector3 from = SimSpace.ToWorld(mid + dir.normalized * (cell.size * SimSpace.UnitsPerTile) + Vector3.up * 2f);
            Vector3 to = SimSpace.ToWorld(mid + Vector3.up * 2f);
            var xter = SimSpace.Xter;
            var hits = Physics.RaycastAll(from, (to - from).normalized, (to - from).magnitude, ~0, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            Vector3 hit = default;
            foreach (var h in hits)
            {
                if (h.collider.attachedRigidbody != null) continue;
                if (xter != null && h.collider.transform.IsChildOf(xter.transform)) continue;
                if (h.distance < best) { best = h.distance; hit = h.point; }
            }
            if (best == float.PositiveInfinity) return null;
            var sim = SimSpace.FromWorld(hit);
            // The hit keeps the seat's height so the flame does not drop to wherever the ray
            // struck.
            sim.y = seat.y;
            return sim;
        }

        private static Vector3 SnapToWall(Cell cell, Vector3 seat) => WallAt(cell, seat) ?? seat;

        // ---------------- the per-frame update ----------------

        // A flame whose ttl runs out climbs a level, or burns out with no
        // level left; a burning flame sweeps for damage and may spread.
        public static void Tick(float dt)
        {
            // The meltdown is triggered on every tick while the flag stays set.
            if (MeltdownPending)
                Meltdown.Trigger();
            if (ActiveFlames <= 0)
            {
                UpdateLoop(null);
                return;
            }
            int tier = Tier;
            // The spread timer is shared by all flames and gains the tick once, so one interval
            // passes for the whole fire, and the burning flame that finds it crossed gets the
            // spread roll.
            spreadAccumulator += dt;
            Flame nearest = null;
            float nearestD = float.PositiveInfinity;
            Vector3 at = Camera.main != null ? SimSpace.FromWorld(Camera.main.transform.position) : Vector3.zero;
            foreach (var f in flames)
            {
                if (!f.live) continue;
                // above tier 1, a building with flag 4 summons its rescue
                // crew once when a flame is close to running out
                if (!f.obj.rescueSpawned && tier > 1
                    && f.ttl < (tier * 5 + 15) * 4f
                    && (BuildingFlagTable.Flags(SimSpace.Building(f.tx, f.ty)) & 4) != 0
                    && MissionSystem.Create(f.tx, f.ty, MissionType.RooftopRescue) >= 0)
                {
                    f.obj.rescueSpawned = true;
                }
                float dist = Octagon(f.pos - at);
                if (dist < nearestD) { nearestD = dist; nearest = f; }
                f.ttl -= dt;
                if (f.ttl <= 0)
                {
                    if (f.steps < 1)
                    {
                        BurnOut(f);
                        continue;
                    }
                    Vector3 up = f.pos + Vector3.up * f.step;
                    var wall = WallAt(f.obj.cell, up);
                    // When the next level has no wall or rises past the building top, steps drop
                    // to 0 and the flame burns out when ttl next expires; ttl stays at or below 0,
                    // so that is the following tick.
                    if (wall == null || up.y > f.obj.cell.origin.y + f.obj.cell.height)
                    {
                        f.steps = 0;
                        continue;
                    }
                    f.pos = wall.Value;
                    f.steps--;
                    // Each new level starts at full hp and ttl.
                    f.hp = FullHp;
                    f.ttl = FullTtl;
                }
                else
                {
                    f.sweep -= dt;
                    if (f.sweep <= 0)
                    {
                        f.sweep = 0.5f;
                        DamageSweep(f, 6);
                    }
                    if (spreadAccumulator > SpreadInterval + (1 - tier) * 4f)
                    {
                        spreadAccumulator = 0;
                        // The chance is 1 in SpreadProb + (1 - tier) * 10, so lower tiers spread
                        // less often; the default at tier 1 is 1 in 224.
                        if (MsvcRand.Next(SpreadProb + (1 - tier) * 10) == 0)
                            Spread(f);
                    }
                }
            }
            // The fire loop follows the nearest flame by octagonal distance and stops beyond 1920.
            UpdateLoop(nearest != null && nearestD < 1920f ? nearest : null);
        }

        // Octagonal distance in the ground plane: the larger axis plus half the smaller.
        private static float Octagon(Vector3 d)
        {
            float ax = Mathf.Abs(d.x), az = Mathf.Abs(d.z);
            // For an offset of 30 by 40 this gives 40 + 15 = 55.
            return ax <= az ? az + ax * 0.5f : ax + az * 0.5f;
        }

        private static void UpdateLoop(Flame nearest)
        {
            if (nearest == null) { if (loop != null) loop.Stop(); return; }
            if (loopAnchor == null) loopAnchor = new GameObject("FireLoop");
            loopAnchor.transform.position = SimSpace.ToWorld(nearest.pos);
            if (loop == null) loop = SimSound.Loop(13, loopAnchor);
            else if (!loop.isPlaying) loop.Play();
        }

        private static void RemoveFlame(Flame f)
        {
            f.live = false;
            f.obj.flames--;
            ActiveFlames--;
        }

        /// <summary>The flame reached the top and burns out; when it was the
        /// building's last flame, the fire ends and the building demolishes.</summary>
        private static void BurnOut(Flame f)
        {
            RemoveFlame(f);
            MissionSystem.Raise(MissionEvent.FlameOut, f.eventId);
            // Other flames of the building keep burning; only the last flame ends the fire and
            // demolishes it.
            if (f.obj.flames > 0) return;
            f.obj.cell.burning = false;
            MissionSystem.Raise(MissionEvent.BuildingBurned, f.eventId);
            RetargetPrimary(f);
            Demolish(f);
        }

        /// <summary>A primary target whose flames are gone hands the target
        /// to another flame of the same event that is still burning.</summary>
        private static void RetargetPrimary(Flame gone)
        {
            var primary = MissionSystem.Find(gone.eventId);
            // Retargeting happens only when the event's primary target sits on the tile of the
            // flame that went out.
            if (primary == null || primary.x != gone.tx || primary.y != gone.ty) return;
            foreach (var f in flames)
            {
                if (!f.live || f.eventId != gone.eventId) continue;
                MissionSystem.RaiseCoords(MissionEvent.WaveEnter, gone.eventId, f.tx, f.ty);
                return;
            }
        }

        private static void Spread(Flame f)
        {
            // The low two bits of the random value choose one of the four neighbour offsets.
            int k = MsvcRand.Next() & 3;
            int x = f.tx + Offsets[k, 0], y = f.ty + Offsets[k, 1];
            var cell = CellAt(x, y);
            if (cell == null || cell.burning) return;
            // A neighbour is refused while any live flame still belongs to its cell, even if the
            // cell is not marked burning.
            foreach (var o in flames)
                if (o.live && o.obj.cell == cell) return;
            // Spread fires pass flag 0, so no money or point events are raised for them.
            Ignite(x, y, f.eventId, 0);
        }

        // Damages the nodes on the building's tiles: within 10 in-plane of
        // the flame, or, in mode 16, everything below the flame's top.
        private static void DamageSweep(Flame f, int mode)
        {
            var cell = f.obj.cell;
            float top = f.pos.y + 30f;
            for (int dx = 0; dx < cell.size; dx++)
            {
                for (int dy = 0; dy < cell.size; dy++)
                {
                    // The building's tiles are taken as extending toward lower x and y from the
                    // anchor tile.
                    var list = SimNodes.OnTile(cell.ax - dx, cell.ay - dy);
                    // Walking the list backwards keeps the remaining indices valid if Interact
                    // removes a node from this tile's list.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var node = list[i];
                        if ((node.flags & 96) != 0) continue;
                        if (mode == Interaction.Destroyed)
                        {
                            if (node.position.y < top)
                                SimNodes.Interact(Interaction.Destroyed, null, node, f.eventId);
                            continue;
                        }
                        // the player's helicopter is spared
                        if (node.owner is HelicopterControl h && h == MissionWorld.Helicopter)
                            continue;
                        var d = node.position - f.pos;
                        // The box is 10 plus the node radius across, and from 15 below to 50 above
                        // the flame.
                        if (Mathf.Abs(d.x) >= 10f + node.radius || Mathf.Abs(d.z) >= 10f + node.radius
                            || d.y <= -15f || d.y >= 50f)
                            continue;
                        SimNodes.Interact(mode, null, node, f.eventId);
                    }
                }
            }
        }

        /// <summary>Water hit a burning cell this frame. Every flame of the
        /// cell gains 3 s of ttl until the first one within the douse radius;
        /// that one loses hp scaled by (5 - waterLife) / 5 and goes out
        /// below 0. A waterLife of 0 or less douses nothing.</summary>
        public static void Douse(int x, int y, Vector3 hit, float waterLife)
        {
            var cell = CellAt(x, y);
            if (cell == null || !cell.burning) return;
            float radius = DouseRadius;
            // Walking slots from the top down, every flame of the cell passed before the first one
            // in range gets 3 s of extra ttl; flames after it get none.
            for (int i = MaxFlames - 1; i >= 0; i--)
            {
                var f = flames[i];
                if (!f.live || f.obj.cell != cell) continue;
                f.ttl += 3;
                if (Mathf.Abs(f.pos.x - hit.x) >= radius || Mathf.Abs(f.pos.z - hit.z) >= radius)
                    continue;
                // A spent water hit returns here, after adding ttl but before any hp loss.
                if (waterLife <= 0) return;
                // With the default 21, tier 1 and waterLife 2, the loss is 21 * 3 / 5 = 12.6; a
                // waterLife of 5 or more does nothing.
                float douse = Mathf.Max(0f, (DouseMult + 3 * (1 - Tier)) * (5f - waterLife) / 5f);
                if (douse > 0) SimSound.Play(15, cell.origin);
                f.hp -= douse;
                // Only the first flame in range is dousing target; the method ends whether or not
                // it went out.
                if (f.hp >= 0) return;
                RemoveFlame(f);
                MissionSystem.Raise(MissionEvent.FlameDoused, f.eventId);
                if (f.obj.flames == 0)
                {
                    cell.burning = false;
                    MissionSystem.Raise(MissionEvent.BuildingSaved, f.eventId);
                    RetargetPrimary(f);
                }
                return;
            }
        }

        /// <summary>Removes the burned-out building. The power plant arms the
        /// meltdown. Buildings 6 to 12 leave a burnt tree and a puff; others
        /// damage what is inside, leave rubble sized to the footprint, vent a
        /// smoke column and throw 3 or more debris blobs upward.</summary>
        private static void Demolish(Flame f)
        {
            var cell = f.obj.cell;
            int b = SimSpace.Building(f.tx, f.ty);
            // The power plant only arms the meltdown here; the next Tick triggers it.
            if (b == 203)
            {
                MeltdownPending = true;
                Meltdown.Origin = cell.origin;
            }
            var xbld = SimSpace.Xbld;
            var origin = cell.origin;
            if (b >= 6 && b <= 12)
            {
                xbld.RemoveBuilding(cell.ax, cell.ay);
                Remains("BURNTREE", origin, 0);
                WorldFx.SpawnPuff(origin);
                cells.Remove(Key(cell.ax, cell.ay));
                return;
            }
            SimSound.Play(4, origin);
            float yaw = xbld.placements[cell.ax, cell.ay].yaw;
            // The demolition sweep runs before the building is removed, so nodes below the flame's
            // top 30 are still found on its tiles.
            DamageSweep(f, Interaction.Destroyed);
            xbld.RemoveBuilding(cell.ax, cell.ay);
            if (cell.size >= 1 && cell.size <= 4)
                Remains("GRUBBLE" + cell.size, origin, yaw);
            cells.Remove(Key(cell.ax, cell.ay));
            WorldFx.SpawnColumn(origin + Vector3.up * 32f, 4, f.eventId);
            // Debris count is 3 up to size + 2 blobs.
            int blobs = MsvcRand.Next(cell.size) + 3;
            Vector3 top = origin + Vector3.up * (48f);
            for (int i = 0; i < blobs; i++)
            {
                // pitch 65-85 degrees up, any yaw
                float pitch = (650 + MsvcRand.Next(200)) / 10f;
                float yawDeg = MsvcRand.Next(3600) / 10f;
                Vector3 dir = Quaternion.Euler(0, yawDeg, 0) * (Quaternion.Euler(-pitch, 0, 0) * Vector3.forward);
                Emitters.Spawn(Emitters.Debris, top, dir, cell.size * 2, null, MsvcRand.Next(100) + 50, f.eventId);
            }
        }

        private static void Remains(string model, Vector3 origin, float yaw)
        {
            // A missing model leaves no remains instead of failing.
            if (!MAX.objectsDict.ContainsKey(model)) return;
            var go = MAX.SpawnObjectWithMesh(model, -1);
            go.transform.SetPositionAndRotation(SimSpace.ToWorld(origin), Quaternion.Euler(0, yaw, 0));
            remains.Add(go);
        }

        // ---------------- visuals, queries ----------------

        /// <summary>The heli's height over the first flame of the cell beneath
        /// it within the douse radius, less the flame's hp; 0 means no such
        /// flame, and an exact 0 is returned as 1.</summary>
        public static float HeightOverFlames(Vector3 heli)
        {
            var cell = CellAt(SimSpace.TileX(heli), SimSpace.TileY(heli));
            if (cell == null || !cell.burning) return 0;
            float radius = DouseRadius;
            foreach (var f in flames)
            {
                if (!f.live || f.obj.cell != cell) continue;
                if (Mathf.Abs(f.pos.x - heli.x) >= radius || Mathf.Abs(f.pos.z - heli.z) >= radius) continue;
                float over = heli.y - f.hp - f.pos.y;
                // 0 already means no flame, so an exact 0 over is reported as 1 to stay
                // distinguishable.
                return over != 0 ? over : 1;
            }
            return 0;
        }

        public static void Draw()
        {
            var v = WorldFx.Visual;
            if (v == null) return;
            foreach (var f in flames)
                if (f.live)
                    v.Flame(f.pos, f.seed);
        }

        public static System.Collections.Generic.IEnumerable<Flame> LiveFlames()
        {
            foreach (var f in flames)
                if (f.live) yield return f;
        }
    }
}
