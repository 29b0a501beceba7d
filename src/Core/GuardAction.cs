namespace VikingColonies.Core
{
    /// <summary>What a guard does next.</summary>
    public enum GuardAction
    {
        OnWatch,
        Patrol,
        ReturnToPost,
        Fight,
        Retreat,
        Loading,
        NeedsWeapon
    }
}
