/*
 * Formats localized text without ever throwing, and keeps the colony's saga: day-stamped entries
 * capped at the newest sixty, read newest first in pages and saved as one escaped line per entry.
 * Entries reach the log only through Add, whether recorded live or rebuilt by Decode, so the
 * repeat rule and the cap hold either way. Encode and Decode are paired through Escape and Split:
 * a backslash, bar or newline in a field is escaped on the way out and restored on the way in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    /// <summary>
    /// Text that must never take the game down, wherever it comes from.
    ///
    /// <para>A language file can hold a key with more (or fewer) holes in it
    /// than the code filling them in was written for.
    /// <c>string.Format</c> with a hole nothing can fill throws
    /// <c>FormatException</c>.</para>
    ///
    /// <para>The fallback is the pattern itself, so a bad translation shows up
    /// as odd words instead of no game at all.</para>
    /// </summary>
    public static class SafeText
    {
        /// <summary>
        /// Patterns longer than this are cut to exactly this many characters and are never
        /// formatted, so their holes show as written.
        /// </summary>
        public const int MaxPattern = 600;

        // A hole whose alignment is three digits or more, e.g. {0,-100}.
        private static readonly Regex s_wide = new Regex(
            @"\{\s*\d+\s*,\s*-?\d{3,}", RegexOptions.CultureInvariant);

        /// <summary>
        /// A width such as {0,-100} pads its argument to at least 100 characters; the three-digit
        /// rule turns away 100 and up, while {0,-99} is still formatted.
        /// </summary>
        public static string Format(string pattern, params object[] args)
        {
            if (pattern == null) return "";
            if (pattern.Length > MaxPattern) return pattern.Substring(0, MaxPattern);

            // A pattern with such a wide column is returned as it is, unformatted.
            if (s_wide.IsMatch(pattern)) return pattern;

            // A hole with no argument to fill, such as {1} when only one argument is given, or a
            // stray brace, throws FormatException and is caught below; a null args array counts as
            // no arguments, so any hole at all then falls back.
            try
            {
                return string.Format(pattern, args ?? new object[0]);
            }
            catch (FormatException)
            {
                return pattern;
            }
        }
    }

    /// <summary>
    /// One line of the colony's record: what happened, on which day, to whom or
    /// about what.  Kinds are stable keys; the words are in the language file.
    /// </summary>
    public sealed class SagaEntry
    {
        public SagaEntry(int day, string kind, params string[] args)
        {
            Day = day;
            Kind = kind ?? "";
            // The args are copied into a new list, so later changes to the caller's array do not
            // reach the entry, and each null becomes "" so Same and Encode never meet a null.
            Args = (args ?? new string[0]).Select(a => a ?? "").ToList();
        }

        /// <summary>The day it happened.</summary>
        public int Day { get; }
        /// <summary>A stable key: what happened ("arrived", "built", …).</summary>
        public string Kind { get; }
        /// <summary>What to fill the kind's pattern in with; never null.</summary>
        public IReadOnlyList<string> Args { get; }
    }

    /// <summary>
    /// The colony's record of what happened, and the pages it is read in.
    /// Bounded to the newest MaxEntries.
    /// </summary>
    public sealed class SagaLog
    {
        /// <summary>
        /// Add drops the oldest entry once a 61st arrives, so Page and Encode never see more than
        /// sixty.
        /// </summary>
        public const int MaxEntries = 60;
        public const int MaxWords = 6;
        public const int MaxWordLength = 64;

        /// <summary>The kinds the saga knows.</summary>
        private static readonly HashSet<string> s_kinds = new HashSet<string>
        {
            "arrived", "died", "built", "level",
            "recalled", "rescued", "hired", "left", "returned", "came",
            "repelled", "takendown", "raised", "bossfell", "mended", "fallenback",
            "refounded", "camefrom", "sentaway", "feast", "knocked",
            "markedout", "house", "houseleft", "houselevel",
            "byname", "victory", "raisedall", "yule", "yulenone", "yulecame",
            "garden", "wood",
        };

        /// <summary>
        /// The words handed to the log: at most MaxWords, each no longer than
        /// MaxWordLength, never null.
        /// </summary>
        public static string[] ClipWords(IEnumerable<string> words)
        {
            // Eight words give the first six, a 70-character word is cut to its first 64, and a
            // null sequence gives an empty array.
            return (words ?? Enumerable.Empty<string>()).Take(MaxWords)
                .Select(w => w == null ? "" : (w.Length > MaxWordLength ? w.Substring(0, MaxWordLength) : w))
                .ToArray();
        }

        /// <summary>Is this one of the kinds the saga knows?</summary>
        public static bool IsKnownKind(string kind)
        {
            // The lookup is exact and case-sensitive, so "Built" is not a known kind; Decode does
            // not call this, so unknown kinds survive a load.
            return kind != null && s_kinds.Contains(kind);
        }

        private readonly List<SagaEntry> _entries = new List<SagaEntry>();

        public int Count => _entries.Count;

        /// <summary>
        /// Record something.  A "rescued" or "recalled" entry identical to the
        /// one just written is not recorded twice.
        /// </summary>
        public void Add(SagaEntry entry)
        {
            if (entry == null) return;
            // Only the last entry is compared, so a repeat with any other entry between them is
            // still recorded; Same needs day, kind and every argument to be equal.
            if (_entries.Count > 0 && Repeats(entry.Kind) &&
                Same(_entries[_entries.Count - 1], entry))
                return;

            _entries.Add(entry);
            // Entries arrive one at a time, so this removes at most the single oldest entry.
            if (_entries.Count > MaxEntries)
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
        }

        /// <summary>
        /// One page, latest first: page 0 holds the newest perPage entries,
        /// the last page as short as it needs to be.
        /// </summary>
        public IReadOnlyList<SagaEntry> Page(int page, int perPage)
        {
            if (page < 0 || perPage <= 0) return new List<SagaEntry>();
            // Reversing puts the newest first: with 25 entries at 10 a page, page 0 holds entries
            // 24 down to 15, page 2 holds 4 down to 0, and page 3 is empty.
            return _entries
                .AsEnumerable().Reverse()
                .Skip(page * perPage).Take(perPage)
                .ToList();
        }

        /// <summary>How many pages make the whole book — never less than one.</summary>
        public int PageCount(int perPage)
        {
            // Ceiling division: 25 entries at 10 a page give (25 + 9) / 10 = 3 pages, and an empty
            // log still counts as one page.
            return perPage > 0
                ? Math.Max(1, (_entries.Count + perPage - 1) / perPage)
                : 1;
        }

        // ----- the saved text --------------------------------------

        /// <summary>One entry per line, fields separated by | and escaped.</summary>
        public string Encode()
        {
            var sb = new StringBuilder();
            foreach (var entry in _entries)
            {
                // Lines are joined, not terminated, so an empty log encodes to "" and the last
                // line has no newline after it.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(entry.Day.ToString(CultureInfo.InvariantCulture));
                sb.Append('|').Append(Escape(entry.Kind));
                foreach (var arg in entry.Args)
                    sb.Append('|').Append(Escape(arg));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The inverse of Encode, forgiving of damage: a line without a day or
        /// a kind is skipped, never the whole log.  An unknown kind still
        /// decodes.
        /// </summary>
        public static SagaLog Decode(string text)
        {
            var log = new SagaLog();
            if (string.IsNullOrEmpty(text)) return log;

            // Escape turns every newline inside a field into a backslash and n, so a raw newline
            // only ever ends an entry.
            foreach (var line in text.Split('\n'))
            {
                var fields = Split(line);
                // A blank line splits into one empty field and is skipped here, as is a line whose
                // kind is empty.
                if (fields.Count < 2 || fields[1].Length == 0) continue;
                int day;
                if (!int.TryParse(fields[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out day)) continue;
                // Because this goes through Add, a loaded log also drops a repeated rescued or
                // recalled entry and keeps only the newest sixty; the arguments are not passed
                // through ClipWords.
                log.Add(new SagaEntry(day, fields[1], fields.Skip(2).ToArray()));
            }
            return log;
        }

        // ---- helpers ----

        private static bool Repeats(string kind)
        {
            return kind == "rescued" || kind == "recalled";
        }

        private static bool Same(SagaEntry a, SagaEntry b)
        {
            return a.Day == b.Day
                && a.Kind == b.Kind
                && a.Args.SequenceEqual(b.Args);
        }

        /// <summary>
        /// Escapes every \ and | and the newline, so the separator can never
        /// be forged inside a field.
        /// </summary>
        private static string Escape(string s)
        {
            // Backslashes must be doubled first; doubled later, the backslashes just added before
            // bars and n would be doubled too. The field a|b becomes a, backslash, bar, b.
            return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n");
        }

        /// <summary>
        /// The fields of one line, undoing Escape.  A broken escape at the end
        /// of a line drops only that last character.
        /// </summary>
        private static List<string> Split(string line)
        {
            var fields = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\')
                {
                    // A backslash with nothing after it is dropped and the loop ends, keeping the
                    // field built so far.
                    if (i + 1 >= line.Length) break;
                    char n = line[++i];
                    // An escaped character stands for itself, except n, which restores a newline;
                    // a line of 3, bar, built, bar, a, backslash, bar, b splits into 3, built and
                    // a|b.
                    cur.Append(n == 'n' ? '\n' : n);
                }
                else if (c == '|')
                {
                    fields.Add(cur.ToString());
                    cur.Clear();
                }
                else if (c != '\r')
                {
                    // Carriage returns are dropped, so text saved with CRLF line ends decodes the
                    // same as text saved with LF.
                    cur.Append(c);
                }
            }
            // The last field has no bar after it, so it is added here, and every line yields at
            // least one field.
            fields.Add(cur.ToString());
            return fields;
        }
    }
}
