namespace VRopter.Traffic
{
	// What a traffic car is: an ordinary commuter, or a police car, fire truck or ambulance sent by
	// the dispatcher (its model tells which).
	public enum CarKind
	{
		Commuter,
		Emergency,
	}
}
