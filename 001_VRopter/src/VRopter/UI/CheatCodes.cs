namespace VRopter.UI
{
    /// <summary>The cheat-code entry overlay; while it is open other menus take no keys.</summary>
    public static class CheatCodes
    {
        // TODO(hud): the overlay itself (typing a code that sets HelicopterCheats, HudSettings.ShowAllFlaps
        // or the theater's films) is not written yet, so it never opens.
        public static bool IsOpen { get; private set; }
    }
}
