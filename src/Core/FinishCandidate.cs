namespace VikingColonies.Core
{
    /// <summary>One work order as "Finish all" weighs it: when it was made, whether it is the camp's,
    /// its kind, and whether it is done or paused.</summary>
    public struct FinishCandidate
    {
        public double Created;
        public bool IsCamp;
        public OrderKind Kind;
        public bool Done;
        public bool Paused;
    }
}
