/*
 * Keeps a crowd of characters around the player on a 256-by-256 tile grid that wraps at its edges.
 * Each frame, Update turns the camera and the player (on foot or in the helicopter) into tile
 * positions and adds ambient characters along the spawn square's edges as the player moves. It
 * then runs a fixed 0.08-second tick at most twice per frame, and culling and voice assignment run
 * on every fifth tick. Characters join the people list only through Spawn and are taken off it in
 * Release, which between them keep the list, the per-tile census and the ambient count in step.
 * Nothing runs until OnCityLoaded has found the building and terrain maps and set ready. Mission
 * code reaches in through the hooks and the SpawnMission modes, and the save writes fixed 500-slot
 * chunks that RestoreFromSave reads back six frames after loading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRopter;
using VRopter.HelicopterControls;
using StarterAssets;
using VRopter.Missions;
using VRopter.Menus;
using VRopter.World;
using VRopter.World.Vehicles;

namespace VRopter.People
{
    /// <summary>
    /// The pedestrian population: spawns characters around the player as they
    /// move, ticks them every 0.08 seconds, culls ambient ones that fall out of
    /// range, and lends fourteen voice sources (eight for footsteps, six for
    /// dialogue) to the nearest characters. Also places mission characters and
    /// saves and restores the crowd.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class PedestrianSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// destroying an older instance does not wipe a newer one.
        /// </summary>
        public static PedestrianSystem Instance { get; private set; }

        /// <summary>The interval every character ticks at.</summary>
        public const float TickSeconds = 0.08f;
        /// <summary>
        /// Cull and UpdateVoices run on every fifth tick, which is every 0.4 seconds.
        /// </summary>
        const int DespawnEvery = 5;
        const int PeriodCapOriginal = 76;
        /// <summary>
        /// Chebyshev tile distance within which an existing crowd of the same building blocks
        /// another one.
        /// </summary>
        const int DedupeTiles = 5;
        const int FootstepSlots = 8;
        const int DialogueSlots = 6;
        /// <summary>
        /// Voice range in tiles: footstep slots are dropped at a Manhattan distance of 3 from the
        /// camera tile, and the falloff reaches three grid tiles in world units.
        /// </summary>
        const float AudibleTiles = 3f;
        const int SurfaceHits = 8;
        /// <summary>
        /// Tile coordinates wrap modulo this width in Delta, Index and the tiles array.
        /// </summary>
        const int Wrap = 256;

        XBLD xbld;
        XTER xter;
        /// <summary>
        /// Every character in spawn order; CarriedBy walks it backwards to give the newest first.
        /// </summary>
        readonly List<Person> people = new List<Person>();
        /// <summary>
        /// Scratch copy that passes iterate instead of people, so Remove and Spawn calls made
        /// during a pass do not change the list being enumerated, since a List changed under
        /// foreach throws.
        /// </summary>
        readonly List<Person> ticking = new List<Person>();
        /// <summary>
        /// The spatial census: one list per wrapped tile, 65536 in all, each created on first use
        /// in MoveTile and emptied through Release.
        /// </summary>
        readonly List<Person>[] tiles = new List<Person>[Wrap * Wrap];
        PeopleRandom rng;
        /// <summary>
        /// Frame time accumulated but not yet spent on ticks.
        /// </summary>
        float clock;
        /// <summary>
        /// int.MinValue marks that nothing has been spawned yet, which makes the first
        /// SpawnAmbientEdge fill the whole square.
        /// </summary>
        int lastSpawnX = int.MinValue, lastSpawnY = int.MinValue;
        Vector2 viewForward = Vector2.right;
        /// <summary>
        /// Number of live characters spawned with state 0; it is compared against cap and periodCap
        /// and is never let below zero.
        /// </summary>
        int ambientCount;
        /// <summary>
        /// Set when the spawn square must be filled from scratch: at start, on city load and when
        /// the radius setting changes.
        /// </summary>
        bool fillPending = true;
        /// <summary>
        /// False until OnCityLoaded finds every dependency; while it is false, Update, the spawn
        /// entry points and PlacePeople do nothing.
        /// </summary>
        bool ready;

        /// <summary>
        /// cap limits ambient spawns, periodCap is the ambient count above which SpawnAmbientEdge
        /// stops, and radius is the half-side of the spawn square in tiles.
        /// </summary>
        int cap, periodCap, radius;
        /// <summary>
        /// playerX/Y anchor spawning, while viewX/Y (the camera's tile) anchor culling, the tick
        /// band and voices; both pairs store local z as X and local x as Y.
        /// </summary>
        int playerX, playerY, viewX, viewY;

        GameObject walker;
        ThirdPersonController walkerController;
        CharacterController walkerBody;
        int surfaceMask;
        /// <summary>
        /// The save always writes this many PERS chunks, and a restore reads at most this many.
        /// </summary>
        const int PersonSlots = 500;
        /// <summary>
        /// Slot number that CarrierFor resolves to the player's own avatar rather than to a
        /// character.
        /// </summary>
        const int PlayerSlot = 32_000;
        List<byte[]> pendingPeople, pendingAvatar, pendingStats;

        /// <summary>
        /// Runs once after a scene loads; in the menu it does nothing, and it adds the component
        /// only when none exists yet.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (GameFlow.InMenu) return;
            if (FindAnyObjectByType<PedestrianSystem>() == null)
                new GameObject("Pedestrians").AddComponent<PedestrianSystem>();
        }

        // ---------- the voices ----------

        readonly AudioSource[] voices = new AudioSource[FootstepSlots + DialogueSlots];
        /// <summary>
        /// Which character holds each voice source; slots 0 to 7 are footsteps, 8 to 13 are
        /// dialogue, and a null entry is free.
        /// </summary>
        readonly Person[] voiceOwners = new Person[FootstepSlots + DialogueSlots];
        /// <summary>
        /// Fixed buffer for TrySurface's ray, so at most eight hits are considered per cast.
        /// </summary>
        readonly RaycastHit[] surfaceHits = new RaycastHit[SurfaceHits];
        /// <summary>
        /// Caches IsWalkable's answer per collider, so the parent and tag checks run once for each
        /// collider.
        /// </summary>
        readonly Dictionary<Collider, bool> walkable = new Dictionary<Collider, bool>();
        readonly List<Vector2Int> fillOrder = new List<Vector2Int>();
        public Transform Grid { get; private set; }
        public PeopleBehaviors Behaviors { get; private set; }
        public int TickCounter { get; private set; }

        public bool PlayerOnFoot => walker != null && walker.activeInHierarchy
                                    && walkerController != null && !walkerController.inVehicle;
        public int Count => people.Count;

        // ---------- lifecycle ----------

        void Awake()
        {
            Instance = this;
            // Seeds the crowd's generator from the low 16 bits of the system tick count, so each
            // run draws differently.
            rng = new PeopleRandom(Environment.TickCount & 0xffff);
            // TrySurface tests every layer except 2 and 8; layer 2 is Unity's built-in Ignore
            // Raycast layer.
            surfaceMask = ~((1 << 2) | (1 << 8));
            // Fourteen child audio sources are made once and reused; none of them plays on its
            // own.
            for (int i = 0; i < voices.Length; i++)
            {
                var vob = new GameObject("Voice " + i);
                vob.transform.SetParent(transform, false);
                var src = vob.AddComponent<AudioSource>();
                src.playOnAwake = false;
                voices[i] = src;
            }
            GameEvents.OnCityLoaded += OnCityLoaded;
            PeopleSettings.Changed += OnSettingsChanged;
            // Applies the current settings once before any city is loaded; Grid is still null
            // here, so the default scale of 16 sets the falloff.
            OnSettingsChanged();
        }

        void OnDestroy()
        {
            GameEvents.OnCityLoaded -= OnCityLoaded;
            PeopleSettings.Changed -= OnSettingsChanged;
            if (Instance == this) Instance = null;
        }

        void OnSettingsChanged()
        {
            cap = PeopleSettings.Count;
            // proportion preserved from the original where the period cap was 76 at 55
            periodCap = Mathf.RoundToInt(cap * PeriodCapOriginal / 55f);
            int newRadius = PeopleSettings.RadiusFor(cap);
            if (newRadius != radius) fillPending = true; // radius changed: top up the square
            radius = newRadius;

            float gridScale = Grid != null ? Grid.lossyScale.x : 16f;
            // Voice falloff runs from 2 out to three tiles in world units; at a grid scale of 16
            // the far distance is 48.
            foreach (var v in voices) AudioFalloff.Apply(v, 2f, AudibleTiles * gridScale, SoundCategory.People);
            // the setting was turned down: take the furthest extras away now rather than
            // waiting for them to drift there
            for (int i = people.Count - 1; i >= 0 && ambientCount > cap; i--)
                if (i < people.Count && people[i].CountedAmbient) people[i].Remove();
        }

        /// <summary>
        /// Binds to the loaded city. If the building map, terrain, behaviours or animation data are
        /// missing, it returns with ready still false and the crowd stays idle until a later load
        /// event.
        /// </summary>
        void OnCityLoaded()
        {
            xbld = FindAnyObjectByType<XBLD>();
            xter = FindAnyObjectByType<XTER>();
            Behaviors = PeopleBehaviors.Shared;
            if (xbld == null || xter == null || Behaviors == null || PrivAnim.Shared == null) return;
            Grid = xbld.Grid;
            // The on-foot player is found by the Player tag; without it PlayerOnFoot stays false,
            // and only the helicopter can place the player.
            walker = GameObject.FindWithTag("Player");
            walkerController = walker != null ? walker.GetComponent<ThirdPersonController>() : null;
            walkerBody = walker != null ? walker.GetComponent<CharacterController>() : null;
            ready = true;
            fillPending = true;
            // Runs the settings again now that Grid exists, so the voice falloff uses the real
            // grid scale.
            OnSettingsChanged();
            MissionHooks.SpawnPersonHook = (cls, mode, x, y, id) =>
                SpawnMission(cls, mode, x, y, id, null) != null;
            MissionHooks.RiotCentroidHook = RiotCentroid;
            // Restore comes last, after the grid and hooks are in place.
            RestoreFromSave();
        }

        // ---------- the tick loop ----------

        void Update()
        {
            if (!ready) return;
            // Viewers update first, so this frame's spawning and ticking use the current player
            // and camera tiles.
            UpdateViewers();
            SpawnAmbientEdge();

            clock += Time.deltaTime;
            // At most two ticks per frame. A 0.3-second frame, for example, runs two ticks and
            // leaves 0.14, which the next check throws away.
            for (int steps = 0; clock >= TickSeconds && steps < 2; steps++)
            {
                clock -= TickSeconds;
                Tick();
            }
            if (clock > TickSeconds) clock = 0f; // an unchecked jump (a pause) loses the counter

            // The leftover fraction of a tick, from 0 to 1, is passed to each character's
            // ApplyTransform as the share of the way to the next tick.
            float alpha = Mathf.Clamp01(clock / TickSeconds);
            foreach (var p in people) p.ApplyTransform(alpha);
            // Voices follow their owners every frame, though ownership itself changes only every
            // fifth tick.
            for (int i = 0; i < voices.Length; i++)
                if (voiceOwners[i] != null)
                    voices[i].transform.position = voiceOwners[i].transform.position;
        }

        void Tick()
        {
            TickCounter++;
            // The cull runs before the snapshot is taken, so characters it removes are not ticked
            // this time.
            if (TickCounter % DespawnEvery == 0) Cull();
            ticking.Clear();
            ticking.AddRange(people);
            foreach (var p in ticking)
            {
                if (!p.Alive) continue;
                // A character is in the player band when it is within radius tiles of the camera
                // tile or when its attrs[31] is non-zero; the flag goes to the character's own
                // tick.
                bool inPlayerBand = p.Context.attrs[31] != 0
                                    || Chebyshev(p.TileX, p.TileY, viewX, viewY) <= radius;
                p.Tick(inPlayerBand);
            }
            if (TickCounter % DespawnEvery == 0)
            {
                // Voices are reassigned after the tick, on the same fifth ticks as the cull.
                UpdateVoices();
                PeopleEgg.Tick(rng);
            }
        }

        void Cull()
        {
            ticking.Clear();
            ticking.AddRange(people);
            foreach (var p in ticking)
            {
                // Characters that are neither ambient nor roof crew are never culled here.
                if (!p.Alive || !(p.Ambient || p.IsRoofCrew)) continue;
                // The cull line lies two tiles beyond the spawn square's radius, and it is
                // measured from the camera tile rather than the player tile.
                if (Chebyshev(p.TileX, p.TileY, viewX, viewY) > radius + 2) p.Remove();
            }
        }

        static int Delta(int a, int b)
        {
            // Gives the shortest signed difference on the wrapping grid, in -128..127: Delta(2,
            // 254) is 4 and Delta(254, 2) is -4.
            int d = (a - b) & 255;
            return d < 128 ? d : d - Wrap;
        }

        /// <summary>
        /// Square distance on the wrapped grid; it defines the tick band and the cull line.
        /// </summary>
        static int Chebyshev(int ax, int ay, int bx, int by)
            => Mathf.Max(Mathf.Abs(Delta(ax, bx)), Mathf.Abs(Delta(ay, by)));

        /// <summary>
        /// Diamond distance on the wrapped grid, used for voices and FindNearest.
        /// </summary>
        static int Manhattan(int ax, int ay, int bx, int by)
            => Mathf.Abs(Delta(ax, bx)) + Mathf.Abs(Delta(ay, by));

        // ---------- viewers ----------

        void UpdateViewers()
        {
            // When neither the walker nor a helicopter can be found, the player tile keeps its
            // last value.
            if (TryGetPlayerPoint(out var here, out _))
            {
                // Tile X comes from local z and tile Y from local x, matching CellCentre, which
                // builds points as (y, 0, x).
                playerX = Mathf.FloorToInt(here.z);
                playerY = Mathf.FloorToInt(here.x);
            }
            var cam = Camera.main;
            // Without a main camera, the view tile and heading keep their previous values.
            if (cam == null) return;
            var camLocal = Grid.InverseTransformPoint(cam.transform.position);
            viewX = Mathf.FloorToInt(camLocal.z);
            viewY = Mathf.FloorToInt(camLocal.x);
            var fwd = Grid.InverseTransformDirection(cam.transform.forward);
            var f2 = new Vector2(fwd.z, fwd.x);
            // The camera's forward is flattened to (tile X, tile Y) and replaced only when it has
            // a horizontal part, so a camera looking straight down keeps the last heading.
            if (f2.sqrMagnitude > 1e-6f) viewForward = f2.normalized;
        }

        /// <summary>The helicopter the player flies, if any.</summary>
        public bool TryGetPlayerHelicopter(out HelicopterControl heli)
        {
            // Null when no fleet exists or no helicopter is active.
            heli = HelicopterFleet.Instance != null ? HelicopterFleet.Instance.Active : null;
            return heli != null;
        }

        public bool TryGetPlayerPoint(out Vector3 local, out float speed)
        {
            local = default; speed = 0f;
            Vector3 world, vel;
            // Walking takes precedence over the helicopter, and the method returns false when
            // neither exists.
            if (PlayerOnFoot)
            {
                world = walker.transform.position;
                vel = walkerBody != null ? walkerBody.velocity : Vector3.zero;
            }
            else if (TryGetPlayerHelicopter(out var heli))
            {
                world = heli.transform.position;
                vel = heli.TryGetComponent<Rigidbody>(out var rb) ? rb.linearVelocity : Vector3.zero;
            }
            else return false;

            local = Grid.InverseTransformPoint(world);
            // Converts speed to distance per tick in character units. World speed over the grid
            // scale gives local units per second, and multiplying by UnitsPerTile and 0.08 gives
            // units per tick; at scale 16, 16 m/s is one tile per second before that step.
            speed = vel.magnitude / Grid.lossyScale.x * Person.UnitsPerTile * TickSeconds;
            return true;
        }

        /// <summary>
        /// Frees voices whose owner has died, and footstep voices whose owner is 3 or more tiles
        /// from the camera, telling each owner through Drop. It then hands free footstep slots to
        /// voiceless characters: rank 1 takes those on the camera's own tile and rank 2 those one
        /// tile away. A slot taken this way is lost only at distance 3, and the hand-out stops as
        /// soon as no footstep slot is free.
        /// </summary>
        void UpdateVoices()
        {
            for (int i = 0; i < voices.Length; i++)
            {
                var owner = voiceOwners[i];
                if (owner == null) continue;
                if (!owner.Alive || (i < FootstepSlots && Manhattan(owner.TileX, owner.TileY, viewX, viewY) >= AudibleTiles))
                    Drop(i);
            }
            // a character that comes back into earshot takes whatever slot is free, nearest first
            for (int rank = 1; rank <= (int)AudibleTiles - 1; rank++)
            foreach (var p in people)
            {
                // Skips characters whose voiceSlot already holds a slot.
                if (p.voiceSlot >= 0 || !p.Alive) continue;
                if (Manhattan(p.TileX, p.TileY, viewX, viewY) >= rank) continue;
                int slot = FreeSlot(0, FootstepSlots);
                if (slot < 0) return;
                voiceOwners[slot] = p;
                p.voiceSlot = slot;
            }
        }

        /// <summary>
        /// Returns the AudioSource behind a slot number from AcquireDialogueSlot or a voiceSlot.
        /// </summary>
        public AudioSource VoiceSource(int slot) => voices[slot];

        // dialogue slots belong to the characters that speak: taken until they finish or die
        public int AcquireDialogueSlot(Person p)
        {
            // Takes the first free slot from 8 to 13. When all are held, owners whose source has
            // stopped playing lose theirs, told through VoiceSlotLost, and the search runs again;
            // the result is -1 if every dialogue voice is still playing.
            int slot = FreeSlot(FootstepSlots, voices.Length);
            if (slot < 0)
                // a slot whose voice has stopped can be taken back
                for (int i = FootstepSlots; i < voices.Length; i++)
                    if (voiceOwners[i] != null && !voices[i].isPlaying) Drop(i);
            slot = FreeSlot(FootstepSlots, voices.Length);
            // The character's voiceSlot is left unchanged here, so the returned number is the only
            // record the caller gets.
            if (slot >= 0) voiceOwners[slot] = p;
            return slot;
        }

        int FreeSlot(int from, int to)
        {
            // Returns the first null owner in [from, to), or -1 when there is none.
            for (int i = from; i < to; i++) if (voiceOwners[i] == null) return i;
            return -1;
        }

        /// <summary>
        /// Stops and clears a slot without telling its owner; Release uses this when a character
        /// leaves.
        /// </summary>
        public void ReleaseVoiceSlot(int slot)
        {
            voices[slot].Stop();
            voices[slot].clip = null;
            voiceOwners[slot] = null;
        }

        /// <summary>
        /// Works like ReleaseVoiceSlot but then calls the previous owner's VoiceSlotLost.
        /// </summary>
        void Drop(int slot)
        {
            var owner = voiceOwners[slot];
            ReleaseVoiceSlot(slot);
            if (owner != null) owner.VoiceSlotLost();
        }

        /// <summary>
        /// A scripted character at a world position, set on the surface below it;
        /// null until the city is loaded.
        /// </summary>
        public Person SpawnScripted(int behaviourClass, int state, Vector3 world)
        {
            if (!ready) return null;
            var local = Grid.InverseTransformPoint(world);
            // If no surface lies below the point, the character is placed at the raw height.
            if (TrySurface(local, out float h)) local.y = h;
            // A state of 0 makes this character count as ambient, as it would through any other
            // Spawn.
            return Spawn(behaviourClass, state, local);
        }

        /// <summary>Takes away every living character in a script state.</summary>
        public void RemoveState(int state)
        {
            ticking.Clear();
            // Iterates a snapshot, because Remove changes people.
            ticking.AddRange(people);
            foreach (var p in ticking)
                if (p.Alive && p.Context.State == state) p.Remove();
        }

        // ---------- query ----------

        /// <summary>Every living character riding or standing on a carrier, newest first.</summary>
        public IEnumerable<Person> CarriedBy(ICarrier carrier)
        {
            // Walks from the end of people, newest first; as an iterator it reads the list only
            // while the caller enumerates.
            for (int i = people.Count - 1; i >= 0; i--)
            {
                var p = people[i];
                if (p.Alive && p.Carrier == carrier) yield return p;
            }
        }

        /// <summary>The living character riding or standing on the carrier, or null: the
        /// crowd's answer to "is anyone aboard".</summary>
        public Person RiderOf(ICarrier carrier)
        {
            // Gives the newest rider found, or null when there is none.
            foreach (var p in CarriedBy(carrier)) return p;
            return null;
        }

        /// <summary>Every living character in the square of tiles within r of a point.</summary>
        public IEnumerable<Person> PeopleNear(int x, int y, int r)
        {
            // Covers (2r + 1) squared tiles; coordinates wrap through Index, and each tile's list
            // is read from its end.
            for (int dx = -r; dx <= r; dx++)
                for (int dy = -r; dy <= r; dy++)
                {
                    var cell = tiles[Index(x + dx, y + dy)];
                    if (cell == null) continue;
                    for (int i = cell.Count - 1; i >= 0; i--)
                        if (cell[i].Alive) yield return cell[i];
                }
        }

        /// <summary>Read access to the whole lot.</summary>
        public IReadOnlyList<Person> People => people;

        /// <summary>A uniform draw below a bound from the population's own generator.</summary>
        public int RandMod(int bound) => rng.Next(bound);

        /// <summary>
        /// Filled only by UfoAbductTick. Until then every plane is all zero, so each distance comes
        /// out 0 and IsSphereInView answers true.
        /// </summary>
        readonly Plane[] frustum = new Plane[6];

        /// <summary>
        /// True unless the sphere lies wholly outside one of the camera planes last
        /// taken by the abduction tick.
        /// </summary>
        public bool IsSphereInView(Vector3 local, float radiusUnits)
        {
            var world = Grid.TransformPoint(local);
            // Converts the radius from character units to world units: divided by UnitsPerTile to
            // get tiles, then multiplied by the grid scale.
            float r = radiusUnits / Person.UnitsPerTile * Grid.lossyScale.x;
            foreach (var plane in frustum)
                if (plane.GetDistanceToPoint(world) < -r) return false;
            return true;
        }

        /// <summary>
        /// Now and then offers about half the characters to an abduction towards the target,
        /// after taking the camera's planes.
        /// </summary>
        public void UfoAbductTick(System.Func<Vector3> target)
        {
            // Goes on with one chance in Divisor >> 2 per call, where Divisor comes from
            // PeopleRules.
            if (rng.Next(PeopleRules.Divisor >> 2) != 0) return;
            var cam = Camera.main;
            if (cam == null) return;
            // Refreshes the planes before making offers, so IsSphereInView answers against the
            // current camera from here on.
            GeometryUtility.CalculateFrustumPlanes(cam, frustum);
            abductees.Clear();
            // Uses its own snapshot list, separate from ticking, so an abduction that changes
            // people does not disturb this loop.
            abductees.AddRange(people);
            foreach (var p in abductees)
                if (rng.Next(2) == 0) p.TryAbductBy(target);
        }

        readonly List<Person> abductees = new List<Person>();

        /// <summary>True where a tile's building class suits a spawn mode; mode 0 takes
        /// any tile.</summary>
        public bool IsTileStandable(int mode, int x, int y)
        {
            // Mode 0 skips the map entirely, even off the city.
            if (mode == 0) return true;
            int item = TileBuilding(x, y);
            // Tiles off the map and outside the airport block read -1 and stand no one.
            if (item < 0) return false;
            // flagged buildings stand no one
            if ((BuildingFlagTable.Flags(item) & 1) != 0) return false;
            int c = PeopleRules.TileClass(item);
            // Modes 4 and 6, and every mode not listed, take classes 13, 11, 10, 12 and 7; mode 2
            // takes the same classes without 7, and modes 1 and 15 take only class 2.
            switch (mode)
            {
                case 1: return c == 2;
                case 3: return c == 7;
                case 4: case 6: return c == 13 || c == 11 || c == 10 || c == 12 || c == 7;
                case 5: return c == 7 || c == 2 || c == 5 || c == 4;
                case 2: return c == 13 || c == 11 || c == 10 || c == 12;
                case 15: return c == 2;
                default: return c == 13 || c == 11 || c == 10 || c == 12 || c == 7;
            }
        }

        /// <summary>
        /// Places a mission character for an event, by spawn mode, next to a tile or
        /// around a host vehicle; null when no spot is found.
        /// </summary>
        public Person SpawnMission(int behaviourClass, int mode, int x, int y, int eventId, HostCarrier host)
        {
            // Every path ends in a Spawn whose state is the mode, except riot agitators, which
            // spawn with state 0 and so count as ambient; mode 19, and modes 1 and 15 when they
            // have a host, place the character on the host.
            if (!ready) return null;
            switch (mode)
            {
                // Boat civilians and the bucket's rider ride their host like the dummies.
                case 1: case 15: if (host != null) goto case 19; break;
                // Only building tiles other than 183, 254 and 255 qualify, and sampling mode 2
                // allows a spot high on the building.
                case 2:
                    int building = TileBuilding(x, y);
                    if (building < 0 || building == 254 || building == 183 || building == 255) return null;
                    if (!SamplePosition(x, y, 2, out var roof)) return null;
                    return Finish(Spawn(behaviourClass, mode, roof), eventId);
                // Samples the same tile up to four times and takes the first free surface point. A
                // failed Spawn ends the attempt, and anger 7 also weights the agitator in
                // RiotCentroid.
                case 3: // riot agitators
                    for (int i = 0; i < 4; i++)
                    {
                        if (!IsTileStandable(3, x, y) || !SamplePosition(x, y, 1, out var at)) continue;
                        var p = Spawn(behaviourClass, 0, at);
                        if (p == null) return null;
                        p.Context.attrs[(int)PA.Makes_People_Angry] = 7;
                        p.SetBodyRadius(1.5f);
                        p.OwnerEvent = eventId;
                        if (!p.JoinRiot(p.Context)) p.ChangeState(PS.RIOT_MILLING_AROUND, eventId);
                        return p;
                    }
                    return null;
                // The start is the first standable tile of (x, y), (x+1, y), (x+1, y+1) and (x+2,
                // y+1); its index decides which way the far-tile search walks.
                case 4: // terrorist: a start tile and a far tile more than 16 tiles off
                case 6: // assassin
                {
                    int[] ox = { 0, 1, 1, 2 }, oy = { 0, 0, 1, 1 };
                    int sx = -1, sy = -1, dir = -1;
                    Vector3 at = default;
                    for (int i = 0; i < 4; i++)
                    {
                        int px = x + ox[i], py = y + oy[i];
                        if (!IsTileStandable(mode, px, py) || !SamplePosition(px, py, 1, out at)) continue;
                        sx = px; sy = py; dir = i;
                        break;
                    }
                    if (dir < 0) return null;
                    int fx = -1, fy = -1;
                    if (mode == 4)
                    {
                        var rec = MissionSystem.Find(eventId);
                        if (rec == null) return null;
                        int tx = rec.x, ty = rec.y;
                        // Walks back from the event record's tile for up to ten steps, lowering x
                        // for start indices 0 and 2 and y for 1 and 3, and stops if a coordinate
                        // goes negative. It accepts a tile more than 16 tiles away (plain
                        // Manhattan, without wrapping) that is standable: a record at (40, 40)
                        // with a start at (30, 30) passes at once, since 10 + 10 = 20.
                        for (int step = 0; step < 10 && tx >= 0 && ty >= 0; step++)
                        {
                            if (Mathf.Abs(tx - sx) + Mathf.Abs(ty - sy) > 16 && IsTileStandable(4, tx, ty))
                            { fx = tx; fy = ty; break; }
                            if ((dir & 1) == 0) tx--; else ty--;
                        }
                        if (fx < 0) return null;
                    }
                    var p = Finish(Spawn(behaviourClass, mode, at), eventId);
                    if (p == null) return null;
                    if (mode == 4)
                    {
                        // The terrorist raises codes 30 and 0 with the start and far tiles, while
                        // the assassin raises only code 0 with the start tile.
                        MissionSystem.RaiseCoords(30, eventId, sx, sy);
                        MissionSystem.RaiseCoords(0, eventId, fx, fy);
                        p.Context.attrs[35] = 0;
                    }
                    else
                    {
                        MissionSystem.RaiseCoords(0, eventId, sx, sy);
                        p.Context.attrs[34] = 100;
                    }
                    return p;
                }
                case 5:
                    break;
                case 19: // dummy: around the host vehicle, spread out within its radius
                    if (host == null) return null;
                    // Makes up to six tries on growing rings, from half the host radius to the
                    // full radius in steps of a tenth. Offsets come out in -(irr - 2)..irr - 1:
                    // irr 4 gives -2..3 character units, and irr 1 gives 0.
                    float baseRadius = host.radius * 0.5f;
                    var localCenter = host.Local;
                    Person made = null;
                    for (int i = 0; i < 6 && made == null; i++)
                    {
                        float rr = baseRadius + i * baseRadius / 5f;
                        int irr = Mathf.Max(1, (int)rr);
                        float offsetX = irr - rng.Next(Mathf.Max(1, 2 * irr - 2)) - 1;
                        float offsetZ = irr - rng.Next(Mathf.Max(1, 2 * irr - 2)) - 1;
                        Vector3 at = localCenter + new Vector3(offsetX, 0f, offsetZ) / Person.UnitsPerTile;
                        // A spot that is already taken moves on to the next, wider ring.
                        if (FindOverlap(null, at) != null) continue;
                        made = Spawn(behaviourClass, mode, at);
                        // The character rides the host at its offset, lifted 3 units.
                        if (made != null) made.AttachWithOffset(host, new Vector3(offsetX, 3f, offsetZ) / Person.UnitsPerTile);
                    }
                    if (made != null) made.OwnerEvent = eventId;
                    return made;
                default:
                    break;
            }
            // Modes 1 and 15 without a host, mode 5 and any unlisted mode take a free point
            // anywhere on the tile.
            if (!SamplePosition(x, y, 1, out var pos)) return null;
            return Finish(Spawn(behaviourClass, mode, pos), eventId);
        }

        /// <summary>
        /// A character on the surface at a point, when that surface lies within 5 units
        /// of the vehicle's height and nobody stands there.
        /// </summary>
        public Person SpawnCrewAt(int behaviourClass, int mode, Vector3 at, float vehicleHeight)
        {
            // The height gap is measured in character units, so the surface may lie at most 5
            // units above or below the vehicle.
            if (!ready || !TrySurface(at, out float h) || Mathf.Abs(h - vehicleHeight) * Person.UnitsPerTile > 5f) return null;
            at.y = h;
            if (FindOverlap(null, at) != null) return null;
            return Spawn(behaviourClass, mode, at);
        }

        static Person Finish(Person p, int eventId)
        {
            // Tags a character, which may be null, with the event that owns it.
            if (p != null) p.OwnerEvent = eventId;
            return p;
        }

        /// <summary>
        /// Finds the tile centre of the event's living characters, weighted by their anger
        /// attribute read as a signed 16-bit number, with integer division truncating the result.
        /// Two members at (10, 4) and (20, 4), both of weight 7, give (15, 4). It returns false
        /// with (-1, -1) when the weights sum to zero, including when no member is alive, and
        /// averages raw tile numbers without wrapping.
        /// </summary>
        public bool RiotCentroid(int eventId, out int x, out int y)
        {
            x = y = -1;
            long sx = 0, sy = 0, n = 0;
            foreach (var p in people)
            {
                if (!p.Alive || p.OwnerEvent != eventId) continue;
                int weight = (short)p.Context.attrs[(int)PA.Makes_People_Angry];
                sx += p.TileX * weight; sy += p.TileY * weight; n += weight;
            }
            if (n == 0) return false;
            x = (int)(sx / n); y = (int)(sy / n);
            return true;
        }

        // ---------- the save ----------

        public static void SaveChunks(List<WorldSave.Chunk> chunks)
        {
            // Works without an instance too: the stat chunk then reports zero people and all 500
            // person chunks are empty.
            var sys = Instance;
            // scripted characters first, then ambient ones, capped; the avatar's
            // links point at these slots
            var slots = new Dictionary<Person, int>();
            var alive = new List<Person>();
            if (sys != null)
            {
                foreach (var p in sys.people)
                    if (p.Alive && !p.CountedAmbient) alive.Add(p);
                foreach (var p in sys.people)
                    if (p.Alive && p.CountedAmbient) alive.Add(p);
                // Scripted characters were listed first, so the cut to 500 falls on ambient ones.
                if (alive.Count > PersonSlots) alive.RemoveRange(PersonSlots, alive.Count - PersonSlots);
                for (int i = 0; i < alive.Count; i++) slots[alive[i]] = i;
            }
            // The STAT chunk is 74 bytes: 12 at offset 0, then the scripted, ambient and total
            // counts at offsets 2, 4 and 38.
            var w = new ChunkWriter(74);
            w.Short(0, 12);
            int scripted = 0, ambient = 0;
            foreach (var p in alive) { if (p.CountedAmbient) ambient++; else scripted++; }
            w.Short(2, scripted);
            w.Short(4, ambient);
            w.Short(38, alive.Count);
            WorldSave.Add(chunks, "STAT", w.Data);
            // Exactly 500 PERS chunks are written in slot order; an unused slot carries only its
            // slot number at offset 302.
            for (int s = 0; s < PersonSlots; s++)
            {
                var e = new ChunkWriter(Person.PersonSize);
                if (s < alive.Count) alive[s].WriteSave(e, s, slots);
                else e.Short(302, s);
                WorldSave.Add(chunks, "PERS", e.Data);
            }
            var a = new ChunkWriter(580);
            // The AVAT chunk is added even when there is no player, as 580 unwritten bytes.
            PlayerPerson.Instance?.WriteSave(a, slots);
            WorldSave.Add(chunks, "AVAT", a.Data);
        }

        /// <summary>Resolves a saved carrier id: 100000 the helicopter body, 100001 its
        /// harness, 100002 the first boat, 100003 the train, 200000 plus a slot a
        /// character or the player.</summary>
        internal ICarrier CarrierFor(int id, Dictionary<int, Person> bySlot)
        {
            // h is null when no helicopter is active, and the body and harness carriers are then
            // asked with null.
            var h = HelicopterFleet.Instance != null && HelicopterFleet.Instance.Active != null ? HelicopterFleet.Instance.Active.Tools : null;
            if (id == 100000) return HeliBodyCarrier.For(h);
            if (id == 100001) return HarnessCarrier.For(h);
            if (id == 100002) return Boats.Pool[0].carrier;
            if (id == 100003) return global::VRopter.World.Vehicles.Train.Carrier;
            if (id >= 200000 && id < 300000)
            {
                // The slot is id minus 200000 read as a 16-bit number, so 232000 gives 32000, the
                // player slot, and 200007 gives slot 7, looked up among this restore's characters.
                int s = (short)(id - 200000);
                if (s == PlayerSlot) return PlayerPerson.Instance;
                return bySlot != null && bySlot.TryGetValue(s, out var got) ? got : null;
            }
            // Any other id, or a slot that was not restored, gives null.
            return null;
        }

        /// <summary>Takes the saved people out of the loaded game and restores them a few
        /// frames later.</summary>
        public void RestoreFromSave()
        {
            pendingStats = WorldSave.Take("STAT");
            pendingPeople = WorldSave.Take("PERS");
            pendingAvatar = WorldSave.Take("AVAT");
            // The coroutine starts only when person or avatar chunks exist.
            if (pendingPeople != null || pendingAvatar != null) StartCoroutine(RestoreAfterWorld());
        }

        System.Collections.IEnumerator RestoreAfterWorld()
        {
            // a few frames in, so the world is settled
            for (int i = 0; i < 6; i++) yield return null;
            // The pending lists are cleared before restoring, so a failed restore is logged once
            // and not retried.
            var personChunks = pendingPeople;
            var avatar = pendingAvatar;
            pendingPeople = pendingAvatar = null;
            try
            {
                PlacePeople(personChunks);
                // The avatar is read after PlacePeople, so the characters it may link to already
                // exist.
                if (avatar != null && avatar.Count > 0)
                    PlayerPerson.Instance?.ReadSave(new ChunkReader(avatar[0]), this);
            }
            catch (Exception e) { Debug.LogError("Saved game: could not restore the people: " + e); }
        }

        /// <summary>
        /// Replaces the whole crowd. Every current character is removed through a copy, since
        /// removal changes people. Each saved slot whose short at 322 is non-zero is then spawned
        /// with the archetype at 326 and the state at 328, reads the rest of its record and is
        /// indexed by slot. Carriers are bound in a second pass, once every slot exists, because a
        /// character can ride one saved in a later slot.
        /// </summary>
        void PlacePeople(List<byte[]> chunks)
        {
            if (chunks == null || !ready) return;
            foreach (var p in new List<Person>(people)) p.Remove();
            var bySlot = new Dictionary<int, Person>();
            var carried = new List<(Person, int)>();
            for (int s = 0; s < chunks.Count && s < PersonSlots; s++)
            {
                var r = new ChunkReader(chunks[s]);
                if (r.Short(322) == 0) continue;
                int archetype = r.Short(326);
                int state = r.Short(328);
                // The stored position is three ints at 460, 464 and 468, converted by
                // OriginalSpace.ToSim and divided by UnitsPerTile; it is not snapped to a surface.
                var at = OriginalSpace.ToSim(r.Int(460), r.Int(464), r.Int(468)) / Person.UnitsPerTile;
                var p = Spawn(archetype, state, at);
                if (p == null) continue;
                p.ReadSave(r);
                bySlot[s] = p;
                int carrierId = r.Int(416);
                if (carrierId != 0) carried.Add((p, carrierId));
            }
            foreach (var (p, id) in carried) p.BindCarrier(id, CarrierFor(id, bySlot));
        }

        // ---------- spawning ----------

        void SpawnAmbientEdge()
        {
            // Nothing spawns when the crowd is switched off or the ambient count is already past
            // periodCap.
            if (cap <= 0 || ambientCount > periodCap) return;
            // Movement is the Chebyshev step of the player's tile since the last spawn; the first
            // call counts as infinite, which forces a fill.
            int moved = lastSpawnX == int.MinValue ? int.MaxValue : Chebyshev(playerX, playerY, lastSpawnX, lastSpawnY);
            if (moved == 0) return;
            lastSpawnX = playerX;
            lastSpawnY = playerY;
            // A full fill is done on request or after a jump of more than radius tiles, where edge
            // strips alone would leave the inside empty.
            if (fillPending || moved > radius)
            {
                fillPending = false;
                FillSquare();
                return;
            }
            int r = radius;
            // Spreads the room left under cap over the square's perimeter: cap 55, 15 ambient and
            // radius 5 give (55 - 15) / 20 = 2 per tile.
            int perTile = Mathf.Max(1, (cap - ambientCount) / (4 * r));
            // The faced edge lies on the axis where the view heading is larger; a tie picks tile
            // X.
            bool alongX = Mathf.Abs(viewForward.x) >= Mathf.Abs(viewForward.y);
            int sign = alongX ? (viewForward.x >= 0f ? 1 : -1) : (viewForward.y >= 0f ? 1 : -1);
            // the edge the camera faces
            for (int i = 0; i < 2 * r; i++)
            {
                // The faced edge runs across 2r tiles, from -r to r - 1, at distance r in front of
                // the player.
                if (alongX) SpawnTile(playerX + sign * r, playerY - r + i, perTile);
                else SpawnTile(playerX - r + i, playerY + sign * r, perTile);
            }
            // then both side edges, from the front backwards
            for (int i = 0; i < r && ambientCount <= periodCap; i++)
            {
                // Side strips cover one tile on each side per step, from distance r in front back
                // to one tile ahead of the player, and stop once the ambient count passes
                // periodCap.
                if (alongX)
                {
                    SpawnTile(playerX + sign * (r - i), playerY - r, perTile);
                    SpawnTile(playerX + sign * (r - i), playerY + r, perTile);
                }
                else
                {
                    SpawnTile(playerX - r, playerY + sign * (r - i), perTile);
                    SpawnTile(playerX + r, playerY + sign * (r - i), perTile);
                }
            }
        }

        void FillSquare()
        {
            // Covers the 2r by 2r tiles from playerX - r to playerX + r - 1. A Fisher-Yates
            // shuffle orders them, so when cap runs out first the crowd is spread over the square
            // rather than packed into one corner.
            fillOrder.Clear();
            for (int dx = -radius; dx < radius; dx++)
                for (int dy = -radius; dy < radius; dy++)
                    fillOrder.Add(new Vector2Int(playerX + dx, playerY + dy));
            for (int i = fillOrder.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (fillOrder[i], fillOrder[j]) = (fillOrder[j], fillOrder[i]);
            }
            // Gives cap divided by the tile count, plus one: cap 55 over radius 5's 100 tiles
            // gives 1.
            int perTile = Mathf.Max(1, cap / fillOrder.Count + 1);
            foreach (var t in fillOrder)
            {
                if (ambientCount >= cap) return;
                SpawnTile(t.x, t.y, perTile);
            }
        }

        void SpawnTile(int x, int y, int perTile)
        {
            // Building crowds go first and are not limited by perTile; ambient spawns then stop at
            // perTile or at cap.
            SpawnAtBuilding(x, y);
            if (ambientCount >= cap) return;
            for (int i = 0; i < perTile && ambientCount < cap; i++)
                SpawnAmbient(x, y);
        }

        void SpawnAmbient(int x, int y)
        {
            // Water tiles, tiles of class -1 and tiles where the rules choose no class spawn
            // nothing; the tile class also picks the sampling mode.
            if (IsWater(x, y)) return;
            int c = TileClass(x, y);
            if (c == -1) return;
            int behaviourClass = PeopleRules.ChooseAmbientClass(c, rng);
            if (behaviourClass < 0) return;
            if (!SamplePosition(x, y, PeopleRules.PlacementMode(c), out var at)) return;
            Spawn(behaviourClass, 0, at);
        }

        /// <summary>
        /// The crowds of a few named buildings, spawned while none of a building's own
        /// crowd is still near it.
        /// </summary>
        void SpawnAtBuilding(int x, int y)
        {
            // Crowds are made only for items 209, 210, 215 and 219, and only when HasBuildingCrowd
            // finds none of the same item's crowd within 5 tiles.
            int item = TileBuilding(x, y);
            switch (item)
            {
                case 209: case 210:
                    if (HasBuildingCrowd(item, x, y)) break;
                    // Usually one; on one draw in Divisor >> 2, a group of 1 to 30.
                    int n = rng.Next(PeopleRules.Divisor >> 2) == 0 ? rng.Next(30) + 1 : 1;
                    // Fixed offsets from the footprint's centre in character units, applied
                    // through SpawnAtOffset.
                    var centre = item == 209 ? new Vector2(-31.333334f, 11.666666f) : new Vector2(-15f, 12.333334f);
                    for (int i = 0; i < n; i++)
                    {
                        var p = SpawnAtOffset(item == 209 ? PeopleRules.Paramedic : PeopleRules.Officer, item == 209 ? PS.PARAMEDIC_CREW : PS.POLICE_CREW, x, y, centre, -1);
                        if (p != null) p.Context.attrs[(int)PA.BuildingClass] = (ushort)item;
                    }
                    break;
                case 215 when !HasBuildingCrowd(item, x, y):
                    // Spawns a host with program 1205 and a clothes value from 0 to 9, then seven
                    // more with program 1206 that share one clothes value; all use state 0 and so
                    // count as ambient.
                    var host = SpawnAtOffset(4, 0, x, y, new Vector2(70f, -70f), 1205);
                    if (host != null) { host.Context.attrs[(int)PA.BuildingClass] = (ushort)item; host.SetClothes(rng.Next(10)); }
                    int poses = rng.Next(10);
                    var flock = new Vector2[] { new Vector2(20f, -70f), new Vector2(20f, -20f), new Vector2(70f, -20f),
                                                new Vector2(45f, -45f), new Vector2(-40f, -40f), new Vector2(40f, 40f), new Vector2(-40f, 40f) };
                    foreach (var off in flock)
                    {
                        var p = SpawnAtOffset(4, 0, x, y, off, 1206);
                        if (p == null) continue;
                        p.Context.attrs[(int)PA.BuildingClass] = (ushort)item;
                        p.SetClothes(poses);
                    }
                    break;
                case 219 when !HasBuildingCrowd(item, x, y):
                    // Behaviour class -1 is passed to Person.Create as it is, with program 1202.
                    var cop = SpawnAtOffset(-1, 0, x, y, new Vector2(8f, 32f), 1202);
                    if (cop != null) cop.Context.attrs[(int)PA.BuildingClass] = (ushort)item;
                    break;
            }
        }

        bool HasBuildingCrowd(int id, int x, int y)
        {
            // Scans the whole crowd linearly, matching the BuildingClass attribute set at spawn.
            foreach (var p in people)
                if (p.Alive && p.Context.attrs[(int)PA.BuildingClass] == id && Chebyshev(p.TileX, p.TileY, x, y) < DedupeTiles) return true;
            return false;
        }

        Person SpawnAtOffset(int behaviourClass, int state, int x, int y, Vector2 offset, int program)
        {
            // Offset x is negated into local x and offset y goes to local z, the same mapping
            // SamplePosition uses; a point with no surface or already taken gives null.
            var at = CellCentre(x, y, out _) + new Vector3(-offset.x, 0f, offset.y) / Person.UnitsPerTile;
            if (!TrySurface(at, out float h)) return null;
            at.y = h;
            if (FindOverlap(null, at) != null) return null;
            var p = Spawn(behaviourClass, state, at);
            // A program starts only for positive numbers, so -1 means none.
            if (p != null && program > 0) p.StartProgram(program);
            return p;
        }

        bool SamplePosition(int x, int y, int mode, out Vector3 at)
        {
            // Makes two random tries within the tile or building footprint, with halfSide = 32 ×
            // footprint size. Mode 0 puts the point on an edge, at 1 - halfSide or halfSide - 1 on
            // one axis, while other modes pick anywhere inside. For one tile, Next(62) gives
            // 0..61, so along spans 31 down to -30.
            var c = CellCentre(x, y, out int size);
            // Any positive building byte counts as a building for the height test.
            bool special = TileBuilding(x, y) > 0;
            int halfSide = size * 32;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int xa, ya;
                // This picks a point strictly inside the cell, in the range (-halfSide, halfSide).
                int along = halfSide - rng.Next(halfSide * 2 - 2) - 1;
                if (mode == 0)
                {
                    int edge = rng.Next(2) == 0 ? 1 - halfSide : halfSide - 1;
                    if (rng.Next(2) == 0) { xa = edge; ya = along; } else { xa = along; ya = edge; }
                }
                else
                {
                    xa = along;
                    ya = halfSide - rng.Next(halfSide * 2 - 2) - 1;
                }
                at = c + new Vector3(-xa, 0f, ya) / Person.UnitsPerTile;
                if (TrySurface(at, out float h))
                {
                    at.y = h;
                    if (FindOverlap(null, at) != null) continue;
                    // on a building, a spot well above the ground is never used
                    if (special && mode != 2 && (h - TerrainHeight(at)) * Person.UnitsPerTile > 10f) continue;
                    return true;
                }
            }
            at = default;
            return false;
        }

        /// <summary>The sim-space centre of the cell; a multi-tile building's
        /// centre is the middle of its whole footprint.</summary>
        Vector3 CellCentre(int x, int y, out int size)
        {
            size = 1;
            float px = x + 0.5f, py = y + 0.5f;
            if (xbld.TryGetBuildingAt(x, y, out var anchor))
            {
                size = PeopleRules.FootprintSize(xbld.bytes[anchor.x, anchor.y]);
                // The anchor is the footprint's highest corner, and the footprint extends toward
                // lower coordinates, as CellOccupancy counts it. A size-2 building anchored at
                // (10, 10) covers tiles 9..10, and its centre is 11 - 1 = 10.
                px = anchor.x + 1 - size * 0.5f;
                py = anchor.y + 1 - size * 0.5f;
            }
            // Returned as (y, 0, x), because local x holds tile Y and local z holds tile X.
            return new Vector3(py, 0f, px);
        }

        Person Spawn(int behaviourClass, int state, Vector3 at)
        {
            // The only place characters join people. Person.Create may refuse with null, and any
            // character spawned with state 0 counts as ambient whatever its source.
            var p = Person.Create(this, behaviourClass, state, at, rng);
            if (p == null) return null;
            people.Add(p);
            p.CountedAmbient = state == 0;
            if (p.CountedAmbient) ambientCount++;
            return p;
        }

        /// <summary>
        /// Undoes Spawn's bookkeeping: the character leaves people and its tile list, the ambient
        /// count drops without going below zero, and the slot in voiceSlot is freed without a
        /// VoiceSlotLost call.
        /// </summary>
        public void Release(Person p)
        {
            people.Remove(p);
            if (p.CountedAmbient) ambientCount = Mathf.Max(0, ambientCount - 1);
            tiles[Index(p.TileX, p.TileY)]?.Remove(p);
            if (p.voiceSlot >= 0) ReleaseVoiceSlot(p.voiceSlot);
        }

        /// <summary>
        /// Wraps both coordinates to 0..255, so Index(-1, 0) is 255 × 256 = 65280.
        /// </summary>
        static int Index(int x, int y) => (x & 255) * Wrap + (y & 255);

        // ---------- spatial census ----------

        public void MoveTile(Person p, int oldX, int oldY, int x, int y, bool registered)
        {
            // registered false means the character is not yet in any tile list, as on its first
            // placement; otherwise it leaves its old tile first.
            if (registered) tiles[Index(oldX, oldY)]?.Remove(p);
            int i = Index(x, y);
            (tiles[i] ?? (tiles[i] = new List<Person>(4))).Add(p);
        }

        public int CellOccupancy(int x, int y)
        {
            // For a building tile the count covers the whole footprint, from the anchor toward
            // lower coordinates, so every tile of one building reports the same total.
            if (!xbld.TryGetBuildingAt(x, y, out var anchor))
                return tiles[Index(x, y)]?.Count ?? 0;
            int size = PeopleRules.FootprintSize(xbld.bytes[anchor.x, anchor.y]);
            int n = 0;
            for (int dx = 0; dx < size; dx++)
                for (int dy = 0; dy < size; dy++)
                    n += tiles[Index(anchor.x - dx, anchor.y - dy)]?.Count ?? 0;
            return n;
        }

        /// <summary>
        /// The living character whose body box overlaps a point, or null.
        /// </summary>
        public Person FindOverlap(Person self, Vector3 at)
        {
            // Checks the point's tile and its eight neighbours with a box test on x and z. The
            // reach is the two body radii in tiles, and the vertical gap must be under 0.25 local
            // units. With no self the radius is 3, so against a body of 3 the reach is 6 /
            // UnitsPerTile tiles.
            int tx0 = Mathf.FloorToInt(at.z), ty0 = Mathf.FloorToInt(at.x);
            float selfRadius = self != null ? self.BodyRadius : 3f;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    var cell = tiles[Index(tx0 + dx, ty0 + dy)];
                    if (cell == null) continue;
                    foreach (var o in cell)
                    {
                        if (o == self || !o.Alive) continue;
                        float reach = (selfRadius + o.BodyRadius) / Person.UnitsPerTile;
                        var d = o.Local - at;
                        if (Mathf.Abs(d.x) < reach && Mathf.Abs(d.z) < reach && Mathf.Abs(d.y) < 0.25f) return o;
                    }
                }
            return null;
        }

        public Person FindNearest(Person self, Predicate<Person> match)
        {
            // Scans linearly by wrapped Manhattan distance, and the first of several equally near
            // matches wins; self must not be null, since its tile is read.
            Person best = null;
            int bestDist = int.MaxValue;
            foreach (var p in people)
            {
                if (p == self || !p.Alive || !match(p)) continue;
                int d = Manhattan(p.TileX, p.TileY, self.TileX, self.TileY);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        // ---------- map thresholds ----------

        /// <summary>The building byte at a tile; off the city map the airport block
        /// reads as 246 and anything else as -1.</summary>
        public int TileBuilding(int x, int y)
        {
            // The city map is 128 by 128; outside it, only the airport block has a building byte.
            if (x >= 0 && x < 128 && y >= 0 && y < 128) return xbld.bytes[x, y];
            if (!xbld.IsAirportBlockTile(x, y)) return -1;
            return 246;
        }

        public int TileClass(int x, int y) => PeopleRules.TileClass(TileBuilding(x, y));

        /// <summary>
        /// Ground types below 10 count as water.
        /// </summary>
        public bool IsWater(int x, int y) => xter.GroundTypeAt(x, y) < 10;

        /// <summary>
        /// The terrain's height under a point, or the point's own height where the
        /// terrain is not hit.
        /// </summary>
        public float TerrainHeight(Vector3 local)
        {
            var world = Grid.TransformPoint(local);
            if (xter.RaycastGround(world, out var hit)) return Grid.InverseTransformPoint(hit.point).y;
            return local.y;
        }

        /// <summary>
        /// The nearest walkable surface straight down from a point 60 units above it,
        /// ignoring the helicopter and the player. Local in, local out.
        /// </summary>
        public bool TrySurface(Vector3 local, out float height)
        {
            height = 0f;
            var world = Grid.TransformPoint(new Vector3(local.x, local.y + 60f, local.z));
            // The ray reaches 120 local units, converted to a world length through the grid, so
            // from its start 60 above the point it spans down to 60 below.
            float far = Grid.TransformVector(0f, 120f, 0f).magnitude;
            int n = Physics.RaycastNonAlloc(world, -Grid.up, surfaceHits, far, surfaceMask, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            // RaycastNonAlloc returns hits in no set order, so the nearest walkable hit is picked
            // by hand; hits beyond the eight-entry buffer are lost.
            for (int i = 0; i < n; i++)
            {
                var hit = surfaceHits[i];
                if (hit.distance >= best || !IsWalkable(hit.collider)) continue;
                best = hit.distance; height = Grid.InverseTransformPoint(hit.point).y;
            }
            return best < float.PositiveInfinity;
        }

        bool IsWalkable(Collider c)
        {
            if (walkable.TryGetValue(c, out var known)) return known;
            // A collider is unwalkable when it belongs to a helicopter, carries the Player tag or
            // is part of the walker; the answer is then cached for that collider.
            bool v = c.GetComponentInParent<HelicopterControl>() == null
                  && !c.CompareTag("Player")
                  && (walker == null || !c.transform.IsChildOf(walker.transform));
            walkable[c] = v;
            return v;
        }
    }
}
