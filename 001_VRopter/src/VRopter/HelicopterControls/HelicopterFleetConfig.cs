using UnityEngine;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The fleet's settings: every helicopter type, the one a new game starts with, the trade-in
    /// wear per flight second and the damage and fire-heat values the tools use. Loaded from the
    /// project's asset when there is one, otherwise built from the values written here.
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

        static HelicopterFleetConfig Build()
        {
            var config = CreateInstance<HelicopterFleetConfig>();
            config.name = AssetPath;
            config.types = new HelicopterType[Defaults.Length];
            for (int i = 0; i < Defaults.Length; i++)
            {
                var d = Defaults[i];
                var type = CreateInstance<HelicopterType>();
                type.name = type.displayName = d.name;
                type.typeIndex = i;
                type.seats = d.seats;
                type.equipmentMask = i == 2 ? 0 : 0x1F;
                type.maxLoad = d.load;
                type.newCost = d.cost;
                type.maxDamage = d.damage;
                type.fuelGallons = d.gallons;
                type.fuelRate = d.gallons / TankSeconds;
                type.maxBank = 30f;
                type.maxSlide = 20f;
                type.maxPitch = 25f;
                type.pitchRate = 45f;
                type.yawRate = 90f;
                type.rollRate = 60f;
                type.slideRate = 40f;
                type.climbRate = 40f;
                type.maxYawRate = 90f;
                config.types[i] = type;
            }
            config.starter = config.types[0];
            return config;
        }
    }
}
