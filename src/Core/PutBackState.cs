namespace VikingColonies.Core
{
    /// <summary>Where an own piece to put back stands: not yet taken, taken down, put again, back, given up, or still standing.</summary>
    public enum PutBackState
    {
        NotTaken,
        Down,
        Put,
        Back,
        Skipped,
        Standing
    }
}
