namespace VikingColonies.Core
{
    /// <summary>What to do with a world's command file: run it, wait for it, refuse it, or ignore it.</summary>
    public enum CommandFileState
    {
        Ignore,
        Wait,
        Run,
        Refuse
    }
}
