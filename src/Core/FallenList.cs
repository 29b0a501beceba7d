/*
 * Keeps the memorial of a colony's dead as a list of lines. The list can be saved to text, read
 * back, rebuilt from the saga, merged with another copy, paged for display and checked before it
 * is accepted, and its lines can bring a fallen colonist back. Every path that adds a line goes
 * through the same-death test, so each death is held once, a line with an id replaces a bare saga
 * line with the same name and day, and a recorded return is never lost. A line's Record holds the
 * encoded citizen; FallenReturn builds a new colonist from it, and it is cleared once the colonist
 * comes back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// One colonist the colony has lost: who they were, when, what took them, and whether they
    /// have come back since.
    /// </summary>
    public sealed class FallenLine
    {
        /// <summary>A line nobody ever brought back.</summary>
        public const int NotBack = -1;

        /// <summary>The line's id, empty for a line found in the saga.</summary>
        public string Id = "";

        /// <summary>The colonist's name.</summary>
        public string Name = "";

        /// <summary>The trade they died at.</summary>
        public string Job = "";

        /// <summary>The day they died.</summary>
        public int Day;

        /// <summary>What took them.</summary>
        public string Cause = "";

        /// <summary>The cause's argument, empty where the cause stands alone.</summary>
        public string CauseArg = "";

        /// <summary>Their encoded citizen record, empty when none was kept or once they are back.</summary>
        public string Record = "";

        /// <summary>The day they came back, or <see cref="NotBack"/> while they have not.</summary>
        public int BackDay = NotBack;

        /// <summary>True once <see cref="BackDay"/> has a day.</summary>
        public bool Returned { get { return BackDay >= NotBack + 1; } }

        /// <summary>The byname carried with the line, or empty.</summary>
        public string By = "";

        /// <summary>The line's identity: its id, or its name and day for a line without one.</summary>
        public string Key
        {
            get
            {
                // Lines without an id, which is how saga lines are built, are keyed by name and
                // day, so "Asa" dying on day 12 keys as "saga:Asa@12". The invariant culture keeps
                // the digits the same on every machine.
                return !string.IsNullOrEmpty(Id)
                    ? Id
                    : "saga:" + Name + "@" + Day.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A copy of the line, with its record only on request.</summary>
        internal FallenLine Copy(bool withRecord)
        {
            // Record stays empty unless it is asked for, so a copy made for merging or for
            // WordsOnly never carries a citizen record.
            return new FallenLine
            {
                Id = Id,
                Name = Name,
                Job = Job,
                Day = Day,
                Cause = Cause,
                CauseArg = CauseArg,
                Record = withRecord ? Record : "",
                BackDay = BackDay,
                By = By,
            };
        }
    }

    /// <summary>
    /// The saved wall of the fallen: one line per colonist the colony has lost. A colony saved
    /// without a wall fills it from the "died" entries of its saga.
    /// </summary>
    public sealed class FallenList
    {
        /// <summary>The leading token every saved list starts with.</summary>
        private const string Header = "1";

        /// <summary>
        /// Lines stay in the order they were added, and a replacement takes over the slot of the
        /// line it replaces.
        /// </summary>
        private readonly List<FallenLine> _lines = new List<FallenLine>();

        public IReadOnlyList<FallenLine> Lines { get { return _lines; } }

        /// <summary>Record a death. A line that tells a death the wall already holds replaces the
        /// held line only when it is fuller (it has an id, the held one has none), and keeps a
        /// return the held line had. Returns false for a line without a name, and for a death
        /// this wall already holds.</summary>
        public bool Add(FallenLine line)
        {
            if (line == null || string.IsNullOrEmpty(line.Name))
            {
                return false;
            }

            // Only the first matching line is considered. The added line object itself is stored,
            // not a copy, so later changes to that object show on the wall.
            var existing = _lines.FirstOrDefault(l => SameDeath(l, line));
            if (existing == null)
            {
                _lines.Add(line);
                return true;
            }

            // A telling that is not fuller is refused even when it carries a return; only
            // MergeFrom carries returns over from a telling that is not fuller.
            if (!Fuller(line, existing))
            {
                return false;
            }

            if (existing.Returned && !line.Returned)
            {
                // A return already recorded is kept.
                line.BackDay = existing.BackDay;
            }

            // IndexOf finds the held line by reference, and the new line takes its slot, so the
            // wall's order is kept.
            _lines[_lines.IndexOf(existing)] = line;
            return true;
        }

        /// <summary>True once a line with this id is on the wall.</summary>
        public bool Has(string id)
        {
            return !string.IsNullOrEmpty(id) && _lines.Any(l => l.Id == id);
        }

        /// <summary>The saved list if the colony has one, otherwise the fallen found in its
        /// saga.</summary>
        public static FallenList Saved(string fallenText, string sagaText)
        {
            // Empty or missing saved text makes IsSaved false, so the wall is rebuilt from the
            // saga on every call until a saved list exists.
            return !IsSaved(fallenText) ? FromSaga(SagaLog.Decode(sagaText ?? "")) : Decode(fallenText);
        }

        /// <summary>The saved list (or the fallen found in the saga) with <paramref name="line"/>
        /// recorded, as the text to save; null when the wall already holds it.</summary>
        public static string WithDeath(string fallenText, string sagaText, FallenLine line)
        {
            var list = Saved(fallenText, sagaText);
            // A null result tells the caller there is nothing new to save.
            return !list.Add(line) ? null : list.Encode();
        }

        /// <summary>Two lines tell the same death when their keys match, or, when at least one of
        /// them has no id, when their name and day match.</summary>
        private static bool SameDeath(FallenLine a, FallenLine b)
        {
            if (a.Key == b.Key)
            {
                return true;
            }

            // Two different ids are always different deaths, even when name and day match. With an
            // id on one side only, a line with id "c7" for Asa on day 12 and the saga line for Asa
            // on day 12 count as the same death.
            return !string.IsNullOrEmpty(a.Id) && !string.IsNullOrEmpty(b.Id)
                ? false
                : a.Name == b.Name && a.Day == b.Day;
        }

        /// <summary>True when <paramref name="line"/> has an id and <paramref name="than"/> has
        /// none.</summary>
        private static bool Fuller(FallenLine line, FallenLine than)
        {
            return !string.IsNullOrEmpty(line.Id) && string.IsNullOrEmpty(than.Id);
        }

        public string Encode()
        {
            var sb = new StringBuilder();
            // The saved text is the header followed by one line per record, so an empty wall
            // encodes as "1" alone, which IsSaved accepts.
            sb.Append(Header);
            foreach (var line in _lines)
            {
                var fields = new List<KeyValuePair<string, string>>
                {
                    Field("id", line.Id),
                    Field("name", line.Name),
                    Field("job", line.Job),
                    Field("day", RecordCodec.FormatInt(line.Day)),
                    Field("cause", line.Cause),
                    Field("arg", line.CauseArg),
                    Field("back", RecordCodec.FormatInt(line.BackDay)),
                    Field("rec", line.Record),
                };
                if (line.By.Length > 0)
                {
                    fields.Add(Field("by", line.By));
                }

                // Decode splits the text on line breaks, so each record must come out of
                // RecordCodec.Encode as a single line.
                sb.Append('\n').Append(RecordCodec.Encode(fields));
            }

            return sb.ToString();
        }

        /// <summary>True when <paramref name="text"/> is a saved list.</summary>
        public static bool IsSaved(string text)
        {
            // The test is exact: "1" is an empty wall and "1\n..." is a wall with lines. Any other
            // text, including an empty string, counts as not saved.
            return text != null && (text == Header || text.StartsWith(Header + "\n", StringComparison.Ordinal));
        }

        public static FallenList Decode(string text)
        {
            var list = new FallenList();
            if (!IsSaved(text))
            {
                return list;
            }

            foreach (var raw in text.Split('\n').Skip(1))
            {
                var f = RecordCodec.Decode(raw);
                var name = RecordCodec.Get(f, "name");
                // A line lacking a name or an integer day is dropped. The rest pass through Add,
                // so duplicate deaths in the text fold into one line. NotBack is passed to
                // ParseInt as the fallback for the return day.
                if (string.IsNullOrEmpty(name) || !int.TryParse(RecordCodec.Get(f, "day"),
                                                                NumberStyles.Integer, CultureInfo.InvariantCulture, out var day))
                {
                    continue;
                }

                list.Add(new FallenLine
                {
                    Id = RecordCodec.Get(f, "id"),
                    Name = name,
                    Job = RecordCodec.Get(f, "job"),
                    Day = day,
                    Cause = RecordCodec.Get(f, "cause"),
                    CauseArg = RecordCodec.Get(f, "arg"),
                    Record = RecordCodec.Get(f, "rec"),
                    BackDay = RecordCodec.ParseInt(RecordCodec.Get(f, "back"), FallenLine.NotBack),
                    By = RecordCodec.Get(f, "by"),
                });
            }

            return list;
        }

        /// <summary>One line per colonist the colony's saga shows dying.</summary>
        public static FallenList FromSaga(SagaLog saga)
        {
            var list = new FallenList();
            if (saga == null)
            {
                return list;
            }

            // Entries are walked in the reverse of the order Page(0, 60) gives them. Saga lines
            // have no id, so a second "died" entry with the same name and day is refused by Add,
            // and the first one met in this order is kept. Arguments are read by position: the
            // name, then the cause, then the cause's argument.
            foreach (var e in Enumerable.Reverse(saga.Page(0, 60)))
            {
                if (e.Kind != "died" || e.Args.Count == 0)
                {
                    continue;
                }

                list.Add(new FallenLine
                {
                    Name = e.Args[0],
                    Day = e.Day,
                    Cause = e.Args.Count > 1 ? e.Args[1] : "",
                    CauseArg = e.Args.Count > 2 ? e.Args[2] : "",
                });
            }

            return list;
        }

        /// <summary>
        /// Fold in another list's lines: a new death is added, a fuller telling replaces the held
        /// line, and a return is carried over. Returns true when something changed.
        /// </summary>
        public bool MergeFrom(FallenList other)
        {
            // The accumulator starts false, and each step returns either it unchanged or true, so
            // the result is true when any line from the other list changed this one. Lines taken
            // from the other list are always copied without their records.
            return other != null && other._lines.Aggregate(false, (recorded, their) =>
            {
                var ours = _lines.FirstOrDefault(l => SameDeath(l, their));
                if (ours == null)
                {
                    _lines.Add(their.Copy(false));
                    return true;
                }

                // A fuller telling that is itself already back keeps its own return, because the
                // copy carries its BackDay.
                if (Fuller(their, ours))
                {
                    var replaced = their.Copy(false);
                    if (ours.Returned && !replaced.Returned)
                    {
                        // A return already recorded is kept.
                        replaced.BackDay = ours.BackDay;
                    }

                    _lines[_lines.IndexOf(ours)] = replaced;
                    ours = replaced;
                    recorded = true;
                }

                // When the other line is not fuller, a return it carries is still copied onto
                // ours, and the record is cleared just as MarkReturned does.
                if (their.Returned && !ours.Returned)
                {
                    ours.BackDay = their.BackDay;
                    ours.Record = "";
                    recorded = true;
                }

                return recorded;
            });
        }

        /// <summary>A copy of the list with every line's record dropped.</summary>
        public FallenList WordsOnly()
        {
            var list = new FallenList();
            foreach (var line in _lines)
            {
                // Each line is a new object, so changing a line in one list never reaches the
                // other.
                list._lines.Add(line.Copy(false));
            }

            return list;
        }

        /// <summary>The earliest line not yet back that still carries a record and has waited
        /// <paramref name="returnDays"/> days; null when the setting is off, a line came back on
        /// or after today, or the colony is full.</summary>
        public FallenLine NextBack(int today, int returnDays, bool settingOn, int lastBackDay,
                                   int settlers, int cap)
        {
            // The daily and cap gates come first: a return recorded today or later blocks another,
            // and so does a colony at its cap. A colonist who died on day 10 with returnDays 3
            // qualifies from day 13, and a negative returnDays counts as 0. OrderBy is stable, so
            // lines that died on the same day come back in list order.
            return !settingOn || lastBackDay >= today || settlers >= cap
                ? null
                : _lines.Where(l => !l.Returned && !string.IsNullOrEmpty(l.Record) &&
                                    l.Day + Math.Max(0, returnDays) <= today)
                        .OrderBy(l => l.Day)
                        .FirstOrDefault();
        }

        /// <summary>True when some line not yet back still carries a record and died no later
        /// than <paramref name="today"/>.</summary>
        public bool AnyToReturn(int today)
        {
            // Unlike NextBack, this ignores the waiting days, the setting, the daily limit and the
            // cap.
            return _lines.Any(l => !l.Returned && !string.IsNullOrEmpty(l.Record) && l.Day <= today);
        }

        /// <summary>Stamp a line as back and drop its record.
        /// False when the wall holds no line with that key.</summary>
        public bool MarkReturned(string key, int day)
        {
            // A saga line has no id, so it is found by its "saga:Name@Day" key.
            var line = _lines.FirstOrDefault(l => l.Key == key);
            if (line == null)
            {
                return false;
            }

            // Returned is true for any BackDay of 0 or more, so day 0 counts as a return.
            line.BackDay = day;
            line.Record = "";
            return true;
        }

        private static KeyValuePair<string, string> Field(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value ?? "");
        }
    }

    /// <summary>
    /// The return itself: a fresh colonist built from the record of one who fell.
    /// </summary>
    public static class FallenReturn
    {
        /// <summary>
        /// A fresh colonist from the dead one's record: appearance, calling, character, skills,
        /// kills, deeds and byname, with a new id, arriving today in their own gear. Null when
        /// there is no record.
        /// </summary>
        public static CitizenRecord Restore(CitizenRecord dead, string newId, int today)
        {
            if (dead == null)
            {
                return null;
            }

            // The new id, today's arrival and jobless days, and OwnGear set to true are what make
            // this a fresh colonist. Looks, calling, trait, origin, skills, kills and byname carry
            // over unchanged.
            return new CitizenRecord
            {
                Id = newId ?? "",
                Name = dead.Name,
                Model = dead.Model,
                Hair = dead.Hair,
                Beard = dead.Beard,
                Skin = (float[])dead.Skin?.Clone() ?? new[] { 1f, 1f, 1f },
                HairColor = (float[])dead.HairColor?.Clone() ?? new[] { 1f, 1f, 1f },
                Calling = dead.Calling,
                Trait = dead.Trait,
                Origin = dead.Origin,
                Woodcutting = dead.Woodcutting,
                WoodcuttingXp = dead.WoodcuttingXp,
                Farming = dead.Farming,
                FarmingXp = dead.FarmingXp,
                Crafting = dead.Crafting,
                CraftingXp = dead.CraftingXp,
                Fighting = dead.Fighting,
                FightingXp = dead.FightingXp,
                Hauling = dead.Hauling,
                HaulingXp = dead.HaulingXp,
                Cooking = dead.Cooking,
                CookingXp = dead.CookingXp,
                Kills = dead.Kills,
                Arrived = today,
                JoblessSince = today,
                OwnGear = true,
                Deeds = DeedCounts.Decode(dead.Deeds.Encode()),
                Byname = dead.Byname,
                BynameDay = dead.BynameDay,
            };
        }
    }

    /// <summary>One page of a colony's dead.</summary>
    public sealed class MemorialPage
    {
        /// <summary>
        /// Lines defaults to an empty array, so a page built without lines reads as empty rather
        /// than null.
        /// </summary>
        public IReadOnlyList<FallenLine> Lines = new FallenLine[0];
        public int Page;
        public int Pages = 1;
    }

    /// <summary>The paging of the memorial's lines.</summary>
    public static class MemorialText
    {
        /// <summary>How many lines a page holds.</summary>
        public const int PerPage = 20;

        /// <summary>One page of the list, newest (the highest day, then the latest listed) first;
        /// the page number wraps around the page count.</summary>
        public static MemorialPage Page(FallenList list, int page)
        {
            // Pairing each line with its list index lets the index break ties: among lines with
            // the same day, the one added last shows first.
            var lines = (list?.Lines ?? new FallenLine[0])
                .Select((l, i) => new { Line = l, Index = i })
                .OrderByDescending(x => x.Line.Day)
                .ThenByDescending(x => x.Index)
                .Select(x => x.Line)
                .ToList();
            // The page count rounds up and is at least one: 45 lines make 3 pages, and an empty
            // list still has a page 0 with no lines.
            var pages = Math.Max(1, (lines.Count + PerPage - 1) / PerPage);
            // The double modulo handles negative page numbers: with 3 pages, -1 becomes 2 and 3
            // becomes 0.
            var current = (page % pages + pages) % pages;
            return new MemorialPage
            {
                Lines = lines.Skip(current * PerPage).Take(PerPage).ToList(),
                Page = current,
                Pages = pages,
            };
        }
    }

    /// <summary>
    /// The checks a fallen line passes before it is trusted: sizes, the record's owner, and the
    /// byname.
    /// </summary>
    public static class FallenChecks
    {
        /// <summary>An id, name, job, cause or argument beyond this and the line is refused.</summary>
        public const int MaxWord = 64;

        /// <summary>A record beyond this is not carried.</summary>
        public const int MaxRecord = 4096;

        /// <summary>A checked copy of one line, or null when the line is not known dead, lacks an
        /// id or name, has a negative day, or carries an oversize word. The record is kept only
        /// when it belongs to this line and this colony, the return is cleared, and an unknown
        /// byname is dropped.</summary>
        public static FallenLine Checked(FallenLine line, string colonyId, bool knownDead)
        {
            if (line == null || !knownDead || string.IsNullOrEmpty(line.Id) ||
                string.IsNullOrEmpty(line.Name) || line.Day < 0)
            {
                return null;
            }

            // Job, Cause and CauseArg may be null here; they are treated as empty for the length
            // test.
            if (new[] { line.Id, line.Name, line.Job, line.Cause, line.CauseArg }
                .Any(w => (w ?? "").Length > MaxWord))
            {
                return null;
            }

            // The record is kept only when RecordFits passes; otherwise the copy's Record is
            // empty.
            var copy = line.Copy(RecordFits(line, colonyId));
            // Any return on the incoming line is cleared, so a checked line never arrives already
            // marked back.
            copy.BackDay = FallenLine.NotBack;
            if (!Bynames.IsKnown(copy.By))
            {
                copy.By = "";
            }

            return copy;
        }

        private static bool RecordFits(FallenLine line, string colonyId)
        {
            // The size cap is checked before decoding, so an oversize record is never decoded. The
            // cap counts chars, not bytes.
            if (string.IsNullOrEmpty(line.Record) || line.Record.Length > MaxRecord)
            {
                return false;
            }

            var memorial = CitizenRecord.Decode(line.Record);
            // The decoded record must carry the same id and name as the line and must belong to
            // this colony. An empty colonyId matches no record.
            return memorial.Id == line.Id && memorial.Name == line.Name
                && !string.IsNullOrEmpty(colonyId) && memorial.ColonyId == colonyId;
        }
    }
}
