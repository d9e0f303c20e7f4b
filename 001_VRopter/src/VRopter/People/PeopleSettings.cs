using System;
using UnityEngine;
using VRopter.UI;

namespace VRopter.People
{
    // The people options. Each value is kept in PlayerPrefs, so it lasts between runs, and every
    // change raises Changed.
    public static class PeopleSettings
    {
        public static event Action Changed;

        const string Prefix = "VRopter.People.";
        public const int MaxCount = 500;
        // The original's crowd.
        const int DefaultCount = 55;

        // How traffic gives way to people: 0 brakes for people in the lane ahead
        // (PedestrianTraffic.RoomAhead); any other value never gives way.
        public static int CarMode { get; set; }

        // The most ambient people at once, 0..500.
        public static int Count
        {
            get => Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Count", DefaultCount), 0, MaxCount);
            set => Write("Count", DefaultCount, Mathf.Clamp(value, 0, MaxCount));
        }

        public static bool NaturalPace
        {
            get => PlayerPrefs.GetInt(Prefix + "NaturalPace", 0) != 0;
            set => Write("NaturalPace", 0, value ? 1 : 0);
        }

        // The step length's scale: the original's pace, or half of it.
        public static float PaceScale => NaturalPace ? 0.5f : 1f;

        // The spawn radius in tiles. A cap of 55 and one of 250 both fill a radius of 5 (100
        // tiles); bigger crowds spread out so a tile holds about 2.5 people. Only a cap of 0
        // gives 0.
        public static int RadiusFor(int cap)
        {
            if (cap <= 0) return 0;
            return Mathf.Max(5, Mathf.CeilToInt(Mathf.Sqrt(cap / 2.5f) / 2f));
        }

        static void Write(string key, int fallback, int value)
        {
            if (SavedSetting.Store(Prefix + key, fallback, value)) Changed?.Invoke();
        }
    }
}
