/*
 * Gives settlers default names from fixed male and female lists and works out a body and beard
 * from a name. PickUnused avoids names already in a given collection, and BodyFor and BeardFor
 * keep a name's body and beard consistent. Display builds the label shown over a settler from his
 * name, his job and a format pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The names a settler gets when one is not given, and how a name and a job read
    /// together.
    /// </summary>
    public static class NorseNames
    {
        /// <summary>What a body without a beard wears.</summary>
        public const string NoBeard = "BeardNone";

        private static readonly string[] MaleNames = { "Bjorn", "Ragnar", "Leif", "Ivar", "Ulf",
            "Halvar", "Torvald", "Erik", "Gunnar", "Sven", "Arne", "Knut" };
        private static readonly string[] FemaleNames = { "Sigrid", "Astrid", "Freydis", "Gudrun",
            "Ingrid", "Solveig", "Ylva", "Runa", "Hilda", "Thora", "Brynja", "Signe" };
        /// <summary>
        /// Male names come first, then female ones, and All exposes them in that order.
        /// </summary>
        private static readonly string[] AllNames = MaleNames.Concat(FemaleNames).ToArray();

        public static IReadOnlyList<string> Male => MaleNames;
        public static IReadOnlyList<string> Female => FemaleNames;
        public static IReadOnlyList<string> All => AllNames;

        /// <summary>A name by the rng alone. Fine where a repeat is not a problem.</summary>
        public static string Pick(Random rng, bool female)
        {
            var pool = female ? FemaleNames : MaleNames;
            // rng.Next(n) returns 0 to n-1, so any name in the pool can be drawn.
            return pool[rng.Next(pool.Length)];
        }

        /// <summary>
        /// The same draw, but not one already taken.
        ///
        /// Falls back to the whole pool rather than refusing, so nobody ends up nameless.
        /// </summary>
        public static string PickUnused(Random rng, bool female, ICollection<string> taken)
        {
            var pool = female ? FemaleNames : MaleNames;
            // A null taken collection leaves the whole pool free.
            var free = taken == null ? pool : pool.Where(n => !taken.Contains(n)).ToArray();
            // When every name is already taken, a repeat is drawn from the full pool.
            return free.Length > 0 ? free[rng.Next(free.Length)] : pool[rng.Next(pool.Length)];
        }

        /// <summary>Which body a name has: 0 male, 1 female, the current one otherwise.</summary>
        public static int BodyFor(string name, int currentModel)
        {
            // The two lists share no name, so the order of these checks does not change the
            // result; any name on neither list keeps the current body.
            if (FemaleNames.Contains(name)) return 1;
            if (MaleNames.Contains(name)) return 0;
            return currentModel;
        }

        /// <summary>A female body never wears a beard.</summary>
        public static string BeardFor(int model, string beard) => model == 1 ? NoBeard : beard;

        /// <summary>A formatted pattern filled from a name and a job.</summary>
        public static string WithJob(string name, string jobTitle, string pattern)
        {
            // The name is passed before the job title, so the pattern sees them in that order.
            return SafeText.Format(pattern, name, jobTitle);
        }

        /// <summary>
        /// What a settler is called where he stands: the job alone (or the jobless word)
        /// when he has no name, his name with the job, or a name alone when he has no job.
        /// </summary>
        public static string Display(string name, string jobTitle, string joblessWord, string pattern)
        {
            // Without a name, an empty job title falls back to the jobless word; with a name and
            // no job, the name is shown as it is.
            if (string.IsNullOrEmpty(name)) return !string.IsNullOrEmpty(jobTitle) ? jobTitle : joblessWord;
            if (!string.IsNullOrEmpty(jobTitle)) return WithJob(name, jobTitle, pattern);
            return name;
        }
    }
}
