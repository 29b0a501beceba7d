namespace VikingColonies.Core
{
    /// <summary>How far a settler has come through a doorway.</summary>
    public enum DoorCrossing
    {
        NotYet,
        Through,
        Round
    }
}
