namespace VRopter.People
{
    // The rule tables of the people: behaviour classes (look, voice, who may kiss), the tile
    // classes of building bytes, and which program runs for a state or a reaction.
    //
    // Tile classes: -1 nobody walks there, 2 clear ground (open land and the water over it, where
    // boat civilians and swimmers are placed), 4 rubble, 5 trees and parks, 7 street, 10 to 13
    // buildings of footprint 1 to 4.
    public static class PeopleRules
    {
        // Odds of the rare events are 1 in Divisor (or a quarter of it); egg mode drops it to 4.
        public static int Divisor { get; set; } = 65000;

        public const int Heels = 40, Boots = 41, Shoes = 43;
        // The looping song that Elvis walks to instead of footsteps.
        public const int ElvisSong = 58;
        public const int Heads = 11;

        // Per behaviour class: footsteps (the crews 12 to 14 in boots), voice pitch in Hz.
        static readonly int[] ClassFootsteps =
        {
            Shoes, Heels, Shoes, Heels, Shoes, Shoes, Shoes, Heels, Shoes, Boots, Shoes,
            Boots, Boots, Boots, Boots, Boots, Boots, Boots, Shoes, Boots, Boots, Shoes,
        };
        static readonly int[] ClassPitch =
        {
            0, 1500, -400, 1800, -200, 300, -1200, 900, 0, -900, 1200,
            -600, 0, -700, -500, -1000, -300, -800, 3000, -600, -300, 600,
        };
        public const int Classes = 22;
        public const int Paramedic = 12, Firefighter = 13, Officer = 14;
        // The classes that walk the streets when the class is left to chance.
        static readonly int[] StreetClasses = { 0, 1, 2, 3, 5, 6, 7, 8, 9, 10, 11, 16, 17, 19, 20 };
        static readonly int[] ParkClasses = { 0, 1, 5, 6, 7, 8, 10, 17, 18, 19 };
        static readonly int[] BuildingClasses = { 0, 1, 2, 3, 6, 7, 8, 9, 10, 11 };

        static bool IsClass(int cls) => cls >= 0 && cls < Classes;

        // Crew on duty don't kiss.
        public static bool CanKiss(int cls) => IsClass(cls) && cls != Paramedic && cls != Firefighter && cls != Officer;

        public static int Footsteps(int cls) => IsClass(cls) ? ClassFootsteps[cls] : Shoes;

        // The footstep loop a person walks to: Elvis (16 and 20) sings instead.
        public static int ChooseFootstepVoice(int cls, PeopleRandom rng)
            => cls == 16 || cls == 20 ? ElvisSong : Footsteps(cls);

        // A signed offset added to the voice clip's rate.
        public static int Pitch(int cls) => IsClass(cls) ? ClassPitch[cls] : 0;

        public static int Head(int cls) => IsClass(cls) ? cls % Heads : 0;

        // Every head number shows one of the eleven head images.
        public static int HeadImage(int headNo) => headNo % Heads;

        // Each class is drawn with its own figure.
        public static int Figure(int cls) => IsClass(cls) ? cls : 0;

        public static int ChooseStreetClass(PeopleRandom rng) => StreetClasses[rng.Next(StreetClasses.Length)];

        public static int ChooseAmbientClass(int tileClass, PeopleRandom rng)
        {
            switch (tileClass)
            {
                case 5: return ParkClasses[rng.Next(ParkClasses.Length)];
                case 2: case 4: case 7: return ChooseStreetClass(rng);
                case 10: case 11: case 12: case 13: return BuildingClasses[rng.Next(BuildingClasses.Length)];
                default: return -1;
            }
        }

        // Street people keep to the tile edges (the pavements), everyone else anywhere on the tile.
        public static int PlacementMode(int tileClass) => tileClass == 7 ? 0 : 1;

        // The side of a building's square footprint, by byte: 1x1 from 112, 2x2 from 140, 3x3 from
        // 194 (the hospital, police and fire stations are 209 to 211) and 4x4 from 232. Anything
        // below 112 is not a building and takes one tile.
        public static int FootprintSize(int building)
        {
            if (building >= 232) return 4;
            if (building >= 194) return 3;
            if (building >= 140) return 2;
            return 1;
        }

        public static int TileClass(int building)
        {
            if (building < 0 || building > 255) return -1;
            if (building >= 112) return 9 + FootprintSize(building);
            if (building == 0 || (building >= 14 && building <= 28) || building == 69 || building == 70) return 2;
            if (building <= 4) return 4;
            if (building >= 6 && building <= 13) return 5;
            if ((building >= 29 && building <= 43) || building == 67 || building == 68) return 7;
            // Radioactive ground, rails, tunnels, highways and bridges.
            return -1;
        }

        // Row walkers keep to the ground outside: streets, land, rubble and parks.
        public static bool InBehaviourRow(int cls, int tileClass)
            => tileClass == 2 || tileClass == 4 || tileClass == 5 || tileClass == 7;

        // How many people a row walker lets stand on a tile of this class before it won't enter.
        public static int OccupancyCap(int tileClass) => tileClass == 7 ? 8 : tileClass >= 10 ? 12 : 6;

        // Each state's program is 1000 plus the state.
        public static int StateProgram(int state) => 1000 + state;

        // The reaction to an interaction mode is program 901 plus the mode, as a bump (13) runs
        // 914, every person's default Participant; people.df holds those that have one.
        public static int ReactionProgram(int mode) => mode >= 0 ? 901 + mode : -1;

        // 1 for the fighting states (the riot), else 0.
        public static int StateLoopFlag(int state) => state == PS.RIOT_MILLING_AROUND ? 1 : 0;
    }
}
