namespace VRopter.Fire
{
    /// <summary>The emitter type and node flag the fire trucks use.</summary>
    public enum EmitterFlag
    {
        /// <summary>The water jet: the cannon's emitter type, which douses flames.</summary>
        Spray = World.Emitters.Cannon,
        /// <summary>The node flag of burning debris.</summary>
        Burn = 4096,
    }
}
