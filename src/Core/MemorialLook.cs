/*
 * Picks the runestone location whose look a memorial borrows and places it in height. Candidates
 * returns matching location names with the Meadows runestone first, and Lift gives the vertical
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>Which runestone a memorial borrows its look from, and how far it sinks.</summary>
    public static class MemorialLook
    {
        public const string First = "Runestone_Meadows";
        public const float Sink = 0.1f;
        public const float FaceTurn = 90f;

        /// <summary>Runestone names without repeats: the Meadows one first, then the rest alphabetically.</summary>
        public static List<string> Candidates(IEnumerable<string> locationNames)
        {
            // Names that contain "runestone" in any case are kept; distinct is case-sensitive, so
            // names differing only in case are both kept.
            List<string> runestones = (locationNames ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrEmpty(n) && n.IndexOf("runestone", StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // The Meadows stone comes first when present, and the rest follow in case-insensitive
            // order.
            return runestones
                .Where(n => n == First)
                .Concat(runestones.Where(n => n != First).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        public static float Lift(float bottom)
        {
            // Raises the model by its bottom offset so the bottom rests at 0, then sinks it by
            // Sink. Example: bottom -0.4 gives 0.3.
            return -bottom - Sink;
        }
    }
}
