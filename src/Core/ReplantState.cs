namespace VikingColonies.Core
{
    /// <summary>Whether a lumberjack replants: off, on, or wanting a cultivator to do it.</summary>
    public enum ReplantState
    {
        Off,
        On,
        NeedsCultivator
    }
}
