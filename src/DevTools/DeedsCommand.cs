/*
 * Reads or sets settlers' deed counts from the console, on test worlds only. With no arguments it
 * prints each settler's job, encoded counts and byname, in ordinal name order. "each" pairs
 * settlers with byname rows by length. Three arguments set one count on one named settler. Any
 * other input gets the usage message.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_deeds (test worlds): vc_deeds prints every settler's counts and byname; vc_deeds each gives every
    /// settler a byname from a different row, the longest names with the longest labels, for pictures;
    /// vc_deeds &lt;name&gt; &lt;key&gt; &lt;n&gt; sets one settler's count, keys as in Bynames.Table.
    /// </summary>
    internal sealed class DeedsCommand : ConsoleCommand
    {
        public override string Name => "vc_deeds";
        public override string Help => "VikingColonies (test worlds): 'vc_deeds' prints every settler's counts; 'vc_deeds each' gives every settler a byname, for pictures; 'vc_deeds <name> <key> <n>' sets one (keys: " + string.Join(", ", System.Linq.Enumerable.Select(Bynames.Table, r => r.CountKey)) + ")";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_deeds: test worlds only"); return; }

            // A null args array is treated as empty, which gives the listing.
            args = args ?? new string[0];
            if (args.Length == 0)
            {
                // The casts make the null test use UnityEngine.Object's equality, which treats
                // destroyed settlers as null; settlers without a Record are skipped.
                foreach (Citizen c in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Citizen.All, c => c != null && c.Record != null), c => c.CitizenName, StringComparer.Ordinal))
                    BuildCommand.Print("vc_deeds: " + c.CitizenName + " " + c.Record.Job + ": " + c.Record.Deeds.Encode() + " name=" + c.Record.Byname);
                return;
            }
            if (args.Length == 1 && args[0] == "each")
            {
                // Longest names come first, and rows are ordered by the label length they give a
                // one-letter name, so the i-th longest name gets the i-th longest label; leftover
                // settlers or rows are left unchanged.
                Citizen[] odd = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(Citizen.All, c => c != null && c.Record != null), c => c.CitizenName.Length));
                BynameRow[] rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderByDescending(Bynames.Table, r => Citizen.LabelFor("X", r.Id).Length));
                for (int i = 0; i < odd.Length && i < rows.Length; i++)
                {
                    BynameRow row = rows[i];
                    // The count is set one below the row's mark, and then one deed is counted. For
                    // a mark of 10, the count is set to 9 and CountDeed takes it to 10, so the
                    // mark is reached through CountDeed instead of being set directly.
                    odd[i].SetDeedForTest(row.CountKey, row.Mark - 1);
                    odd[i].CountDeed(row.CountKey, 1);
                    BuildCommand.Print("vc_deeds: " + odd[i].LabelName);
                }
                return;
            }
            // The name must match exactly; if two settlers share a name, the first one found is
            // used.
            Citizen who = args.Length == 3
                ? System.Linq.Enumerable.FirstOrDefault(Citizen.All, c => c != null && c.CitizenName == args[0])
                : null;
            // Rejects an unknown settler, an unknown key, or a count that is not a non-negative
            // integer; the number is parsed with the invariant culture.
            if (who == null || !Bynames.IsCountKey(args[1])
                || !int.TryParse(args[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n)
                || n < 0)
            { BuildCommand.Print("vc_deeds: 'vc_deeds <name> <key> <n>', one of the settlers here, a known key and a number"); return; }
            who.SetDeedForTest(args[1], n);
            // Reads the count back from the record, so the message shows what was actually stored.
            BuildCommand.Print(string.Format("vc_deeds: {0} {1} is now {2}", args[0], args[1], who.Record.Deeds.Count(args[1])));
        }
    }
}
