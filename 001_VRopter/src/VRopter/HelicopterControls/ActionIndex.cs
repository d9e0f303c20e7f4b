using VRopter.World;

namespace VRopter.HelicopterControls
{
    /// <summary>
    /// The helicopter tools' actions, as numbers of OriginalInput's one action table. The HUD's hold
    /// buttons pass the same numbers: 2 fire, 11 to 16 the winch, dump and cannon, 46 to 49 the
    /// spotlight aim. The five megaphone messages follow Megaphone0.
    /// </summary>
    public enum ActionIndex
    {
        Bazooka = (int)OriginalInput.Action.Fire,
        BucketRelease = (int)OriginalInput.Action.BucketRelease,
        BucketStow = (int)OriginalInput.Action.BucketStow,
        BucketLeak = (int)OriginalInput.Action.BucketLeak,
        HarnessRelease = (int)OriginalInput.Action.HarnessRelease,
        HarnessStow = (int)OriginalInput.Action.HarnessStow,
        WaterCannon = (int)OriginalInput.Action.WaterCannon,
        Megaphone0 = (int)OriginalInput.Action.Megaphone0,
        LaserPitchUp = (int)OriginalInput.Action.LaserPitchUp,
        LaserPitchDown = (int)OriginalInput.Action.LaserPitchDown,
        LaserYawLeft = (int)OriginalInput.Action.LaserYawLeft,
        LaserYawRight = (int)OriginalInput.Action.LaserYawRight,
    }
}
