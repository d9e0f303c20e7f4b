using VRopter.World;

/// <summary>
/// The emergency dispatcher's actions, as numbers of OriginalInput's one action table. The names
/// are the ones the dispatcher uses; what each sends is in EmergencyDispatch.Update.
/// </summary>
public enum InputActionName
{
    AccessBribes = (int)OriginalInput.Action.AccessBribes,
    AccessBountyState = (int)OriginalInput.Action.AccessBountyState,
    InteractWhileDriving = (int)OriginalInput.Action.InteractWhileDriving,
    AccessInvestigation = (int)OriginalInput.Action.AccessInvestigation,
}
