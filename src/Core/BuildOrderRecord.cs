/*
 * A site's work order as it is stored on the site: what kind of work, how far it has come, which
 * pieces of the plan are done, skipped or left to do, which old pieces are taken away, the
 * player's own pieces to put back, and which builder holds it. It is kept as one RecordCodec line;
 * the owner of the site decodes it, changes it and writes it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One site's work order: build, upgrade, repair or take down.</summary>
    public sealed class BuildOrderRecord
    {
        /// <summary>A builder's claim lapses this long after it was last made.</summary>
        public const double ClaimSeconds = 60.0;

        /// <summary>A piece that falls this many times while being built is skipped; a piece that
        /// has to be put back this many times on repairs is left out.</summary>
        public const int FailsToSkip = 3;

        public OrderKind Kind = OrderKind.Build;
        public BuildState State;
        public int TargetLevel;
        /// <summary>Whether repairs watch the order's pieces; an order without it takes a
        /// baseline first.</summary>
        public bool Watched;
        /// <summary>When the order was made, in game seconds; it also stamps the order.</summary>
        public double Created;
        /// <summary>When the order was put first in the queue; 0 when it has its own place.</summary>
        public double First;
        public bool Paused;
        /// <summary>How many pieces the plan has.</summary>
        public int Total;
        /// <summary>How many old pieces are to be taken away.</summary>
        public int TakeAwayTotal;
        /// <summary>The height the ground is levelled to; NaN until it is known.</summary>
        public float Ground = float.NaN;
        /// <summary>What the site waits for, as the builders said it ("" for nothing).</summary>
        public string Needs = "";
        /// <summary>What blocks the site, as the builders said it ("" for nothing).</summary>
        public string Blocked = "";
        /// <summary>The builder holding the order, "" for none.</summary>
        public string Builder = "";
        /// <summary>When <see cref="Builder"/> last claimed the order.</summary>
        public double ClaimedAt;
        /// <summary>The player's own pieces to set back once the work is done.</summary>
        public List<PutBackRecord> PutBacks = new List<PutBackRecord>();

        private readonly SortedSet<int> _done = new SortedSet<int>();
        private readonly SortedSet<int> _skipped = new SortedSet<int>();
        private readonly SortedSet<int> _kept = new SortedSet<int>();
        private readonly SortedSet<int> _takenAway = new SortedSet<int>();
        private readonly Dictionary<int, int> _failures = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _reopened = new Dictionary<int, int>();

        /// <summary>The plan's pieces that stand: built, or kept from before.</summary>
        public IReadOnlyCollection<int> Done => _done;
        /// <summary>The old pieces already taken away.</summary>
        public IReadOnlyCollection<int> TakenAway => _takenAway;

        public int DoneCount => _done.Count;
        public int SkippedCount => _skipped.Count;
        public int TakeAwayLeft => Math.Max(0, TakeAwayTotal - _takenAway.Count);
        /// <summary>The own pieces still to be put back.</summary>
        public int PutBacksLeft => PutBacks.Count(p => p != null && p.Open);

        /// <summary>Every piece of the plan is done or skipped.</summary>
        public bool BuildHandled => _done.Count + _skipped.Count >= Total;
        /// <summary>Nothing is left to build, take away or put back.</summary>
        public bool AllHandled => BuildHandled && TakeAwayLeft == 0 && PutBacksLeft == 0;

        /// <summary>Whether the work has changed anything yet: a piece built, an old one taken away,
        /// an own piece moved or one left out.</summary>
        public bool Changed => _done.Any(i => !_kept.Contains(i)) || _takenAway.Count > 0 || _skipped.Count > 0
            || PutBacks.Any(p => p != null && p.State != PutBackState.NotTaken);

        /// <summary>The order's stamp: reports carry it, so one made for an earlier order is
        /// known.</summary>
        public long Stamp => (long)Math.Round(Created * 1000.0);

        public bool IsStamped(long stamp) => stamp == Stamp;

        /// <summary>A take-down order for <paramref name="count"/> standing pieces.</summary>
        public static BuildOrderRecord ForRemove(int count, int targetLevel, double now)
        {
            return new BuildOrderRecord
            {
                Kind = OrderKind.Remove,
                TargetLevel = targetLevel,
                TakeAwayTotal = Math.Max(0, count),
                Created = now,
                Watched = true,
            };
        }

        public bool IsOpen(int index) => index >= 0 && index < Total && !_done.Contains(index) && !_skipped.Contains(index);

        public bool IsSkipped(int index) => _skipped.Contains(index);

        public void MarkDone(int index)
        {
            if (index < 0 || index >= Total) return;
            _done.Add(index);
            _skipped.Remove(index);
        }

        /// <summary>A piece of the new level that already stands: it needs no visit.</summary>
        public void MarkKept(int index)
        {
            if (index < 0 || index >= Total) return;
            _kept.Add(index);
            MarkDone(index);
        }

        public void MarkSkipped(int index)
        {
            if (IsOpen(index)) _skipped.Add(index);
        }

        /// <summary>A piece fell as it was built; true when that made it skipped.</summary>
        public bool MarkFailed(int index)
        {
            if (!IsOpen(index)) return false;
            _failures.TryGetValue(index, out int fell);
            _failures[index] = ++fell;
            if (fell < FailsToSkip) return false;
            _skipped.Add(index);
            return true;
        }

        /// <summary>A built piece is gone again: it is to be built once more.</summary>
        public void MarkGone(int index)
        {
            _done.Remove(index);
            _kept.Remove(index);
        }

        /// <summary>A piece was hammered away by a player: it leaves the count. True when it
        /// counted before.</summary>
        public bool SkipRemoved(int index)
        {
            if (index < 0 || index >= Total || _skipped.Contains(index)) return false;
            _done.Remove(index);
            _kept.Remove(index);
            _skipped.Add(index);
            return true;
        }

        public void MarkTaken(int index)
        {
            if (index >= 0 && index < TakeAwayTotal) _takenAway.Add(index);
        }

        /// <summary>The order is finished; no builder holds it any more.</summary>
        public void MarkBuilt()
        {
            State = BuildState.Done;
            Builder = "";
            ClaimedAt = 0;
        }

        /// <summary>Moves the order on to a later stage (waiting, clearing, shaping, building);
        /// false when it is there already or further. Done comes only from <see cref="MarkBuilt"/>.</summary>
        public bool Advance(BuildState state)
        {
            if (state == BuildState.Done || Rank(state) <= Rank(State)) return false;
            State = state;
            return true;
        }

        private static int Rank(BuildState state)
        {
            switch (state)
            {
                case BuildState.Clearing: return 1;
                case BuildState.Shaping: return 2;
                case BuildState.Building: return 3;
                case BuildState.Done: return 4;
                default: return 0;
            }
        }

        /// <summary>Takes the order for a builder: free, lapsed or already his. False when another
        /// builder holds it.</summary>
        public bool TryClaim(string builder, double now)
        {
            if (string.IsNullOrEmpty(builder) || IsClaimedByOther(builder, now)) return false;
            Builder = builder;
            ClaimedAt = now;
            return true;
        }

        public void Release(string builder)
        {
            if (string.IsNullOrEmpty(builder) || builder != Builder) return;
            Builder = "";
            ClaimedAt = 0;
        }

        public bool HasLiveClaim(double now) => Builder.Length > 0 && now - ClaimedAt <= ClaimSeconds;

        public bool IsClaimedByOther(string me, double now) => HasLiveClaim(now) && Builder != me;

        /// <summary>A repair is finished as it stands: every open piece is left out. Returns how many.</summary>
        public int LeaveAsItIs()
        {
            int left = 0;
            for (int i = 0; i < Total; i++)
            {
                if (!IsOpen(i)) continue;
                _skipped.Add(i);
                left++;
            }
            return left;
        }

        /// <summary>Starts watching the order for repairs: the pieces already missing are left out.
        /// Returns how many.</summary>
        public int TakeBaseline(IEnumerable<int> missing)
        {
            int left = 0;
            foreach (int i in missing ?? Enumerable.Empty<int>())
            {
                if (!_done.Remove(i)) continue;
                _kept.Remove(i);
                _skipped.Add(i);
                left++;
            }
            Watched = true;
            return left;
        }

        /// <summary>Opens a finished order again as a repair of its missing pieces. A piece that had
        /// to be put back <see cref="FailsToSkip"/> times is left out instead. False when no piece
        /// reopens.</summary>
        public bool ReopenForRepair(IEnumerable<int> missing, double now)
        {
            bool reopened = false;
            foreach (int i in missing ?? Enumerable.Empty<int>())
            {
                if (!_done.Contains(i)) continue;
                _done.Remove(i);
                _kept.Remove(i);
                _reopened.TryGetValue(i, out int times);
                _reopened[i] = ++times;
                if (times > FailsToSkip)
                {
                    _skipped.Add(i);
                    continue;
                }
                _failures.Remove(i);
                reopened = true;
            }
            if (!reopened) return false;
            Kind = OrderKind.Repair;
            State = BuildState.Waiting;
            Created = now;
            First = 0;
            Paused = false;
            Needs = "";
            Blocked = "";
            Builder = "";
            ClaimedAt = 0;
            return true;
        }

        /// <summary>An own piece is left where it is, not put back. False when it is not open.</summary>
        public bool LeaveOut(int index)
        {
            if (index < 0 || index >= PutBacks.Count || PutBacks[index] == null || !PutBacks[index].Open) return false;
            PutBacks[index].State = PutBackState.Skipped;
            return true;
        }

        /// <summary>An own piece moved on: taken down, put back or given up. False when it is not
        /// open or stays as it was.</summary>
        public bool MovePutBack(int index, PutBackState state, string kept)
        {
            if (index < 0 || index >= PutBacks.Count) return false;
            PutBackRecord rec = PutBacks[index];
            if (rec == null || !rec.Open || rec.State == state) return false;
            rec.State = state;
            if (!string.IsNullOrEmpty(kept)) rec.Kept = kept;
            return true;
        }

        public string Encode()
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                Field("k", RecordCodec.FormatInt((int)Kind)),
                Field("s", RecordCodec.FormatInt((int)State)),
                Field("lv", RecordCodec.FormatInt(TargetLevel)),
                Field("w", Watched ? "1" : "0"),
                Field("c", Created.ToString("R", CultureInfo.InvariantCulture)),
                Field("f", First.ToString("R", CultureInfo.InvariantCulture)),
                Field("p", Paused ? "1" : "0"),
                Field("n", RecordCodec.FormatInt(Total)),
                Field("t", RecordCodec.FormatInt(TakeAwayTotal)),
                Field("g", float.IsNaN(Ground) ? "" : Ground.ToString("R", CultureInfo.InvariantCulture)),
                Field("needs", Needs),
                Field("blocked", Blocked),
                Field("b", Builder),
                Field("ba", ClaimedAt.ToString("R", CultureInfo.InvariantCulture)),
                Field("done", Ints(_done)),
                Field("skip", Ints(_skipped)),
                Field("kept", Ints(_kept)),
                Field("taken", Ints(_takenAway)),
                Field("fail", Counts(_failures)),
                Field("again", Counts(_reopened)),
                Field("pb", string.Join("\n", PutBacks.Where(p => p != null).Select(p => p.Encode()))),
            };
            return RecordCodec.Encode(fields);
        }

        /// <summary>Reads an order back; null for no text or no kind.</summary>
        public static BuildOrderRecord Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Dictionary<string, string> fields = RecordCodec.Decode(text);
            int kind = RecordCodec.ParseInt(RecordCodec.Get(fields, "k"), -1);
            if (!Enum.IsDefined(typeof(OrderKind), kind)) return null;
            int state = RecordCodec.ParseInt(RecordCodec.Get(fields, "s"), 0);
            var order = new BuildOrderRecord
            {
                Kind = (OrderKind)kind,
                State = Enum.IsDefined(typeof(BuildState), state) ? (BuildState)state : default(BuildState),
                TargetLevel = RecordCodec.ParseInt(RecordCodec.Get(fields, "lv"), 0),
                Watched = RecordCodec.Get(fields, "w") == "1",
                Created = Double(RecordCodec.Get(fields, "c"), 0),
                First = Double(RecordCodec.Get(fields, "f"), 0),
                Paused = RecordCodec.Get(fields, "p") == "1",
                Total = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(fields, "n"), 0)),
                TakeAwayTotal = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(fields, "t"), 0)),
                Ground = RecordCodec.TryParseFinite(RecordCodec.Get(fields, "g"), out float ground) ? ground : float.NaN,
                Needs = RecordCodec.Get(fields, "needs"),
                Blocked = RecordCodec.Get(fields, "blocked"),
                Builder = RecordCodec.Get(fields, "b"),
                ClaimedAt = Double(RecordCodec.Get(fields, "ba"), 0),
            };
            ReadInts(RecordCodec.Get(fields, "done"), order._done);
            ReadInts(RecordCodec.Get(fields, "skip"), order._skipped);
            ReadInts(RecordCodec.Get(fields, "kept"), order._kept);
            ReadInts(RecordCodec.Get(fields, "taken"), order._takenAway);
            ReadCounts(RecordCodec.Get(fields, "fail"), order._failures);
            ReadCounts(RecordCodec.Get(fields, "again"), order._reopened);
            string putBacks = RecordCodec.Get(fields, "pb");
            if (putBacks.Length > 0)
            {
                foreach (string line in putBacks.Split('\n'))
                {
                    PutBackRecord rec = PutBackRecord.Decode(line);
                    if (rec != null) order.PutBacks.Add(rec);
                }
            }
            return order;
        }

        private static KeyValuePair<string, string> Field(string key, string value) => new KeyValuePair<string, string>(key, value);

        private static string Ints(IEnumerable<int> values) => string.Join(",", values.Select(RecordCodec.FormatInt));

        private static string Counts(Dictionary<int, int> counts)
            => string.Join(",", counts.OrderBy(c => c.Key).Select(c => RecordCodec.FormatInt(c.Key) + ":" + RecordCodec.FormatInt(c.Value)));

        private static void ReadInts(string text, SortedSet<int> into)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (string part in text.Split(','))
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0) into.Add(i);
        }

        private static void ReadCounts(string text, Dictionary<int, int> into)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (string part in text.Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                    && int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && i >= 0)
                    into[i] = n;
            }
        }

        private static double Double(string text, double fallback)
            => RecordCodec.TryParseFinite(text, out double value) ? value : fallback;
    }
}
