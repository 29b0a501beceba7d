namespace VikingColonies.Core
{
    /// <summary>Where a settler heads first at a chest: the chest itself or the open side to go round to.</summary>
    public enum ChestGoal
    {
        Chest,
        OpenSide
    }
}
