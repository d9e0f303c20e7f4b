namespace VRopter.World
{
    /// <summary>Puff classes of WorldFx.SpawnPuff that are named.</summary>
    public static class Part
    {
        /// <summary>The dark smoke of damage and bounces.</summary>
        public const int Smoke = 1;
        /// <summary>Bits flung off, as debris throws them while it tumbles.</summary>
        public const int Shard = 5;
        /// <summary>The splash of something hitting the water.</summary>
        public const int Splash = 9;
    }

    /// <summary>Emitter types of Emitters.Spawn that are named.</summary>
    public static class Smk
    {
        /// <summary>A launch's wake: the boat spray, which passes over the water.</summary>
        public const int Launch = Emitters.BoatSpray;
    }

    /// <summary>The wreck's smoke: its debris emitter and the sound of its gold columns.</summary>
    public static class EmitterData
    {
        /// <summary>Burning debris, which smoulders once it lands.</summary>
        public const int SmokeWreckage = Emitters.Debris;
        /// <summary>The explosion sound.</summary>
        public const int SmokeGold = 7;
    }
}
