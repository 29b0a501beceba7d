namespace VikingColonies.Core
{
    /// <summary>Where a settler is in being knocked out: up, down, going home, or resting after it.</summary>
    public enum KnockPhase
    {
        Up,
        Down,
        GoingHome,
        Resting
    }
}
