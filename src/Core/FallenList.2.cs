using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace VikingColonies.Core
{
    /// <summary>
    /// The records of buried colonists, oldest first. Saved and carried as
    /// one string: a header line, then one encoded record per line.
    /// </summary>
    public sealed class FallenList
    {
        /// <summary>
        /// The header doubles as the format marker: IsSaved and Decode accept only text that is
        /// exactly it or starts with it and a newline, so changing it makes every earlier save read
        /// as an empty list.
        /// </summary>
        const string Header = "1";
        readonly List<FallenLine> _lines = new List<FallenLine>();

        public IReadOnlyList<FallenLine> Lines => _lines;

        /// <summary>
        /// A copy of the list with every line's record left out, so it can
        /// be shown or sent without the bodies.
        /// </summary>
        public FallenList WordsOnly()
        {
            var copy = new FallenList();
            foreach (var line in _lines)
                copy._lines.Add(line.Copy(false));
            return copy;
        }

        /// <summary>
        /// Add one loss. A loss that has its id is stronger than one that
        /// does not: merging replaces the old with the new instead of adding
        /// again. Without an id it is the same person only if the name and
        /// the day are.
        /// </summary>
        public bool Add(FallenLine line)
        {
            if (line == null || string.IsNullOrEmpty(line.Name)) return false;

            // Only the first matching line is considered, so a duplicate already in the list stays
            // and only that first one can be replaced.
            var existing = _lines.FirstOrDefault(l => SameDeath(l, line));
            if (existing == null) { _lines.Add(line); return true; }
            // An equal or weaker copy of a line already held changes nothing; duplicates without a
            // stronger id are dropped, not appended.
            if (!Fuller(line, existing)) return false; // the record we hold is as good

            // Keep the return day the old line already knew.
            if (existing.Returned && !line.Returned) line.BackDay = existing.BackDay;
            // Replacing in place keeps the line's position, so the oldest-first order the list
            // holds is not disturbed by a merge.
            _lines[_lines.IndexOf(existing)] = line;
            return true;
        }

        static bool SameDeath(FallenLine a, FallenLine b)
        {
            // Matching keys decide first; the name-and-day test below only applies when at least
            // one side has no id.
            if (a.Key == b.Key) return true;
            // With an id it is decisive: two who died on the same day do not
            // collapse into one line.
            if (!string.IsNullOrEmpty(a.Id) && !string.IsNullOrEmpty(b.Id)) return false;
            return a.Name == b.Name && a.Day == b.Day;
        }

        static bool Fuller(FallenLine line, FallenLine than) =>
            !string.IsNullOrEmpty(line.Id) && string.IsNullOrEmpty(than.Id);

        public string Encode()
        {
            // Records are separated by '\n'; this relies on RecordCodec.Encode producing a single
            // line, or Decode would split one record in two.
            var sb = new StringBuilder(Header);
            foreach (var line in _lines)
                sb.Append('\n').Append(RecordCodec.Encode(new[]
                {
                    Field("id", line.Id), Field("name", line.Name), Field("job", line.Job),
                    Field("day", RecordCodec.FormatInt(line.Day)), Field("cause", line.Cause),
                    Field("arg", line.CauseArg), Field("back", RecordCodec.FormatInt(line.BackDay)),
                    Field("rec", line.Record)
                }));
            return sb.ToString();
        }

        /// <summary>Whether a saved string claims to be a record of the dead.</summary>
        public static bool IsSaved(string text) =>
            text != null && (text == Header || text.StartsWith(Header + "\n", StringComparison.Ordinal));

        static KeyValuePair<string, string> Field(string key, string value) =>
            new KeyValuePair<string, string>(key, value ?? "");

        public static FallenList Decode(string text)
        {
            var list = new FallenList();
            if (!IsSaved(text)) return list;

            // Skip(1) drops the header. A row with no name or an unreadable day is skipped rather
            // than failing the whole list.
            foreach (var row in text.Split('\n').Skip(1))
            {
                var data = RecordCodec.Decode(row);
                var name = RecordCodec.Get(data, "name");
                if (string.IsNullOrEmpty(name) ||
                    !int.TryParse(RecordCodec.Get(data, "day"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var day))
                    continue;
                // Going through Add means a saved list with duplicates collapses on load by the
                // same rules as a live merge.
                list.Add(new FallenLine
                {
                    Id = RecordCodec.Get(data, "id"), Name = name,
                    Job = RecordCodec.Get(data, "job"), Day = day,
                    Cause = RecordCodec.Get(data, "cause"), CauseArg = RecordCodec.Get(data, "arg"),
                    Record = RecordCodec.Get(data, "rec"),
                    BackDay = RecordCodec.ParseInt(RecordCodec.Get(data, "back"), -1),
                });
            }
            return list;
        }

        /// <summary>
        /// This settlement's deaths from the first page of its saga, oldest
        /// first. Lines built this way carry no id.
        /// </summary>
        public static FallenList FromSaga(SagaLog saga)
        {
            var list = new FallenList();
            if (saga == null) return list;
            // Page 0 comes back newest first, so it is reversed to keep this list oldest first;
            // only the deaths on that page are seen.
            foreach (var e in saga.Page(0, 60).Reverse())
            {
                if (e.Kind != "died" || e.Args.Count == 0) continue;
                list.Add(new FallenLine
                {
                    Name = e.Args[0], Day = e.Day,
                    Cause = e.Args.Count > 1 ? e.Args[1] : "",
                    CauseArg = e.Args.Count > 2 ? e.Args[2] : ""
                });
            }
            return list;
        }

        /// <summary>
        /// Fold in another copy's lines. A line either copy has is in the
        /// result; where both have one, the one with its id wins. Returns
        /// whether this copy gained anything, so a merge that changed
        /// nothing is not written again.
        /// </summary>
        public bool MergeFrom(FallenList other)
        {
            if (other == null) return false;
            var changed = false;
            foreach (var theirs in other._lines)
            {
                var ours = _lines.FirstOrDefault(l => SameDeath(l, theirs));
                if (ours == null)
                {
                    // Copy(false) leaves the body behind, so merging never brings another copy's
                    // record in with a new line.
                    _lines.Add(theirs.Copy(false));
                    changed = true;
                    continue;
                }
                if (Fuller(theirs, ours)) // theirs says who they were, ours only that they had gone
                {
                    var merged = theirs.Copy(false);
                    // Carry our known return day over, since the fresher line from the other copy
                    // may not know it.
                    if (ours.Returned && !merged.Returned) merged.BackDay = ours.BackDay;
                    _lines[_lines.IndexOf(ours)] = merged;
                    ours = merged;
                    changed = true;
                }
                // A copy that knows they came back wins, and the record goes.
                if (theirs.Returned && !ours.Returned) { ours.BackDay = theirs.BackDay; ours.Record = ""; changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// The oldest loss with a record that may come back today: only when
        /// the setting is on, no one came back today already, the colony is
        /// under its cap, and the loss is at least the given days old.
        /// </summary>
        public FallenLine NextBack(int today, int returnDays, bool settingOn,
            int lastBackDay, int settlers, int cap)
        {
            // At most one return per day: a last return today or later blocks another.
            if (!settingOn || lastBackDay >= today || settlers >= cap) return null;
            // Negative returnDays is treated as zero. Example: died on day 10 with returnDays 3 is
            // eligible from day 13.
            return _lines.Where(l => !l.Returned && !string.IsNullOrEmpty(l.Record)
                                     && l.Day + Math.Max(0, returnDays) <= today)
                .OrderBy(l => l.Day).FirstOrDefault();
        }

        /// <summary>Mark a loss restored by day, and drop its record. True if
        /// a line has the key.</summary>
        public bool MarkReturned(string key, int day)
        {
            var line = _lines.FirstOrDefault(l => l.Key == key);
            if (line == null) return false;
            line.BackDay = day;
            line.Record = "";
            return true;
        }
    }

    /// <summary>
    /// Restoring a colonist from the dead one's record.
    /// </summary>
    public static class FallenReturn
    {
        /// <summary>
        /// A fresh record under a new id, arriving today: looks, calling,
        /// trait, origin, skills and kills come back; nothing else does.
        /// </summary>
        public static CitizenRecord Restore(CitizenRecord dead, string newId, int today)
        {
            // The new record keeps nothing of the dead one's id, tie to a colony or job;
            // JoblessSince starts from today.
            if (dead == null) return null;
            return new CitizenRecord
            {
                Id = newId ?? "", Name = dead.Name, Model = dead.Model,
                Hair = dead.Hair, Beard = dead.Beard,
                Skin = (float[])dead.Skin?.Clone() ?? new[] { 1f, 1f, 1f },
                HairColor = (float[])dead.HairColor?.Clone() ?? new[] { 1f, 1f, 1f },
                Calling = dead.Calling, Trait = dead.Trait, Origin = dead.Origin,
                Woodcutting = dead.Woodcutting, WoodcuttingXp = dead.WoodcuttingXp,
                Farming = dead.Farming, FarmingXp = dead.FarmingXp,
                Crafting = dead.Crafting, CraftingXp = dead.CraftingXp,
                Fighting = dead.Fighting, FightingXp = dead.FightingXp,
                Hauling = dead.Hauling, HaulingXp = dead.HaulingXp,
                Kills = dead.Kills,
                Arrived = today, JoblessSince = today,
            };
        }
    }

    /// <summary>
    /// One page of the Fallen record: the dead, newest first.
    /// </summary>
    public sealed class MemorialPage
    {
        public IReadOnlyList<FallenLine> Lines = new FallenLine[0];
        public int Page;
        public int Pages = 1;
    }

    public static class MemorialText
    {
        public const int PerPage = 20;

        /// <summary>One page of the Fallen record, newest first. The list
        /// keeps oldest first, so this is the only place the newest-first
        /// reading is defined. The page number wraps round.</summary>
        public static MemorialPage Page(FallenList list, int page)
        {
            // The original index breaks ties between deaths on the same day, so later-added lines
            // come first and paging is stable.
            var newestFirst = (list?.Lines ?? new FallenLine[0])
                .Select((l, i) => new { l, i })
                .OrderByDescending(x => x.l.Day).ThenByDescending(x => x.i)
                .Select(x => x.l).ToList();
            // Ceiling division with at least one page: 0 lines gives 1 page, 20 gives 1, 21 gives
            // 2.
            var pages = Math.Max(1, (newestFirst.Count + PerPage - 1) / PerPage);
            // Wraps both ways: with 3 pages, page -1 reads as 2 and page 3 as 0.
            var p = ((page % pages) + pages) % pages;
            return new MemorialPage
            {
                Lines = newestFirst.Skip(p * PerPage).Take(PerPage).ToList(),
                Page = p, Pages = pages
            };
        }
    }

    /// <summary>
    /// What is accepted about a loss sent from elsewhere. Bounded so no one
    /// can grow the save without limit.
    /// </summary>
    public static class FallenChecks
    {
        public const int MaxWord = 64;
        public const int MaxRecord = 4096;

        /// <summary>The loss as it may be taken in, or null when it is not
        /// known dead, lacks an id or a name, has a negative day or a word
        /// that is too long. The record is kept only when it fits; the
        /// return day never is.</summary>
        public static FallenLine Checked(FallenLine line, string colonyId, bool knownDead)
        {
            // A line lacking an id is refused, since without one it could collapse into another
            // person by name and day.
            if (line == null || !knownDead || string.IsNullOrEmpty(line.Id) ||
                string.IsNullOrEmpty(line.Name) || line.Day < 0)
                return null;
            foreach (var w in new[] { line.Id, line.Name, line.Job, line.Cause, line.CauseArg })
                if ((w ?? "").Length > MaxWord) return null;
            // A record that fails the checks is stripped, but the words of the loss are still
            // accepted.
            var returns = line.Copy(RecordFits(line, colonyId));
            returns.BackDay = -1; // a word someone sent is not proof he came back
            return returns;
        }

        /// <summary>Whether the record is small enough and belongs to this
        /// line and this colony.</summary>
        static bool RecordFits(FallenLine line, string colonyId)
        {
            if (string.IsNullOrEmpty(line.Record) || line.Record.Length > MaxRecord) return false;
            var rec = CitizenRecord.Decode(line.Record);
            // The record must name the same id and name as its line and this colony, so a body
            // cannot be attached to a different loss or settlement.
            return rec.Id == line.Id && rec.Name == line.Name &&
                   !string.IsNullOrEmpty(colonyId) && rec.ColonyId == colonyId;
        }
    }

    /// <summary>
    /// Words about deaths that arrived before their settlement could take
    /// them in, held here until it can.
    /// </summary>
    public sealed class FallenWaiting
    {
        public const int Max = 50;
        readonly List<KeyValuePair<string, FallenLine>> _lines = new List<KeyValuePair<string, FallenLine>>();
        public int Count => _lines.Count;

        public void Add(string colonyId, FallenLine line)
        {
            if (string.IsNullOrEmpty(colonyId) || line == null) return;
            _lines.Add(new KeyValuePair<string, FallenLine>(colonyId, line));
            // Past Max entries the oldest is dropped, so the list never holds more than 50.
            if (_lines.Count > Max) _lines.RemoveAt(0); // the oldest has waited longest
        }

        /// <summary>This settlement's words, dropped from the waiting list so
        /// the next tick does not take them twice.</summary>
        public IReadOnlyList<FallenLine> Take(string colonyId)
        {
            var mine = _lines.Where(p => p.Key == colonyId).Select(p => p.Value).ToList();
            // Removing them here makes Take one-shot: a second call for the same colony returns an
            // empty list.
            if (mine.Count > 0) _lines.RemoveAll(p => p.Key == colonyId);
            return mine;
        }
    }

    /// <summary>
    /// Who may have a Memorial stone: one per colony.
    /// </summary>
    public static class MemorialRules
    {
        /// <summary>Whether this colony may raise one: it has an id and no
        /// stone is listed for it.</summary>
        public static bool MayRaise(string colonyId, IEnumerable<string> stoneColonies) =>
            !string.IsNullOrEmpty(colonyId) && !(stoneColonies ?? Enumerable.Empty<string>()).Contains(colonyId);
    }
}
