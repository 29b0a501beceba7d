namespace VikingColonies.Core
{
    /// <summary>Why a settler's tool is asked for: it is missing, or it is worn and due to go for mending.</summary>
    public enum GearNeed
    {
        Missing,
        DueGoing
    }
}
