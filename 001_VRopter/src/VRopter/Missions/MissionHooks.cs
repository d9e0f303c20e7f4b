using System;

namespace VRopter.Missions {
/// <summary>
/// The ways into fires and people that the mission engine calls; FireSystem and PedestrianSystem
/// fill them in, and a slot left null means that system is not running.
/// </summary>
public static class MissionHooks {
	/// <summary>The tile the event's people gather round; false when it has none.</summary>
	public delegate bool RiotCentroidFn(int eventId, out int x, out int y);

	public static Func<int, int, bool> IsTileBurnableHook;
	public static Func<int, int, bool> HasNearbyFireMissionHook;
	/// <summary>(x, y, eventId): lights a building for a fire mission.</summary>
	public static Func<int, int, int, bool> StartBuildingFireHook;
	/// <summary>(class, mode, x, y, eventId): places one of the event's people.</summary>
	public static Func<int, int, int, int, int, bool> SpawnPersonHook;
	public static RiotCentroidFn RiotCentroidHook;
}
}
