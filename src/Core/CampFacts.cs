/*
 * Holds one camp's facts as fixed values set once in the constructor, for the set-out rules to
 * choose among. A null colony id is stored as empty, and FoundedAt defaults to NotFounded (-1)
 * when no founding time is given.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// One colony camp as the living decide what they know about it: which colony,
    /// which player built it, and whether its founding has been seen.
    /// </summary>
    public sealed class CampFacts
    {
        public CampFacts(string colonyId, long builder, GroundPoint at, bool founded, double foundedAt = -1)
        {
            ColonyId = colonyId ?? "";
            Builder = builder;
            At = at;
            Founded = founded;
            FoundedAt = foundedAt;
        }

        public string ColonyId { get; }
        public long Builder { get; }
        public GroundPoint At { get; }
        public bool Founded { get; }

        /// <summary>
        /// When the founding was reported, in the game's own seconds. Only used to choose
        /// between a player's camps, so either clock will do, as long as it is one clock.
        /// </summary>
        public double FoundedAt { get; }

        /// <summary>Never reported.</summary>
        public const double NotFounded = -1;
    }
}
