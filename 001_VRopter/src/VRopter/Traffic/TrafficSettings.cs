using System;
using UnityEngine;
using VRopter.UI;

namespace VRopter.Traffic
{
	// The traffic options. Each value is kept in PlayerPrefs, so it lasts between runs, and every
	// change raises Changed.
	public static class TrafficSettings
	{
		public static event Action Changed;

		const string Prefix = "VRopter.Traffic.";

		// How many ordinary cars drive the city. The options offer 50-2000 and take typed values as
		// they are.
		public static int CarCount
		{
			get => Read("CarCount", 300);
			set => Write("CarCount", 300, value);
		}

		// Speeders are part of the original game, so they start on.
		public static bool Speeders
		{
			get => Read("Speeders", 1) != 0;
			set => Write("Speeders", 1, value ? 1 : 0);
		}

		static int Read(string key, int fallback) => PlayerPrefs.GetInt(Prefix + key, fallback);

		static void Write(string key, int fallback, int value)
		{
			if (SavedSetting.Store(Prefix + key, fallback, value)) Changed?.Invoke();
		}
	}
}
