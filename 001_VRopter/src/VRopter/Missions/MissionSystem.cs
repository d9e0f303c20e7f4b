using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VRopter.Hangar;
using VRopter.Menus;
using VRopter.People;
using VRopter.Traffic;
using VRopter.UI;
using VRopter.World;
using VRopter.World.Vehicles;
using static VRopter.Missions.MissionType;

namespace VRopter.Missions {
/// <summary>
/// The city's live events. Each has a record in a fixed pool and an event id; the world raises
/// numbered events against that id, and the map steps a selection through the live ones.
/// </summary>
public static class MissionSystem {
	public const int Capacity = 32;
	/// <summary>Spawn modes of the people an event places (PedestrianSystem.SpawnMission): on a
	/// roof, a riot's agitator, a passenger with a far destination, a criminal.</summary>
	const int RoofMode = 2, RiotMode = 3, PassengerMode = 4, CriminalMode = 6;
	/// <summary>The hospital's building byte, where medevac victims go.</summary>
	const int Hospital = 209;
	/// <summary>How far from an event's tile a unit's road may be, and a car may be taken.</summary>
	const int Reach = 4;
	/// <summary>Seconds before the scheduler tries again when an event could not be opened.</summary>
	const float Retry = 5f;
	/// <summary>Strings of the award lines and of the city's own events.</summary>
	const int AwardedString = 542, MissileString = 543, NoDropString = 544, VehicleString = 545;
	const string RecordTag = "MSSN", StateTag = "MSST";
	/// <summary>A saved record is its name in 32 bytes, then each other field in 4, in the order
	/// MissionRecord declares them.</summary>
	const int NameBytes = 32;
	static readonly FieldInfo[] Saved = typeof(MissionRecord).GetFields()
		.Where(f => f.Name != nameof(MissionRecord.name)).OrderBy(f => f.MetadataToken).ToArray();

	/// <summary>The types the scheduler picks from for each of the seven weights (fire, crime,
	/// rescue, riot, traffic, medical, transport); a building fire comes twice as often as a crash.</summary>
	static readonly int[][] Kinds = {
		new[] { BuildingFire, BuildingFire, PlaneCrash, TrainCrash },
		new[] { Robber, Arsonist, Burglar, Mugger },
		new[] { BoatRescue, TrainRescue, RooftopRescue },
		new[] { Riot },
		new[] { Speeder, TrafficJam, CarFireEvent },
		new[] { Medevac },
		new[] { Transport },
	};

	static readonly MissionRecord[] pool = CreatePool();
	static int nextEventId = 1;
	static int selected = -1;
	/// <summary>Seconds until the scheduler next opens an event.</summary>
	static float schedule;
	/// <summary>The car each traffic event is about.</summary>
	static readonly Dictionary<int, TrafficCar> cars = new Dictionary<int, TrafficCar>();

	static MissionRecord[] CreatePool() {
		var records = new MissionRecord[Capacity];
		for (int i = 0; i < Capacity; i++) records[i] = new MissionRecord();
		return records;
	}

	/// <summary>Every slot of the pool, live or not; readers skip the ones that are not live.</summary>
	public static IEnumerable<MissionRecord> Records => pool;

	/// <summary>The selected event, or null when none is selected or it has ended.</summary>
	public static MissionRecord Current => selected >= 0 && pool[selected].live ? pool[selected] : null;

	/// <summary>
	/// Difficulty 0..3: the career city's, or the one set for a user city.
	/// </summary>
	public static int Tier => Mathf.Clamp(Session.Mode == SessionMode.Career
		? Session.CurrentCareerCity.difficulty : Session.UserDifficulty, 0, 3);

	/// <summary>
	/// Runs after every scene load: a city scene starts with no events. The tweaks are read once.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Install() {
		if (GameFlow.InMenu) return;
		MissionTweaks.Load();
		Reset();
		if (UnityEngine.Object.FindAnyObjectByType<Driver>() == null)
			new GameObject("Missions").AddComponent<Driver>();
	}

	public static void Reset() {
		foreach (var r in pool) r.Clear();
		nextEventId = 1;
		selected = -1;
		schedule = Interval * 0.5f;
		cars.Clear();
		MissionPresenter.Reset();
	}

	/// <summary>
	/// Opens an event of a type on a tile and starts it in the world; the event id, or -1 when the
	/// pool is full or the event cannot start there.
	/// </summary>
	public static int Create(int x, int y, int type) {
		var r = Allocate(type);
		if (r == null) return -1;
		r.x = x; r.y = y;
		if (!Start(r)) {
			// The id of an event that never started goes to the next one.
			if (nextEventId == r.eventId + 1) nextEventId--;
			cars.Remove(r.eventId);
			r.Clear();
			return -1;
		}
		Logged(r);
		return r.eventId;
	}

	/// <summary>
	/// Opens an event for something the world has already set going (a person collapsing, say);
	/// its tile comes later through RaiseCoords.
	/// </summary>
	public static int CreateIncident(int type) {
		var r = Allocate(type);
		if (r == null) return -1;
		if (type == Medevac) r.medevacVictims = 1;
		Logged(r);
		return r.eventId;
	}

	/// <summary>A free record for a new event, with the type's award and timer.</summary>
	static MissionRecord Allocate(int type) {
		foreach (var r in pool) {
			if (r.live) continue;
			r.Clear();
			r.live = true;
			r.type = type;
			r.eventId = r.sequence = nextEventId++;
			r.name = GameStrings.Get(MissionType.TextId(type), "Mission") + " " + r.eventId;
			var terms = Terms(type);
			r.endMoneyScaled = terms.money;
			r.endPointsScaled = terms.points;
			// A fire ends with its flames and the UFO with its flight; anything else fails on its
			// timer.
			r.timer = type == Riot ? MissionTweaks.RiotTimer : type == TrafficJam ? MissionTweaks.JamTimer
				: (type & BuildingFire) != 0 || type == Ufo ? 0f : MissionTweaks.BaseTimer;
			return r;
		}
		return null;
	}

	static void Logged(MissionRecord r) {
		MissionPresenter.Tell(MissionLog.FormatBody(MissionLog.AddMission(MissionLog.MissionStarted, MissionType.TextId(r.type), r.eventId, 0, 0)), true);
		Debug.Log($"Missions: event {r.eventId} of type 0x{r.type:x} at ({r.x}, {r.y})");
	}

	/// <summary>
	/// What an event of a type is worth: the award on success and the penalty on failure. A
	/// fire's award comes from its buildings (codes 34 and 35).
	/// </summary>
	static (int money, int points, int moneyLoss, int pointsLoss) Terms(int type) {
		if ((type & Rescue) != 0) return (MissionTweaks.RescueEndMoney, MissionTweaks.RescueEndPoints, 0, 0);
		if ((type & BuildingFire) != 0) return (0, 0, MissionTweaks.FireEndMoneyPenalty, MissionTweaks.FireEndPointsPenalty);
		if ((type & PlaneCrash) != 0) return (MissionTweaks.PlaneCrashMoney, MissionTweaks.PlaneCrashPoints, 0, 0);
		if ((type & TrainCrash) != 0) return (MissionTweaks.TrainCrashMoney, MissionTweaks.TrainCrashPoints, 0, 0);
		if ((type & CarFire) != 0) return (MissionTweaks.CarFireMoney, MissionTweaks.CarFirePoints, MissionTweaks.CarBurnedPenalty, 0);
		if ((type & CrimeMask) != 0) return (MissionTweaks.CriminalEndMoney, MissionTweaks.CriminalEndPoints, 0, 0);
		return type switch {
			Medevac => (MissionTweaks.MedevacEndMoney, MissionTweaks.MedevacEndPoints, 0, 0),
			Transport => (MissionTweaks.TransportEndMoney, MissionTweaks.TransportEndPoints, 0, 0),
			Riot => (MissionTweaks.RiotEndMoney, MissionTweaks.RiotEndPoints, MissionTweaks.RiotEndMoneyPenalty, MissionTweaks.RiotEndPointsPenalty),
			Speeder => (MissionTweaks.SpeederEndMoney, MissionTweaks.SpeederEndPoints, 0, 0),
			TrafficJam => (MissionTweaks.JamEndMoney, MissionTweaks.JamEndPoints, 0, 0),
			Ufo => (MissionTweaks.UfoMoney, MissionTweaks.UfoPoints, 0, 0),
			_ => (0, 0, 0, 0),
		};
	}

	/// <summary>
	/// Sets the event going in the world, and sends the unit of the service it calls for when one
	/// can reach it; false when it cannot start there.
	/// </summary>
	static bool Start(MissionRecord r) {
		if (!Begin(r)) return false;
		var service = (r.type & (BuildingFire | CarFire)) != 0 ? EmergencyDispatch.Service.Fire
			: (r.type & CrimeMask) != 0 || r.type is Riot or Speeder or TrafficJam ? EmergencyDispatch.Service.Police
			: r.type == Medevac ? EmergencyDispatch.Service.Ambulance : (EmergencyDispatch.Service?)null;
		var dispatch = EmergencyDispatch.Instance;
		var tile = new Vector2Int(r.x, r.y);
		if (service != null && dispatch != null && dispatch.CanServe(service.Value, tile, Reach))
			dispatch.DispatchTo(service.Value, tile);
		return true;
	}

	static bool Begin(MissionRecord r) {
		switch (r.type) {
		case BuildingFire:
			return MissionHooks.StartBuildingFireHook != null && MissionHooks.StartBuildingFireHook(r.x, r.y, r.eventId);
		// A crash needs the plane in the sky, which comes down once seen, or the train on its rails in
		// the player's view, where it comes down.
		case PlaneCrash:
			var plane = Planes.Pool[0];
			return plane.spawned && Planes.RequestCrash(r.eventId) && At(r, plane.pos);
		case TrainCrash:
			var train = SimNodes.All.FirstOrDefault(n => Equals(n.owner, typeof(Train)));
			return train != null && AmbientVehicles.InView(train.position) && Train.RequestCrash(r.eventId) && At(r, train.position);
		// The boat and the train report their riders and tile themselves (codes 0 and 14).
		case BoatRescue: return Boats.StartRescue(r.x, r.y, r.eventId, r.timer);
		case TrainRescue: return Train.StartRescue(r.eventId, r.timer);
		case Rooftop: case RooftopRescue: return (r.rescueVictims = Place(r, RoofMode, 1 + MsvcRand.Next(3))) > 0;
		// The agitators count themselves as they join (code 11).
		case Riot: return Place(r, RiotMode, 3 + Tier) > 0;
		case Medevac:
			r.medevacVictims = Place(r, PS.MEDEVAC_VICTIM, 1);
			ToHospital(r);
			return r.medevacVictims > 0;
		case Transport:
			// The passenger waits at the second tile for a ride to the first, which stays marked; the
			// spawn wants more than 16 tiles between them, and may start up to three off the tile asked.
			r.x3 = r.x; r.y3 = r.y;
			var stand = Fits(Transport);
			if (MissionHooks.SpawnPersonHook == null || !FirstTile((x, y) => Mathf.Abs(x - r.x) + Mathf.Abs(y - r.y) > 19 && stand(x, y), out int px, out int py))
				return false;
			r.passengers = MissionHooks.SpawnPersonHook(MissionParty.CIVILIAN, PassengerMode, px, py, r.eventId) ? 1 : 0;
			return r.passengers > 0;
		case Robber: case Arsonist: case Burglar: case Mugger: return (r.target = Place(r, CriminalMode, 1)) > 0;
		case Speeder: case TrafficJam: case CarFire: case CarFireEvent: return TakeCar(r);
		case Ufo: return Planes.Ufo != null && !Planes.Ufo.crashing && At(r, Planes.Ufo.pos);
		default: return true;
		}
	}

	/// <summary>Puts the event on the tile of a sim point.</summary>
	static bool At(MissionRecord r, Vector3 units) {
		(r.x, r.y) = (SimSpace.TileX(units), SimSpace.TileY(units));
		return true;
	}

	/// <summary>Places up to n of the event's people on its tile; how many were placed.</summary>
	static int Place(MissionRecord r, int mode, int n) {
		int placed = 0;
		for (int i = 0; i < n && MissionHooks.SpawnPersonHook != null; i++)
			if (MissionHooks.SpawnPersonHook(MissionParty.CIVILIAN, mode, r.x, r.y, r.eventId)) placed++;
		return placed;
	}

	/// <summary>A medevac's third tile is the nearest hospital, where the victim goes.</summary>
	static void ToHospital(MissionRecord r) {
		int best = int.MaxValue;
		for (int x = 0; x < 128; x++)
			for (int y = 0; y < 128; y++)
				if (SimSpace.Building(x, y) == Hospital && SimSpace.OctagonTiles(r.x, r.y, x, y) < best) {
					best = SimSpace.OctagonTiles(r.x, r.y, x, y);
					(r.x3, r.y3) = (x, y);
				}
	}

	/// <summary>
	/// A car near the event's tile becomes the event's: one already speeding, jammed or burning
	/// as the type says that no event has, else an ordinary one set so. Traffic drives it from there.
	/// </summary>
	static bool TakeCar(MissionRecord r) {
		var car = CarNear(r, c => c.eventId < 0 && (!c.Special || Troubled(c, r.type)));
		if (car == null) return false;
		car.eventId = r.eventId;
		if (r.type == Speeder) car.speeder = true;
		else if (r.type == TrafficJam) { car.jammed = true; r.jamCars = 1; }
		else { car.burning = true; r.carFires = 1; }
		cars[r.eventId] = car;
		(r.x, r.y) = (car.MissionTile.x, car.MissionTile.y);
		return true;
	}

	/// <summary>The first car round the event's tile, out to Reach, that is wanted; null for none.</summary>
	static TrafficCar CarNear(MissionRecord r, Func<TrafficCar, bool> wanted) {
		var traffic = TrafficSystem.Instance;
		TrafficCar found = null;
		if (traffic != null)
			AmbientVehicles.SquareSpiral(r.x, r.y, Reach, (x, y) => {
				// Any car on the tile, as cars queue several to a tile.
				var car = traffic.Cars.FirstOrDefault(c => c.alive && c.MissionTile == new Vector2Int(x, y) && wanted(c));
				if (car == null) return false;
				found = car;
				return true;
			});
		return found;
	}

	/// <summary>The car is in the trouble an event of the type is about.</summary>
	static bool Troubled(TrafficCar car, int type) =>
		type == Speeder ? car.speeder && !car.speederReleased : type == TrafficJam ? car.jammed : car.burning;

	/// <summary>The live event with this id; null for -1 or an event that has ended.</summary>
	public static MissionRecord Find(int eventId) {
		if (eventId < 0) return null;
		foreach (var r in pool)
			if (r.live && r.eventId == eventId) return r;
		return null;
	}

	/// <summary>The id of the first live event of exactly this type, or -1.</summary>
	public static int FindEventOfType(int type) {
		foreach (var r in pool)
			if (r.live && r.type == type) return r.eventId;
		return -1;
	}

	public static int CountActiveOfType(int type) {
		int n = 0;
		foreach (var r in pool)
			if (r.live && r.type == type) n++;
		return n;
	}

	/// <summary>
	/// Raises an event code against an event (-1 for the city as a whole). Silent events change
	/// the books without telling the player.
	/// </summary>
	public static void Raise(int code, int eventId, int value = 1, bool silent = false) =>
		Apply(new MissionMessage(code, eventId, value, 0, 0, silent));

	public static void RaiseCoords(int code, int eventId, int x, int y) =>
		Apply(new MissionMessage(code, eventId, 1, x, y));

	/// <summary>
	/// The event rules: each code moves the event's tiles or counts in its record; the money for
	/// what the player put out or brought in is paid at once, and the penalties come off the award
	/// paid when the event ends. Codes against no event are the city's own.
	/// </summary>
	static void Apply(MissionMessage m) {
		var r = Find(m.eventId);
		if (r == null) { CityWide(m.code); return; }
		// Silent codes change the books without telling the player: a mission's own first flames.
		bool told = (m.flags & 1) == 0;
		switch (m.code) {
		case MissionEvent.WaveEnter:
			(r.x, r.y) = (m.x, m.y);
			if (r.type == Medevac && r.x3 < 0) ToHospital(r);
			break;
		case MissionEvent.SecondTile: (r.x2, r.y2) = (m.x, m.y); break;
		case MissionEvent.FlameLit: r.flames++; if (told) r.endMoneyScaled -= MissionTweaks.FlameNewPenalty; break;
		case MissionEvent.FlameDoused: r.flamesDoused++; Award(r, MissionTweaks.FlameDousedMoney); break;
		case MissionEvent.FlameOut: r.flamesExpired++; break;
		case MissionEvent.BuildingBurned: r.cellsBurned++; r.endMoneyScaled -= MissionTweaks.BuildingDestroyedPenalty; break;
		case MissionEvent.BuildingLit: r.structures++; break;
		case MissionEvent.BuildingSaved: Award(r, MissionTweaks.BuildingSavedMoney); break;
		case MissionEvent.DebrisThrown: r.debris++; if (told) r.endMoneyScaled -= MissionTweaks.NewDebrisPenalty; break;
		case MissionEvent.DebrisOut: r.debrisExpired++; break;
		case MissionEvent.DebrisDoused: r.debrisDoused++; Award(r, MissionTweaks.DebrisDousedMoney); break;
		case MissionEvent.DebrisFell: r.debrisCleared++; break;
		case MissionEvent.RiotJoined: r.riotSize++; break;
		case MissionEvent.MapPickup: r.rescueVictims = m.value; break;
		case MissionEvent.Rescued: r.rescueDelivered++; Award(r, MissionTweaks.RescueIncMoney); break;
		case MissionEvent.Delivered: r.transportDelivered++; Award(r, MissionTweaks.TransportIncMoney); break;
		case MissionEvent.MedevacDelivered: r.medevacDelivered++; Award(r, MissionTweaks.MedevacIncMoney); break;
		case MissionEvent.Died: r.died++; r.endMoneyScaled -= MissionTweaks.PersonDiedPenalty; break;
		case MissionEvent.PickedUp: r.pickedUp++; if (r.type == Transport) Award(r, MissionTweaks.PickupIncMoney); break;
		case MissionEvent.Calmed: r.calmed++; break;
		case MissionEvent.Lost: r.lost++; break;
		case MissionEvent.Caught: r.caught++; break;
		case MissionEvent.Dispersed: r.dispersed++; break;
		case MissionEvent.Crashed:
			// Down on its own site the event goes on with the burning debris; a site handed to a
			// fire or a rescue of its own closes it.
			if (m.value == 0) r.type |= Debris;
			else End(r, null);
			break;
		case MissionEvent.AwardPoints: r.endPointsScaled += m.value; break;
		case MissionEvent.AwardMoney: r.endMoneyScaled += m.value; break;
		}
	}

	/// <summary>The city's own events, raised against no event.</summary>
	static void CityWide(int code) {
		switch (code) {
		case MissionEvent.UfoDown:
			// Raised on every tick the shot-down UFO waits to fall; its event ends on the first.
			var ufo = Find(FindEventOfType(Ufo));
			if (ufo != null) End(ufo, true);
			break;
		case MissionEvent.NoDrop: MissionPresenter.Tell(GameStrings.Get(NoDropString, "Nowhere to set the passenger down here"), true); break;
		case MissionEvent.ShowRespons: MissionPresenter.Tell(GameStrings.Get(VehicleString, "A vehicle was destroyed"), true); break;
		case MissionEvent.MissileFire: MissionPresenter.Tell(GameStrings.Get(MissileString, "A missile set a building alight"), true); break;
		}
	}

	/// <summary>Money paid at once for the event's work, with a log and ticker line.</summary>
	static void Award(MissionRecord r, int money) {
		money = Pay(money, 0);
		var line = MissionLog.AddMission(MissionLog.MissionBucks, MissionType.TextId(r.type), r.eventId, AwardedString, money);
		MissionPresenter.Tell(MissionLog.FormatBody(line), false);
	}

	/// <summary>Adds to the score and the cash; a career city multiplies the money it pays. The
	/// money paid.</summary>
	static int Pay(int money, int points) {
		if (money > 0 && Session.Mode == SessionMode.Career) money *= Session.CurrentCareerCity.cashEarned;
		Session.AddCash(money);
		Session.Score += points;
		return money;
	}

	/// <summary>
	/// Ends an event: succeeded, it pays what is left of its award; failed, its type's penalty;
	/// null, it is cancelled (handed on, or gone from the world) with neither.
	/// </summary>
	static void End(MissionRecord r, bool? succeeded) {
		r.live = false;
		cars.Remove(r.eventId);
		int text = MissionType.TextId(r.type);
		MissionLog.Entry line;
		if (succeeded == null) line = MissionLog.AddMission(MissionLog.MissionCanceled, text, r.eventId, 0, 0);
		else {
			var terms = Terms(r.type);
			int points = succeeded.Value ? Mathf.Max(0, r.endPointsScaled) : -terms.pointsLoss;
			int money = Pay(succeeded.Value ? Mathf.Max(0, r.endMoneyScaled) : -terms.moneyLoss, points);
			line = MissionLog.AddMission(MissionLog.MissionEnded, text, r.eventId, points, money);
		}
		MissionPresenter.Tell(MissionLog.FormatBody(line), true);
		Debug.Log($"Missions: event {r.eventId} {(succeeded == null ? "cancelled" : succeeded.Value ? "succeeded" : "failed")}");
	}

	/// <summary>
	/// Moves the selection |step| live events forward or back, wrapping round the pool.
	/// </summary>
	public static void SelectStep(int step) {
		int dir = step < 0 ? -1 : 1;
		for (int n = Math.Abs(step); n > 0; n--) {
			int found = Next(selected, dir, _ => true);
			if (found < 0) { selected = -1; return; }
			selected = found;
		}
	}

	/// <summary>
	/// Keeps the selection on a live event the map can show; otherwise moves it to the next one,
	/// or clears it when there is none.
	/// </summary>
	public static void EnsureSelection(Func<int, bool> shown) {
		if (selected >= 0 && pool[selected].live && shown(pool[selected].type)) return;
		selected = Next(selected, 1, shown);
	}

	/// <summary>The next live slot after 'from' in a direction that passes the test, 'from' itself
	/// last; -1 when none does.</summary>
	static int Next(int from, int dir, Func<int, bool> shown) {
		int start = from < 0 ? (dir > 0 ? -1 : 0) : from;
		for (int i = 1; i <= Capacity; i++) {
			int k = ((start + dir * i) % Capacity + Capacity) % Capacity;
			if (pool[k].live && shown(pool[k].type)) return k;
		}
		return -1;
	}

	/// <summary>One step of the engine at 20 Hz: the scheduler, the UFO, and each live event's
	/// timer and end.</summary>
	static void Tick(float dt) {
		Schedule(dt);
		WatchUfo();
		foreach (var r in pool) {
			if (!r.live) continue;
			if (r.timer > 0f && (r.timer -= dt) <= 0f) { End(r, false); continue; }
			bool? outcome = Outcome(r);
			if (outcome != null) End(r, outcome.Value);
		}
	}

	/// <summary>Seconds between scheduled events: each step of difficulty takes IntervalAdj of the
	/// easy interval off.</summary>
	static float Interval => MissionTweaks.EasyInterval * Mathf.Max(0.1f, 1f - MissionTweaks.IntervalAdj * Tier);

	/// <summary>
	/// Opens an event now and then, while fewer than MaxEasy (and one more for each step of
	/// difficulty) are live: the kind rolled on the city's seven weights, the type among the
	/// kind's, on a tile that suits it.
	/// </summary>
	static void Schedule(float dt) {
		if ((schedule -= dt) > 0f) return;
		schedule = Retry;
		if (pool.Count(r => r.live) >= MissionTweaks.MaxEasy + Tier) return;
		int[] weights = Session.Mode == SessionMode.Career ? Session.CurrentCareerCity.weights : Session.UserWeights;
		int total = weights.Take(Kinds.Length).Sum();
		if (total <= 0) return;
		int roll = MsvcRand.Next(total), kind = 0;
		while (roll >= weights[kind]) roll -= weights[kind++];
		int type = Kinds[kind][MsvcRand.Next(Kinds[kind].Length)];
		if (Spot(type, out int x, out int y) && Create(x, y, type) >= 0)
			schedule = Interval * (0.5f + MsvcRand.Next(1000) / 1000f);
	}

	/// <summary>A tile for a new event of the type: the first that suits it from a random one, or
	/// the camera's for the types whose vehicles find their own place.</summary>
	static bool Spot(int type, out int x, out int y) {
		var fits = Fits(type);
		x = y = -1;
		if (fits == null) { MissionWorld.CameraTile(out x, out y); return true; }
		return FirstTile(fits, out x, out y);
	}

	/// <summary>The first tile that fits, from a random one.</summary>
	static bool FirstTile(Func<int, int, bool> fits, out int x, out int y) {
		x = y = -1;
		const int Tiles = 128 * 128;
		int start = MsvcRand.Next(Tiles);
		// An odd stride visits every tile once.
		for (int i = 0; i < Tiles; i++) {
			int t = (start + i * 7919) & (Tiles - 1);
			if (fits(t >> 7, t & 127)) { (x, y) = (t >> 7, t & 127); return true; }
		}
		return false;
	}

	static Func<int, int, bool> Fits(int type) {
		var people = PedestrianSystem.Instance;
		Func<int, int, bool> Stand(int mode) => (x, y) => people != null && people.Grid != null && people.IsTileStandable(mode, x, y);
		var xbld = SimSpace.Xbld;
		switch (type) {
		case BuildingFire:
			return (x, y) => xbld != null && xbld.TryGetBuildingAt(x, y, out _) && MissionHooks.IsTileBurnableHook != null
				&& MissionHooks.IsTileBurnableHook(x, y) && !(MissionHooks.HasNearbyFireMissionHook?.Invoke(x, y) ?? false);
		case BoatRescue: return SimSpace.IsWater;
		case RooftopRescue: return Stand(RoofMode);
		case Riot: return Stand(RiotMode);
		case Transport: return Stand(PassengerMode);
		case Medevac: return Stand(PS.MEDEVAC_VICTIM);
		case Robber: case Arsonist: case Burglar: case Mugger: return Stand(CriminalMode);
		default: return null;
		}
	}

	/// <summary>The UFO in the sky is an event: opened when it shows, on its tile while it flies,
	/// failed when it leaves; shot down it pays (code 39).</summary>
	static void WatchUfo() {
		var ufo = Planes.Ufo;
		var r = Find(FindEventOfType(Ufo));
		if (r == null) {
			if (ufo != null && !ufo.crashing) Create(0, 0, Ufo);
		}
		else if (ufo == null) End(r, false);
		else At(r, ufo.pos);
	}

	/// <summary>
	/// Whether a live event is over: null while it runs, true when it succeeded. A fire is over
	/// once nothing of it burns, won when as much was put out as burned out; an event about
	/// people once each is brought in, caught, calmed, dead or lost, won when any was saved.
	/// </summary>
	static bool? Outcome(MissionRecord r) {
		if ((r.type & (Speeder | CarFire | TrafficJam)) != 0) return CarOutcome(r);
		if ((r.type & (BuildingFire | Debris)) != 0) {
			if (r.flames > r.flamesDoused + r.flamesExpired || r.debris > r.debrisDoused + r.debrisExpired + r.debrisCleared)
				return null;
			return r.flamesDoused + r.debrisDoused >= r.flamesExpired + r.debrisExpired;
		}
		int people = r.rescueVictims + r.riotSize + r.medevacVictims + r.passengers + r.target;
		int saved = r.rescueDelivered + r.transportDelivered + r.medevacDelivered + r.caught + r.calmed + r.dispersed;
		if (people == 0 || saved + r.died + r.lost < people) return null;
		return saved > 0;
	}

	/// <summary>
	/// A traffic event follows its car: a speeder is won once pulled over, lost when it gets
	/// away; a burning car is won when put out (it stops burning, or water made it burn out before
	/// its time), lost when it burned out; a jam is won when it clears.
	/// An event whose car is not found (a saved game without it) is cancelled.
	/// </summary>
	static bool? CarOutcome(MissionRecord r) {
		// A restored event finds its car again by the id the car keeps; without it, it is cancelled.
		if (!cars.TryGetValue(r.eventId, out var car)) cars[r.eventId] = car = CarNear(r, c => c.eventId == r.eventId);
		if (car == null) { End(r, null); return null; }
		bool gone = !car.alive;
		if (!gone) (r.x, r.y) = (car.MissionTile.x, car.MissionTile.y);
		if (r.type == Speeder) return gone ? false : car.halted || car.speederReleased ? true : null;
		if (!gone && Troubled(car, r.type)) return null;
		if (r.type == TrafficJam) { r.carsCleared++; return true; }
		// Water hastens a burning car's end: one gone before its own time was put out.
		if (gone && car.burnTimer <= MissionTweaks.BaseTimer - r.timer + 1f) { r.carsBurned++; return false; }
		r.carsDoused++;
		Award(r, MissionTweaks.CarDousedMoney);
		return true;
	}

	/// <summary>Writes every record of the pool, live or not, as one chunk each, and the engine's
	/// own state.</summary>
	public static void SaveChunks(List<WorldSave.Chunk> chunks) {
		foreach (var r in pool) {
			var w = new ChunkWriter(NameBytes + 4 * Saved.Length);
			if (r.live) {
				w.Text(0, r.name, NameBytes);
				for (int i = 0; i < Saved.Length; i++)
					switch (Saved[i].GetValue(r)) {
					case float f: w.Fixed(NameBytes + 4 * i, f); break;
					case bool b: w.Int(NameBytes + 4 * i, b ? 1 : 0); break;
					case int n: w.Int(NameBytes + 4 * i, n); break;
					}
			}
			WorldSave.Add(chunks, RecordTag, w.Data);
		}
		var state = new ChunkWriter(12);
		state.Int(0, nextEventId);
		state.Fixed(4, schedule);
		state.Int(8, selected);
		WorldSave.Add(chunks, StateTag, state.Data);
	}

	/// <summary>Reads back what SaveChunks writes; new events take ids after every restored one.</summary>
	public static void RestoreFromSave() {
		var records = WorldSave.Take(RecordTag);
		var state = WorldSave.Take(StateTag);
		if (records == null) return;
		Reset();
		for (int k = 0; k < Capacity && k < records.Count; k++) {
			var c = new ChunkReader(records[k]);
			var r = pool[k];
			for (int i = 0; i < Saved.Length; i++) {
				var f = Saved[i];
				int at = NameBytes + 4 * i;
				f.SetValue(r, f.FieldType == typeof(float) ? c.Fixed(at) : f.FieldType == typeof(bool) ? c.Int(at) != 0 : (object)c.Int(at));
			}
			if (!r.live) { r.Clear(); continue; }
			r.name = c.Text(0, NameBytes);
			nextEventId = Mathf.Max(nextEventId, r.eventId + 1);
		}
		if (state != null) {
			var s = new ChunkReader(state[0]);
			nextEventId = Mathf.Max(nextEventId, s.Int(0));
			schedule = s.Fixed(4);
			selected = Mathf.Clamp(s.Int(8), -1, Capacity - 1);
		}
		Debug.Log("Missions: restored " + string.Join(", ", pool.Where(r => r.live).Select(r => $"{r.name} at ({r.x}, {r.y})")));
	}

	/// <summary>Runs the engine each frame in the city scene.</summary>
	sealed class Driver : MonoBehaviour {
		const float Step = 0.05f;
		float clock;

		void Update() {
			clock += Time.deltaTime;
			// At most four steps a frame; time beyond that is dropped.
			for (int n = 0; clock >= Step && n < 4; n++) { clock -= Step; Tick(Step); }
			if (clock > Step) clock = 0f;
			MissionPresenter.Tick(Time.deltaTime);
		}
	}
}
}
