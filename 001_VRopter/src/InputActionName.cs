using VRopter.World;

/// <summary>
/// The emergency dispatcher's actions, as numbers of OriginalInput's one action table. The names
/// are the ones the dispatcher uses; what each sends is in EmergencyDispatch.Update.
/// </summary>
public enum InputActionName
{
    SendPolice = (int)OriginalInput.Action.SendPolice,
    PoliceChase = (int)OriginalInput.Action.PoliceChase,
    SendFireEngine = (int)OriginalInput.Action.SendFireEngine,
    SendAmbulance = (int)OriginalInput.Action.SendAmbulance,
}
