using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// One thing the settlement's saga says happened: the day, the kind, and the words
    /// that go with it.
    /// </summary>
    public sealed class SagaEntry
    {
        public SagaEntry(int day, string kind, params string[] args)
        {
            Day = day;
            Kind = kind ?? "";
            // Null words become empty strings, so saving never meets a null.
            Args = (args ?? new string[0]).Select(a => a ?? "").ToList();
        }

        public int Day { get; }
        public string Kind { get; }
        public IReadOnlyList<string> Args { get; }
    }

    /// <summary>
    /// The settlement's saga, kept to the newest entries.
    ///
    /// Each entry is saved as its own line: day, kind, then its words, separated by '|' and
    /// escaped so a player's name cannot break a field or a line.
    /// </summary>
    public sealed class SagaLog
    {
        /// <summary>
        /// Oldest entries beyond this are dropped on each Add.
        /// </summary>
        public const int MaxEntries = 60;

        private readonly List<SagaEntry> _entries = new List<SagaEntry>();

        /// <summary>
        /// The kinds of entry the saga knows.
        /// </summary>
        private static readonly HashSet<string> s_kinds = new HashSet<string>
        {
            "arrived", "died", "built", "level", "recalled", "rescued",
            "hired", "left", "returned", "came", "repelled", "takendown", "raised",
            "bossfell", "mended", "fallenback",
        };

        public static bool IsKnownKind(string kind)
        {
            return kind != null && s_kinds.Contains(kind);
        }

        public int Count
        {
            get { return _entries.Count; }
        }

        /// <summary>
        /// Adds an entry, dropping the oldest past <see cref="MaxEntries"/>.  An entry of a
        /// kind that can repeat is skipped when it is the same as the last one.
        /// </summary>
        public void Add(SagaEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // Only against the newest entry; an identical repeat further back is still written.
            if (_entries.Count > 0 && Repeats(entry.Kind) && Same(_entries[_entries.Count - 1], entry))
            {
                return;
            }
            _entries.Add(entry);
            if (_entries.Count > MaxEntries)
            {
                // RemoveRange rather than one removal, so a list that is somehow longer still
                // comes back to the cap.
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
            }
        }

        /// <summary>
        /// The entries to put on one page, newest first.
        /// </summary>
        public IReadOnlyList<SagaEntry> Page(int page, int perPage)
        {
            if (page < 0 || perPage <= 0)
            {
                return new List<SagaEntry>();
            }
            // Reversed so page 0 shows the newest entries.
            return _entries.AsEnumerable().Reverse().Skip(page * perPage).Take(perPage).ToList();
        }

        public int PageCount(int perPage)
        {
            return perPage <= 0 ? 1 : Math.Max(1, (_entries.Count + perPage - 1) / perPage);
        }

        /// <summary>
        /// The log as text, one entry to a line, oldest first.
        /// </summary>
        public string Encode()
        {
            StringBuilder text = new StringBuilder();
            foreach (SagaEntry entry in _entries)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }
                // Day is written with the invariant culture so Decode's int.TryParse reads it on
                // any locale.
                text.Append(entry.Day.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(Escape(entry.Kind));
                foreach (string arg in entry.Args)
                {
                    text.Append('|').Append(Escape(arg));
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// A log from text saved with Encode.  A line that cannot be read is skipped
        /// without affecting the others.
        /// </summary>
        public static SagaLog Decode(string text)
        {
            SagaLog log = new SagaLog();
            if (string.IsNullOrEmpty(text))
            {
                return log;
            }
            // Escape turns newlines into "\n", so a raw newline only ever ends an entry.
            foreach (string raw in text.Split('\n'))
            {
                List<string> fields = Split(raw);
                int day;
                // An empty kind is skipped, since every saved entry has one; unknown kinds are
                // still kept.
                if (fields.Count < 2 || fields[1].Length == 0
                    || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out day))
                {
                    continue;
                }
                // Goes through Add, so the cap and repeat rule hold on load as well.
                log.Add(new SagaEntry(day, fields[1], fields.Skip(2).ToArray()));
            }
            return log;
        }

        /// <summary>
        /// The kinds whose identical repeats are not written again.
        /// </summary>
        private static bool Repeats(string kind)
        {
            return kind == "rescued" || kind == "recalled";
        }

        private static bool Same(SagaEntry a, SagaEntry b)
        {
            return a.Day == b.Day && a.Kind == b.Kind && a.Args.SequenceEqual(b.Args);
        }

        private static string Escape(string s)
        {
            // Backslash first, so the escapes added after it are not doubled.
            return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n");
        }

        private static List<string> Split(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\')
                {
                    if (i + 1 >= line.Length)
                    {
                        // A lone backslash at the end is dropped.
                        break;
                    }
                    char next = line[++i];
                    field.Append(next == 'n' ? '\n' : next);
                }
                else if (c == '|')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c != '\r')
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
