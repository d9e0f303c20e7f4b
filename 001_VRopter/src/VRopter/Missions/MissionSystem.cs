using System;
using System.Collections.Generic;
using UnityEngine;
using VRopter.Hangar;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Missions {
/// <summary>
/// The city's live events. Each has a record in a fixed pool and an event id; the world raises
/// numbered events against that id, and the map steps a selection through the live ones.
/// </summary>
public static class MissionSystem {
	public const int Capacity = 32;
	/// <summary>Code of RaiseCoords that moves the event's primary tile.</summary>
	const int PrimaryTile = 0;
	/// <summary>Code of RaiseCoords that sets the event's second tile (a terrorist's start, say).</summary>
	const int SecondaryTile = 30;

	static readonly MissionRecord[] pool = CreatePool();
	static int nextEventId = 1;
	static int selected = -1;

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
		Reset();
		MissionTweaks.Load();
		if (UnityEngine.Object.FindAnyObjectByType<Driver>() == null)
			new GameObject("Missions").AddComponent<Driver>();
	}

	public static void Reset() {
		foreach (var r in pool) r.Clear();
		nextEventId = 1;
		selected = -1;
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
		if (!Start(r)) { r.Clear(); return -1; }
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
		Logged(r);
		return r.eventId;
	}

	static MissionRecord Allocate(int type) {
		foreach (var r in pool) {
			if (r.live) continue;
			r.Clear();
			r.live = true;
			r.type = type;
			r.eventId = r.sequence = nextEventId++;
			r.name = GameStrings.Get(MissionType.TextId(type), "Mission") + " " + r.eventId;
			return r;
		}
		return null;
	}

	static void Logged(MissionRecord r) => MissionLog.AddMission(MissionLog.MissionStarted, MissionType.TextId(r.type), r.eventId, 0, 0);

	/// <summary>
	/// Sets the event going in the world. A fire needs the fire system to light the building.
	/// </summary>
	static bool Start(MissionRecord r) {
		if ((r.type & MissionType.BuildingFire) != 0)
			return MissionHooks.StartBuildingFireHook != null && MissionHooks.StartBuildingFireHook(r.x, r.y, r.eventId);
		// TODO(missions): start the other types: rescues (Boats/Train.StartRescue, roof people through
		// SpawnPersonHook), riots, crimes, medevac, transport, jams and crashes (Planes/Train.RequestCrash).
		return true;
	}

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

	static void Apply(MissionMessage m) {
		var r = Find(m.eventId);
		if (r != null && m.code == PrimaryTile) { r.x = m.x; r.y = m.y; return; }
		if (r != null && m.code == SecondaryTile) { r.x2 = m.x; r.y2 = m.y; return; }
		// TODO(missions): the event rules: the counters of MissionRecord per code, awards and
		// penalties from MissionTweaks (Session.AddCash, Session.Score, MissionLog points and bucks),
		// voices and status lines, and ending an event (MissionLog.MissionEnded, r.live = false).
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

	/// <summary>One step of the engine at 20 Hz.</summary>
	static void Tick(float dt) {
		// TODO(missions): the scheduler (a new event every MissionTweaks.EasyInterval or so, its kind
		// rolled with MsvcRand on the weights of Session.CurrentCareerCity or Session.UserWeights:
		// fire, crime, rescue, riot, traffic, medical, transport; at most MissionTweaks.MaxEasy at
		// once), and each live event's timer and its end.
	}

	public static void SaveChunks(List<WorldSave.Chunk> chunks) {
		// TODO(missions): write the live records (the original's mission chunks).
	}

	public static void RestoreFromSave() {
		// TODO(missions): read back what SaveChunks writes.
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
