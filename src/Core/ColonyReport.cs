/*
 * Turns plain report objects into the text of the report reply. The caller fills ReportColony
 * objects, each holding ReportBuilding and ReportSettler lists, and passes a separate list of
 * settlers without a colony. Format walks them in the given order and writes one line per colony,
 * building and settler, with indented detail lines below. Positions, turn angles and number
 * formatting use the invariant culture, so the text is the same in every locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    // The seam of the "vc report" reply: VALUE inputs in, a pure formatter over
    // them.

    public sealed class ReportBuilding
    {
        /// <summary>
        /// The string fields start as "" because the formatter reads their Length directly.
        /// </summary>
        public string Type = "";
        public string Id = "";
        public int Level = 1;
        public Vec3 Position;
        /// <summary>
        /// Printed rounded to a whole number, so 89.6 shows as 90.
        /// </summary>
        public float Turn;
        public Vec3? Door;
        /// <summary>
        /// Null leaves out the chest line, while an empty dictionary prints "empty".
        /// </summary>
        public IReadOnlyDictionary<string, int> Chest;
        public string Order = "";
        public string ChestSize = "";
    }

    public sealed class ReportSettler
    {
        /// <summary>
        /// Name, Job, Workplace, Status and Carry are read through Length, so they start as "".
        /// </summary>
        public string Name = "";
        public string Job = "";          // "" when jobless
        public string Workplace = "";    // the kind's display name; "" when none
        public string Status = "";       // the status's STORED KEY
        public Vec3 Position;
        public string Carry = "";        // "" when carrying nothing
        public List<string> Recent;      // null or empty omits the line
        public string Troubles = "";     // "" omits the line
    }

    public sealed class ReportColony
    {
        public string Id = "";
        /// <summary>
        /// Null prints "no Town Hall here" in the colony line.
        /// </summary>
        public Vec3? Hall;
        public List<ReportBuilding> Buildings { get; } = new List<ReportBuilding>();
        public List<ReportSettler> Settlers { get; } = new List<ReportSettler>();
    }

    public static class ColonyReport
    {
        // The multi-line reply: the header, then each colony with its buildings
        // and settlers, then the settlers no colony holds.
        public static string Format(string header, IReadOnlyList<ReportColony> colonies,
            IReadOnlyList<ReportSettler> withoutColony)
        {
            var sb = new StringBuilder();
            sb.Append(header).Append('\n');
            // An empty colony list still prints this line, while an empty withoutColony list
            // prints nothing at all.
            if (colonies.Count == 0) sb.Append("No colonies.\n");
            foreach (var c in colonies)
            {
                // Example: "Colony c1: Town Hall at (1.0, 2.0, 3.0), 2 settlers".
                sb.Append(string.Format("Colony {0}: {1}, {2} settlers\n", c.Id,
                    c.Hall.HasValue ? "Town Hall at " + P(c.Hall.Value) : "no Town Hall here", c.Settlers.Count));
                foreach (var b in c.Buildings)
                {
                    sb.Append(string.Format("  {0} {1} level {2} at {3} turned {4}", b.Type, b.Id, b.Level, P(b.Position),
                        b.Turn.ToString("0", CultureInfo.InvariantCulture)));
                    if (b.Door.HasValue) sb.Append(", door at " + P(b.Door.Value));
                    sb.Append('\n');
                    if (b.Order.Length > 0) sb.Append("    order: " + b.Order + "\n");
                    if (b.Chest != null)
                        sb.Append("    chest" + (b.ChestSize.Length > 0 ? " " + b.ChestSize : "") + ": " + Items(b.Chest) + "\n");
                }
                foreach (var s in c.Settlers) AppendSettler(sb, s);
            }
            if (withoutColony.Count > 0)
            {
                sb.Append("Without a colony:\n");
                foreach (var s in withoutColony) AppendSettler(sb, s);
            }
            return sb.ToString();
        }

        private static void AppendSettler(StringBuilder sb, ReportSettler s)
        {
            sb.Append("  " + Line(s) + "\n");
            if (s.Recent != null && s.Recent.Count > 0) sb.Append("    recently: " + string.Join("; ", s.Recent) + "\n");
            if (!string.IsNullOrEmpty(s.Troubles)) sb.Append("    troubles: " + s.Troubles + "\n");
        }

        // "NAME, work: status, at POS, carrying WHAT"
        private static string Line(ReportSettler s)
        {
            // Example: Job "Miner" with Workplace "Mine" gives "Miner at Mine"; a blank Job gives
            // "jobless" whatever the Workplace holds.
            string job = s.Job.Length == 0 ? "jobless"
                       : s.Workplace.Length == 0 ? s.Job : s.Job + " at " + s.Workplace;
            string status = s.Status.Length == 0 ? "-" : s.Status; // the stored key
            string carry = s.Carry.Length == 0 ? "nothing" : s.Carry;
            return s.Name + ", " + job + ": " + status + ", at " + P(s.Position) + ", carrying " + carry;
        }

        private static string Items(IReadOnlyDictionary<string, int> items)
        {
            if (items.Count == 0) return "empty";
            // Largest counts come first, with ties sorted by ordinal name: {Wood 3, Stone 3, Coal
            // 5} prints "Coal 5, Stone 3, Wood 3".
            return string.Join(", ", items.OrderByDescending(i => i.Value).ThenBy(i => i.Key, StringComparer.Ordinal)
                .Select(i => i.Key + " " + i.Value));
        }

        private static string P(Vec3 v)
        {
            // The invariant culture keeps "." as the decimal mark, so the ", " separators stay
            // unambiguous in locales that use a decimal comma.
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.X, v.Y, v.Z);
        }
    }
}
