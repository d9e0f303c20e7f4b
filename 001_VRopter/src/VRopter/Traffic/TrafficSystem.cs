using System.Collections.Generic;
using UnityEngine;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.People;
using VRopter.World;

namespace VRopter.Traffic
{
	// The city's traffic. For a loaded city it builds the road graph, the pathfinder and the lane
	// network, starts the emergency dispatcher on them, and drives and draws the cars: ordinary
	// commuters in a band round the camera and the dispatcher's units. Each car follows the one
	// ahead of it in its lane, waits its turn at junctions and gives way to people in the road; a
	// car held up for long is stuck in a jam.
	public partial class TrafficSystem : MonoBehaviour
	{
		public static TrafficSystem Instance { get; private set; }

		// The rate of the original's traffic engine.
		public const float TickSeconds = 0.05f;

		// Speeds in tiles a second, and how fast they change.
		const float Cruise = 1f, EmergencyCruise = 1.5f, FastFactor = 1.5f;
		const float Acceleration = 1f, Braking = 2f;
		// A car pulled over moves this far toward the kerb, in tiles.
		const float PullOverOffset = 0.08f;
		// Half sizes in tiles of a car without a model.
		const float DefaultHalfLength = 0.15f, DefaultHalfWidth = 0.07f;
		// Places tried for cars each tick.
		const int SpawnsPerTick = 4;
		// How long a car pulls over for a police car, in seconds.
		const float YieldSeconds = 2f;
		// People on the road ahead of a unit run off for RunTicks and keep off for HoldTicks (0.08 s ticks).
		const int RunTicks = 12, HoldTicks = 40;
		const float SirenNear = 20f, SirenFar = 1500f;

		// Following, in tiles: how far ahead a driver looks; how far to either side of its line a
		// car counts as in its lane, the margin widening ahead as a lane bends through a corner
		// (a highway lane runs straight, its neighbour lane near); the gap kept to the car ahead.
		const float LookAhead = 1f, LaneHalf = 0.09f, LaneBend = 0.3f, HighwayLaneHalf = 0.15f, Gap = 0.06f;
		// Slower than this, in tiles a second, a car is held up.
		const float Crawl = 0.05f;
		// A driver this far from a junction's stop line, in tiles, asks to cross (and does not
		// while a car stands in its lane ahead, so as not to stop on the junction); a road waiting
		// this long, in seconds, is let onto the junction next.
		const float GateReach = 0.4f, GateTurn = 2.5f;
		// A car held up JamSeconds is stuck in a jam; it drives on once the way ahead has been
		// open JamRoom tiles for JamRestart seconds.
		const float JamSeconds = 20f, JamRestart = 2f, JamRoom = 0.25f;
		// The commuters drive within a band of tiles round the camera (chessboard): at least
		// MinBand tiles, wide enough to hold BandDensity of them a tile, and no more than PerRoad
		// a road tile of it. Past the margin they are taken away and come back after a respawn
		// wait, on the outer BandEdge rings.
		const int MinBand = 12, BandMargin = 2, BandEdge = 3;
		const float BandDensity = 0.4f, PerRoad = 0.6f;
		const float RespawnMin = 0.5f, RespawnMax = 2.5f;
		// Tiles kept clear round a new car.
		const float SpawnRoom = 0.45f;

		const int Size = TrafficNetwork.Size;

		public RoadGraph Graph { get; private set; }
		public RoadPathfinder Pathfinder { get; private set; }
		public TrafficNetwork Network { get; private set; }

		// Every car, the commuters' waiting slots (not alive, counting down respawnTimer) among them.
		public IReadOnlyList<TrafficCar> Cars => cars;

		TrafficModels models;
		XBLD xbld;
		bool ready;
		float clock;
		int commuters;
		readonly List<TrafficCar> cars = new List<TrafficCar>();
		readonly Dictionary<TrafficCar, (GameObject anchor, AudioSource source)> sirens =
			new Dictionary<TrafficCar, (GameObject, AudioSource)>();

		// Each frame's survey, per tile: the cars on it, the headings a wreck or a jam holds up,
		// and at a junction the roads on it or let onto it (bit 0 N-S, bit 1 E-W) and the driver
		// waiting there longest. A cell is read as empty until stamped with the current survey.
		readonly List<TrafficCar>[] onTile = new List<TrafficCar>[Size * Size];
		readonly byte[] blocked = new byte[Size * Size];
		readonly byte[] gateRoads = new byte[Size * Size];
		readonly TrafficCar[] gateFirst = new TrafficCar[Size * Size];
		readonly int[] stamp = new int[Size * Size];
		int survey = 1;

		// The band's centre, radius and road tiles, the frame it last jumped, after which the slots
		// refill it, and the commuters on the roads.
		Vector2Int band;
		int bandRadius, bandRoads;
		bool banded;
		int jumpFrame, driving;
		readonly Plane[] frustum = new Plane[6];
		bool viewed;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Install()
		{
			if (GameFlow.InMenu) return;
			if (FindAnyObjectByType<TrafficSystem>() == null)
				new GameObject("Traffic").AddComponent<TrafficSystem>();
		}

		void Awake()
		{
			Instance = this;
			GameEvents.OnCityLoaded += OnCityLoaded;
		}

		void OnDestroy()
		{
			GameEvents.OnCityLoaded -= OnCityLoaded;
			foreach (var car in cars) Unlist(car);
			if (Instance == this) Instance = null;
		}

		void OnCityLoaded()
		{
			xbld = FindAnyObjectByType<XBLD>();
			// Nothing runs without a city grid and its heights.
			if (xbld == null || xbld.altm == null || xbld.Grid == null) return;
			var graph = new RoadGraph(xbld, xbld.altm);
			var network = new TrafficNetwork(xbld, graph);
			network.Refresh();
			Graph = graph;
			Pathfinder = new RoadPathfinder(graph);
			Network = network;
			models = new TrafficModels(network.TileWorldSize);
			foreach (var car in cars) Unlist(car);
			cars.Clear();
			commuters = 0;
			banded = false;
			MissionVehicles.Reset();
			var dispatch = GetComponent<EmergencyDispatch>();
			if (dispatch == null) dispatch = gameObject.AddComponent<EmergencyDispatch>();
			dispatch.Init(xbld, this);
			ready = true;
			Restore(WorldSave.Take(ChunkTag));
		}

		// A fixed-rate gate: true once for every TickSeconds of dt added up. At most one tick is
		// held over, so a long frame does not queue a burst.
		public static bool OriginalTick(ref float tick, float dt)
		{
			tick += dt;
			if (tick < TickSeconds) return false;
			tick = Mathf.Min(tick - TickSeconds, TickSeconds);
			return true;
		}

		void Update()
		{
			if (!ready) return;
			Network.Refresh();
			float dt = Time.deltaTime;
			Survey();
			if (OriginalTick(ref clock, dt)) SpawnCommuters();
			for (int i = cars.Count - 1; i >= 0; i--)
				if (i < cars.Count && cars[i].alive) Drive(cars[i], dt);
			foreach (var siren in sirens)
				if (siren.Value.anchor != null) siren.Value.anchor.transform.position = siren.Key.worldPosition;
			Draw();
		}

		// --- the survey ---

		int Cell(Vector2Int t)
		{
			int i = Mathf.Clamp(t.x, 0, Size - 1) * Size + Mathf.Clamp(t.y, 0, Size - 1);
			if (stamp[i] != survey)
			{
				stamp[i] = survey;
				onTile[i]?.Clear();
				blocked[i] = gateRoads[i] = 0;
				gateFirst[i] = null;
			}
			return i;
		}

		void Note(TrafficCar car)
		{
			int i = Cell(car.MissionTile);
			(onTile[i] ??= new List<TrafficCar>()).Add(car);
		}

		void Survey()
		{
			survey++;
			speeders = criminals = driving = 0;
			foreach (var car in cars)
			{
				if (!car.alive) continue;
				car.yielding = false;
				if (car.kind == CarKind.Commuter) driving++;
				if (car.speeder && !car.speederReleased) speeders++;
				if (car.criminal && car.criminalState < 6) criminals++;
				Note(car);
				if (car.highway) continue;
				if (!car.Free && car.kind == CarKind.Commuter)
					blocked[Cell(car.tile)] |= (byte)((1 << car.dIn) | (1 << car.dOut));
				if (IsJunction(car.tile)) gateRoads[Cell(car.tile)] |= Road(car.dIn);
				else if (car.gateArrival >= 0f)
				{
					int j = Cell(car.gateJunction);
					if (car.ticket != 0) gateRoads[j] |= Road(car.dOut);
					else if (gateFirst[j] == null || Earlier(car, gateFirst[j])) gateFirst[j] = car;
				}
			}
			// The cars ahead of a unit with its siren on pull over and let it by.
			foreach (var unit in sirens.Keys)
			{
				var ahead = CarAhead(unit, out _);
				if (ahead != null && !ahead.Special) ahead.yielding = true;
			}
		}

		static byte Road(int heading) => (byte)(1 << (heading >> 1));

		static bool Earlier(TrafficCar a, TrafficCar b) =>
			a.gateArrival < b.gateArrival || a.gateArrival == b.gateArrival && a.gateCoin < b.gateCoin;

		bool IsJunction(Vector2Int t) =>
			TrafficNetwork.InCity(t.x, t.y) && TrafficNetwork.IsJunctionByte(Network.TileByte(t.x, t.y));

		static int Ring(Vector2Int a, Vector2Int b) => Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));

		// --- driving ---

		void Drive(TrafficCar car, float dt)
		{
			car.age += dt;
			if (car.forcedYield > 0f) car.forcedYield -= dt;
			if (car.stopRequest) { car.stopRequest = false; Halt(car, true); }
			if (!Incidents(car, dt)) return;
			float target = car.PulledOver || !car.Free ? 0f
				: (!car.highway && TrafficNetwork.IsFastByte(Network.TileByte(car.tile.x, car.tile.y)) ? car.fastCruise
				: car.cruise) * Pace(car);
			// An arrived unit brakes to a stop in the middle of its last tile.
			if (car.arrived) target = Mathf.Min(target, Mathf.Sqrt(2f * Braking * car.DistanceToStop));
			// It brakes to stop short of what is ahead: a car, a junction's stop line, people.
			float room = Room(car);
			if (room < float.PositiveInfinity) target = Mathf.Min(target, Mathf.Sqrt(2f * Braking * Mathf.Max(0f, room)));
			Wait(car, target, room, dt);
			car.speed = room <= 0f ? 0f
				: Mathf.MoveTowards(car.speed, target, (target > car.speed ? Acceleration : Braking) * dt);
			if (car.arrived && car.DistanceToStop <= 1e-3f) car.speed = 0f;
			car.curbOffset = Mathf.MoveTowards(car.curbOffset, car.PulledOver ? PullOverOffset : 0f, PullOverOffset * 2f * dt);
			if (car.speed > 0f && !car.Advance(Network, car.speed * dt))
			{
				Lose(car);
				return;
			}
			// The ground under the axles is looked up again each frame; the network caches it per tile.
			car.grounded = false;
			car.Evaluate(Network);
			Place(car);
		}

		// The room in tiles before the car must stand: behind the car ahead, at a junction's
		// stop line until it is let on, short of people in its lane.
		float Room(TrafficCar car)
		{
			var ahead = CarAhead(car, out float room);
			car.carBlocker = room < Gap ? ahead : null;
			if (!car.highway)
				room = Mathf.Min(room, PedestrianTraffic.RoomAhead(car.position, car.forward, car.halfLength, car.speed));
			return Mathf.Min(room, Gate(car, ahead != null && ahead.speed < Crawl));
		}

		// The nearest car ahead in the car's lane, and the gap to it; a unit passes cars pulled over
		// and units arrived at their scene.
		TrafficCar CarAhead(TrafficCar car, out float gap)
		{
			gap = float.PositiveInfinity;
			TrafficCar found = null;
			var t = car.MissionTile;
			for (int x = t.x - 1; x <= t.x + 1; x++)
				for (int y = t.y - 1; y <= t.y + 1; y++)
				{
					if (!TrafficNetwork.InCity(x, y)) continue;
					var list = onTile[Cell(new Vector2Int(x, y))];
					if (list == null) continue;
					foreach (var other in list)
					{
						if (other == car || !other.alive || other.highway != car.highway) continue;
						if (car.kind == CarKind.Emergency && (other.PulledOver || other.arrived)) continue;
						var d = other.position - car.position;
						float along = Vector2.Dot(d, car.forward);
						if (along <= 0f || along > LookAhead) continue;
						float side = Mathf.Abs(car.forward.x * d.y - car.forward.y * d.x);
						if (side > (car.highway ? HighwayLaneHalf : LaneHalf + along * LaneBend)) continue;
						// Oncoming cars are in the other lane; a car crossing in front is waited for.
						if (Vector2.Dot(other.forward, car.forward) < (car.highway ? 0.7f : -0.2f)) continue;
						float g = along - car.halfLength - other.halfLength - Gap;
						if (g < gap) { gap = g; found = other; }
					}
				}
			return found;
		}

		// A driver coming up to a junction asks for a ticket at the stop line and waits there
		// until its road is let on: the road of the driver waiting longest when the junction is
		// clear, and more of the road already on it until the other road has waited GateTurn.
		// Units carry a ticket always; speeders and fleeing criminals run the junction.
		float Gate(TrafficCar car, bool standing)
		{
			car.atGate = false;
			if (car.highway || car.ticket != 0 || RunsJunctions(car)) return float.PositiveInfinity;
			var next = car.NextTile(Network);
			if (next == car.tile || !IsJunction(next)) return float.PositiveInfinity;
			float line = car.Remaining - car.halfLength;
			if (line > GateReach) return float.PositiveInfinity;
			if (car.gateArrival < 0f || car.gateJunction != next)
			{
				car.gateArrival = Time.time;
				car.gateJunction = next;
				car.gateCoin = Random.value;
			}
			int j = Cell(next);
			byte road = Road(car.dOut);
			var first = gateFirst[j];
			bool firstHere = first == null || first == car || Road(first.dOut) == road;
			bool admit = gateRoads[j] == 0 ? firstHere
				: (gateRoads[j] & ~road) == 0 && (firstHere || Time.time - first.gateArrival < GateTurn);
			if (!admit || standing)
			{
				car.atGate = true;
				return line;
			}
			car.ticket = 1;
			gateRoads[j] |= road;
			return float.PositiveInfinity;
		}

		// Held up time and jams. A car waiting JamSeconds is stuck in a jam (the first of it is
		// logged), and moves on once the way ahead has been open a while; but a jam a live event
		// holds (the car's eventId) lasts until a police car comes to it.
		void Wait(TrafficCar car, float target, float room, float dt)
		{
			bool held = target < Crawl && car.Free && !car.PulledOver && !car.arrived;
			car.blockedTime = held ? car.blockedTime + dt : 0f;
			if (car.jammed)
			{
				if (car.eventId >= 0 && MissionSystem.Find(car.eventId) != null)
					car.jammed = !PoliceNear(car, 1);
				else if ((car.jamTimer = room > JamRoom ? car.jamTimer + dt : 0f) >= JamRestart)
					car.jammed = false;
			}
			else if (car.blockedTime > JamSeconds && car.kind == CarKind.Commuter && !car.speeder && !car.criminal)
			{
				car.jammed = true;
				car.jamTimer = car.blockedTime = 0f;
				if (car.carBlocker == null || !car.carBlocker.jammed) Debug.Log($"Traffic: a jam at {car.MissionTile}");
			}
		}

		// A car with no way on: a commuter waits to come back, a unit's car dies and the dispatcher
		// drops it.
		void Lose(TrafficCar car)
		{
			if (car.kind == CarKind.Emergency)
			{
				car.alive = false;
				car.speed = 0f;
				return;
			}
			Kill(car);
		}

		void Place(TrafficCar car)
		{
			var front = Network.ToWorld(car.FrontAxle, car.heightFront);
			var back = Network.ToWorld(car.BackAxle, car.heightBack);
			car.worldPosition = (front + back) * 0.5f;
			car.node.position = SimSpace.FromWorld(car.worldPosition);
			var along = front - back;
			if (along.sqrMagnitude < 1e-10f)
				along = Network.Grid.TransformDirection(TrafficNetwork.ToLocal(car.forward, 0f));
			if (along.sqrMagnitude < 1e-10f) return;
			car.rotation = Quaternion.LookRotation(along, Network.Grid.up);
			car.hasRotation = true;
		}

		void Draw()
		{
			models.BeginFrame();
			var scale = Vector3.one * (Network.TileWorldSize / 16f);
			foreach (var car in cars)
			{
				if (!car.alive || car.variant < 0 || !car.hasRotation) continue;
				var variant = models[car.variant];
				var at = car.worldPosition;
				var rotation = car.rotation;
				// A rolled car lies on its roof.
				if (car.rolled)
				{
					rotation *= Quaternion.Euler(0f, 0f, 180f);
					at += Network.Grid.up * (variant.body.max.y * scale.y);
				}
				models.Add(car.variant, Matrix4x4.TRS(at, rotation * variant.modelFix, scale));
			}
			var centre = Network.ToWorld(new Vector2(TrafficNetwork.Size * 0.5f, TrafficNetwork.Size * 0.5f), 0f);
			models.Draw(new Bounds(centre, Vector3.one * (Network.TileWorldSize * TrafficNetwork.Size * 2f)));
		}

		// --- cars ---

		TrafficCar NewCar(CarKind kind, int variant, string model)
		{
			var car = new TrafficCar { kind = kind, alive = true, variant = variant, model = model };
			car.halfLength = variant >= 0 ? models[variant].halfLength : DefaultHalfLength;
			car.halfWidth = variant >= 0 ? models[variant].halfWidth : DefaultHalfWidth;
			car.cruise = kind == CarKind.Emergency ? EmergencyCruise : Cruise * Random.Range(0.85f, 1.15f);
			car.fastCruise = car.cruise * FastFactor;
			car.node = new SimNode
			{
				owner = car, radius = car.halfLength * SimSpace.UnitsPerTile, height = CarHeight,
				interact = (mode, source, eventId, param) => Touched(car, source, mode, eventId, param)
			};
			return car;
		}

		// A placed car into the world: evaluated, placed, a node of the simulation.
		void Enlist(TrafficCar car)
		{
			car.Evaluate(Network);
			Place(car);
			Note(car);
			SimNodes.Add(car.node);
		}

		// Out of the world: no node, no mission vehicle, no siren.
		void Unlist(TrafficCar car)
		{
			SetSiren(car, null);
			if (car.node != null) SimNodes.Remove(car.node);
			MissionVehicles.Unregister(car);
		}

		// Taken away for good, a commuter's slot with it.
		void Remove(TrafficCar car)
		{
			Unlist(car);
			car.alive = false;
			if (cars.Remove(car) && car.kind != CarKind.Emergency) commuters--;
		}

		// A commuter gone from the world; its slot brings a new car after the respawn wait.
		void Kill(TrafficCar car)
		{
			Unlist(car);
			car.alive = false;
			car.speed = 0f;
			car.killedFrame = Time.frameCount;
			car.respawnTimer = Random.Range(RespawnMin, RespawnMax);
		}

		// Keeps TrafficSettings' number of commuter slots, taking away waiting slots and then the
		// ordinary cars when the number is turned down. A car outside the band round the camera
		// (see Reach; one a mission holds excepted), or one to go once out of sight, is killed. A
		// slot whose respawn wait is over brings a new car on the band's outer rings, or anywhere
		// in the band for a slot never filled or killed by the time the camera last jumped.
		void SpawnCommuters()
		{
			int wanted = Mathf.Max(0, TrafficSettings.CarCount);
			for (int pass = 0; pass < 2 && commuters > wanted; pass++)
				for (int i = cars.Count - 1; i >= 0 && commuters > wanted; i--)
					if (cars[i].kind != CarKind.Emergency && (pass == 0 ? !cars[i].alive : !cars[i].Special))
						Remove(cars[i]);
			for (; commuters < wanted; commuters++) cars.Add(new TrafficCar { kind = CarKind.Commuter });
			if (!models.HasCars) return;

			MissionWorld.CameraTile(out int cx, out int cy);
			var centre = new Vector2Int(cx, cy);
			int radius = Mathf.Max(MinBand, Mathf.CeilToInt(Mathf.Sqrt(wanted / BandDensity) * 0.5f));
			if (!banded || Ring(centre, band) > radius) jumpFrame = Time.frameCount;
			if (!banded || centre != band || radius != bandRadius) CountRoads(centre, radius);
			band = centre;
			bandRadius = radius;
			banded = true;
			var eye = Camera.main;
			viewed = eye != null;
			if (viewed) GeometryUtility.CalculateFrustumPlanes(eye, frustum);

			int tries = SpawnsPerTick;
			for (int i = 0; i < cars.Count; i++)
			{
				var car = cars[i];
				if (car.kind == CarKind.Emergency) continue;
				if (car.alive)
				{
					if (car.age > CullGrace && (car.eventId < 0 && Ring(car.MissionTile, band) > Reach(car)
					    || car.despawnOffscreen && !OnScreen(car)))
						Kill(car);
					continue;
				}
				if ((car.respawnTimer -= TickSeconds) > 0f || tries <= 0 || driving >= bandRoads * PerRoad) continue;
				tries--;
				var fresh = Spawn(car.killedFrame <= jumpFrame);
				if (fresh == null) car.respawnTimer = RespawnMin;
				else
				{
					cars[i] = fresh;
					driving++;
				}
			}
			RollSpeeder();
		}

		void CountRoads(Vector2Int centre, int radius)
		{
			bandRoads = 0;
			for (int x = centre.x - radius; x <= centre.x + radius; x++)
				for (int y = centre.y - radius; y <= centre.y + radius; y++)
					if (Network.ExitMask(x, y) != 0 || Network.IsHighwayBlock(x >> 1, y >> 1)) bandRoads++;
		}

		// How far from the band's centre a car may drive: a speeder or criminal on the run, for
		// the player to chase, twice as far as the others.
		int Reach(TrafficCar car) => (bandRadius + BandMargin) * (OnTheRun(car) ? 2 : 1);

		bool OnScreen(TrafficCar car) => viewed && GeometryUtility.TestPlanesAABB(frustum,
			new Bounds(car.worldPosition, Vector3.one * (car.halfLength * 2f * Network.TileWorldSize)));

		// A new commuter on a road tile (or highway block) of the band, with room round it (one
		// coming in on its outer rings may be a criminal); null when the tries found none.
		TrafficCar Spawn(bool anywhere)
		{
			for (int attempt = 0; attempt < 8; attempt++)
			{
				var car = SpawnAt(BandTile(anywhere));
				if (car == null) continue;
				if (!anywhere) RollCriminal(car);
				return car;
			}
			return null;
		}

		Vector2Int BandTile(bool anywhere)
		{
			if (anywhere)
				return band + new Vector2Int(Random.Range(-bandRadius, bandRadius + 1), Random.Range(-bandRadius, bandRadius + 1));
			int depth = bandRadius - Random.Range(0, BandEdge);
			int along = Random.Range(-depth, depth + 1);
			switch (Random.Range(0, 4))
			{
				case 0: return band + new Vector2Int(depth, along);
				case 1: return band + new Vector2Int(-depth, along);
				case 2: return band + new Vector2Int(along, depth);
				default: return band + new Vector2Int(along, -depth);
			}
		}

		TrafficCar SpawnAt(Vector2Int t)
		{
			if (!TrafficNetwork.InCity(t.x, t.y)) return null;
			var block = new Vector2Int(t.x >> 1, t.y >> 1);
			bool highway = Network.IsHighwayBlock(block.x, block.y);
			int mask = highway ? Network.BlockExitMask(block.x, block.y)
				: TrafficNetwork.IsSpawnByte(Network.TileByte(t.x, t.y)) ? Network.ExitMask(t.x, t.y) : 0;
			if (mask == 0) return null;
			int variant = models.RandomCar();
			if (variant < 0) return null;
			var car = NewCar(CarKind.Commuter, variant, null);
			int d = RandomBit(mask);
			// A car comes onto a junction only while no road is on it.
			bool junction = !highway && IsJunction(t);
			if (junction && gateRoads[Cell(t)] != 0) return null;
			if (!(highway ? car.PlaceHighway(Network, block, d, Random.Range(0, TrafficNetwork.HighwayLanes.Length))
			              : car.PlaceSurface(Network, t, d)))
				return null;
			car.Evaluate(Network);
			if (Crowded(car)) return null;
			if (junction) gateRoads[Cell(t)] |= Road(d);
			Enlist(car);
			return car;
		}

		static int RandomBit(int mask)
		{
			int pick = Random.Range(0, TrafficNetwork.CountBits(mask)), d = 0;
			for (; d < 4; d++)
				if ((mask & (1 << d)) != 0 && pick-- == 0) break;
			return d;
		}

		bool Crowded(TrafficCar car)
		{
			var t = car.MissionTile;
			for (int x = t.x - 1; x <= t.x + 1; x++)
				for (int y = t.y - 1; y <= t.y + 1; y++)
				{
					var list = TrafficNetwork.InCity(x, y) ? onTile[Cell(new Vector2Int(x, y))] : null;
					if (list == null) continue;
					foreach (var other in list)
						if (other.alive && other.highway == car.highway && (other.position - car.position).sqrMagnitude < SpawnRoom * SpawnRoom)
							return true;
				}
			return false;
		}

		// A dispatcher's unit placed in the middle of route[0], heading for route[1], with the route
		// set; null when it cannot be placed there.
		public TrafficCar SpawnEmergency(string model, List<RoadNode> route)
		{
			if (!ready || route == null || route.Count == 0 || route[0] == null) return null;
			var start = route[0].gridPosition;
			int d;
			if (route.Count > 1)
			{
				var step = route[1].gridPosition - start;
				d = TrafficNetwork.DirFromVector(new Vector2(step.x, step.y));
			}
			else
			{
				// A one-node route: any way out of the tile, and the car has arrived already.
				int mask = Network.ExitMask(start.x, start.y);
				for (d = 0; d < 3 && (mask & (1 << d)) == 0; d++) { }
			}
			var car = NewCar(CarKind.Emergency, models.Named(model), model);
			if (!car.PlaceSurface(Network, start, d)) return null;
			car.SetRoute(route, 0);
			car.arrived = route.Count == 1;
			Enlist(car);
			cars.Add(car);
			MissionVehicles.Register(model == TrafficModels.Ambulance ? MissionVehicles.Ambulance
				: model == TrafficModels.PoliceCar ? MissionVehicles.Police
				: model == TrafficModels.FireTruck ? MissionVehicles.FireTruck : -1, car);
			return car;
		}

		public void RemoveEmergency(TrafficCar car)
		{
			if (car != null) Remove(car);
		}

		// Starts a looping siren that follows the car, or stops it for a null sound.
		public void SetSiren(TrafficCar car, string wav)
		{
			if (car == null) return;
			if (sirens.TryGetValue(car, out var old))
			{
				if (old.source != null) Destroy(old.source.gameObject);
				if (old.anchor != null) Destroy(old.anchor);
				sirens.Remove(car);
			}
			if (string.IsNullOrEmpty(wav)) return;
			var anchor = new GameObject("Siren");
			anchor.transform.SetParent(transform, false);
			anchor.transform.position = car.worldPosition;
			sirens[car] = (anchor, AudioPlayer.Play3DLoop(wav, anchor, SirenNear, SirenFar, SoundCategory.Traffic));
		}

		public void ReverseCar(TrafficCar car) => car.TryReverse(Network);

		// Whether a unit may drive from one node to the next: the lane network has that exit and it
		// reaches that node, and no wreck or jam holds up that way out of the first tile (a unit
		// may still drive onto such a tile, the scene of a car fire, say).
		public bool CanEmergencyTraverse(RoadNode from, RoadNode to)
		{
			var f = from.gridPosition;
			var step = to.gridPosition - f;
			int d = TrafficNetwork.DirFromVector(new Vector2(step.x, step.y));
			return (blocked[Cell(f)] & (1 << d)) == 0
				&& Network.HasExit(f.x, f.y, d) && Network.ExitSpan(f.x, f.y, d) == Mathf.Abs(step.x) + Mathf.Abs(step.y);
		}

		// --- the dispatcher's orders ---

		// People on the unit's tile and the next one run to the kerb on their side of the car.
		public void ClearPeopleAhead(TrafficCar car)
		{
			var people = PedestrianSystem.Instance;
			if (people == null || car == null) return;
			ClearPeople(people, car, car.MissionTile);
			var next = car.NextTile(Network);
			if (next != car.MissionTile) ClearPeople(people, car, next);
		}

		void ClearPeople(PedestrianSystem people, TrafficCar car, Vector2Int tile)
		{
			var right = Network.RightOf(car.forward);
			foreach (var person in people.PeopleNear(tile.x, tile.y, 0))
			{
				if (person.CanClearRoad)
				{
					// Grid-local x is the tile y and z the tile x.
					var local = person.Local;
					var offset = new Vector2(local.z, local.x) - car.position;
					var away = Vector2.Dot(offset, right) < 0f ? -right : right;
					person.ClearRoad(new Vector3(away.y, 0f, away.x), RunTicks, HoldTicks);
				}
				else if (person.HoldingOffRoad)
					person.HoldOffRoad(HoldTicks);
			}
		}

		// Ordinary cars on the unit's tile and the next one pull over for a while.
		public void ClearPathNeighbours(TrafficCar car)
		{
			if (car == null) return;
			var here = car.MissionTile;
			var next = car.NextTile(Network);
			foreach (var other in cars)
				if (other != car && other.alive && !other.Special && (other.MissionTile == here || other.MissionTile == next))
					other.forcedYield = Mathf.Max(other.forcedYield, YieldSeconds);
		}

		// --- queries ---

		// The car on a tile: a dispatcher's unit before the others there.
		public TrafficCar FirstCarAt(Vector2Int tile)
		{
			TrafficCar first = null;
			foreach (var car in cars)
				if (car.alive && car.MissionTile == tile)
				{
					if (car.kind == CarKind.Emergency) return car;
					first ??= car;
				}
			return first;
		}

		// A speeder not yet let go, or a criminal not yet given up or arrested.
		static bool OnTheRun(TrafficCar car) => car.speeder && !car.speederReleased || car.criminal && car.criminalState < 4;

		// The nearest speeder or criminal still on the run within radius tiles (chessboard), by
		// the dispatcher's octile estimate.
		public TrafficCar FindFleeingTarget(Vector2Int near, int radius)
		{
			TrafficCar best = null;
			int bestCost = int.MaxValue;
			foreach (var car in cars)
			{
				if (!car.alive || !OnTheRun(car)) continue;
				var t = car.MissionTile;
				if (Ring(t, near) > radius) continue;
				int cost = SimSpace.OctagonTiles(near.x, near.y, t.x, t.y);
				if (cost < bestCost) { bestCost = cost; best = car; }
			}
			return best;
		}

		// The nearest burning car within rings tiles (chessboard) of a sim point.
		public TrafficCar FindBurningCar(Vector3 near, int rings)
		{
			var at = new Vector2Int(SimSpace.TileX(near), SimSpace.TileY(near));
			TrafficCar best = null;
			int bestRing = int.MaxValue;
			foreach (var car in cars)
			{
				if (!car.alive || !car.burning) continue;
				int ring = Ring(car.MissionTile, at);
				if (ring <= rings && ring < bestRing) { bestRing = ring; best = car; }
			}
			return best;
		}
	}
}
