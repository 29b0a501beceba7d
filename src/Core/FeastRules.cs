/*
 * Holds the feast rules: when a dish on the prep table may feed the settlers, whether they already
 * had the current one, how long ago that was, and when the player may ask for one. FeastServing is
 * the saved record of the last feast, written as the feast id, a comma and the day by Encode and
 * read back by Decode, with None standing for no feast. PiecesByItem maps made items to the dish
 * pieces that need them, ordering pieces by prefab so the map does not depend on input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The rules of a feast, which is a dish on the hall's prep table that the settlers are fed with instead of with the larder.
    public static class FeastRules
    {
        // The servings kept back for the player; the settlers only take what is beyond them.
        public const int PlayersShare = 2;

        // How long it lifts the mood, in mood days.
        public const int MoodDays = 2;

        // How much it lifts the mood.
        public const int MoodLift = 10;

        // The hall level that may put its tables out at all.
        public const int FromLevel = 3;

        // Whether there is spare enough on the prep table for the feast to be fed from it.
        public static bool MayTake(int servingsLeft)
        {
            // With PlayersShare 2, three servings left allow taking, while two or fewer allow
            // none.
            return servingsLeft > PlayersShare;
        }

        // Whether the colony gathers at the hall to eat.
        public static bool Gathers(bool feastOnTable, int servingsLeft)
        {
            return feastOnTable && MayTake(servingsLeft);
        }

        // Whether the last feast the settlers were given is the one on the table now.
        public static bool HadIt(string lastFeastId, string feastId)
        {
            // A null or empty current id never matches, even when the last id is empty too.
            return !string.IsNullOrEmpty(feastId) && string.Equals(lastFeastId, feastId, StringComparison.Ordinal);
        }

        // How many mood days back a serving is; none when there was none, or when it dates from after today.
        public static int? DaysAgo(FeastServing last, int today)
        {
            // A serving dated after today gives null rather than a negative count.
            if (!last.Had || last.Day > today)
            {
                return null;
            }
            return VikingColonies.Core.MoodDays.Since(last.Day, today);
        }

        // Whether the player may ask for a feast: a hall of the right level with a prep table, not already asked for
        // and nothing on the table.
        public static bool CanAsk(int hallLevel, bool hasPrepTable, bool asked, bool onTable)
        {
            return hallLevel >= FromLevel && hasPrepTable && !asked && !onTable;
        }

        // Which piece each made item belongs to. Only a piece that needs at most one of the made items is mapped: by
        // that item, or else by its food or its own prefab when one of those is made. Pieces are taken in a fixed order
        // so the first one met wins the same way on every machine.
        public static Dictionary<string, string> PiecesByItem(IEnumerable<FeastPiece> pieces, ICollection<string> made)
        {
            var byItem = new Dictionary<string, string>(StringComparer.Ordinal);
            // Null inputs give an empty map instead of failing.
            if (pieces == null || made == null)
            {
                return byItem;
            }
            var ordered = pieces
                .Where(p => p != null && !string.IsNullOrEmpty(p.Prefab))
                .OrderBy(p => p.Prefab, StringComparer.Ordinal);
            foreach (var p in ordered)
            {
                // Needs are narrowed to made items, each counted once, so a piece needing the same
                // made item twice still counts one kind.
                var kinds = p.Needs
                    .Where(i => !string.IsNullOrEmpty(i) && made.Contains(i))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                if (kinds.Count <= 1)
                {
                    // One made item in the needs maps by that item; none falls back to Food, then
                    // Prefab, whichever is made first; two or more distinct made items skip the
                    // piece entirely.
                    string kind = kinds.Count == 1 ? kinds[0] : new[] { p.Food, p.Prefab }
                        .FirstOrDefault(i => !string.IsNullOrEmpty(i) && made.Contains(i));
                    // The first piece in prefab order keeps an item; later pieces never overwrite
                    // it.
                    if (kind != null && !byItem.ContainsKey(kind))
                    {
                        byItem[kind] = p.Prefab;
                    }
                }
            }
            return byItem;
        }
    }

    /// <summary>
    /// The last feast the settlers came to and its day. A default value never ran the constructor,
    /// so its feast is null and its day 0; Feast reads the null as empty, so it counts as not had,
    /// like None.
    /// </summary>
    public struct FeastServing
    {
        // No feast had yet.
        public static readonly FeastServing None = new FeastServing("", -1);

        private readonly string _feast;

        public FeastServing(string feast, int day)
        {
            _feast = feast ?? "";
            Day = day;
        }

        public string Feast { get { return _feast ?? ""; } }

        // The day on which the feast was had; negative when there was none.
        public int Day { get; }

        // Whether the settlers have come to a feast at all.
        public bool Had { get { return Feast.Length > 0 && Day >= 0; } }

        // What is saved: the feast and the day, or nothing when there was none.
        public string Encode()
        {
            return Had ? Feast + "," + RecordCodec.FormatInt(Day) : "";
        }

        // Reads what 'Encode' wrote; anything without a valid day is none.
        public static FeastServing Decode(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return None;
            }
            // Splitting at the last comma lets a feast id keep commas of its own; a comma at
            // position 0 means an empty feast and gives None.
            int comma = text.LastIndexOf(',');
            if (comma <= 0)
            {
                return None;
            }
            // -1 is passed as the fallback, and any negative day yields None.
            int day = RecordCodec.ParseInt(text.Substring(comma + 1), -1);
            return day < 0 ? None : new FeastServing(text.Substring(0, comma), day);
        }
    }

    // One dish piece: its prefab, the items it needs, and the food it counts as.
    public sealed class FeastPiece
    {
        public string Prefab = "";

        public List<string> Needs = new List<string>();

        public string Food = "";
    }
}
