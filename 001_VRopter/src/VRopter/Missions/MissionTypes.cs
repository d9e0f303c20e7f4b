/*
 * Names the event type codes as bit flags and defines the message struct passed to active events.
 * Some codes combine flags, and TextId maps a code to a text string number by exact value, so a
 * code it does not list, such as Rescue or Speeder alone, falls through to 587.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using VRopter.People;
using VRopter.World;

namespace VRopter.Missions {
/// <summary>Event type bit masks.</summary>
public static class MissionType {
	public const int BuildingFire = 0x0001;
	public const int Speeder = 0x0002;
	public const int PlaneCrash = 0x0004;
	public const int Debris = 0x0008;
	public const int Rescue = 0x0010;
	public const int Medevac = 0x0020;
	public const int Transport = 0x0040;
	public const int Water = 0x0080;
	/// <summary>
	/// Water | Rescue.
	/// </summary>
	public const int BoatRescue = 0x0090;
	public const int TrainCrash = 0x0100;
	/// <summary>
	/// TrainCrash | Rescue.
	/// </summary>
	public const int TrainRescue = 0x0110;
	public const int Robber = 0x0200;
	public const int CarFire = 0x0400;
	/// <summary>
	/// CarFire | Debris.
	/// </summary>
	public const int CarFireEvent = 0x0408;
	public const int TrafficJam = 0x0800;
	public const int Riot = 0x1000;
	public const int Arsonist = 0x2000;
	public const int Burglar = 0x4000;
	public const int Mugger = 0x20000;
	public const int Rooftop = 0x80000;
	/// <summary>
	/// Rooftop | Rescue.
	/// </summary>
	public const int RooftopRescue = 0x80010;
	public const int Ufo = 0x100000;
	public const int CrimeMask = 0x26200;     // Robber | Arsonist | Burglar | Mugger

	/// <summary>Text string number for an event type.</summary>
	public static int TextId(int type) => type switch {
		Riot => 571,
		Rooftop or RooftopRescue => 572,
		Water or BoatRescue => 573,
		TrainRescue or (TrainRescue | Debris) => 574,
		Medevac => 575, Transport => 576,
		BuildingFire or (BuildingFire | Debris) => 577,
		PlaneCrash or (PlaneCrash | Debris) => 578,
		TrainCrash or (TrainCrash | Debris) => 579,
		Burglar => 580, Arsonist => 581, Mugger => 582, Robber => 583,
		CarFireEvent or CarFire => 584, TrafficJam => 585, Ufo => 586, _ => 587,
	};
}

/// <summary>Message passed to an active event: code, event id, tile position, value and flags.</summary>
public struct MissionMessage {
	public int code, eventId, x, y, value, flags;
	/// <summary>
	/// value defaults to 1 and position to tile 0,0; silent sets bit 0 of flags, the only flag this
	/// constructor sets.
	/// </summary>
	public MissionMessage(int code, int eventId, int value = 1, int x = 0, int y = 0, bool silent = false) {
		this.code = code; this.eventId = eventId; this.value = value; this.x = x; this.y = y; flags = silent ? 1 : 0;
	}
}
}
