/*
 * Two read-only value holders: a log row per biome giving who set its level, the camp level and
 * the danger, and a finding made of a kind and its text arguments.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// One row of the office's log, one per biome.
    /// </summary>
    public sealed class BiomeRow
    {
        /// <summary>
        /// Values are stored as given with no checks, so an empty OpenedBy means nobody has set the
        /// level.
        /// </summary>
        public BiomeRow(string biome, string openedBy, int campLevel, int danger)
        {
            Biome = biome;
            OpenedBy = openedBy;
            CampLevel = campLevel;
            Danger = danger;
        }

        /// <summary>The biome, as the sample names it.</summary>
        public string Biome { get; }

        /// <summary>Who gave it its level - empty while nobody has.</summary>
        public string OpenedBy { get; }

        public int CampLevel { get; }

        /// <summary>How dangerous it is tallied at.</summary>
        public int Danger { get; }
    }

    /// <summary>
    /// One finding the office hands back.
    ///
    /// `Kind` is what this build knows it by, and decides how <see cref="Args"/> is said.
    /// </summary>
    public sealed class KnowledgeNote
    {
        /// <summary>
        /// Arguments are listed inline through params, so a note given none gets an empty Args
        /// rather than null.
        /// </summary>
        public KnowledgeNote(string kind, params string[] args)
        {
            Kind = kind;
            Args = args;
        }

        public string Kind { get; }

        /// <summary>Kinds this build does not know come back as nothing - see <see cref="KnowledgeExchange.Deliver"/>.</summary>
        public IReadOnlyList<string> Args { get; }
    }
}
