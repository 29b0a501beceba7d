using System;

namespace VikingColonies.Core
{
    /// <summary>The words of a settler's gear needs.</summary>
    public static class GearWords
    {
        /// <summary>The gear tips Hugin may say again, once a day for each colony, unlike the one-off tips.</summary>
        private static readonly string[] s_repeating = { "vc_hugin_gear_broken", "vc_hugin_gear_level", "vc_hugin_gear_missing" };

        public static bool Repeats(string tip) => Array.IndexOf(s_repeating, tip) >= 0;

        /// <summary>The need of a tool: missing when none is owned; going when a bench (or spare)
        /// is found or the piece can't be mended; else no bench, or too low a one.</summary>
        public static GearNeed Need(bool owned, bool broken, bool mendable, bool found, bool levelShort)
        {
            if (!owned) return GearNeed.Missing;
            if (found || !mendable) return broken ? GearNeed.BrokenGoing : GearNeed.DueGoing;
            return levelShort ? GearNeed.BenchLevel : GearNeed.NoBench;
        }

        /// <summary>Whether the need stops the settler's work.</summary>
        public static bool Stops(GearNeed need)
            => need == GearNeed.Missing || need == GearNeed.NoBench || need == GearNeed.BenchLevel;

        /// <summary>The gear note shared through the body's ZDO: need, kind, bench and level.</summary>
        public static string Note(GearNeed need, GearKind kind, string station, int level)
            => (int)need + "|" + (int)kind + "|" + (station ?? "").Replace("|", "") + "|" + level;

        /// <summary>Reads a note made by <see cref="Note"/>; false for an empty or unreadable one.</summary>
        public static bool ReadNote(string note, out GearNeed need, out GearKind kind, out string station, out int level)
        {
            need = GearNeed.Missing;
            kind = GearKind.None;
            station = "";
            level = 0;
            string[] parts = string.IsNullOrEmpty(note) ? null : note.Split('|');
            if (parts == null || parts.Length != 4
                || !int.TryParse(parts[0], out int n) || !Enum.IsDefined(typeof(GearNeed), n)
                || !int.TryParse(parts[1], out int k) || !Enum.IsDefined(typeof(GearKind), k)
                || !int.TryParse(parts[3], out level))
            {
                level = 0;
                return false;
            }
            need = (GearNeed)n;
            kind = (GearKind)k;
            station = parts[2];
            return true;
        }

        /// <summary>The hover shows a need that stops the work at any time; one on the way to
        /// mending only while the settler is off mending.</summary>
        public static bool HoverShows(GearNeed need, string status)
            => Stops(need) || (status ?? "").StartsWith("$vc_status_repairing", StringComparison.Ordinal);

        /// <summary>The hover line's token of a need.</summary>
        public static string HoverToken(GearNeed need) => "$vc_gear_hover_" + need.ToString().ToLowerInvariant();

        /// <summary>The hover line's arguments: the tool, the bench and its level.</summary>
        public static string[] HoverArgs(GearNeed need, GearKind kind, string station, int level)
            => new[] { KindWord(kind), station ?? "", level.ToString() };

        /// <summary>The Hugin tip of a need that stops the work, or "" for none.</summary>
        public static string HuginToken(GearNeed need)
        {
            switch (need)
            {
                case GearNeed.Missing: return "vc_hugin_gear_missing";
                case GearNeed.BenchLevel: return "vc_hugin_gear_level";
                case GearNeed.NoBench: return "vc_hugin_gear_broken";
                default: return "";
            }
        }

        /// <summary>The Hugin tip's arguments: the settler's name (as is), the tool, the bench and its level.</summary>
        public static string[] HuginArgs(GearNeed need, string name, GearKind kind, string station, int level)
            => new[] { name ?? "", KindWord(kind), station ?? "", level.ToString() };

        /// <summary>The status while a broken tool waits for a bench (naming the bench, with its level when one is short).</summary>
        public static string StopStatus(string itemName, string station, int level)
            => "$vc_status_tool_broken " + (itemName ?? "")
               + (string.IsNullOrEmpty(station) ? "" : " (" + station + (level > 0 ? " " + level : "") + ")");

        /// <summary>The status while a settler has their tool mended.</summary>
        public static string RepairingStatus(string itemName) => "$vc_status_repairing_their " + (itemName ?? "");

        /// <summary>The word of a tool kind.</summary>
        public static string KindWord(GearKind kind)
        {
            switch (kind)
            {
                case GearKind.Axe: return "$vc_gear_axe";
                case GearKind.Pickaxe: return "$vc_gear_pickaxe";
                case GearKind.Hoe: return "$vc_gear_hoe";
                case GearKind.Cultivator: return "$item_cultivator";
                default: return "";
            }
        }
    }
}
