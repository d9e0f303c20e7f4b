namespace VRopter.Missions {
/// <summary>
/// Named event codes for MissionSystem.Raise and RaiseCoords. The train raises 0 and 14 where the
/// rescue boat raises WaveEnter and MapPickup, and a plane shot down raises 48 where a destroyed
/// launch raises ShowRespons.
/// </summary>
public static class MissionEvent {
	/// <summary>The event's primary tile, sent as coordinates.</summary>
	public const int WaveEnter = 0;
	/// <summary>The number of people waiting to be picked up.</summary>
	public const int MapPickup = 14;
	/// <summary>The player destroyed a vehicle.</summary>
	public const int ShowRespons = 48;
}

/// <summary>Behaviour classes for people that missions place.</summary>
public static class MissionParty {
	/// <summary>A negative class lets Person pick a street class at random, as the train's riders do.</summary>
	public const int CIVILIAN = -1;
}
}
