using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// The colony's people, remembered even away from their posts — one record per head.
    ///
    /// Presence is remembered instead of swept on a load radius: a person who is not in a loaded
    /// area is marked missing, and only forgotten once missing for long enough.
    /// </summary>
    public sealed class ColonyRoster
    {
        /// <summary>Current wire version.</summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Decode cap: no reading ever builds more than this many people. A hand-edited or
        /// damaged blob must not inflate into tens of thousands of entries.
        /// </summary>
        public const int MaxDecoded = 1000;

        private readonly List<RosterEntry> _entries = new List<RosterEntry>();

        /// <summary>Everyone the colony has known — read-only.</summary>
        public IReadOnlyList<RosterEntry> Entries => _entries;

        /// <summary>The person's entry, or null.</summary>
        public RosterEntry Get(string citizenId) => _entries.FirstOrDefault(e => e.CitizenId == citizenId);

        /// <summary>The worker registered at a workplace, or null.</summary>
        public RosterEntry WorkerOf(string workplaceId) =>
            string.IsNullOrEmpty(workplaceId) ? null : _entries.FirstOrDefault(e => e.Workplace == workplaceId);

        /// <summary>
        /// Everyone registered at a workplace. Oldest entry first, the order they came; the result is
        /// a copy.
        /// </summary>
        public List<RosterEntry> WorkersOf(string workplaceId) =>
            string.IsNullOrEmpty(workplaceId)
                ? new List<RosterEntry>()
                : _entries.Where(e => e.Workplace == workplaceId).ToList();

        /// <summary>
        /// Note that the person was present. Creates the entry on first sight; a head coming BACK
        /// clears any missing record.
        /// </summary>
        /// <param name="mood">The attitude, 0–100, or -1 for "do not say" — read paths that
        /// have none on hand must not reset a stored mood.</param>
        public void Seen(string citizenId, string name, string job, string workplace,
                         string status, float[] pos, int day, string home = "", int mood = -1)
        {
            // An empty or null id is ignored, so no entry ever has a blank id and Get("") finds
            // nothing.
            if (string.IsNullOrEmpty(citizenId)) return;
            // Entries are unique by id, so a repeat sighting updates the existing record rather
            // than adding another.
            var entry = Get(citizenId);
            if (entry == null)
            {
                // New entries join at the end, which keeps WorkersOf in arrival order.
                entry = new RosterEntry { CitizenId = citizenId };
                _entries.Add(entry);
            }
            entry.Name = name ?? "";
            entry.Job = job ?? "";
            entry.Workplace = workplace ?? "";
            entry.Status = status ?? "";
            // The array is stored as given, not copied, so a caller reusing its buffer changes the
            // stored position.
            entry.LastPos = pos;
            entry.LastSeenDay = day;
            // Being seen always ends an absence: a later MarkMissing starts a fresh clock.
            entry.MissingSinceDay = -1;
            entry.Home = home ?? "";
            // Only a real mood overwrites; -1 leaves whatever was stored, including a decoded
            // value.
            if (mood != -1) entry.Mood = mood;
        }

        /// <summary>
        /// Strike the person from the roster at once, without keeping them as missing.
        /// True when they were there.
        /// </summary>
        public bool Remove(string citizenId) =>
            _entries.RemoveAll(e => e.CitizenId == citizenId) > 0;

        /// <summary>
        /// Note that the person is not here — starts the clock the first time only; later calls
        /// must not restart it. No entry = nothing to note.
        /// </summary>
        public void MarkMissing(string citizenId, int day)
        {
            var entry = Get(citizenId);
            // The clock is set only while MissingSinceDay is negative, so repeated calls keep the
            // first day; e.g. marked on day 4, then day 6, it stays 4.
            if (entry != null && entry.MissingSinceDay < 0) entry.MissingSinceDay = day;
        }

        /// <summary>
        /// Whether a missing person may be brought back: only once missing for at least a day.
        /// Entries not marked missing are never let through.
        /// </summary>
        public static bool MayBringBack(RosterEntry entry, int today) =>
            entry != null && entry.IsMissing && today - entry.MissingSinceDay >= 1;

        /// <summary>Forget people missing longer than the window; returns the count forgotten.</summary>
        public int PruneMissing(int today, int maxDaysMissing) =>
            _entries.RemoveAll(e => e.MissingSinceDay >= 0 && today - e.MissingSinceDay >= maxDaysMissing);

        /// <summary>
        /// What a content signature must notice: the fields a client shows, not the last-seen
        /// position/day. Mood is among them.
        /// </summary>
        public string Signature()
        {
            // Position and last-seen day are left out, so a head who only moves does not change
            // the signature.
            var sb = new StringBuilder();
            foreach (var e in _entries)
                sb.Append(e.CitizenId).Append('|').Append(e.Name).Append('|')
                  .Append(e.Job).Append('|').Append(e.Workplace).Append('|')
                  .Append(e.Status).Append('|').Append(e.MissingSinceDay).Append('|')
                  .Append(e.Home).Append('|').Append(e.Mood).Append('\n');
            return sb.ToString();
        }

        /// <summary>Encode the roster — a version record, then one record per line.</summary>
        public string Encode()
        {
            // The version record always comes first, even for an empty roster; Decode skips it
            // because it has no id.
            var parts = new List<string>
            {
                RecordCodec.Encode(new[] { new KeyValuePair<string, string>("v", RecordCodec.FormatInt(CurrentVersion)) })
            };
            foreach (var e in _entries)
            {
                var fields = new List<KeyValuePair<string, string>>
                {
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
                // Mood is written only once set; a missing field decodes back to -1.
                if (e.Mood != -1) fields.Add(new KeyValuePair<string, string>("mood", RecordCodec.FormatInt(e.Mood)));
                parts.Add(RecordCodec.Encode(fields));
            }
            return string.Join("\n", parts);
        }

        /// <summary>Decode a roster; unknown fields are ignored.</summary>
        public static ColonyRoster Decode(string text)
        {
            var roster = new ColonyRoster();
            // Null or empty text yields an empty roster, not null.
            if (string.IsNullOrEmpty(text)) return roster;
            // A doubled id = one person registered twice (a damaged save, or a hand edit) —
            // refuse the second: the first reading decides.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in text.Split('\n'))
            {
                // The cap counts kept entries, so skipped lines do not use it up; on line 1001 of
                // good records reading stops.
                if (roster._entries.Count >= MaxDecoded) break;
                var d = RecordCodec.Decode(line);
                string id = RecordCodec.Get(d, "id");
                // Records without an id, including the version line, are skipped, and so is any id
                // already taken.
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                // A record without a mood, or with one out of range, reads as "not yet composed" (-1).
                int mood = RecordCodec.ParseInt(RecordCodec.Get(d, "mood"), -1);
                roster._entries.Add(new RosterEntry
                {
                    CitizenId = id,
                    Name = RecordCodec.Get(d, "name"),
                    Job = RecordCodec.Get(d, "job"),
                    Workplace = RecordCodec.Get(d, "work"),
                    Status = RecordCodec.Get(d, "status"),
                    LastSeenDay = RecordCodec.ParseInt(RecordCodec.Get(d, "seen"), 0),
                    LastPos = RecordCodec.ParseFloats(RecordCodec.Get(d, "pos"), 3),
                    MissingSinceDay = RecordCodec.ParseInt(RecordCodec.Get(d, "missing"), -1),
                    Home = RecordCodec.Get(d, "home"),
                    Mood = mood >= 0 && mood <= 100 ? mood : -1
                });
            }
            return roster;
        }
    }
}
