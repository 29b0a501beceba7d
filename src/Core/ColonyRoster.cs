/*
 * Keeps the list of known settlers and saves it as text. Sightings arrive through Seen or
 * OnTheWay, which update or add one entry per citizen id, and absences through MarkMissing;
 * MayBringBack and PruneMissing then act on how long an entry has been missing. Encode writes a
 * version line and one RecordCodec line per entry. Decode reads that text back, skipping lines
 * without an id, dropping repeated ids and stopping at MaxDecoded entries. Signature joins the
 * identity, job, status, missing, home and byname fields of every entry into one string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    // One named settler the roster remembers: who, what they do, where they were
    // last seen, and whether they are missing.
    public sealed class RosterEntry
    {
        public string CitizenId    = "";
        public string Name         = "";
        public string Job          = "";                  // "" while unemployed
        public string Workplace    = "";                  // the worksite's id, "" none

        // The settler's status key; "" while none was seen.
        public string Status       = "";
        /// <summary>
        /// The day of the last sighting; 0 until a sighting is recorded or decoded.
        /// </summary>
        public int    LastSeenDay = 0;
        /// <summary>
        /// The last position; Seen stores the caller's array as given, and Decode reads three
        /// floats.
        /// </summary>
        public float[] LastPos     = null;

        // Where the settler lives; "" none.
        public string Home         = "";

        // The mood 0..100; -1 unknown.
        public int    Mood         = -1;

        // When a settler on the way arrives; -1 when not on the way.
        public double Arrives     = -1;
        /// <summary>
        /// "" while none; a blank value passed to Seen never clears a stored one.
        /// </summary>
        public string Byname     = "";
        /// <summary>
        /// -1 while unset; it is saved only when 0 or more, and Seen ignores negative values.
        /// </summary>
        public int    Arrived     = -1;
        public int MissingSinceDay = -1;            // -1 if present

        public bool IsMissing { get { return MissingSinceDay >= 0; } }
    }

    // The roster saved as RecordCodec lines: a version line, then one line per
    // settler.
    public sealed class ColonyRoster
    {
        // The saved layout's version; a decoder keeps the columns it knows.
        public const int CurrentVersion = 1;
        /// <summary>
        /// Decode stops adding entries once this many are held, and the rest of the text is
        /// ignored.
        /// </summary>
        public const int MaxDecoded = 1000;
        /// <summary>
        /// Ids are unique within the list: Seen updates an existing entry instead of adding one,
        /// and Decode skips repeats.
        /// </summary>
        readonly List<RosterEntry> _entries = new List<RosterEntry>();
        public IReadOnlyList<RosterEntry> Entries { get { return _entries; } }

        public RosterEntry Get(string citizenId)
        {
            // Compared with ordinal string equality; null when no entry has the id.
            return _entries.FirstOrDefault(e => e.CitizenId == citizenId);
        }

        /// <summary>Who WORKS a workplace - by the workplace id, never the job
        /// title. Null for a blank id.</summary>
        public RosterEntry WorkerOf(string workplaceId)
        {
            // When several entries share a workplace, the first in roster order is returned.
            return string.IsNullOrEmpty(workplaceId) ? null
                : _entries.FirstOrDefault(e => e.Workplace == workplaceId);
        }

        // ALL the settlers bound to a workplace: the WorkerOf rule, every match.
        public List<RosterEntry> WorkersOf(string workplaceId)
        {
            return string.IsNullOrEmpty(workplaceId) ? new List<RosterEntry>()
                : _entries.Where(e => e.Workplace == workplaceId).ToList();
        }

        /// <summary>A settler was seen - upsert and stay current. Being seen
        /// clears any earlier miss. A <paramref name="mood"/> other than -1
        /// refreshes the mood read (0 included); -1 keeps the last read.</summary>
        public void Seen(string citizenId, string name, string job, string workplace, string status,
            float[] pos, int day, string home = "", int mood = -1,
            double arrives = -1, string byname = "", int arrived = -1)
        {
            // A blank id is ignored, so no entry is ever stored without one.
            if (string.IsNullOrEmpty(citizenId)) return;
            var e = Get(citizenId);
            // New entries go to the end, so roster order is the order of first sighting.
            if (e == null) { e = new RosterEntry { CitizenId = citizenId }; _entries.Add(e); }
            e.Name = name ?? ""; e.Job = job ?? ""; e.Workplace = workplace ?? "";
            e.Status = status ?? "";
            // Any sighting clears the missing mark, and the position array reference is kept as
            // passed.
            e.LastPos = pos; e.LastSeenDay = day; e.MissingSinceDay = -1;
            // Home is overwritten on every sighting, so a call without a home clears it.
            e.Home = home ?? "";
            if (mood != -1) e.Mood = mood;
            // The arrival time is always taken; a blank byname or a negative
            // arrival day keeps the last one.
            e.Arrives = arrives;
            if (!string.IsNullOrEmpty(byname)) e.Byname = byname;
            if (arrived >= 0) e.Arrived = arrived;
        }

        /// <summary>A settler on the way: recorded jobless with the on-the-way
        /// status and the time they arrive.</summary>
        public void OnTheWay(string citizenId, string name, float[] pos, int day, double arrives)
        {
            if (!string.IsNullOrEmpty(citizenId))
                Seen(citizenId, name, "", "", "$vc_status_on_way", pos, day, "", -1, arrives, "", -1);
        }

        public bool Remove(string citizenId)
        {
            // Removes every entry with the id and reports whether any was removed.
            return _entries.RemoveAll(e => e.CitizenId == citizenId) > 0;
        }

        public void MarkMissing(string citizenId, int day)
        {
            var e = Get(citizenId);
            // Only the first mark counts: marking the entry again on a later day keeps the earlier
            // day.
            if (e != null && e.MissingSinceDay < 0) e.MissingSinceDay = day;
        }

        /// <summary>Whether a missing settler may be brought back: missing for at
        /// least a day.</summary>
        public static bool MayBringBack(RosterEntry entry, int today)
        {
            // Example: a settler missing since day 10 may be brought back on day 11, but not on
            // day 10.
            return entry != null && entry.IsMissing && today - entry.MissingSinceDay >= 1;
        }

        /// <summary>Drops settlers missing for <paramref name="maxDaysMissing"/> days or more.</summary>
        public int PruneMissing(int today, int maxDaysMissing)
        {
            // Example: with maxDaysMissing 3, an entry missing since day 10 is dropped on day 13.
            // The return value is how many entries were dropped.
            return _entries.RemoveAll(e => e.MissingSinceDay >= 0 && today - e.MissingSinceDay >= maxDaysMissing);
        }

        public string Signature()
        {
            var sb = new StringBuilder();
            // Day, position, mood, arrives and arrived are left out, so a change to only those
            // fields leaves the signature the same.
            foreach (var e in _entries)
                sb.Append(e.CitizenId).Append('|').Append(e.Name).Append('|').Append(e.Job).Append('|')
                  .Append(e.Workplace).Append('|').Append(e.Status).Append('|').Append(e.MissingSinceDay)
                  .Append('|').Append(e.Home).Append('|').Append(e.Byname).Append('\n');
            return sb.ToString();
        }

        public string Encode()
        {
            // The first line holds only the version, under the key "v".
            var lines = new List<string> { RecordCodec.Encode(
                new[] { new KeyValuePair<string, string>("v", RecordCodec.FormatInt(CurrentVersion)) }) };
            foreach (var e in _entries)
            {
                var fields = new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("id", e.CitizenId),
                    new KeyValuePair<string, string>("name", e.Name),
                    new KeyValuePair<string, string>("job", e.Job),
                    new KeyValuePair<string, string>("work", e.Workplace),
                    new KeyValuePair<string, string>("status", e.Status),
                    new KeyValuePair<string, string>("seen", RecordCodec.FormatInt(e.LastSeenDay)),
                    new KeyValuePair<string, string>("pos", RecordCodec.FormatFloats(e.LastPos)),
                    new KeyValuePair<string, string>("missing", RecordCodec.FormatInt(e.MissingSinceDay)),
                    new KeyValuePair<string, string>("home", e.Home)
                };
                // Optional fields are written only when set, so an unknown mood, a blank byname or
                // an unset arrived take no space and decode back to their defaults.
                if (e.Mood != -1) fields.Add(new KeyValuePair<string, string>("mood", RecordCodec.FormatInt(e.Mood)));
                if (LeftBehind.OnTheWay(e.Arrives)) fields.Add(new KeyValuePair<string, string>("arrives",
                    e.Arrives.ToString("R", CultureInfo.InvariantCulture)));
                if (e.Byname.Length > 0) fields.Add(new KeyValuePair<string, string>("byname", e.Byname));
                if (e.Arrived >= 0) fields.Add(new KeyValuePair<string, string>("arrived", RecordCodec.FormatInt(e.Arrived)));
                lines.Add(RecordCodec.Encode(fields));
            }
            // Lines are joined with "\n", which is what Decode splits on.
            return string.Join("\n", lines);
        }

        public static ColonyRoster Decode(string text)
        {
            var roster = new ColonyRoster();
            if (string.IsNullOrEmpty(text)) return roster;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in text.Split('\n'))
            {
                if (roster._entries.Count >= MaxDecoded) break; // never an unbounded decode
                var fields = RecordCodec.Decode(line);
                var id = RecordCodec.Get(fields, "id");
                // The version line carries no id, so it is skipped like any line without one; for
                // a repeated id, the first line's values win.
                if (!string.IsNullOrEmpty(id) && seen.Add(id))
                {
                    int mood = RecordCodec.ParseInt(RecordCodec.Get(fields, "mood"), -1);
                    double arrives;
                    int arrived = RecordCodec.ParseInt(RecordCodec.Get(fields, "arrived"), -1);
                    // Values out of range fall back to the unset defaults: a mood outside 0..100,
                    // an arrives value that is non-finite or negative, and a negative arrived all
                    // become -1, and a missing seen day becomes 0.
                    roster._entries.Add(new RosterEntry {
                        CitizenId = id, Name = RecordCodec.Get(fields, "name"), Job = RecordCodec.Get(fields, "job"),
                        Workplace = RecordCodec.Get(fields, "work"), Status = RecordCodec.Get(fields, "status"),
                        LastSeenDay = RecordCodec.ParseInt(RecordCodec.Get(fields, "seen"), 0),
                        LastPos = RecordCodec.ParseFloats(RecordCodec.Get(fields, "pos"), 3),
                        MissingSinceDay = RecordCodec.ParseInt(RecordCodec.Get(fields, "missing"), -1),
                        Home = RecordCodec.Get(fields, "home"),
                        Mood = mood >= 0 && mood <= 100 ? mood : -1,
                        Arrives = RecordCodec.TryParseFinite(RecordCodec.Get(fields, "arrives"), out arrives)
                            && arrives >= 0 ? arrives : -1,
                        Byname = RecordCodec.Get(fields, "byname"),
                        Arrived = arrived >= 0 ? arrived : -1
                    });
                }
            }
            return roster;
        }
    }
}
