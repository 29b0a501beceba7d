using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Settler names, and the body and beard that go with them: a man's model 0 or a
    /// woman's model 1.
    /// </summary>
    public static class NorseNames
    {
        /// <summary>
        /// The beard name a woman's body is given.
        /// </summary>
        public const string NoBeard = "BeardNone";

        private static readonly string[] MaleNames = new[]
        {
            "Bjorn", "Ragnar", "Leif", "Ivar", "Ulf", "Halvar",
            "Torvald", "Erik", "Gunnar", "Sven", "Arne", "Knut"
        };

        private static readonly string[] FemaleNames = new[]
        {
            "Sigrid", "Astrid", "Freydis", "Gudrun", "Ingrid", "Solveig",
            "Ylva", "Runa", "Hilda", "Thora", "Brynja", "Signe"
        };

        private static readonly string[] AllNames = MaleNames.Concat(FemaleNames).ToArray();

        public static IReadOnlyList<string> Male
        {
            get { return MaleNames; }
        }

        public static IReadOnlyList<string> Female
        {
            get { return FemaleNames; }
        }

        public static IReadOnlyList<string> All
        {
            get { return AllNames; }
        }

        public static string Pick(System.Random rng, bool female)
        {
            string[] names = female ? FemaleNames : MaleNames;
            return names[rng.Next(names.Length)];
        }

        /// <summary>One not already taken, so two people do not end up with the same name if it can be helped.</summary>
        public static string PickUnused(System.Random rng, bool female, ICollection<string> taken)
        {
            string[] names = female ? FemaleNames : MaleNames;
            // Only if every name in the list is taken does the whole list pick.
            string[] free = taken == null ? names : names.Where((n) => !taken.Contains(n)).ToArray();
            // When every name is taken, one is drawn from the whole list, so a name repeats only
            // then. A null taken counts as nothing taken.
            return (free.Length > 0 ? free : names)[rng.Next((free.Length > 0 ? free : names).Length)];
        }

        /// <summary>The body a name wears: 0 for a man's, 1 for a woman's. The model a settler already has stands for anyone else.</summary>
        public static int BodyFor(string name, int currentModel)
        {
            // Female names are checked first; a name in neither list keeps the settler's current
            // model.
            if (FemaleNames.Contains(name))
                return 1;
            if (MaleNames.Contains(name))
                return 0;
            return currentModel;
        }

        /// <summary>What a settler does, with their name: "Gunnar the Woodcutter".</summary>
        public static string WithJob(string name, string jobTitle)
        {
            return name + " the " + jobTitle;
        }

        /// <summary>
        /// What the sign says: the name with the job, the name alone for a settler without
        /// a job, the job alone without a name, and the jobless word for neither.
        /// </summary>
        public static string Display(string name, string jobTitle, string joblessWord)
        {
            if (string.IsNullOrEmpty(name))
                return string.IsNullOrEmpty(jobTitle) ? joblessWord : jobTitle;
            return string.IsNullOrEmpty(jobTitle) ? name : WithJob(name, jobTitle);
        }

        /// <summary>A woman's shape wears no beard; any other keeps the one given.</summary>
        public static string BeardFor(int model, string beard)
        {
            // Model 1 is the woman's body, as in BodyFor.
            return model == 1 ? NoBeard : beard;
        }
    }
}
