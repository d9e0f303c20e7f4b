using System;
using UnityEngine;
using VRopter.UI;

namespace VRopter.People
{
    // The figure the player walks as, chosen on the options' Character page. Each value is kept
    // in PlayerPrefs, and every change raises Changed.
    public static class PlayerLook
    {
        public static event Action Changed;

        const string Prefix = "VRopter.PlayerLook.";
        const int ClothesCount = 14;

        // Every behaviour class may be picked.
        public static int[] Selectable { get; } = Classes();

        static int[] Classes()
        {
            var all = new int[PeopleRules.Classes];
            for (int i = 0; i < all.Length; i++) all[i] = i;
            return all;
        }

        // A class that isn't offered is ignored.
        public static int Class
        {
            get => Read("Class", 0);
            set { if (Array.IndexOf(Selectable, value) >= 0) Write("Class", 0, value); }
        }

        // 0..10; stepping past either end wraps round.
        public static int Head
        {
            get => Read("Head", 0);
            set => Write("Head", 0, Wrap(value, PeopleRules.Heads));
        }

        // 0..13; stepping past either end wraps round.
        public static int Clothes
        {
            get => Read("Clothes", 0);
            set => Write("Clothes", 0, Wrap(value, ClothesCount));
        }

        public static PersonLook Look => new PersonLook
        {
            figure = PeopleRules.Figure(Class),
            headImage = PeopleRules.HeadImage(Head),
            clothes = Clothes,
        };

        public static string Label(int cls)
        {
            switch (cls)
            {
                case PeopleRules.Paramedic: return "Paramedic";
                case PeopleRules.Firefighter: return "Firefighter";
                case PeopleRules.Officer: return "Police officer";
                case 16: return "Elvis";
                case 20: return "Elvis (white)";
                case PeopleEgg.SwimmerClass: return "Swimmer";
                default: return "Pedestrian " + (cls + 1);
            }
        }

        // The first of the clips that the figure has, or null when it has none of them.
        public static string ClipFor(int figure, string[] mnemonics)
        {
            PrivAnim anim = PrivAnim.Shared;
            if (anim == null) return null;
            foreach (string m in mnemonics)
                if (anim.Has(figure, m)) return m;
            return null;
        }

        static int Wrap(int v, int n) => (v % n + n) % n;

        static int Read(string key, int fallback) => PlayerPrefs.GetInt(Prefix + key, fallback);

        static void Write(string key, int fallback, int value)
        {
            if (SavedSetting.Store(Prefix + key, fallback, value)) Changed?.Invoke();
        }
    }
}
