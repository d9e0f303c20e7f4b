using System.IO;
using UnityEngine;
using VRopter.Hangar;

namespace VRopter.Menus
{
    /// <summary>
    /// The game being played: a career through the career cities or a user game on one city
    /// file, with the pilot's cash and score, the career's progress, and what the pilot owns.
    /// The starters are called from the menu before GameFlow loads the city; SaveGame writes and
    /// reads all of it.
    /// </summary>
    public static class Session
    {
        /// <summary>A user game's score goal, each pass of which pays a bonus; no file sets it.</summary>
        public const int UserPointsNeeded = 5000;
        static readonly int[] DefaultWeights = { 26, 20, 8, 12, 20, 14, 0 };

        static int graduationPhase;

        /// <summary>A game has been started or loaded.</summary>
        public static bool Active { get; internal set; }
        public static SessionMode Mode { get; internal set; }
        /// <summary>The city file being played, and the save it was last loaded from or written to.</summary>
        public static string CityFile { get; internal set; }
        public static string SavePath { get; internal set; }

        public static int Cash { get; internal set; }
        /// <summary>Cash taken in since entering the current city; a graduation pays it once more.</summary>
        public static int CashEarned { get; internal set; }
        public static int Score { get; set; }
        /// <summary>A fresh start takes its cash from the city file's funds once the city is read.</summary>
        internal static bool CashFromCity;

        public static int CareerCityIndex { get; internal set; }
        public static CareerCity CurrentCareerCity => CareerCity.Get(CareerCityIndex);
        public static int PointsNeeded => Mode == SessionMode.Career ? CurrentCareerCity.pointsNeeded : UserPointsNeeded;
        /// <summary>Strictly greater, as the user game's bonus test: a career city's goal of 0 needs one point.</summary>
        public static bool CareerGoalReached => Mode == SessionMode.Career && Score > PointsNeeded;
        public static bool CareerFinished { get; set; }
        public static bool Day => Mode != SessionMode.Career || CurrentCareerCity.day;

        /// <summary>0 before the goal, 1 called to the hangar, 2 the ceremony; setting it starts
        /// the phase's clock.</summary>
        public static int GraduationPhase
        {
            get => graduationPhase;
            set { graduationPhase = value; PhaseStart = Time.realtimeSinceStartup; }
        }
        /// <summary>When the current phase started or was last re-announced (realtimeSinceStartup).</summary>
        public static float PhaseStart { get; set; }

        /// <summary>Bit per helicopter type index.</summary>
        public static int OwnedHelicopters { get; set; }
        /// <summary>Bit per equipment: 1 bucket, 2 megaphone, 4 harness, 8 tear gas, 16 water cannon.</summary>
        public static int Equipment { get; set; }
        public static int TearGasRounds { get; set; }

        /// <summary>The user city settings: difficulty 0..3 and the seven event weights.</summary>
        public static int UserDifficulty { get; set; }
        public static int[] UserWeights { get; } = (int[])DefaultWeights.Clone();

        public static void AddCash(int amount)
        {
            Cash += amount;
            if (amount > 0) CashEarned += amount;
        }

        /// <summary>A new career from its first city: nothing owned, nothing logged.</summary>
        public static void StartCareer(int city)
        {
            Mode = SessionMode.Career;
            CareerFinished = false;
            StartFresh();
            EnterCareerCity(city);
        }

        /// <summary>The career moves to a city; cash and what is owned carry over.</summary>
        public static void EnterCareerCity(int city)
        {
            Active = true;
            Mode = SessionMode.Career;
            CareerCityIndex = city;
            CityFile = Path.Combine(GameFiles.Cities, CurrentCareerCity.MapName + ".sc2");
            SavePath = null;
            Score = 0;
            CashEarned = 0;
            GraduationPhase = 0;
        }

        /// <summary>A user game on a city file; a fresh one starts with nothing owned.</summary>
        public static void StartUserCity(string path, bool fresh)
        {
            Active = true;
            Mode = SessionMode.User;
            CareerFinished = false;
            CityFile = path;
            SavePath = null;
            if (fresh) StartFresh();
            Score = 0;
            CashEarned = 0;
            GraduationPhase = 0;
        }

        static void StartFresh()
        {
            Cash = 0;
            CashFromCity = true;
            OwnedHelicopters = 0;
            Equipment = 0;
            TearGasRounds = 0;
            MissionLog.Clear();
        }
    }
}
