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
	// commuters and the dispatcher's units.
	public class TrafficSystem : MonoBehaviour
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
		const int SpawnsPerTick = 4;
		// How long a car pulls over for a police car, in seconds.
		const float YieldSeconds = 2f;
		// People on the road ahead of a unit run off for RunTicks and keep off for HoldTicks (0.08 s ticks).
		const int RunTicks = 12, HoldTicks = 40;
		const float SirenNear = 20f, SirenFar = 1500f;

		public RoadGraph Graph { get; private set; }
		public RoadPathfinder Pathfinder { get; private set; }
		public TrafficNetwork Network { get; private set; }

		TrafficModels models;
		XBLD xbld;
		bool ready;
		float clock;
		int commuters;
		readonly List<TrafficCar> cars = new List<TrafficCar>();
		readonly Dictionary<TrafficCar, (GameObject anchor, AudioSource source)> sirens =
			new Dictionary<TrafficCar, (GameObject, AudioSource)>();
		readonly List<Vector2Int> spawnTiles = new List<Vector2Int>();
		int spawnVersion = -1;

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
			foreach (var car in new List<TrafficCar>(sirens.Keys)) SetSiren(car, null);
			cars.Clear();
			commuters = 0;
			MissionVehicles.Reset();
			var dispatch = GetComponent<EmergencyDispatch>();
			if (dispatch == null) dispatch = gameObject.AddComponent<EmergencyDispatch>();
			dispatch.Init(xbld, this);
			ready = true;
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
			if (OriginalTick(ref clock, dt)) SpawnCommuters();
			for (int i = cars.Count - 1; i >= 0; i--)
				if (cars[i].alive) Drive(cars[i], dt);
			foreach (var siren in sirens)
				if (siren.Value.anchor != null) siren.Value.anchor.transform.position = siren.Key.worldPosition;
			Draw();
		}

		// --- driving ---

		void Drive(TrafficCar car, float dt)
		{
			car.age += dt;
			if (car.forcedYield > 0f) car.forcedYield -= dt;
			if (car.stopRequest) { car.stopRequest = false; car.halted = car.haltedByPolice = true; }
			// TODO(traffic): following the car ahead (blockedTime, carBlocker), junction tickets and
			// gates, jams, burning and rolled cars, speeders and criminals, and PedestrianTraffic.RoomAhead.
			float target = car.PulledOver || !car.Free ? 0f
				: !car.highway && TrafficNetwork.IsFastByte(Network.TileByte(car.tile.x, car.tile.y)) ? car.fastCruise
				: car.cruise;
			// An arrived unit brakes to a stop in the middle of its last tile.
			if (car.arrived) target = Mathf.Min(target, Mathf.Sqrt(2f * Braking * car.DistanceToStop));
			car.speed = Mathf.MoveTowards(car.speed, target, (target > car.speed ? Acceleration : Braking) * dt);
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

		// A car with no way on: a commuter is taken away, a unit's car dies and the dispatcher drops it.
		void Lose(TrafficCar car)
		{
			if (car.kind == CarKind.Emergency)
			{
				car.alive = false;
				car.speed = 0f;
				return;
			}
			Remove(car);
		}

		void Place(TrafficCar car)
		{
			var front = Network.ToWorld(car.FrontAxle, car.heightFront);
			var back = Network.ToWorld(car.BackAxle, car.heightBack);
			car.worldPosition = (front + back) * 0.5f;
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
				if (car.alive && car.variant >= 0 && car.hasRotation)
					models.Add(car.variant, Matrix4x4.TRS(car.worldPosition, car.rotation * models[car.variant].modelFix, scale));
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
			return car;
		}

		void Add(TrafficCar car)
		{
			car.Evaluate(Network);
			Place(car);
			cars.Add(car);
			if (car.kind != CarKind.Emergency) commuters++;
		}

		void Remove(TrafficCar car)
		{
			SetSiren(car, null);
			car.alive = false;
			if (cars.Remove(car) && car.kind != CarKind.Emergency) commuters--;
			MissionVehicles.Unregister(car);
		}

		// Tops the commuters up to the set number on spawn tiles, a few a tick, and takes the
		// oldest away when the number is turned down.
		void SpawnCommuters()
		{
			// TODO(traffic): the original's spawning: a band round the camera, respawn timers
			// (respawnTimer), highway cars (PlaceHighway) and speeders when TrafficSettings.Speeders.
			int wanted = Mathf.Max(0, TrafficSettings.CarCount);
			for (int i = 0; i < cars.Count && commuters > wanted; i++)
				if (cars[i].kind != CarKind.Emergency && !cars[i].Special) Remove(cars[i--]);
			if (!models.HasCars) return;
			if (spawnVersion != Graph.Version)
			{
				spawnVersion = Graph.Version;
				spawnTiles.Clear();
				for (int x = 0; x < TrafficNetwork.Size; x++)
					for (int y = 0; y < TrafficNetwork.Size; y++)
						if (TrafficNetwork.IsSpawnByte(Network.TileByte(x, y)) && Network.ExitMask(x, y) != 0)
							spawnTiles.Add(new Vector2Int(x, y));
			}
			for (int n = 0; n < SpawnsPerTick && commuters < wanted && spawnTiles.Count > 0; n++)
			{
				var tile = spawnTiles[Random.Range(0, spawnTiles.Count)];
				int mask = Network.ExitMask(tile.x, tile.y);
				int pick = Random.Range(0, TrafficNetwork.CountBits(mask)), d = 0;
				for (; d < 4; d++)
					if ((mask & (1 << d)) != 0 && pick-- == 0) break;
				int variant = models.RandomCar();
				if (variant < 0) continue;
				var car = NewCar(CarKind.Commuter, variant, null);
				if (car.PlaceSurface(Network, tile, d)) Add(car);
			}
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
			Add(car);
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
		// reaches that node.
		public bool CanEmergencyTraverse(RoadNode from, RoadNode to)
		{
			// TODO(traffic): also refuse a tile blocked by a wreck or a jam.
			var f = from.gridPosition;
			var step = to.gridPosition - f;
			int d = TrafficNetwork.DirFromVector(new Vector2(step.x, step.y));
			return Network.HasExit(f.x, f.y, d) && Network.ExitSpan(f.x, f.y, d) == Mathf.Abs(step.x) + Mathf.Abs(step.y);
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
					var local = ((ICarrier)person).Local;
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

		public void PoliceChase(TrafficCar car, Vector2Int tile)
		{
			// TODO(traffic): the chased car's flight (criminalState, criminalTimer) as the police close in.
		}

		// The target stops at once and stays halted.
		public void PoliceStopOrder(TrafficCar target)
		{
			if (target != null) target.stopRequest = true;
		}

		// --- queries ---

		public TrafficCar FirstCarAt(Vector2Int tile)
		{
			foreach (var car in cars)
				if (car.alive && car.MissionTile == tile) return car;
			return null;
		}

		// The nearest speeder or criminal still on the run within radius tiles (chessboard), by
		// the dispatcher's octile estimate.
		public TrafficCar FindFleeingTarget(Vector2Int near, int radius)
		{
			TrafficCar best = null;
			int bestCost = int.MaxValue;
			foreach (var car in cars)
			{
				if (!car.alive || !(car.speeder && !car.speederReleased || car.criminal && car.criminalState < 4)) continue;
				var t = car.MissionTile;
				if (Mathf.Max(Mathf.Abs(t.x - near.x), Mathf.Abs(t.y - near.y)) > radius) continue;
				int cost = SimSpace.OctagonTiles(near.x, near.y, t.x, t.y);
				if (cost < bestCost) { bestCost = cost; best = car; }
			}
			return best;
		}

		// The nearest burning car within rings tiles (chessboard) of a sim point.
		public TrafficCar FindBurningCar(Vector3 near, int rings)
		{
			int tx = SimSpace.TileX(near), ty = SimSpace.TileY(near);
			TrafficCar best = null;
			int bestRing = int.MaxValue;
			foreach (var car in cars)
			{
				if (!car.alive || !car.burning) continue;
				var t = car.MissionTile;
				int ring = Mathf.Max(Mathf.Abs(t.x - tx), Mathf.Abs(t.y - ty));
				if (ring <= rings && ring < bestRing) { bestRing = ring; best = car; }
			}
			return best;
		}

		public static void SaveChunks(List<WorldSave.Chunk> chunks)
		{
			// TODO(traffic): the cars of a saved game (the original's traffic chunks).
		}
	}
}
