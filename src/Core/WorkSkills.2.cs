using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>Which skill a job trains — pure, behind the job board's per-job rows.</summary>
    public static class WorkSkills
    {
        public static WorkSkill ForJob(string jobId)
        {
            // Ids are compared exactly and are case-sensitive. Any other id trains nothing.
            switch (jobId)
            {
                case "lumberjack": return WorkSkill.Woodcutting;
                case "farmer":
                case "forager": return WorkSkill.Farming;
                case "builder": return WorkSkill.Crafting;
                case "guard": return WorkSkill.Fighting;
                case "courier": return WorkSkill.Hauling;
            }
            // None has no token, and Line never lists it.
            return WorkSkill.None;
        }

        // The localization token for a skill; none for WorkSkill.None.
        public static string Token(WorkSkill skill) => skill == WorkSkill.None ? "" : "$vc_skill_" + skill.ToString().ToLowerInvariant();

        // The summary card's skill line: each skill at level 0.5 or more with its level whole — "$vc_skill_crafting 2 · $vc_skill_hauling 1",
        // written in the tokens and handed through localize.
        private static readonly WorkSkill[] s_shown = { WorkSkill.Woodcutting, WorkSkill.Farming, WorkSkill.Crafting, WorkSkill.Fighting, WorkSkill.Hauling };

        public static string Line(CitizenRecord r, System.Func<string, string> localize)
        {
            if (r == null) return "";
            var parts = new List<string>();
            foreach (var s in s_shown)
            {
                float level = r.Level(s);
                // The "0" format rounds to a whole number, so 0.5 already shows as 1 or 0 by
                // midpoint rounding. The invariant culture keeps the digits the same in every
                // locale.
                if (level >= 0.5f) parts.Add(localize(Token(s)) + " " + level.ToString("0", CultureInfo.InvariantCulture));
            }
            // With no skill at 0.5 or above, this returns an empty string.
            return string.Join(" · ", parts.ToArray());
        }
    }
}
