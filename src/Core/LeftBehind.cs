/*
 * Rules for bodies whose colony no longer stands at any camp: whether they are left behind, which
 * player owns them, which of that player's camps they head for and when, how long the walk takes,
 * and where on the camp's edge they end up. The values fit together. LostAt gives the loss time
 * that Plan compares founding times with. SetOut stores an arrival time that OnTheWay, TimeUp and
 * MinutesLeft read, and Reached or MovedToEdge sets it back to NotOnTheWay (-1). Records are
 * changed in place; everything else only computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Common after their camp moved, and losing the hall.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One rule for both: a colony's members come to the camp of the player who owns
    /// them, walking from the edge of their old place toward the camp chosen for them.
    /// </para>
    /// <para>
    /// Pure. Nothing here touches the game.
    /// </para>
    /// </remarks>
    public static class LeftBehind
    {
        /// <summary>Metres a person walks each second.</summary>
        public const double Pace = 2.0;

        /// <summary>The shortest walk, in seconds.</summary>
        public const double MinTravelSeconds = 60;

        /// <summary>How near the camp a body counts as having arrived.</summary>
        public const float ArrivedMetres = 35f;

        /// <summary>How far from every player a spot has to be to count as unseen, metres.</summary>
        public const float SightMetres = 60f;

        public const float WatchSeconds = 60f;

        /// <summary>Not on the way (at the new camp, or no colony at all).</summary>
        public const double NotOnTheWay = -1;

        /// <summary>
        /// SetOut writes this status while a body walks, and MovedToEdge replaces it with the
        /// arriving status.
        /// </summary>
        public const string OnTheWayStatus = "$vc_status_on_way";

        /// <summary>How far from a building a body is counted as being near it.</summary>
        public const float NearbyBuildingMetres = 100f;

        /// <summary>A colony that has never sent anyone.</summary>
        public const double NeverSent = double.NegativeInfinity;

        /// <summary>How long a colony waits between sending someone again.</summary>
        public const double ResendSeconds = 300;

        /// <summary>
        /// What a body that followed its camp is announced with, in the player's own
        /// words and so translated per player.
        /// </summary>
        public const string FromOldCampWords = "$vc_from_old_camp";

        /// <summary>True when there is no colony, no camps, or no camp holds the colony.</summary>
        public static bool IsLeftBehind(string colonyId, IEnumerable<CampFacts> camps)
        {
            // A colony id counts as held only by an exact, case-sensitive match. Null entries in
            // the camp list are passed over.
            return string.IsNullOrEmpty(colonyId)
                   || camps == null
                   || !camps.Any(c => c != null && c.ColonyId == colonyId);
        }

        /// <summary>
        /// The player a body of mine is owned by: what the record says, else what any one
        /// of their huts says, else the nearby builder, else the only player this world
        /// has ever had.
        /// </summary>
        public static long OwnerOf(long recordOwner, IEnumerable<long> hutOwners,
            long nearbyBuilder, IEnumerable<long> allBuilders)
        {
            // Zero means unknown at every step, so each source is consulted only when the ones
            // before it gave nothing. The first non-zero hut owner wins even if the huts disagree.
            if (recordOwner != 0) return recordOwner;
            long hut = (hutOwners ?? Enumerable.Empty<long>()).FirstOrDefault(o => o != 0);
            if (hut != 0) return hut;
            if (nearbyBuilder != 0) return nearbyBuilder;
            // The last fallback names a player only when exactly one distinct non-zero builder is
            // known. Builders 7, 7 and 9 give 0, while builders 7 and 7 give 7.
            List<long> known = (allBuilders ?? Enumerable.Empty<long>()).Where(b => b != 0).Distinct().ToList();
            return known.Count == 1 ? known[0] : 0;
        }

        /// <summary>
        /// True when nothing has ever been sent, or the wait between sendings has passed.
        /// </summary>
        public static bool SendAgain(double lastSentAt, double now)
        {
            // Negative infinity is NeverSent. Otherwise a sending at 100 allows the next at 400 or
            // later.
            return double.IsNegativeInfinity(lastSentAt) || now - lastSentAt >= ResendSeconds;
        }

        /// <summary>
        /// Like <see cref="ArrivalSpot"/>, but out of the players' sight: when that spot is
        /// nearer a player than <see cref="SightMetres"/>, the dry ring point farthest from
        /// any player among those far enough away, or null when there is none.
        /// </summary>
        public static GroundPoint? UnseenArrivalSpot(GroundPoint from, GroundPoint camp,
            Func<GroundPoint, bool> dry, Func<GroundPoint, float> nearestPlayer, float radius = 35f, int steps = 16)
        {
            // The sight test starts from the spot ArrivalSpot would pick, so with no dry ring
            // point there is no answer at all.
            GroundPoint? spot = ArrivalSpot(from, camp, dry, radius, steps);
            if (!spot.HasValue) return null;
            // Without a way to measure players, the first choice is kept as it is.
            if (nearestPlayer == null || nearestPlayer(spot.Value) >= SightMetres) return spot;
            GroundPoint? best = null;
            float bestDistance = 0f;
            // Unlike ArrivalSpot, this walks the whole ring from bearing 0 rather than from the
            // side the body came from. It keeps the dry point whose nearest player is farthest, as
            // long as that is at least SightMetres away; on a tie the earlier point stays.
            for (int i = 0; i < steps; i++)
            {
                double b = 2 * Math.PI * i / steps;
                var p = new GroundPoint(camp.X + (float)(Math.Cos(b) * radius),
                                        camp.Z + (float)(Math.Sin(b) * radius));
                if (dry != null && !dry(p)) continue;
                float distance = nearestPlayer(p);
                if (distance >= SightMetres && distance > bestDistance)
                {
                    best = p;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Marks a body as having been put at the edge of its new camp.</summary>
        public static void MovedToEdge(CitizenRecord r)
        {
            if (r == null) return;
            // The arrival time is cleared first, so the body no longer counts as on the way while
            // it is flagged as arriving from an old camp. ArrivingWords reads that flag.
            Reached(r);
            r.Arriving = true;
            r.FromOldCamp = true;
            r.Status = "$vc_status_arriving";
        }

        /// <summary>What a body's arrival is announced with.</summary>
        public static string ArrivingWords(CitizenRecord r)
        {
            // A body that followed its camp always gets the shared FromOldCampWords key. Other
            // bodies are announced with their Origin, or with empty text for a null record or
            // origin.
            if (r != null && r.FromOldCamp) return FromOldCampWords;
            return r?.Origin ?? "";
        }

        /// <summary>
        /// When a body owned by this player sets out, and for which of the player's founded
        /// camps: one founded after the colony was lost, else, once the grace has run out
        /// (or there is no colony), the nearest.
        /// </summary>
        public static SetOutPlan Plan(long owner, GroundPoint from, IReadOnlyList<CampFacts> camps, bool hasColony,
            double lostAt, double now, int graceDays, double daySeconds = 1800)
        {
            // The outcomes are checked in order: no owner, then no founded camp of the owner's,
            // then a camp founded since the loss, then the grace wait, then the nearest camp.
            if (owner == 0) return new SetOutPlan(SetOutWhen.NoOwner, -1);
            var mine = new List<int>();
            // Only indices are collected, so the returned Camp points into the caller's list
            // unchanged. Unfounded camps and other builders' camps are skipped.
            for (int i = 0; camps != null && i < camps.Count; i++)
                if (camps[i] != null && camps[i].Founded && camps[i].Builder == owner)
                    mine.Add(i);
            if (mine.Count == 0) return new SetOutPlan(SetOutWhen.NoCamp, -1);
            if (hasColony)
            {
                // When ColonyGrace.IsLost does not accept lostAt as a loss time, the loss is
                // counted from now. Only camps founded later can then win outright, and the grace
                // starts now.
                if (!ColonyGrace.IsLost(lostAt)) lostAt = now;
                int newest = -1;
                foreach (int i in mine)
                    if (camps[i].FoundedAt > lostAt && (newest < 0 || camps[i].FoundedAt > camps[newest].FoundedAt))
                        newest = i;
                if (newest >= 0) return new SetOutPlan(SetOutWhen.Now, newest);
                // Until ColonyGrace.Expired reports the grace over, the answer is to wait. After
                // that the nearest camp is taken, as it is at once for a body with no colony.
                if (!ColonyGrace.Expired(lostAt, now, graceDays, daySeconds))
                    return new SetOutPlan(SetOutWhen.WaitGrace, -1);
            }
            // The nearest camp is found by ColonyRules.Distance from the body's spot; on a tie the
            // earlier camp in the list stays.
            int nearest = mine[0];
            foreach (int i in mine)
                if (ColonyRules.Distance(camps[i].At, from) < ColonyRules.Distance(camps[nearest].At, from))
                    nearest = i;
            return new SetOutPlan(SetOutWhen.Now, nearest);
        }

        /// <summary>The camps, with the one at <paramref name="index"/> marked as founded now.</summary>
        public static List<CampFacts> AsFounded(IReadOnlyList<CampFacts> camps, int index, double now)
        {
            // A new list is built and the given one is left as it was. Only the entry at index is
            // replaced, with a founded copy stamped now, so an index outside the list changes
            // nothing.
            var result = new List<CampFacts>();
            for (int i = 0; camps != null && i < camps.Count; i++)
            {
                CampFacts c = camps[i];
                result.Add(i == index && c != null ? new CampFacts(c.ColonyId, c.Builder, c.At, true, now) : c);
            }
            return result;
        }

        /// <summary>
        /// When the colony was lost: when it was last seen standing, if that is known, else
        /// the earliest of what the record and the huts say, and never later than now.
        /// </summary>
        public static double LostAt(double recordLostAt, double hutsLostAt, double lastSeenStanding, double now)
        {
            // A known last-seen time overrides the record and the huts. Every result is capped at
            // now, so a time in the future reads as now.
            if (ColonyGrace.IsLost(lastSeenStanding)) return Math.Min(now, lastSeenStanding);
            // Starting from now means that when neither the record nor the huts know a loss time,
            // the loss is now. A record of 500 and huts of 300 at now 800 give 300.
            double at = now;
            if (ColonyGrace.IsLost(recordLostAt)) at = Math.Min(at, recordLostAt);
            if (ColonyGrace.IsLost(hutsLostAt)) at = Math.Min(at, hutsLostAt);
            return at;
        }

        /// <summary>Takes out of the load what may not go through a portal, and returns it.</summary>
        public static CarryLoad StaysBehind(CarryLoad load, Func<string, bool> throughPortal)
        {
            // What stays behind is removed from the load itself, so afterwards the load holds only
            // what may pass a portal and the returned load holds the rest. A missing load or test
            // leaves everything where it is.
            var behind = new CarryLoad();
            if (load == null || throughPortal == null) return behind;
            foreach (string item in load.ItemNames)
                if (!throughPortal(item))
                    behind.Add(item, load.Remove(item, load.Count(item)));
            return behind;
        }

        /// <summary>How long a walk of this distance takes: at least a minute, at most a day.</summary>
        public static double TravelSeconds(double distance, double daySeconds = 1800)
        {
            // Bad or negative distances are treated as zero and so give the minimum.
            if (double.IsNaN(distance) || double.IsInfinity(distance) || distance < 0) distance = 0;
            // Walking time is distance over Pace, held between a minute and a day, and the day
            // itself is never taken as less than a minute. With the default day, 500 m gives 250
            // s, 10 m gives 60 s, and 5000 m gives 1800 s.
            return Math.Max(MinTravelSeconds, Math.Min(Math.Max(MinTravelSeconds, daySeconds), distance / Pace));
        }

        /// <summary>True while a body is on the way.</summary>
        public static bool OnTheWay(double arrives)
        {
            // Any arrival time of zero or more counts, so NotOnTheWay (-1) is the only way to say
            // a body is not walking.
            return arrives >= 0;
        }

        /// <summary>True once a body on the way is due.</summary>
        public static bool TimeUp(double arrives, double now)
        {
            return OnTheWay(arrives) && now >= arrives;
        }

        /// <summary>Whole minutes left until arrival, never fewer than one.</summary>
        public static int MinutesLeft(double arrives, double now)
        {
            // The time is rounded up, so part of a minute shows as a whole one. 61 s left reads 2,
            // and an overdue arrival still reads 1.
            return Math.Max(1, (int)Math.Ceiling((arrives - now) / 60.0));
        }

        /// <summary>True when a body is near enough the camp to have arrived.</summary>
        public static bool Arrived(float distanceToCamp)
        {
            // The test is inclusive, so a body exactly ArrivedMetres out has arrived.
            return distanceToCamp <= ArrivedMetres;
        }

        /// <summary>
        /// Where a body should be standing when its walk is done: the side of the camp it
        /// came from, out on the ring around the camp rather than at its middle.
        /// </summary>
        /// <remarks>
        /// Null when the ring has nothing dry on it.
        /// </remarks>
        public static GroundPoint? ArrivalSpot(GroundPoint from, GroundPoint camp,
            Func<GroundPoint, bool> dry, float radius = 35f, int steps = 16)
        {
            // The bearing points from the camp toward where the body came from. When the two are
            // within a centimetre of each other, it defaults to 0, the +X side.
            double dx = from.X - camp.X, dz = from.Z - camp.Z;
            double bearing = dx * dx + dz * dz > 0.0001 ? Math.Atan2(dz, dx) : 0;
            double step = 2 * Math.PI / Math.Max(1, steps);
            // Points are tried on alternate sides of that bearing, widening by one step each
            // round. With 16 steps the order is 0, +1, -1, +2, -2 and so on up to 8, where the
            // opposite point is tried once. The first dry point is returned, and a null test
            // accepts the first point tried.
            for (int i = 0; i <= steps / 2; i++)
                foreach (int side in i == 0 || i * 2 == steps ? new[] { 1 } : new[] { 1, -1 })
                {
                    double b = bearing + side * i * step;
                    var p = new GroundPoint(camp.X + (float)(Math.Cos(b) * radius),
                                            camp.Z + (float)(Math.Sin(b) * radius));
                    if (dry == null || dry(p)) return p;
                }
            return null;
        }

        /// <summary>
        /// Puts a body on the way toward the camp it chose, and keeps everything else about it.
        /// </summary>
        public static void SetOut(CitizenRecord r, string colonyId, float[] campPos, double arrives, long owner, int today)
        {
            if (r == null) return;
            // IsEmployed is read before ClearColony, so having work before setting out still
            // counts after the record is wiped.
            bool wasEmployed = r.IsEmployed;
            r.ClearColony();
            r.ColonyId = colonyId ?? "";
            // The camp position is copied and kept only when it has exactly three numbers;
            // anything else stores null.
            r.ColonyPos = campPos != null && campPos.Length == 3 ? (float[])campPos.Clone() : null;
            r.HallLostAt = NotOnTheWay;
            if (owner != 0) r.Owner = owner;
            r.Arrives = arrives;
            r.Arriving = false;
            r.Status = OnTheWayStatus;
            // The jobless day is restarted only for a body that had work or had no jobless day yet
            // (-1). A body already jobless keeps its earlier day.
            if (wasEmployed || r.JoblessSince == -1)
                r.JoblessSince = today;
        }

        /// <summary>Marks a body as no longer on the way.</summary>
        public static void Reached(CitizenRecord r)
        {
            if (r == null) return;
            r.Arrives = NotOnTheWay;
        }

        /// <summary>True when a body still means to be walking toward this colony.</summary>
        public static bool StillOf(CitizenRecord r, string colonyId)
        {
            // Null colony ids count as empty on both sides, and a body marked Leaving no longer
            // counts as belonging to any colony.
            return r != null && !r.Leaving && (r.ColonyId ?? "") == (colonyId ?? "");
        }

        /// <summary>How many bodies each player is owed news of.</summary>
        public static Dictionary<long, int> News(IEnumerable<long> owners)
        {
            var counts = new Dictionary<long, int>();
            foreach (long o in owners ?? Enumerable.Empty<long>())
            {
                // Zero means no owner and gets no news. Each other owner is counted once per body,
                // so owners 3, 3, 0 and 5 give 3 -> 2 and 5 -> 1.
                if (o == 0) continue;
                counts[o] = (counts.TryGetValue(o, out int n) ? n : 0) + 1;
            }
            return counts;
        }
    }
}
