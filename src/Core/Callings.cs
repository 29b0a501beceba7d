/*
 * Assigns callings, each a job name or "none": Pick for a newcomer, Founders for the first group,
 * and FromId for a fixed calling derived from an id through Hash. Matches tells whether a calling
 * fits a job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core
{
    public static class Callings
    {
        public const string None = "none";
        public const double OpenHutChance = 0.6;
        public static string Pick(Random rng, IReadOnlyList<string> jobs, IReadOnlyList<string> openHutJobs)
        {
            // With open huts, 60% of picks take one of those jobs; the rest go to Any, which may
            // still land on a hut job or on none.
            if (openHutJobs != null && openHutJobs.Count > 0 && rng.NextDouble() < OpenHutChance)
            {
                return openHutJobs[rng.Next(openHutJobs.Count)];
            }
            return Any(rng, jobs);
        }
        public static IReadOnlyList<string> Founders(Random rng, int count, IReadOnlyList<string> jobs)
        {
            List<string> picks = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Only the first founder is sure to be a builder, and only when the list holds
                // one.
                picks.Add(i == 0 && jobs.Contains("builder") ? "builder" : Any(rng, jobs));
            }
            return picks;
        }
        public static string FromId(string id, IReadOnlyList<string> jobs)
        {
            if (jobs == null || jobs.Count == 0) { return None; }
            // Taken modulo one more than the count so none gets an even share: with three jobs, a
            // hash mod 4 of 3 means none.
            int pick = (int)(Hash(id ?? "") % (uint)(jobs.Count + 1));
            return pick == jobs.Count ? None : jobs[pick];
        }
        public static bool Matches(string calling, string job)
        {
            // None never matches, even a job named "none".
            return !string.IsNullOrEmpty(job) && !string.IsNullOrEmpty(calling) && calling != None && calling == job;
        }
        static string Any(Random rng, IReadOnlyList<string> jobs)
        {
            // One pick in five is none whatever the list holds.
            return jobs == null || jobs.Count == 0 || rng.Next(5) == 0 ? None : jobs[rng.Next(jobs.Count)];
        }
        // FNV-1a over the characters, finished with a final mix so that the
        // value spreads well when taken modulo a small count.
        internal static uint Hash(string text)
        {
            uint hash = 2166136261u;
            foreach (char character in text)
            {
                hash = (hash ^ character) * 16777619u;
            }
            hash ^= hash >> 13;
            hash *= 0x5bd1e995u;
            hash ^= hash >> 15;
            return hash;
        }
    }
}
