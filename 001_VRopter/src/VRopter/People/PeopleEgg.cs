/*
 * Moves PeopleRules.Divisor between 65000 and EggDivisor, which sets how often the rare rolls in
 * RollEggCrowd and Kisses succeed. Forced pins the low value. On about one call in a hundred, Tick
 * restores 65000 and lowers it again only if a date gate matches. NoteDeath and NoteCity lower it
 * until that next reset. Reset restores the default at each subsystem registration.
 */
namespace VRopter.People
{
    using System;
    using UnityEngine;

    public static class PeopleEgg
    {
        public const int SwimmerClass = 21;
        public const int SwimmerState = 20;

        public const int EggDivisor = 4;

        public const int CityGate = 29;

        static bool forced;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void Reset()
        {
            forced = false;
            PeopleRules.Divisor = 65000;
        }

        public static bool Forced
        {
            get { return forced; }
            set
            {
                forced = value;
                PeopleRules.Divisor = value ? EggDivisor : 65000;
            }
        }

        public static void Tick(PeopleRandom rng)
        {
            Tick(rng, DateTime.Now);
        }

        public static void Tick(PeopleRandom rng, DateTime now)
        {
            // Returning while forced keeps Tick from overwriting the pinned value.
            if (forced || rng.Next(100) != 0) return;
            PeopleRules.Divisor = 65000;
            if (FridayGate(now) || (now.Day == 30 && now.Month == 9))
                PeopleRules.Divisor = EggDivisor;
        }

        public static bool FridayGate(DateTime now)
        {
            return now.DayOfWeek == DayOfWeek.Friday && (now.Day == 13 || now.Hour == 0);
        }

        public static bool DeathGate(DateTime now)
        {
            return (now.Day == 30 && now.Month == 9)
                || (now.Day == 22 && now.Month == 8);
        }

        public static void NoteDeath()
        {
            if (DeathGate(DateTime.Now)) PeopleRules.Divisor = EggDivisor;
        }

        public static void NoteCity(int cityIndex)
        {
            if (cityIndex == CityGate) PeopleRules.Divisor = EggDivisor;
        }

        public static bool RollEggCrowd(PeopleRandom rng)
        {
            // Rolls one in Divisor >> 2: 65000 gives one in 16250, while EggDivisor gives Next(1),
            // which is always 0, so every roll succeeds.
            return rng.Next(PeopleRules.Divisor >> 2) == 0;
        }

        public static bool Kisses(int myClass, int otherClass, bool otherAlreadyKissing, PeopleRandom rng)
        {
            if (!PeopleRules.CanKiss(myClass) || !PeopleRules.CanKiss(otherClass)) return false;
            // Same-class pairs kiss whenever the other is already kissing, and otherwise one time
            // in a hundred.
            if (myClass == otherClass) return otherAlreadyKissing || rng.Next(100) == 0;
            if (otherClass == SwimmerClass || myClass == SwimmerClass) return true;
            if (otherClass == 19 && rng.Next(PeopleRules.Divisor >> 2) == 0) return true;
            return false;
        }
    }
}
