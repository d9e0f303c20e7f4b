/*
 * Holds the state of one active event: name, up to three tile positions, timer, end rewards, type
 * and the counters its logic updates while it runs. Clear returns every field to its initial
 * value, so one instance can be reused for a later event.
 */
using UnityEngine;
using VRopter.World;
namespace VRopter.Missions {
/// <summary>One active event. Coordinates are tile cells; x is the row index, y the column.</summary>
public sealed class MissionRecord {
	public string name = "";
	/// <summary>
	/// -1 marks an unused position; HasSecondary tests only x2.
	/// </summary>
	public int x = -1, y = -1, x2 = -1, y2 = -1, x3 = -1, y3 = -1;
	public int sequence, eventId;
	public float timer;
	public int endMoneyScaled, endPointsScaled;
	public bool live;
	public int type, category;
	public int flames, structures, flamesDoused, flamesExpired, cellsBurned, objectsCaught;
	public int debris, debrisDoused, debrisExpired, debrisCleared;
	public int riotSize, medevacVictims, passengers, rescueVictims;
	public int counter90, target, rescueDelivered, transportDelivered, medevacDelivered;
	public int pickedUp, dispersed, calmed;
	public int counterB0, died, caught, lost;
	public int carFires, jamCars, carsDoused, carsBurned, carsCleared;
	public bool HasSecondary => x2 != -1;
	public void Clear() {
		name = ""; sequence = eventId = 0; x = y = x2 = y2 = x3 = y3 = -1; timer = 0;
		endMoneyScaled = endPointsScaled = 0; live = false; type = category = 0;
		flames = structures = flamesDoused = flamesExpired = cellsBurned = objectsCaught = 0;
		debris = debrisDoused = debrisExpired = debrisCleared = 0;
		riotSize = medevacVictims = passengers = rescueVictims = counter90 = target = 0;
		rescueDelivered = transportDelivered = medevacDelivered = pickedUp = 0;
		dispersed = calmed = counterB0 = died = caught = lost = 0;
		carFires = jamCars = carsDoused = carsBurned = carsCleared = 0;
	}
}
}
