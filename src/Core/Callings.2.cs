using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A settler's calling: the job they are best at, or none.
    public static class Callings
    {
        // The id of a settler without a calling.
        public const string None = "none";

        // The chance that a settler gets one of the open hut jobs when there are any.
        public const double OpenHutChance = 0.6;

        // An open hut job by OpenHutChance, otherwise any job (or none).
        public static string Pick(System.Random rng, IReadOnlyList<string> jobs,
            IReadOnlyList<string> openHutJobs)
        {
            // Null or empty open hut jobs skip the roll entirely, so no random number is drawn for
            // it.
            if (openHutJobs != null && openHutJobs.Count > 0 &&
                rng.NextDouble() < OpenHutChance)
                return openHutJobs[rng.Next(openHutJobs.Count)];
            return Any(rng, jobs);
        }

        // The first founder is a builder when that job is available; the rest
        // take any job.
        public static IReadOnlyList<string> Founders(System.Random rng, int count,
            IReadOnlyList<string> jobs)
        {
            // A count of zero or less gives an empty list. Only index 0 can be forced to builder,
            // so later founders may also land on builder by chance.
            var list = new List<string>();
            for (int i = 0; i < count; i++)
                list.Add(i == 0 && jobs.Contains("builder")
                    ? "builder" : Any(rng, jobs));
            return list;
        }

        // The calling an id stands for among the available jobs, or None.
        public static string FromId(string id, IReadOnlyList<string> jobs)
        {
            if (jobs == null || jobs.Count == 0)
                return None;
            // The modulus has one slot more than there are jobs, and that extra slot means None.
            // With 4 jobs, a hash of 9 gives 9 % 5 = 4, which is None. A null id hashes like an
            // empty one.
            int n = (int)(Hash(id ?? "") % (jobs.Count + 1));
            return n == jobs.Count ? None : jobs[n];
        }

        public static bool Matches(string calling, string job)
        {
            // None never matches, even when a job is itself named "none".
            return !string.IsNullOrEmpty(job)
                && !string.IsNullOrEmpty(calling) && calling != None && calling == job;
        }

        // Any job, or None one time in five.
        static string Any(System.Random rng, IReadOnlyList<string> jobs)
        {
            // The one-in-five roll comes first, so rng.Next(5) is not drawn when the list is
            // empty.
            if (jobs == null || jobs.Count == 0 || rng.Next(5) == 0)
                return None;
            return jobs[rng.Next(jobs.Count)];
        }

        // FNV-1a 32 with a final mix. Not GetHashCode, so the same id gives the
        // same result in every run.
        internal static uint Hash(string text)
        {
            uint h = 2166136261;
            // Each UTF-16 char is mixed in whole, not per byte. Unchecked overflow wraps, which
            // this hash relies on.
            foreach (char c in text)
            { h ^= c; h *= 16777619; }
            h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
            return h;
        }
    }
}
