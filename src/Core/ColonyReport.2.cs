/*
 * Renders colonies, their buildings and their settlers as plain text lines. The caller fills the
 * ReportColony, ReportBuilding and ReportSettler data classes, and ColonyReport.Format walks them
 * in the given order. Nesting is shown by indentation: colonies start at the margin, buildings and
 * settlers are indented two spaces, and their detail lines four. Settlers without a colony come
 * last, under their own heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    public sealed class ReportBuilding
    {
        /// <summary>"Hut", "Workshop" or "Warehouse".</summary>
        public string Type = "";
        public string Id = "";
        public Vec3 Position;
        public float Turn;
        public int Level = 1;
        /// <summary>
        /// Null when the building has no door; the ", door at" part is then left out.
        /// </summary>
        public Vec3? Door;
        /// <summary>Empty when no order is set.</summary>
        public string Order = "";
        /// <summary>Null for a building that keeps no chest (a hut). Empty for one that keeps an empty chest.</summary>
        public IReadOnlyDictionary<string, int> Chest;
        /// <summary>
        /// Shown after "chest" only when it is not empty.
        /// </summary>
        public string ChestSize = "";
    }

    public sealed class ReportSettler
    {
        public string Name = "";
        public string Job = "";
        public string Workplace = "";
        /// <summary>Eating, resting, joining in, walking with an errand, or waiting for the colony to warm up.</summary>
        public string Status = "";
        public Vec3 Position;
        public string Carry = "";
        /// <summary>Fed, rested, tools, roof, company: the same words as the dossier sheet. Empty when nothing.</summary>
        public string Troubles = "";
        /// <summary>Their last few remembered moments, newest first.</summary>
        public List<string> Recent;
    }

    public sealed class ReportColony
    {
        public string Id = "";
        public Vec3? Hall;
        public List<ReportBuilding> Buildings { get; } = new List<ReportBuilding>();
        public List<ReportSettler> Settlers { get; } = new List<ReportSettler>();
    }

    public static class ColonyReport
    {
        /// <summary>
        /// Writes the header first. An empty colony list adds "No colonies.". The "Without a
        /// colony:" section appears only when that list has entries.
        /// </summary>
        public static string Format(string header, IReadOnlyList<ReportColony> colonies, IReadOnlyList<ReportSettler> withoutColony)
        {
            var sb = new StringBuilder();
            sb.Append(header).Append('\n');

            if (colonies.Count == 0) sb.Append("No colonies.\n");
            foreach (ReportColony c in colonies)
            {
                sb.Append(string.Format("Colony {0}: {1}, {2} settlers\n", c.Id,
                    c.Hall.HasValue ? "Town Hall at " + P(c.Hall.Value) : "no Town Hall here", c.Settlers.Count));

                foreach (ReportBuilding b in c.Buildings)
                {
                    // Turn is rounded to a whole number with no decimals, so 89.6 is shown as
                    // "90".
                    sb.Append(string.Format("  {0} {1} level {2} at {3} turned {4}",
                        b.Type, b.Id, b.Level, P(b.Position), b.Turn.ToString("0", CultureInfo.InvariantCulture)));
                    if (b.Door.HasValue) sb.Append(", door at " + P(b.Door.Value));
                    sb.Append('\n');
                    if (b.Order.Length > 0) sb.Append("    order: " + b.Order + "\n");
                    // A null Chest adds no chest line. An empty one adds a line that says "empty".
                    if (b.Chest != null) sb.Append("    chest" + (b.ChestSize.Length > 0 ? " " + b.ChestSize : "") + ": " + Items(b.Chest) + "\n");
                }

                foreach (ReportSettler s in c.Settlers) AppendSettler(sb, s);
            }

            if (withoutColony.Count > 0)
            {
                sb.Append("Without a colony:\n");
                foreach (ReportSettler s in withoutColony) AppendSettler(sb, s);
            }

            return sb.ToString();
        }

        private static void AppendSettler(StringBuilder sb, ReportSettler s)
        {
            sb.Append("  " + Line(s) + "\n");
            // Recent is joined in the order the caller gave it. A null or empty list adds no line.
            if (s.Recent != null && s.Recent.Count > 0) sb.Append("    recently: " + string.Join("; ", s.Recent) + "\n");
            if (!string.IsNullOrEmpty(s.Troubles)) sb.Append("    troubles: " + s.Troubles + "\n");
        }

        /// <summary>Name, job, status, position, carrying.</summary>
        private static string Line(ReportSettler s)
        {
            // An empty Job shows as "jobless" even when a Workplace is set. A Job without a
            // Workplace shows only the job.
            string work = s.Job.Length == 0 ? "jobless" : s.Workplace.Length == 0 ? s.Job : s.Job + " at " + s.Workplace;
            string status = s.Status.Length == 0 ? "-" : s.Status;
            string carry = s.Carry.Length == 0 ? "nothing" : s.Carry;
            return s.Name + ", " + work + ": " + status + ", at " + P(s.Position) + ", carrying " + carry;
        }

        private static string Items(IReadOnlyDictionary<string, int> items)
        {
            // Sorted by count from most to least, with ties broken by ordinal name order. For
            // example, {wood 5, stone 5, resin 9} becomes "resin 9, stone 5, wood 5".
            return items.Count == 0 ? "empty"
                : string.Join(", ", items.OrderByDescending(i => i.Value).ThenBy(i => i.Key, StringComparer.Ordinal).Select(i => string.Format("{0} {1}", i.Key, i.Value)));
        }

        private static string P(Vec3 v)
        {
            // Uses one decimal in the invariant culture, so (10, 2.5, -3.04) prints as "(10.0,
            // 2.5, -3.0)" whatever the machine's locale.
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.X, v.Y, v.Z);
        }
    }
}
