namespace VikingColonies.Core
{
    /// <summary>What a settler does when a player stands in the doorway.</summary>
    public enum DoorwayChoice
    {
        Wait,
        PressOn,
        GiveUp
    }
}
