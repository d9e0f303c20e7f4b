using System.Collections.Generic;
using UnityEngine;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.World;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The helicopters the pilot owns (Session.OwnedHelicopters, a bit per type index), parked on
    /// the airport when a city loads, and the active one the player flies, the one last boarded.
    /// Buying and selling go through Give and Remove; a saved game keeps each helicopter's place, fuel, hull and winch.
    /// </summary>
    public class HelicopterFleet : MonoBehaviour
    {
        public static HelicopterFleet Instance { get; private set; }

        const string ChunkTag = "HELI";
        const int ChunkSize = 52;
        /// <summary>Tiles out from the airport block that still count as near it.</summary>
        const int NearAirportTiles = 8;

        readonly List<HelicopterControl> helicopters = new();
        bool spawned;

        public HelicopterControl Active { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (GameFlow.InMenu || Instance != null) return;
            new GameObject("Helicopter Fleet").AddComponent<HelicopterFleet>();
        }

        void Awake()
        {
            Instance = this;
            GameEvents.OnCityLoaded += OnCityLoaded;
            // A pilot who owns none owns the starter before the city's systems start: Planes asks
            // then whether the Apache, which brings the UFO, is owned.
            HelicopterType starter = HelicopterCheats.Starter;
            if (Session.OwnedHelicopters == 0 && starter != null) Session.OwnedHelicopters = 1 << starter.typeIndex;
        }

        void OnDestroy()
        {
            GameEvents.OnCityLoaded -= OnCityLoaded;
            if (Instance == this) Instance = null;
        }

        /// <summary>Parks the owned helicopters, the saved ones where they were saved.</summary>
        void OnCityLoaded()
        {
            if (spawned) return;
            spawned = true;
            Restore(WorldSave.Take(ChunkTag));
            var config = HelicopterFleetConfig.Instance;
            HelicopterType starter = HelicopterCheats.Starter;
            for (int t = 0; t < 31; t++)
            {
                HelicopterType type = config.TypeAt(t);
                if (Owns(t) && type != null && Get(t) == null) Spawn(type);
            }
            if (Active == null) Active = (starter != null ? Get(starter.typeIndex) : null) ?? First();
        }

        HelicopterControl First() => helicopters.Count > 0 ? helicopters[0] : null;

        HelicopterControl Spawn(HelicopterType type)
        {
            var go = new GameObject(type.displayName);
            go.transform.position = ParkingSpot(helicopters.Count);
            var heli = go.AddComponent<HelicopterControl>();
            heli.Setup(type);
            helicopters.Add(heli);
            return heli;
        }

        /// <summary>The airport's 4x4 block, one tile per helicopter back from its far corner, on the ground.</summary>
        static Vector3 ParkingSpot(int index)
        {
            XBLD xbld = MissionWorld.Xbld;
            if (xbld == null) return Vector3.zero;
            Vector2Int end = Airport.FileToGrid(xbld.airportOrigin.x, xbld.airportOrigin.y);
            int x = end.x - index % 4, y = end.y - index / 4 % 4;
            XTER xter = MissionWorld.Xter;
            return MissionWorld.TileToWorld(x, y, xter != null ? xter.SurfaceHeightAt(x, y) : 0f);
        }

        public bool Owns(int type) => type >= 0 && type < 31 && (Session.OwnedHelicopters & (1 << type)) != 0;

        /// <summary>The owned helicopter of this type index, or null.</summary>
        public HelicopterControl Get(int type)
        {
            foreach (HelicopterControl heli in helicopters)
                if (heli != null && heli.type != null && heli.type.typeIndex == type) return heli;
            return null;
        }

        /// <summary>The owned helicopter nearest a world point, or null.</summary>
        public HelicopterControl Nearest(Vector3 world)
        {
            HelicopterControl nearest = null;
            float best = float.PositiveInfinity;
            foreach (HelicopterControl heli in helicopters)
            {
                float distance = heli != null ? Vector3.Distance(heli.transform.position, world) : float.PositiveInfinity;
                if (distance < best) (nearest, best) = (heli, distance);
            }
            return nearest;
        }

        /// <summary>The player boards one of the fleet's helicopters: it becomes the active one.</summary>
        public void Board(HelicopterControl heli)
        {
            if (heli != null && helicopters.Contains(heli)) Active = heli;
        }

        /// <summary>Adds a helicopter of the type to the fleet, parked on the airport, and marks it
        /// owned; the one already owned when there is one. Null without a type.</summary>
        public HelicopterControl Give(HelicopterType type)
        {
            if (type == null) return null;
            Session.OwnedHelicopters |= 1 << type.typeIndex;
            HelicopterControl heli = Get(type.typeIndex) ?? Spawn(type);
            if (Active == null) Active = heli;
            return heli;
        }

        /// <summary>Takes the helicopter of this type out of the fleet and clears its owned bit;
        /// another owned one becomes active if it was.</summary>
        public void Remove(int type)
        {
            Session.OwnedHelicopters &= ~(1 << type);
            HelicopterControl heli = Get(type);
            if (heli == null) return;
            helicopters.Remove(heli);
            if (Active == heli) Active = First();
            Destroy(heli.gameObject);
        }

        /// <summary>On the airport's block of tiles.</summary>
        public bool IsAtHangar(Vector3 world)
        {
            XBLD xbld = MissionWorld.Xbld;
            if (xbld == null) return false;
            MissionWorld.WorldToTile(world, out int x, out int y);
            return xbld.IsAirportBlockTile(x, y);
        }

        /// <summary>Within a few tiles of the airport's block.</summary>
        public bool IsNearAirport(Vector3 world)
        {
            XBLD xbld = MissionWorld.Xbld;
            if (xbld == null) return false;
            MissionWorld.WorldToTile(world, out int x, out int y);
            Vector2Int end = Airport.FileToGrid(xbld.airportOrigin.x, xbld.airportOrigin.y);
            return TilesOutside(end.x - x) <= NearAirportTiles && TilesOutside(end.y - y) <= NearAirportTiles;
        }

        // The block spans 0..3 tiles back from its far corner; the world repeats every 256 tiles,
        // as in XBLD.IsAirportBlockTile.
        static int TilesOutside(int back)
        {
            back = ((back + 128) & 255) - 128;
            return back < 0 ? -back : back > 3 ? back - 3 : 0;
        }

        /// <summary>One HELI chunk per helicopter: 0 type index, 4 active, 8 state, 12-20 position
        /// (original axes, fixed), 24 heading (fixed), 28 fuel (fixed), 32 hit points, 36 flight
        /// seconds, 40 winch cursor, 44 bucket stowed, 45 harness stowed, 48 water.</summary>
        public static void SaveChunks(List<WorldSave.Chunk> list)
        {
            if (Instance == null) return;
            foreach (HelicopterControl heli in Instance.helicopters)
            {
                if (heli == null || heli.model == null) continue;
                var w = new ChunkWriter(ChunkSize);
                HelicopterFlightModel m = heli.model;
                w.Int(0, heli.type.typeIndex);
                w.Byte(4, heli == Instance.Active ? 1 : 0);
                w.Int(8, (int)m.state);
                OriginalSpace.FromSim(SimSpace.FromWorld(heli.transform.position), out int x, out int y, out int z);
                w.Int(12, x);
                w.Int(16, y);
                w.Int(20, z);
                w.Fixed(24, m.heading);
                w.Fixed(28, m.fuel);
                w.Int(32, m.hitPoints);
                w.Int(36, Mathf.RoundToInt(m.flightSeconds));
                HelicopterTools tools = heli.Tools;
                w.Int(40, tools != null ? tools.cursor : 17);
                w.Byte(44, tools == null || tools.bucketStowed ? 1 : 0);
                w.Byte(45, tools == null || tools.harnessStowed ? 1 : 0);
                w.Int(48, tools != null ? tools.waterLoad : 0);
                WorldSave.Add(list, ChunkTag, w.Data);
            }
        }

        void Restore(List<byte[]> chunks)
        {
            if (chunks == null) return;
            var config = HelicopterFleetConfig.Instance;
            foreach (byte[] data in chunks)
            {
                var r = new ChunkReader(data);
                HelicopterType type = config.TypeAt(r.Int(0));
                // A helicopter sold or never owned in the saved session is not brought back.
                if (type == null || !Owns(type.typeIndex) || Get(type.typeIndex) != null) continue;
                HelicopterControl heli = Spawn(type);
                Vector3 world = SimSpace.ToWorld(OriginalSpace.ToSim(r.Int(12), r.Int(16), r.Int(20)));
                heli.Restore(world, r.Fixed(24), (HelicopterFlightModel.FlightState)r.Int(8));
                heli.model.fuel = Mathf.Clamp(r.Fixed(28), 0f, heli.model.MaxFuel);
                heli.model.hitPoints = Mathf.Clamp(r.Int(32), 0, type.maxDamage);
                heli.model.flightSeconds = r.Int(36);
                heli.Tools.RestoreWinch(r.Int(40), r.Byte(44) != 0, r.Byte(45) != 0, r.Int(48));
                if (r.Byte(4) != 0) Active = heli;
            }
        }
    }
}
