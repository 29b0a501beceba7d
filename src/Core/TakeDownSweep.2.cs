namespace VikingColonies.Core;

/// <summary>Which settlers Take down sweeps up.</summary>
public static class TakeDownSweep
{
    /// <summary>A settler this far from the pieces it rolled does not take that set.</summary>
    public const float RolledFar = 4f;

    /// <summary>A settler on the hut's own ground takes it; one that is not takes it only
    /// when it came along since Take down was first said and is near its ground.</summary>
    public static bool Takes(bool onHutGround, bool newSinceTakeDown, bool nearItsGround) =>
        onHutGround || (newSinceTakeDown && nearItsGround);
}
