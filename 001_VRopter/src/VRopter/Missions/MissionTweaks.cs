/*
 * Holds every event type's tuning constants as static fields whose initializers are the built-in
 * defaults. Load reads sim3d.twk once and looks up each field by section name and control number,
 * passing the field's current value as the fallback, so a missing file, section or control leaves
 * it unchanged. Integer fields take the file value truncated toward zero, float fields truncated
 * to a multiple of 1/65536.
 */
using UnityEngine;

namespace VRopter.Missions {
/// <summary>Per-type constants from sim3d.twk. The built-in values are used where the file has no entry.</summary>
public static class MissionTweaks {
	private static bool loaded;
	public static void Load() {
		if (loaded) return;
		// The flag is set before reading, so every later call returns at once, even if the first
		// found no file.
		loaded = true;
		var f = TweakFile.Load("sim3d.twk");
		// Control numbers count within each section: General Miss uses 0-4, Riot Miss 0-4, Fire
		// Miss 0-19.
		MaxEasy = f.Int("General Miss", 0, MaxEasy);
		EasyInterval = f.Float("General Miss", 1, EasyInterval);
		// Float truncates even the fallback: 0.2f becomes 13107/65536, about 0.199997, with no
		// file entry, while 380 and 197.8f are already multiples of 1/65536 and stay exact.
		IntervalAdj = f.Float("General Miss", 2, IntervalAdj);
		UfoMoney = f.Int("General Miss", 3, UfoMoney); UfoPoints = f.Int("General Miss", 4, UfoPoints);
		RiotEndMoney = f.Int("Riot Miss", 0, RiotEndMoney);
		RiotEndPoints = f.Int("Riot Miss", 1, RiotEndPoints);
		RiotEndMoneyPenalty = f.Int("Riot Miss", 2, RiotEndMoneyPenalty);
		RiotEndPointsPenalty = f.Int("Riot Miss", 3, RiotEndPointsPenalty);
		RiotTimer = f.Float("Riot Miss", 4, RiotTimer);
		RescueEndMoney = f.Int("Rescue Miss", 0, RescueEndMoney);
		RescueEndPoints = f.Int("Rescue Miss", 1, RescueEndPoints);
		RescueIncMoney = f.Int("Rescue Miss", 2, RescueIncMoney);
		TransportEndMoney = f.Int("Transport Miss", 0, TransportEndMoney);
		TransportEndPoints = f.Int("Transport Miss", 1, TransportEndPoints);
		TransportIncMoney = f.Int("Transport Miss", 2, TransportIncMoney);
		PickupIncMoney = f.Int("Transport Miss", 3, PickupIncMoney);
		MedevacEndMoney = f.Int("Medevac Miss", 0, MedevacEndMoney);
		MedevacEndPoints = f.Int("Medevac Miss", 1, MedevacEndPoints);
		MedevacIncMoney = f.Int("Medevac Miss", 2, MedevacIncMoney);
		FireEndMoney = f.Int("Fire Miss", 0, FireEndMoney);
		FireEndPoints = f.Int("Fire Miss", 1, FireEndPoints);
		FireEndMoneyPenalty = f.Int("Fire Miss", 2, FireEndMoneyPenalty);
		FireEndPointsPenalty = f.Int("Fire Miss", 3, FireEndPointsPenalty);
		PlaneCrashMoney = f.Int("Fire Miss", 4, PlaneCrashMoney);
		PlaneCrashPoints = f.Int("Fire Miss", 5, PlaneCrashPoints);
		TrainCrashMoney = f.Int("Fire Miss", 6, TrainCrashMoney);
		TrainCrashPoints = f.Int("Fire Miss", 7, TrainCrashPoints);
		CarFireMoney = f.Int("Fire Miss", 8, CarFireMoney);
		CarFirePoints = f.Int("Fire Miss", 9, CarFirePoints);
		DebrisFireMoney = f.Int("Fire Miss", 10, DebrisFireMoney);
		DebrisFirePoints = f.Int("Fire Miss", 11, DebrisFirePoints);
		FlameNewPenalty = f.Int("Fire Miss", 12, FlameNewPenalty);
		FlameDousedMoney = f.Int("Fire Miss", 13, FlameDousedMoney);
		BuildingDestroyedPenalty = f.Int("Fire Miss", 14, BuildingDestroyedPenalty);
		BuildingSavedMoney = f.Int("Fire Miss", 15, BuildingSavedMoney);
		NewDebrisPenalty = f.Int("Fire Miss", 16, NewDebrisPenalty);
		DebrisDousedMoney = f.Int("Fire Miss", 17, DebrisDousedMoney);
		CarDousedMoney = f.Int("Fire Miss", 18, CarDousedMoney);
		CarBurnedPenalty = f.Int("Fire Miss", 19, CarBurnedPenalty);
		CriminalEndMoney = f.Int("Criminal Miss", 0, CriminalEndMoney);
		CriminalEndPoints = f.Int("Criminal Miss", 1, CriminalEndPoints);
		SpeederEndMoney = f.Int("Speeder Miss", 0, SpeederEndMoney);
		SpeederEndPoints = f.Int("Speeder Miss", 1, SpeederEndPoints);
		SpeederIncrement = f.Int("Speeder Miss", 2, SpeederIncrement);
		JamEndMoney = f.Int("Traffic Miss", 0, JamEndMoney);
		JamEndPoints = f.Int("Traffic Miss", 1, JamEndPoints);
		JamTimer = f.Float("Traffic Miss", 2, JamTimer);
	}
	public static int MaxEasy = 2, UfoMoney = 2000, UfoPoints = 1000;
	public static float EasyInterval = 380f, IntervalAdj = 0.2f;
	/// <summary>
	/// RiotEndMoneyPenalty has no initializer, so it defaults to 0, as does FireEndMoneyPenalty
	/// below.
	/// </summary>
	public static int RiotEndMoney = 725, RiotEndPoints = 505, RiotEndMoneyPenalty, RiotEndPointsPenalty = 250;
	public static float RiotTimer = 197.8f;
	public static int RescueEndMoney = 200, RescueEndPoints = 100, RescueIncMoney = 50;
	public static int TransportEndMoney = 100, TransportEndPoints = 50, TransportIncMoney = 20, PickupIncMoney = 10;
	public static int MedevacEndMoney = 200, MedevacEndPoints = 100, MedevacIncMoney = 30;
	public static int FireEndMoney = 150, FireEndPoints = 100, FireEndMoneyPenalty, FireEndPointsPenalty = 50;
	public static int PlaneCrashMoney = 200, PlaneCrashPoints = 100, TrainCrashMoney = 100, TrainCrashPoints = 100;
	public static int CarFireMoney = 100, CarFirePoints = 50, DebrisFireMoney = 50, DebrisFirePoints = 50;
	public static int FlameNewPenalty = 20, FlameDousedMoney = 50, BuildingDestroyedPenalty = 200, BuildingSavedMoney = 150;
	/// <summary>
	/// Load never sets CarClearedMoney, PersonDiedPenalty, SpeederOdds, SpeederMinGap or BaseTimer,
	/// so the file cannot change them.
	/// </summary>
	public static int NewDebrisPenalty = 50, DebrisDousedMoney = 20, CarDousedMoney = 30, CarBurnedPenalty = 20, CarClearedMoney = 3;
	public static int PersonDiedPenalty = 40;
	public static int CriminalEndMoney = 500, CriminalEndPoints = 300;
	public static int SpeederEndMoney = 200, SpeederEndPoints = 100, SpeederIncrement = 5, SpeederOdds = 10;
	public static float SpeederMinGap = 180f;
	public static int JamEndMoney = 100, JamEndPoints = 50;
	public static float JamTimer = 60f;
	public static float BaseTimer = 600f;
}
}
