namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The autopilot that flies a helicopter in the player's place, working the winch and the dump
    /// through HelicopterTools.AutopilotRequest. While it flies, the pilot's flight and tool keys go
    /// unread and the helicopter holds where it is.
    /// </summary>
    public static class HelicopterAutopilot
    {
        static HelicopterControl flying;

        /// <summary>True while the autopilot, not the player, flies this helicopter.</summary>
        public static bool Flying(HelicopterControl heli) => heli != null && flying == heli;

        /// <summary>Takes the helicopter over, or gives the winch (positive raises, negative lowers,
        /// 0 holds) and the dump new orders while it flies it.</summary>
        public static void Fly(HelicopterControl heli, int winch, bool dump)
        {
            if (heli == null || heli.Tools == null) return;
            flying = heli;
            heli.Tools.AutopilotRequest(winch, dump);
        }

        /// <summary>Hands the helicopter back to the player, the winch held and the dump shut.</summary>
        public static void Release(HelicopterControl heli)
        {
            if (!Flying(heli)) return;
            heli.Tools.AutopilotRequest(0, false);
            flying = null;
        }
    }
}
