namespace VRopter.Missions {
/// <summary>
/// Type codes the world code names on their own. A harbour launch destroyed on its tile leaves its
/// crew to be carried from the water to the quay or a building: a boat rescue.
/// </summary>
public static class MissionTypes {
	public const int ToQuayToBuilding = MissionType.BoatRescue;
}
}
