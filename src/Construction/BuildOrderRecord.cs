/*
 * One build order of a site, kept as a single line on the site's ZDO (ConstructionModule.OrderKey):
 * what kind of work it is, the level it works towards, how far it stands (state, pieces done,
 * skipped, taken away, the player's pieces to put back), who holds it and what it waits for.
 * Encode writes it through RecordCodec, Decode reads it back (null for an empty line). Piece
 * indexes are indexes into the site's plan; take-away indexes into its take-away list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The work order of one construction site and how far it has come.
    /// </summary>
    public sealed class BuildOrderRecord
    {
        /// <summary>Seconds a builder's claim holds without being renewed.</summary>
        public const double ClaimSeconds = 60.0;

        /// <summary>A piece that falls this many times is left out.</summary>
        public const int FailuresAtMost = 3;

        /// <summary>A piece that goes missing this many times after being built is no longer put back.</summary>
        public const int RepairsAtMost = 3;

        public OrderKind Kind;
        public BuildState State;
        public int TargetLevel;

        /// <summary>Game time the order was made; it also tells one order from the next.</summary>
        public double Created;

        /// <summary>Pieces of the plan the order puts up.</summary>
        public int Total;

        /// <summary>Pieces of the take-away list the order takes down.</summary>
        public int TakeAwayTotal;

        /// <summary>The height the ground is shaped to; NaN until surveyed.</summary>
        public float Ground = float.NaN;

        /// <summary>Whether pieces that go missing after the order is done are put back (a repair).</summary>
        public bool Watched;

        /// <summary>The builder holding the order ("" when none) and when he last claimed it.</summary>
        public string Builder = "";
        public double ClaimAt;

        /// <summary>What the builder waits for, and why nothing can be done (both "" when nothing).</summary>
        public string Needs = "";
        public string Blocked = "";

        public bool Paused;

        /// <summary>When the order was put first in line; 0 while it keeps its place.</summary>
        public double First;

        /// <summary>Plan indexes put up (or standing already), in the order they were done.</summary>
        public List<int> Done = new List<int>();

        /// <summary>Take-away indexes taken down.</summary>
        public List<int> TakenAway = new List<int>();

        /// <summary>The player's own pieces in the way of an upgrade, to be put back.</summary>
        public List<PutBackRecord> PutBacks = new List<PutBackRecord>();

        private readonly HashSet<int> _skipped = new HashSet<int>();
        private readonly HashSet<int> _kept = new HashSet<int>();
        private readonly Dictionary<int, int> _failures = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _repairs = new Dictionary<int, int>();

        /// <summary>An order that takes a building down: count pieces on its take-away list.</summary>
        public static BuildOrderRecord ForRemove(int takeAway, int level, double now) =>
            new BuildOrderRecord
            {
                Kind = OrderKind.Remove,
                TakeAwayTotal = takeAway,
                TargetLevel = level,
                Created = now,
                Watched = true,
            };

        public int DoneCount => Done.Count;
        public int SkippedCount => _skipped.Count;
        public int TakeAwayLeft => Math.Max(0, TakeAwayTotal - TakenAway.Count);
        public int PutBacksLeft => PutBacks.Count(p => p.Open);

        /// <summary>The stamp answers about this order carry.</summary>
        public long Stamp => BitConverter.DoubleToInt64Bits(Created);

        public bool IsStamped(long stamp) => stamp == Stamp;

        /// <summary>Every piece of the plan is up or left out.</summary>
        public bool BuildHandled
        {
            get
            {
                for (int i = 0; i < Total; i++)
                    if (IsOpen(i)) return false;
                return true;
            }
        }

        /// <summary>Nothing is left: every piece handled, taken down and put back.</summary>
        public bool AllHandled => BuildHandled && TakeAwayLeft == 0 && PutBacksLeft == 0;

        /// <summary>Whether anything has been done about the order beyond what stood already.</summary>
        public bool Changed =>
            Done.Any(i => !_kept.Contains(i)) || TakenAway.Count > 0
            || PutBacks.Any(p => p.State != default(PutBackState));

        public bool IsOpen(int index) =>
            index >= 0 && index < Total && !Done.Contains(index) && !_skipped.Contains(index);

        public bool IsSkipped(int index) => _skipped.Contains(index);

        public bool HasLiveClaim(double now) =>
            Builder.Length > 0 && now - ClaimAt < ClaimSeconds;

        public bool IsClaimedByOther(string builder, double now) =>
            HasLiveClaim(now) && Builder != builder;

        /// <summary>Takes or renews the claim; false while another builder holds it.</summary>
        public bool TryClaim(string builder, double now)
        {
            if (string.IsNullOrEmpty(builder) || IsClaimedByOther(builder, now)) return false;
            Builder = builder;
            ClaimAt = now;
            return true;
        }

        /// <summary>Lets the claim go, if the builder holds it.</summary>
        public void Release(string builder)
        {
            if (Builder.Length == 0 || Builder != builder) return;
            Builder = "";
            ClaimAt = 0;
        }

        /// <summary>Moves the order on: Waiting, Clearing, Shaping, Building. Only forward, and never to Done
        /// (see <see cref="MarkBuilt"/>).</summary>
        public bool Advance(BuildState to)
        {
            if (to == BuildState.Done || Rank(to) <= Rank(State)) return false;
            State = to;
            return true;
        }

        private static int Rank(BuildState state)
        {
            switch (state)
            {
                case BuildState.Waiting: return 0;
                case BuildState.Clearing: return 1;
                case BuildState.Shaping: return 2;
                case BuildState.Building: return 3;
                default: return 4;
            }
        }

        /// <summary>The order is finished; its claim ends.</summary>
        public void MarkBuilt()
        {
            State = BuildState.Done;
            Builder = "";
            ClaimAt = 0;
        }

        public void MarkDone(int index)
        {
            if (index < 0 || Done.Contains(index)) return;
            _skipped.Remove(index);
            Done.Add(index);
        }

        /// <summary>A piece of the new drawing that stands already.</summary>
        public void MarkKept(int index)
        {
            MarkDone(index);
            _kept.Add(index);
        }

        public void MarkSkipped(int index)
        {
            if (index < 0) return;
            Done.Remove(index);
            _skipped.Add(index);
        }

        public void MarkTaken(int index)
        {
            if (index < 0 || index >= TakeAwayTotal || TakenAway.Contains(index)) return;
            TakenAway.Add(index);
        }

        /// <summary>A piece that fell goes back on the list; true when this was its last fall and it is left out.</summary>
        public bool MarkFailed(int index)
        {
            if (index < 0 || index >= Total || _skipped.Contains(index)) return false;
            _failures.TryGetValue(index, out int falls);
            _failures[index] = ++falls;
            Done.Remove(index);
            _kept.Remove(index);
            if (falls < FailuresAtMost) return false;
            _skipped.Add(index);
            return true;
        }

        /// <summary>A piece that was up is gone again: back on the list.</summary>
        public void MarkGone(int index)
        {
            Done.Remove(index);
            _kept.Remove(index);
        }

        /// <summary>A piece taken away with a hammer: left out at once. True when it counted until now.</summary>
        public bool SkipRemoved(int index)
        {
            if (index < 0 || index >= Total || _skipped.Contains(index)) return false;
            Done.Remove(index);
            _kept.Remove(index);
            _skipped.Add(index);
            return true;
        }

        /// <summary>An order not yet watched: what is missing now was missing before, and is left out. Returns
        /// how many pieces were left out.</summary>
        public int TakeBaseline(IEnumerable<int> missing)
        {
            int count = 0;
            foreach (int index in missing)
            {
                if (!Done.Contains(index)) continue;
                MarkSkipped(index);
                count++;
            }
            Watched = true;
            return count;
        }

        /// <summary>A done order whose pieces went missing opens again as a repair. A piece missing too often is
        /// left out instead. True when anything was opened.</summary>
        public bool ReopenForRepair(IEnumerable<int> missing, double now)
        {
            bool reopened = false;
            foreach (int index in missing)
            {
                if (!Done.Contains(index)) continue;
                _repairs.TryGetValue(index, out int times);
                _repairs[index] = ++times;
                if (times > RepairsAtMost)
                {
                    MarkSkipped(index);
                    continue;
                }
                Done.Remove(index);
                _kept.Remove(index);
                reopened = true;
            }
            if (!reopened) return false;
            Kind = OrderKind.Repair;
            State = BuildState.Waiting;
            Created = now;
            Builder = "";
            ClaimAt = 0;
            Needs = "";
            Blocked = "";
            return true;
        }

        /// <summary>A repair finished as it stands: every open piece is left out. Returns how many.</summary>
        public int LeaveAsItIs()
        {
            int count = 0;
            for (int i = 0; i < Total; i++)
            {
                if (!IsOpen(i)) continue;
                _skipped.Add(i);
                count++;
            }
            return count;
        }

        /// <summary>A put-back moves to another state; false when nothing changes.</summary>
        public bool MovePutBack(int index, PutBackState state, string kept)
        {
            if (index < 0 || index >= PutBacks.Count) return false;
            PutBackRecord rec = PutBacks[index];
            if (rec.State == state) return false;
            rec.State = state;
            if (!string.IsNullOrEmpty(kept)) rec.Kept = kept;
            return true;
        }

        /// <summary>A put-back that was not taken away after all is left out; false when it was closed already.</summary>
        public bool LeaveOut(int index)
        {
            if (index < 0 || index >= PutBacks.Count || !PutBacks[index].Open) return false;
            PutBacks[index].State = PutBackState.Skipped;
            return true;
        }

        public string Encode()
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                Field("k", RecordCodec.FormatInt((int)Kind)),
                Field("s", RecordCodec.FormatInt((int)State)),
                Field("lv", RecordCodec.FormatInt(TargetLevel)),
                Field("c", Created.ToString("R", CultureInfo.InvariantCulture)),
                Field("t", RecordCodec.FormatInt(Total)),
                Field("ta", RecordCodec.FormatInt(TakeAwayTotal)),
                Field("g", Ground.ToString("R", CultureInfo.InvariantCulture)),
                Field("w", Watched ? "1" : "0"),
                Field("b", Builder),
                Field("ca", ClaimAt.ToString("R", CultureInfo.InvariantCulture)),
                Field("n", Needs),
                Field("bl", Blocked),
                Field("p", Paused ? "1" : "0"),
                Field("fi", First.ToString("R", CultureInfo.InvariantCulture)),
                Field("d", Ints(Done)),
                Field("sk", Ints(_skipped.OrderBy(i => i))),
                Field("kp", Ints(_kept.OrderBy(i => i))),
                Field("tk", Ints(TakenAway)),
                Field("f", Counts(_failures)),
                Field("r", Counts(_repairs)),
                Field("pb", string.Join("\n", PutBacks.Select(p => p.Encode()))),
            };
            return RecordCodec.Encode(fields);
        }

        /// <summary>Reads an order back; null when the text holds none.</summary>
        public static BuildOrderRecord Decode(string text)
        {
            Dictionary<string, string> fields = RecordCodec.Decode(text ?? "");
            if (!fields.ContainsKey("k")) return null;
            int kind = RecordCodec.ParseInt(RecordCodec.Get(fields, "k"), 0);
            int state = RecordCodec.ParseInt(RecordCodec.Get(fields, "s"), 0);
            var order = new BuildOrderRecord
            {
                Kind = Enum.IsDefined(typeof(OrderKind), kind) ? (OrderKind)kind : default(OrderKind),
                State = Enum.IsDefined(typeof(BuildState), state) ? (BuildState)state : BuildState.Waiting,
                TargetLevel = RecordCodec.ParseInt(RecordCodec.Get(fields, "lv"), 1),
                Created = Double(RecordCodec.Get(fields, "c"), 0),
                Total = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(fields, "t"), 0)),
                TakeAwayTotal = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(fields, "ta"), 0)),
                Ground = float.TryParse(RecordCodec.Get(fields, "g"), NumberStyles.Float, CultureInfo.InvariantCulture, out float g) ? g : float.NaN,
                Watched = RecordCodec.Get(fields, "w") == "1",
                Builder = RecordCodec.Get(fields, "b"),
                ClaimAt = Double(RecordCodec.Get(fields, "ca"), 0),
                Needs = RecordCodec.Get(fields, "n"),
                Blocked = RecordCodec.Get(fields, "bl"),
                Paused = RecordCodec.Get(fields, "p") == "1",
                First = Double(RecordCodec.Get(fields, "fi"), 0),
            };
            order.Done.AddRange(ParseInts(RecordCodec.Get(fields, "d")).Distinct());
            order._skipped.UnionWith(ParseInts(RecordCodec.Get(fields, "sk")));
            order._kept.UnionWith(ParseInts(RecordCodec.Get(fields, "kp")));
            order.TakenAway.AddRange(ParseInts(RecordCodec.Get(fields, "tk")).Distinct());
            ParseCounts(RecordCodec.Get(fields, "f"), order._failures);
            ParseCounts(RecordCodec.Get(fields, "r"), order._repairs);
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

        private static KeyValuePair<string, string> Field(string key, string value) =>
            new KeyValuePair<string, string>(key, value);

        private static string Ints(IEnumerable<int> values) =>
            string.Join(",", values.Select(RecordCodec.FormatInt));

        private static IEnumerable<int> ParseInts(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            foreach (string part in text.Split(','))
            {
                int value = RecordCodec.ParseInt(part, -1);
                if (value >= 0) yield return value;
            }
        }

        private static string Counts(Dictionary<int, int> counts) =>
            string.Join(",", counts.OrderBy(kv => kv.Key).Select(kv => RecordCodec.FormatInt(kv.Key) + ":" + RecordCodec.FormatInt(kv.Value)));

        private static void ParseCounts(string text, Dictionary<int, int> into)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (string part in text.Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon <= 0) continue;
                int key = RecordCodec.ParseInt(part.Substring(0, colon), -1);
                int value = RecordCodec.ParseInt(part.Substring(colon + 1), 0);
                if (key >= 0 && value > 0) into[key] = value;
            }
        }

        private static double Double(string text, double fallback) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
    }
}
