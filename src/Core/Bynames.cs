/*
 * Tracks what each settler has done and turns those deed counts into a single honorary byname.
 * DeedCounts holds per-deed totals that are clamped and saved as text. The Bynames table gives
 * each byname the count it watches, the mark it needs, and a renown used to break ties. Every
 * write goes through Count or CountKill. Each of these first runs a one-time catch-up that seeds
 * the kill count from the record's own tally, then adds the deed, then gives a byname if a mark
 * has been reached. Once a settler has a byname no other is given. Label lays the byname onto a
 * name through a catalogue pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    /// <summary>
    /// Holds the terms of one byname. CountKey is the DeedCounts key it watches. Mark is the count
    /// that earns it, reached at or above. Renown decides between several bynames earned at the
    /// same moment, with the higher value winning.
    /// </summary>
    public sealed class BynameRow
    {
        public readonly string Id;
        public readonly string CountKey;
        public readonly int Mark;
        public readonly int Renown;

        public BynameRow(string id, string countKey, int mark, int renown)
        {
            Id = id;
            CountKey = countKey;
            Mark = mark;
            Renown = renown;
        }
    }

    /// <summary>
    /// The last twenty kills remembered, so one body is not counted twice.
    /// </summary>
    public sealed class SlainMemory
    {
        public const int Remembered = 20;

        public bool Remember(string id)
        {
            // An empty or null id cannot be recognised again, so it is always counted as new and
            // never stored.
            if (string.IsNullOrEmpty(id)) return true;
            if (_ids.Contains(id)) return false;
            _ids.Add(id);
            // The list keeps the newest twenty ids. Adding a twenty-first drops the oldest at
            // index 0, after which that id would be counted again.
            if (_ids.Count > Remembered) _ids.RemoveAt(0);
            return true;
        }

        readonly List<string> _ids = new List<string>();
    }

    /// <summary>
    /// The deed counts a settler carries. Each byname answers to one count and a mark.
    /// </summary>
    public sealed class DeedCounts
    {
        /// <summary>
        /// Every stored count is kept within 1..Cap. Decode rejects anything above it.
        /// </summary>
        public const int Cap = 1000000;

        const string SeededWord = "seeded";

        readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

        public bool Seeded;

        /// <summary>
        /// A record that has been seeded but has no counts is not empty. This lets a saved "seeded"
        /// marker survive a round trip.
        /// </summary>
        public bool IsEmpty { get { return !Seeded && _counts.Count == 0; } }

        public int Count(string key)
        {
            int n;
            return key != null && _counts.TryGetValue(key, out n) ? n : 0;
        }

        public void Add(string key, int amount)
        {
            if (amount <= 0 || !Bynames.IsCountKey(key)) return;
            // The sum is done in long so that a large amount cannot wrap around. For example,
            // 999,999 plus int.MaxValue clamps to 1,000,000. Amounts of zero or less, and keys
            // that are not in the Table, are ignored.
            _counts[key] = (int)Math.Min((long)Cap, (long)Count(key) + amount);
        }

        public void Set(string key, int amount)
        {
            if (!Bynames.IsCountKey(key)) return;
            // Setting zero or a negative amount removes the key, so Encode writes nothing for it.
            if (amount <= 0) _counts.Remove(key);
            else _counts[key] = Math.Min(Cap, amount);
        }

        /// <summary>
        /// Only the counts are dropped. Seeded stays as it was, so Seed will not run the catch-up
        /// again.
        /// </summary>
        public void Clear() { _counts.Clear(); }

        /// <summary>Written only where a count is, so a record that never counted has none.</summary>
        public string Encode()
        {
            // Parts are written in Table order, not insertion order. For example, felled 160 and
            // slain 60 encode as "felled=160;slain=60".
            var parts = Bynames.Table.Where(r => Count(r.CountKey) > 0)
                .Select(r => r.CountKey + "=" + Count(r.CountKey).ToString(CultureInfo.InvariantCulture)).ToList();
            if (parts.Count > 0) return string.Join(";", parts);
            // With no counts, a seeded record writes the bare word and an unseeded one writes the
            // empty string. Decode reads both back to the same state.
            return Seeded ? SeededWord : "";
        }

        public static DeedCounts Decode(string text)
        {
            var counts = new DeedCounts();
            // Only empty text gives an unseeded record. Any other text, including the bare seeded
            // word, marks it seeded.
            if (string.IsNullOrEmpty(text)) return counts;
            counts.Seeded = true;
            foreach (var part in text.Split(';'))
            {
                int cut = part.IndexOf('=');
                // A part with no "=" or with nothing before it is skipped. This is how the bare
                // seeded word is passed over.
                if (cut <= 0) continue;
                string key = part.Substring(0, cut);
                int n;
                // NumberStyles.None refuses signs, spaces and separators. Unknown keys and values
                // outside 1..Cap are dropped quietly instead of failing the whole decode.
                if (Bynames.IsCountKey(key)
                    && int.TryParse(part.Substring(cut + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                    && n > 0 && n <= Cap)
                    counts._counts[key] = n;
            }
            return counts;
        }
    }

    /// <summary>
    /// The byname: one of a few true words for what a settler does. A byname is laid on the name through a pattern,
    /// agreed by sex through a separate set of tokens since not every language here inflects the same way, and
    /// carried with the record - not the name.
    /// </summary>
    public static class Bynames
    {
        public const string SeededDeed = "seeded";
        public const string SagaLine = "$vc_saga_byname";
        public const string Tip = "$vc_byname_tip";
        public const string EarnedMessage = "$vc_byname_earned";

        /// <summary>
        /// Each row is matched against its count key. "troll" with mark 1 and renown 3 outranks
        /// every other byname that is earned at the same moment.
        /// </summary>
        public static readonly BynameRow[] Table =
        {
            new BynameRow("treefeller", "felled", 150, 1),
            new BynameRow("sower", "reaped", 200, 1),
            new BynameRow("berryhand", "foraged", 100, 1),
            new BynameRow("hallraiser", "raised", 800, 1),
            new BynameRow("mendhand", "mended", 50, 1),
            new BynameRow("walker", "carried", 7500, 1),
            new BynameRow("hearthkeeper", "cooked", 200, 1),
            new BynameRow("steadfast", "slain", 50, 2),
            new BynameRow("trollbane", "troll", 1, 3)
        };

        public static readonly string[] Ids =
        {
            "treefeller", "sower", "berryhand", "hallraiser", "mendhand",
            "walker", "hearthkeeper", "steadfast", "trollbane"
        };

        public static bool IsKnown(string id)
        {
            return !string.IsNullOrEmpty(id) && Table.Any(r => r.Id == id);
        }

        public static bool IsCountKey(string key)
        {
            return !string.IsNullOrEmpty(key) && Table.Any(r => r.CountKey == key);
        }

        /// <summary>The mark a count has reached for a settler who has no byname yet; the highest renown wins when two fall together.</summary>
        public static string Earned(DeedCounts counts, string currentId)
        {
            // A settler who already has a byname never earns another, so a byname is given at most
            // once through Give.
            if (counts == null || !string.IsNullOrEmpty(currentId)) return null;
            BynameRow best = null;
            foreach (var row in Table)
                if (counts.Count(row.CountKey) >= row.Mark && (best == null || row.Renown > best.Renown)) best = row;
            return best == null ? null : best.Id;
        }

        /// <summary>A catch-up from the body count. False when the counts were already started.</summary>
        public static bool Seed(DeedCounts counts, int kills)
        {
            // Seeding happens once per record, because Seeded stays set from then on, even through
            // Clear.
            if (counts == null || counts.Seeded) return false;
            counts.Seeded = true;
            // The kill tally becomes the starting "slain" count. Add ignores a tally of zero or
            // less.
            counts.Add("slain", kills);
            return true;
        }

        /// <summary>
        /// Brings a record's counts up to date once, against its own kill tally. Everything that writes a record's
        /// deeds goes through here, so the seeding story has one home and a counted byname and a kill byname always
        /// agree.
        /// </summary>
        public static string SeedRecord(CitizenRecord record, int today)
        {
            // When the catch-up itself reaches a mark, the byname is given with the seeded deed as
            // its cause.
            if (record == null || !Seed(record.Deeds, record.Kills)) return null;
            return Give(record, today, SeededDeed);
        }

        /// <summary>Counts a deed and gives the byname it earns at once, if it earns one. The word given, or null.</summary>
        public static string Count(CitizenRecord record, string key, int amount, int today)
        {
            if (record == null) return null;
            // The catch-up runs before the new deed is added, so a byname earned by old kills is
            // given first. Because Earned then skips that settler, this call returns null in that
            // case.
            SeedRecord(record, today);
            record.Deeds.Add(key, amount);
            return Give(record, today, null);
        }

        /// <summary>A slaying, which counts <c>slain</c> and a troll too. The word given, or null.</summary>
        public static string CountKill(CitizenRecord record, bool troll, int today)
        {
            if (record == null) return null;
            SeedRecord(record, today);
            // A troll kill raises both counts in the same call, so the single Give below sees them
            // together and renown picks between steadfast and trollbane.
            record.Deeds.Add("slain", 1);
            if (troll) record.Deeds.Add("troll", 1);
            return Give(record, today, null);
        }

        static string Give(CitizenRecord record, int today, string deed)
        {
            // Give records the day and what caused the byname. BynameNew holds the deed passed in,
            // or otherwise the byname id itself.
            string id = Earned(record.Deeds, record.Byname);
            if (id == null) return null;
            record.Byname = id;
            record.BynameDay = today;
            record.BynameNew = deed ?? id;
            return id;
        }

        public static string Token(string id, bool female = false)
        {
            return "$vc_byname_" + id + (female ? "_f" : "");
        }

        public static string DeedToken(string deed)
        {
            return "$vc_byname_deed_" + deed;
        }

        /// <summary>
        /// A name with its byname laid on in the settler's own language, picking the female wording when that is the
        /// settler's sex and falling back to the neutral word when that tongue has no female word of its own.
        /// Unknowns fall back to the plain name.
        /// </summary>
        public static string Label(string name, string id, bool female, Func<string, string> lookup)
        {
            name = name ?? "";
            if (name.Length == 0 || !IsKnown(id) || lookup == null) return name;
            // The female pattern is tried first. If it is missing or unusable, the neutral pattern
            // is used. If neither is usable, the plain name is returned.
            string found = female ? Usable(lookup(Token(id, female: true))) : null;
            if (found == null) found = Usable(lookup(Token(id, female: false)));
            return found != null ? SafeText.Format(found, name) : name;
        }

        /// <summary>Only a pattern with at least one hole, where every hole is the name's.</summary>
        static string Usable(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return null;
            var holes = s_hole.Matches(pattern);
            // A pattern must have at least one placeholder and every placeholder must be {0}. For
            // example, "{0} the Sower" passes, while "{1} x" and "Sower" are rejected, so
            // formatting never asks for an argument it was not given.
            return holes.Count > 0 && holes.Cast<Match>().All(m => m.Groups[1].Value == "0") ? pattern : null;
        }

        /// <summary>The record's byname, with the day it came to them.</summary>
        public static string Ref(string id, int day) { return id + "@" + day.ToString(CultureInfo.InvariantCulture); }

        public static bool TryParse(string text, out string id, out int day)
        {
            id = ""; day = 0;
            if (string.IsNullOrEmpty(text)) return false;
            int cut = text.IndexOf('@');
            string word = cut >= 0 ? text.Substring(0, cut) : text;
            if (!IsKnown(word)) return false;
            id = word;
            // The day is optional. "sower@12" gives day 12, while "sower" and "sower@x" both give
            // day 0 and still return true, because only an unknown word fails.
            if (cut >= 0) int.TryParse(text.Substring(cut + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out day);
            return true;
        }

        /// <summary>Every catalogue key the bynames ask for.</summary>
        public static IEnumerable<string> AllTokens()
        {
            // These are the fixed keys, then the seeded deed key, then the neutral and deed key
            // for each id in Ids.
            yield return SagaLine;
            yield return Tip;
            yield return EarnedMessage;
            yield return DeedToken(SeededDeed);
            foreach (var id in Ids)
            {
                yield return Token(id, female: false);
                yield return DeedToken(id);
            }
        }

        /// <summary>
        /// This matches "{", optional spaces and the digits that follow, capturing the number so
        /// that "{0}" and "{0:N}" both read as hole 0.
        /// </summary>
        static readonly Regex s_hole = new Regex("\\{\\s*(\\d+)", RegexOptions.CultureInvariant);
    }
}
