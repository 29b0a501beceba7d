namespace VikingColonies.Core
{
    /// <summary>Why a settler's tool is asked for: it is missing, or it is worn and due to go for mending.</summary>
    public enum GearNeed
    {
        Missing,
        DueGoing,
        /// <summary>Broken, and on the way to a bench that mends it.</summary>
        BrokenGoing,
        /// <summary>Broken, and no bench in the camp mends it.</summary>
        NoBench,
        /// <summary>Broken, and the bench that would mend it is of too low a level.</summary>
        BenchLevel
    }
}
