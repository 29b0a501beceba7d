/*
 * Maps job ids to the skill their work trains, and builds a one-line skill summary for a citizen's
 * sheet from the levels in a CitizenRecord, using Token to find each skill's translated name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // Which skill a job's work counts toward, and the sheet line listing a citizen's skills.
    public static class WorkSkills
    {
        public static WorkSkill ForJob(string jobId)
        {
            // Ids match exactly, case included; null and unknown ids give None.
            switch (jobId ?? "")
            {
                case "lumberjack":           return WorkSkill.Woodcutting;
                case "farmer": case "forager": return WorkSkill.Farming;
                case "builder":              return WorkSkill.Crafting;
                case "guard":                return WorkSkill.Fighting;
                case "courier":              return WorkSkill.Hauling;
                case "cook":                 return WorkSkill.Cooking;
                // The stoker's work counts as Crafting.
                case "stoker":               return WorkSkill.Crafting;
                default:                     return WorkSkill.None;
            }
        }

        // The translation key for a skill, taken from its name in lower case; empty for None.
        public static string Token(WorkSkill skill)
        {
            // Woodcutting gives "$vc_skill_woodcutting".
            return skill == WorkSkill.None ? "" : "$vc_skill_" + skill.ToString().ToLowerInvariant();
        }

        public static string Line(CitizenRecord r, Func<string, string> localize)
        {
            if (r == null) return "";
            List<string> parts = new List<string>();
            // s_shown fixes the order and never includes None.
            foreach (WorkSkill skill in s_shown)
            {
                float level = r.Level(skill);
                // Levels below 0.5 are left out, so a skill never shows as 0; a level of 2.6
                // prints as 3, and a null translation leaves just a space and the number.
                if (level >= 0.5f)
                    parts.Add((localize(Token(skill)) ?? "") + " "
                        + level.ToString("0", CultureInfo.InvariantCulture));
            }
            // Parts are joined with a middle dot; with no skill shown the line is empty.
            return string.Join(" · ", parts.ToArray());
        }

        private static readonly WorkSkill[] s_shown =
        {
            WorkSkill.Woodcutting, WorkSkill.Farming, WorkSkill.Crafting,
            WorkSkill.Fighting, WorkSkill.Hauling, WorkSkill.Cooking,
        };
    }
}
