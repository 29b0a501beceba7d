/*
 * Queues tip keys and decides which one may be said next. Offer adds a key once and stamps it with
 * an ever-increasing order. Ordered sorts held keys by group, then by that order, and Next removes
 * and returns the first key Why lets through. Lapse drops keys held too long, and NewWaits reports
 * each key's waiting reason only when it changes. The static rules classify keys and situations,
 * and the caller supplies every time value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class HuginPace
    {
        /// <summary>
        /// Why holds a key while fewer than this many seconds have passed since the last line was
        /// said, unless SkipsPause is true for that key.
        /// </summary>
        public const double PauseSeconds = 120;
        /// <summary>
        /// Lapse drops a held key once it has been held this long.
        /// </summary>
        public const double LapseSeconds = 600;
        public HuginPace() { }

        public static TipGroup GroupOf(string key)
        {
            // The checks run in order and the first match wins; any key that matches none is
            // Explain.
            if (key == "vc_tip_colony") return TipGroup.Colony;
            if (IsStep(key)) return TipGroup.NextStep;
            if (key == "vc_tip_needs" || key == "vc_tip_builder" || key == "vc_tip_hunger"
                || key == "vc_tip_death" || key == "vc_tip_knocked" || GearWords.Repeats(key)) return TipGroup.ActNow;
            return TipGroup.Explain;
        }

        public static bool SkipsPause(string key)
        {
            return key == "vc_tip_colony" || key == "vc_tip_stock" || key == "vc_tip_kitchen";
        }

        public static bool Lapses(string key)
        {
            return !IsStep(key) && key != "vc_tip_colony" && key != "vc_tip_builder"
                && key != "vc_tip_storehouse" && key != "vc_tip_meadhall";
        }

        public static bool Sayable(string key, PaceSituation now)
        {
            // A situation that has a place the player is not near refuses every key.
            if (now.HasPlace && !now.NearPlace) return false;
            if (IsStep(key) && !now.InColony) return false;
            if (key == "vc_tip_night" && !now.Night) return false;
            return !Stale(key, now);
        }

        public static bool Stale(string key, PaceSituation now)
        {
            return key == "vc_tip_builder" && now.ColonyHasBuilderHut;
        }

        private static bool IsStep(string key)
        {
            return key != null && key.StartsWith("vc_step_", StringComparison.Ordinal);
        }

        public bool Offer(string key, double now)
        {
            // A key already held is refused, so each key sits in the queue at most once.
            if (string.IsNullOrEmpty(key) || Holds(key)) return false;
            // _offers grows with every accepted offer, so Order strictly increases and breaks ties
            // within a group.
            _held.Add(new Line { Key = key, Group = GroupOf(key), OfferedAt = now, Order = _offers++ });
            return true;
        }

        public bool Holds(string key) { return _held.Any(l => l.Key == key); }

        public bool Remove(string key)
        {
            return _held.RemoveAll(l => l.Key == key) > 0;
        }

        public int Clear()
        {
            int n = _held.Count;
            _held.Clear();
            return n;
        }

        /// <summary>
        /// The keys are copied into a list, so a caller may keep the snapshot while the queue
        /// changes.
        /// </summary>
        public IEnumerable<string> Held { get { return Ordered().Select(l => l.Key).ToList(); } }

        private IEnumerable<Line> Ordered()
        {
            // Groups sort by their enum integer value, so lower-valued groups are said first.
            return _held.OrderBy(l => (int)l.Group).ThenBy(l => l.Order);
        }

        public List<string> Lapse(double now, bool hintsOn = true)
        {
            // A line stamped after now, as when the clock has gone back, is pulled to now so that
            // its age can grow again.
            foreach (Line line in _held) if (line.OfferedAt > now) line.OfferedAt = now;
            // With hints off every held line may lapse; with hints on only keys where Lapses is
            // true. Example: a line offered at 100 is gone at 700.
            List<Line> gone = _held.Where(l => (!hintsOn || Lapses(l.Key)) && now - l.OfferedAt >= LapseSeconds).ToList();
            foreach (Line line in gone) _held.Remove(line);
            return gone.Select(l => l.Key).ToList();
        }

        public string Next(double now, bool ourLineWithHugin, double lastSaidAt, Predicate<string> ready = null)
        {
            if (ourLineWithHugin) return null;
            foreach (Line line in Ordered())
            {
                // ourLineWithHugin is already known to be false at this point, so false is passed
                // on.
                if (Why(line.Key, now, false, lastSaidAt, ready) != PaceWait.None) continue;
                _held.Remove(line);
                return line.Key;
            }
            return null;
        }

        private static PaceWait Why(string key, double now, bool ourLineWithHugin, double lastSaidAt, Predicate<string> ready)
        {
            if (ourLineWithHugin) return PaceWait.OurLineWithHugin;
            if (ready != null && !ready(key)) return PaceWait.PlayerAway;
            // A last-said time later than now imposes no pause. Example: said at 50 and now 100
            // gives 50 < 120, so the key waits.
            if (!SkipsPause(key) && lastSaidAt <= now && now - lastSaidAt < PauseSeconds) return PaceWait.Pause;
            return PaceWait.None;
        }

        public IEnumerable<KeyValuePair<string, PaceWait>> NewWaits(double now, bool ourLineWithHugin, double lastSaidAt, Predicate<string> ready)
        {
            List<KeyValuePair<string, PaceWait>> told = new List<KeyValuePair<string, PaceWait>>();
            foreach (Line line in Ordered())
            {
                PaceWait why = Why(line.Key, now, ourLineWithHugin, lastSaidAt, ready);
                // A reason is reported once. When a line returns to None, Told keeps its old
                // value, so a later return to that same reason is not reported again.
                if (why == PaceWait.None || why == line.Told) continue;
                line.Told = why;
                told.Add(new KeyValuePair<string, PaceWait>(line.Key, why));
            }
            return told;
        }

        /// <summary>
        /// Line is a class, so Lapse and NewWaits edit the held entry in place.
        /// </summary>
        private sealed class Line
        {
            public string Key;
            public TipGroup Group;
            public double OfferedAt;
            public long Order;
            public PaceWait Told;
        }

        private readonly List<Line> _held = new List<Line>();
        private long _offers;
    }
}
