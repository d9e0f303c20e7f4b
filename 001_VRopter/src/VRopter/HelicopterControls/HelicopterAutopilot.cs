namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The autopilot that would fly a helicopter in the player's place, working the winch and the dump
    /// through HelicopterTools.AutopilotRequest. Nothing in this game starts it, so the player always flies.
    /// </summary>
    public static class HelicopterAutopilot
    {
        /// <summary>True while the autopilot, not the player, flies this helicopter.</summary>
        public static bool Flying(HelicopterControl heli) => false;
    }
}
