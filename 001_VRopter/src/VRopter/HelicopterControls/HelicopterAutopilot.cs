namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The autopilot that flies a helicopter in the player's place, working the winch and the dump
    /// through HelicopterTools.AutopilotRequest.
    /// </summary>
    public static class HelicopterAutopilot
    {
        /// <summary>True while the autopilot, not the player, flies this helicopter.</summary>
        public static bool Flying(HelicopterControl heli)
        {
            // TODO(heli): the autopilot comes with the flight dynamics; until then the player always flies.
            return false;
        }
    }
}
