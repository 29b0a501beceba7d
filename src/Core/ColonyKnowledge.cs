/*
 * Keeps a colony's knowledge as a sorted, comma-joined set of names and turns newly learnt biomes
 * and found items into log notes. Read parses the saved text into a set, and Add merges new names
 * back while reporting only those not already present; News takes such added lists and builds the
 * notes. Biome rows and a key-lookup function drive Open, NewlyOpen and NextStep. The trophy
 * ladder in TownHallLevels links world keys to boss tokens through KeysHeard and BossWord.
 * SeenFromBosses parses its own fixed biome ladder instead of taking a table argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // What a colony knows: a set of names, saved comma-separated with no
    // escaping.
    //
    // The kinds of news told about it:
    //   "biomeseen"  a biome of the biome table the colony has walked,
    //   "biomeopen"  a seen biome whose table row names a boss the colony has
    //                beaten (derived, never stored),
    //   "learnt"     a summary of many discoveries at once,
    //   "found"      an item an expedition brought home.
    public static class ColonyKnowledge
    {
        // The OpenedBy value of a biome that is open from the start.
        public const string Always = "always";

        // The kind names of the notes this class produces.
        public const string SeenKind = "biomeseen";
        public const string OpenKind = "biomeopen";
        public const string LearntKind = "learnt";
        public const string FoundKind = "found";

        // A summary lists biome words only while there are at most this many.
        const int MaxNamedLands = 4;

        // What a saved list holds: the non-empty names, split on "," and trimmed.
        public static HashSet<string> Read(string saved)
        {
            // Duplicates and surrounding spaces collapse, so " a , b,,a " reads as {"a","b"}; the
            // ordinal comparer makes "Swamp" and "swamp" two different names.
            return new HashSet<string>(
                (saved ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0), StringComparer.Ordinal);
        }

        // The saved list after everything NEW is added, with the names that were
        // genuinely added, so a report says "NEW" exactly once.  The result is
        // sorted: a colony's knowledge is a SET, and its saved lines must not
        // depend on the order words arrive in.
        public static string Add(string saved, IEnumerable<string> names, out List<string> added)
        {
            added = new List<string>();
            // Parsing the saved list first means names already known are not counted as added, and
            // a name repeated in the incoming list is added only once.
            var current = Read(saved);
            foreach (var raw in names ?? Enumerable.Empty<string>())
            {
                string n = (raw ?? "").Trim();
                // A name carrying the list's own separators would be mis-read
                // back, so it is not remembered.
                if (n.Length == 0 || n.IndexOf(',') >= 0 || n.IndexOf('=') >= 0) continue;
                if (current.Add(n)) added.Add(n);
            }
            // With nothing new, the saved text comes back exactly as it was, in its old order.
            if (added.Count == 0) return saved ?? "";
            // Example: saved "b,a" plus names ["c","a"] gives added ["c"] and the result "a,b,c".
            return string.Join(",", current.OrderBy(n => n, StringComparer.Ordinal));
        }

        // The biomes the beaten bosses prove were walked: a biome counts when the
        // key that opens the next row of the biome ladder is down.
        public static List<string> SeenFromBosses(Func<string, bool> keyDown)
        {
            var beaten = ConfigTables.Parse(
                "# Biome | Opened by (a world key, or always) | Camp level its kinds join | Danger\n" +
                "Meadows | always | 1 | 1\n" +
                "BlackForest | defeated_eikthyr | 2 | 2\n" +
                "Swamp | defeated_gdking | 2 | 3\n" +
                "Mountain | defeated_bonemass | 3 | 4\n" +
                "Plains | defeated_dragon | 3 | 5\n" +
                "Mistlands | defeated_goblinking | 4 | 6\n" +
                "AshLands | defeated_queen | 5 | 7\n" +
                "DeepNorth | defeated_fader | 5 | 8\n",
                4, null);
            var kinds = new List<string>();
            // Row i counts when row i+1's opening key (column 1) is down, so the last row never
            // counts. Each pair is tested on its own, so a gap in the keys does not stop later
            // rows from counting; with only the second and third rows' keys down, the first two
            // rows' biomes are returned.
            for (int i = 0; i + 1 < beaten.Count; i++)
                if (keyDown(beaten[i + 1][1])) kinds.Add(beaten[i][0]);
            return kinds;
        }

        // What is said about, out of what the biome table knows: an unknown name
        // is not said.
        public static List<string> Reportable(IEnumerable<string> names, IEnumerable<BiomeRow> table)
        {
            // Null names and names absent from the table are dropped; the input order and any
            // duplicates are kept.
            var known = new HashSet<string>(table.Select(r => r.Biome), StringComparer.Ordinal);
            return (names ?? Enumerable.Empty<string>()).Where(n => n != null && known.Contains(n)).ToList();
        }

        // The seen biomes that are open: open from the start, or whose opening
        // key is down, in table order.
        public static List<string> Open(IEnumerable<string> seen, IEnumerable<BiomeRow> table, Func<string, bool> keyDown)
        {
            var known = new HashSet<string>(seen ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // The table sets the order of the result; keyDown is only called for rows that are
            // seen and not open from the start.
            return table.Where(r => known.Contains(r.Biome) && (r.OpenedBy == Always || keyDown(r.OpenedBy)))
                        .Select(r => r.Biome).ToList();
        }

        // The seen biomes that became open between two sets of world keys.
        public static List<string> NewlyOpen(IEnumerable<string> seen, IEnumerable<BiomeRow> table,
            ICollection<string> keysBefore, ICollection<string> keysAfter)
        {
            var known = new HashSet<string>(seen ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // A key present in both sets, or only in keysBefore, yields nothing; a seen row whose
            // key appears only in keysAfter is returned, and a row opened by "always" never is.
            return table.Where(r => known.Contains(r.Biome) && r.OpenedBy != Always
                                     && keysAfter.Contains(r.OpenedBy) && !keysBefore.Contains(r.OpenedBy))
                        .Select(r => r.Biome).ToList();
        }

        // The boss keys of the trophy ladder up to and including the one whose
        // token was heard; empty when the token is unknown.
        public static List<string> KeysHeard(string heard)
        {
            var keys = new List<string>();
            if (string.IsNullOrEmpty(heard)) return keys;
            // The ladder is walked in order, and each trophy's boss key is collected before its
            // token is compared, so the matching trophy's own key is included.
            foreach (var trophy in TownHallLevels.Trophies)
            {
                keys.Add(TownHallLevels.BossKey(trophy));
                if (TownHallLevels.BossToken(trophy) == heard) return keys;
            }
            // A token that matches no trophy gives a fresh empty list, not the whole ladder
            // gathered so far.
            return new List<string>();
        }

        // The boss a biome wants next, by its row's OpenedBy key ("" if
        // open from the start - nothing to hunt).
        public static string NextStep(string biome, IEnumerable<BiomeRow> table)
        {
            // An unknown biome also gives "".
            var row = table.FirstOrDefault(r => r.Biome == biome);
            return row != null && row.OpenedBy != Always ? row.OpenedBy : "";
        }

        // The boss token of the trophy whose boss key matches; "" when none does.
        public static string BossWord(string key)
        {
            // The first trophy whose boss key matches wins; FirstOrDefault yields null when none
            // does, hence the "" fallback.
            string token = TownHallLevels.Trophies.FirstOrDefault(t => TownHallLevels.BossKey(t) == key);
            return token != null ? TownHallLevels.BossToken(token) : "";
        }

        // The dictionary word a biome name is shown by ("$biome_" + name).
        // "" for no biome.
        public static string BiomeWord(string biome)
        {
            // The lowering is culture-invariant, so "BlackForest" becomes "$biome_blackforest" in
            // any locale.
            return string.IsNullOrEmpty(biome) ? "" : "$biome_" + biome.ToLowerInvariant();
        }

        // Whether a trail of this many discoveries is told as a summary.
        public static bool Summarise(int count)
        {
            // Three discoveries are still told one by one; four or more become a summary.
            return count > 3;
        }

        // The notes the log gets for new biomes and found items.  A catch-up, or
        // too many discoveries at once, gives one summary note: the found count,
        // the biome count, and the biome words while they are few enough.
        // Otherwise each biome gets its own note (an open one with its boss's word
        // when its opening key is down), then each found item its word.
        public static List<KnowledgeNote> News(string player, IReadOnlyList<string> addedBiomes,
            IReadOnlyList<string> foundKinds, IEnumerable<BiomeRow> table, Func<string, bool> keyDown,
            Func<string, string> itemWord, bool catchUp = false)
        {
            var added = (addedBiomes ?? new string[0]).ToList();
            var found = (foundKinds ?? new string[0]).ToList();
            var notes = new List<KnowledgeNote>();
            // No discoveries give no notes, even on a catch-up.
            if (added.Count + found.Count == 0) return notes;
            if (catchUp || Summarise(added.Count + found.Count))
            {
                // The summary's arguments are the found count first, then the biome count, as
                // invariant-culture digits; the player is not part of it.
                var counts = new List<string> { found.Count.ToString(CultureInfo.InvariantCulture), added.Count.ToString(CultureInfo.InvariantCulture) };
                // Example: three biomes and one item give ["1","3"] followed by three biome words;
                // five biomes and no items give only ["0","5"], since five is over MaxNamedLands.
                if (added.Count <= MaxNamedLands) counts.AddRange(added.Select(BiomeWord));
                notes.Add(new KnowledgeNote(LearntKind, counts.ToArray()));
                return notes;
            }
            var rows = table.ToList();
            foreach (var biome in added)
            {
                var row = rows.FirstOrDefault(r => r.Biome == biome);
                // An open note needs a row, a key that is not "always" and is down, and a trophy
                // whose boss key matches. When BossWord finds none it returns "" and the biome
                // falls back to a seen note. The variable holds BossWord's token, not the key.
                string bossKey = row != null && row.OpenedBy != Always && keyDown(row.OpenedBy) ? BossWord(row.OpenedBy) : "";
                notes.Add(bossKey.Length > 0
                    ? new KnowledgeNote(OpenKind, player, BiomeWord(biome), bossKey)
                    : new KnowledgeNote(SeenKind, player, BiomeWord(biome)));
            }
            // Found notes carry only the word from the caller's itemWord, not the player, and
            // always come after the biome notes.
            foreach (var kind in found) notes.Add(new KnowledgeNote(FoundKind, itemWord(kind)));
            return notes;
        }
    }
}
