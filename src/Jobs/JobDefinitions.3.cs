/*
 * Maps job ids to definitions that pair a title token, the building type that supplies the job,
 * and a factory that builds the Job driving a citizen. Get looks a definition up by scanning the
 * s_jobs array, and TitleOf localizes the found definition's token.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;

namespace VikingColonies.Jobs
{
    // The job table. Each definition says what job a building kind supplies, what it's called,
    // and what makes a citizen doing that job tick.
    public static class JobDefinitions
    {
        public const string LumberjackId = "lumberjack";
        public const string BuilderId = "builder";
        public const string ForagerId = "forager";
        public const string FarmerId = "farmer";
        public const string GuardId = "guard";
        public const string CourierId = "courier";

        /// <summary>
        /// Returns null for a null or empty id and for an id that matches no definition. If two
        /// definitions shared an id, the first one in s_jobs would win.
        /// </summary>
        public static JobDefinition Get(string id)
            => string.IsNullOrEmpty(id) ? null : s_jobs.FirstOrDefault(j => j.Id == id);

        /// <summary>
        /// Builds a new list on every read, in s_jobs order.
        /// </summary>
        public static IReadOnlyList<string> Ids =>
            s_jobs.Select(j => j.Id).ToList();

        public static string TitleOf(string jobId)
        {
            var job = Get(jobId);
            // An unknown id yields an empty string, not a raw token or null.
            return job == null ? "" : Localization.instance.Localize(job.TitleToken);
        }

        public static readonly JobDefinition Lumberjack = new JobDefinition(
            LumberjackId, "$vc_lumberjack", "lumberjack_hut",
            (citizen, ai, hut) => new LumberjackJob(citizen, ai, hut));

        public static readonly JobDefinition Builder = new JobDefinition(
            BuilderId, "$vc_builder", "builder_hut",
            (citizen, ai, hut) => new Construction.BuilderJob(citizen, ai, hut));

        public static readonly JobDefinition Forager = new JobDefinition(
            ForagerId, "$vc_forager", "forager_hut",
            (citizen, ai, hut) => new ForagerJob(citizen, ai, hut));

        public static readonly JobDefinition Farmer = new JobDefinition(
            FarmerId, "$vc_farmer", "farm",
            (citizen, ai, hut) => new FarmerJob(citizen, ai, hut));

        public static readonly JobDefinition Guard = new JobDefinition(
            GuardId, "$vc_guard", "watchtower",
            (citizen, ai, hut) => new GuardJob(citizen, ai, hut));

        public static readonly JobDefinition Courier = new JobDefinition(
            CourierId, "$vc_courier", "storehouse",
            (citizen, ai, hut) => new CourierJob(citizen, ai, hut));

        /// <summary>
        /// Static initializers run in text order, so this array must stay below the six
        /// definitions. Moved above them, it would hold nulls and Get would never find a job.
        /// </summary>
        private static readonly JobDefinition[] s_jobs =
        {
            Lumberjack, Builder, Forager, Farmer, Guard, Courier
        };
    }
}
