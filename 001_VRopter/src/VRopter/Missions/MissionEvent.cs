namespace VRopter.Missions {
/// <summary>
/// Named event codes for MissionSystem.Raise and RaiseCoords, as the world raises them. The train
/// raises 0 and 14 where the rescue boat raises WaveEnter and MapPickup, and a plane shot down
/// raises 48 where a destroyed launch raises ShowRespons. What each does to the event's books is
/// MissionSystem's Apply.
/// </summary>
public static class MissionEvent {
	/// <summary>The event's primary tile, sent as coordinates.</summary>
	public const int WaveEnter = 0;
	/// <summary>FireSystem: a flame lit, doused, burned out; a building burned down, set alight, saved.</summary>
	public const int FlameLit = 1, FlameDoused = 2, FlameOut = 3, BuildingBurned = 4, BuildingLit = 5, BuildingSaved = 6;
	/// <summary>Emitters: burning debris thrown, burned out, doused, dead on the ground or in the water.</summary>
	public const int DebrisThrown = 7, DebrisOut = 8, DebrisDoused = 9, DebrisFell = 32;
	/// <summary>A person joined the riot.</summary>
	public const int RiotJoined = 11;
	/// <summary>The number of people waiting to be picked up.</summary>
	public const int MapPickup = 14;
	/// <summary>Person's outcomes: a rescued person, a passenger, a medevac victim delivered; a
	/// person died; picked up; a rioter calmed; a person lost to the event (collapsed, gone).</summary>
	public const int Rescued = 16, Delivered = 17, MedevacDelivered = 18, Died = 19, PickedUp = 20, Calmed = 21, Lost = 23;
	/// <summary>A plane or the train came down: value 0 leaves its burning site to the event, any
	/// other value hands the site to an event of its own.</summary>
	public const int Crashed = 29;
	/// <summary>The event's second tile, sent as coordinates.</summary>
	public const int SecondTile = 30;
	/// <summary>A criminal caught; a rioter dispersed.</summary>
	public const int Caught = 31, Dispersed = 37;
	/// <summary>Points and money added to the event's end award, scaled by the burning building.</summary>
	public const int AwardPoints = 34, AwardMoney = 35;
	/// <summary>The city's own: the UFO shot down, a passenger who can't be set down, a missile that
	/// set a building alight.</summary>
	public const int UfoDown = 39, NoDrop = 47, MissileFire = 53;
	/// <summary>The player destroyed a vehicle.</summary>
	public const int ShowRespons = 48;
}

/// <summary>Behaviour classes for people that missions place.</summary>
public static class MissionParty {
	/// <summary>A negative class lets Person pick a street class at random, as the train's riders do.</summary>
	public const int CIVILIAN = -1;
}
}
