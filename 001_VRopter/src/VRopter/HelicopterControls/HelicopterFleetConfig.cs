using UnityEngine;
using VRopter.Missions;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The fleet's settings: every helicopter type, the one a new game starts with, the trade-in
    /// wear per flight second and the damage and fire-heat values the tools use. Loaded from the
    /// project's asset when there is one, otherwise built from the values written here, each type's
    /// flight tuning and running costs read from its block in heli.twk.
    /// </summary>
    public class HelicopterFleetConfig : ScriptableObject
    {
        public const string AssetPath = "HelicopterFleetConfig";

        public HelicopterType[] types;
        public HelicopterType starter;
        [Tooltip("Trade-in value lost per second of flight.")]
        public float depreciate = 2f;
        [Tooltip("The damage unit of a collision; other hits are fractions or multiples of it.")]
        public int collisionSubtract = 27;
        [Tooltip("Height above flames at which their heat still reaches the helicopter.")]
        public float maxFireAlt = 61.1f;

        static HelicopterFleetConfig instance;

        // Built again on each start, so heli.twk is read from the game folder of that start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => instance = null;

        public static HelicopterFleetConfig Instance
        {
            get
            {
                if (instance == null) instance = Resources.Load<HelicopterFleetConfig>(AssetPath);
                if (instance == null) instance = Build();
                return instance;
            }
        }

        /// <summary>The type with this type index, or null.</summary>
        public HelicopterType TypeAt(int typeIndex)
        {
            if (types == null) return null;
            foreach (HelicopterType type in types)
                if (type != null && type.typeIndex == typeIndex) return type;
            return null;
        }

        // By type index: name, seats, water load (pounds), new cost, hit points, fuel (gallons).
        static readonly (string name, int seats, int load, int cost, int damage, float gallons)[] Defaults =
        {
            ("Jet Ranger", 4, 400, 10000, 150, 90f),
            ("Hughes", 4, 400, 15000, 150, 80f),
            ("Apache", 1, 0, 100000, 400, 150f),
            ("Bell", 8, 900, 30000, 250, 180f),
            ("Schweizer", 2, 250, 6000, 100, 60f),
            ("Augusta", 7, 700, 40000, 250, 150f),
            ("Dauphin", 10, 1000, 60000, 300, 200f),
            ("MD Explorer", 7, 800, 80000, 300, 160f),
            ("MD520", 4, 500, 20000, 200, 100f),
        };

        /// <summary>A full tank lasts this many seconds of flight.</summary>
        const float TankSeconds = 600f;

        /// <summary>Each type's block in heli.twk: [Heli Type n] for type index n, its values in
        /// the order of HelicopterType's heli.twk fields; a missing value keeps the default here.</summary>
        const string TweakSection = "Heli Type ";

        static HelicopterFleetConfig Build()
        {
            var config = CreateInstance<HelicopterFleetConfig>();
            config.name = AssetPath;
            config.types = new HelicopterType[Defaults.Length];
            TweakFile tweaks = TweakFile.Load("heli.twk");
            for (int i = 0; i < Defaults.Length; i++)
            {
                var d = Defaults[i];
                var type = CreateInstance<HelicopterType>();
                type.name = type.displayName = d.name;
                type.typeIndex = i;
                type.bodyModel = "HELI" + i;
                type.rotorModel = "ROTOR" + i;
                type.engineLoop = $"heli{i}.wav";
                type.seats = d.seats;
                type.equipmentMask = i == 2 ? 0 : 0x1F;
                string block = TweakSection + i;
                type.maxBank = tweaks.Float(block, 0, 30f);
                type.maxSlide = tweaks.Float(block, 1, 64f);
                type.maxPitch = tweaks.Float(block, 2, 25f);
                type.pitchRate = tweaks.Float(block, 3, 40f);
                type.yawRate = tweaks.Float(block, 4, 120f);
                type.rollRate = tweaks.Float(block, 5, 60f);
                type.slideRate = tweaks.Float(block, 6, 48f);
                type.climbRate = tweaks.Float(block, 7, 40f);
                type.maxLoad = tweaks.Int(block, 8, d.load);
                type.maxYawRate = tweaks.Float(block, 9, 60f);
                type.fuelRate = tweaks.Float(block, 10, d.gallons / TankSeconds);
                type.newCost = tweaks.Int(block, 11, d.cost);
                type.maxDamage = tweaks.Int(block, 12, d.damage);
                type.fuelGallons = tweaks.Float(block, 13, d.gallons);
                config.types[i] = type;
            }
            config.starter = config.types[0];
            return config;
        }
    }
}
