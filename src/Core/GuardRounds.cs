/*
 * Plans and steers a guard's walk round the colony's huts. Outline reduces the huts to at most one
 * stop per compass slice, NearestTo finds which stop lies nearest the guard's post, and Plan rolls
 * a start, a direction and a length through Shape until the list of stop ids differs from the last
 * round's. Per-stop helpers set a pause length, lay out eight standing spots around a hut and
 * build the stand ask for them. The boolean rules decide when a round may start, what an
 * interruption does, why it ends, and whether a guard still counts as out. Nothing is kept between
 * calls: random draws, timers and statuses all come in as arguments.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The rules for a guard's round of the colony: the outline of stops,
    /// the plan of a round, the pauses and spots to stand at, and when a
    /// round ends.
    ///
    /// The walk:
    ///  - the stop nearest the post to start, or else the next one;
    ///  - usually lapping every stop;
    ///  - sometimes skipping every second one, which reads as a short round;
    ///  - never the same round twice running.
    /// </summary>
    public static class GuardRounds
    {
        /// <summary>the bearings north, north-east, east... huts are grouped by</summary>
        public const int Slices = 8;

        /// <summary>the innermost ring of any colony, hall or hut</summary>
        public const float InnerRadius = 8f;

        /// <summary>
        /// A first draw below 0.75 starts at the nearest stop; a draw of 0.75 or above starts at
        /// the stop after it in outline order.
        /// </summary>
        public const double StartNearest = 0.75;   // else the next one
        public const double WholeShare = 2.0 / 3.0; // of the rounds laps every stop
        public const int HalfFrom = 4;          // stops needed before a round may skip every second one
        public const int Tries = 4;          // shapes to roll before it walks the same one

        /// <summary>
        /// A pick below this pauses; PauseFor answers 0 for every other pick.
        /// </summary>
        public const double PauseShare = 0.5;    // of the stops he pauses at
        public const float PauseShortest = 4f;
        public const float PauseLongest = 10f;
        public const float SecondGlanceFrom = 7f; // a pause this long earns it
        public const float SpotOut = 3f;    // beyond a stop's room
        public const float ArriveWithin = 2f;    // at the hut
        public const int SkipsToEnd = 2;    // in a row before the round ends
        public const double LongestSeconds = 360d;  // whatever else it is doing
        public const float MateLookSeconds = 5f;
        public const double ComingHomeSeconds = 60d;
        public const float MateAwayBeyond = 12f;    // from his post, a mate on the tower's business counts as out
        public const float NoWayLookSeconds = 1.5f;
        public const float NoWayWaitSeconds = 6f;
        public const double StalledSeconds = 35d;
        public const float KeepMargin = 2f;    // kept in hand before letting go
        public const float PauseStillWithin = 5f;    // near enough the spot he paused at
        public const float SpotBand = 2f;
        public const float PostGround = 10f;   // of his post

        /// <summary>angle from the hall out to a hut, in the game's 0..360</summary>
        public static float Bearing(GroundPoint middle, float x, float z)
        {
            // Atan2 takes x first, so 0° points along +Z and 90° along +X. A hut 5 east of the
            // middle gives atan2(5, 0) = 90°; one 5 west gives -90°, which the next line lifts to
            // 270°.
            double degrees = Math.Atan2(x - middle.X, z - middle.Z) * 180.0 / Math.PI;
            if (degrees < 0) degrees += 360.0;
            // A tiny negative angle plus 360 can round to exactly 360.0; folding that to 0 keeps
            // the result in [0, 360).
            return (float)(degrees >= 360.0 ? degrees - 360.0 : degrees);
        }

        public static int SliceOf(float bearing)
        {
            // Any angle, negative or past a full turn, is folded first. -10 becomes 350 and falls
            // in slice 7; 100 gives 100 / 45 = 2.2 and slice 2.
            double degrees = bearing % 360.0;
            if (degrees < 0) degrees += 360.0;
            int part = (int)Math.Floor(degrees / (360.0 / Slices));
            // The clamp keeps rounding at the top of the range from indexing past the last slice.
            return Math.Min(Slices - 1, Math.Max(0, part));
        }

        /// <summary>
        /// The outline the round runs: each slice's farthest hut, leaving out
        /// those inside the inner ring while any stand beyond it, sorted by bearing.
        /// </summary>
        public static List<RoundHut> Outline(GroundPoint middle, IList<RoundHut> huts)
        {
            // Always a fresh list; a null or empty input gives an empty outline, and Plan turns
            // that into no round.
            var island = new List<RoundHut>();
            if (huts == null || huts.Count == 0) return island;

            // The inner huts are dropped only if some hut stands farther out than InnerRadius; a
            // colony whose huts all sit within 8 m keeps every one.
            bool othersBeyond = false;
            foreach (RoundHut h in huts)
            {
                if (Distance(middle, h) > InnerRadius) othersBeyond = true;
            }

            // One chosen hut per slice, indexed by SliceOf, so the outline never holds more than
            // Slices stops.
            var chosen = new RoundHut?[Slices];
            foreach (RoundHut h in huts)
            {
                if (othersBeyond && Distance(middle, h) <= InnerRadius) continue;
                int slice = SliceOf(Bearing(middle, h.X, h.Z));
                RoundHut? cur = chosen[slice];
                if (!cur.HasValue) { chosen[slice] = h; continue; }
                float d = Distance(middle, h);
                float c = Distance(middle, cur.Value);
                // On an exact tie of distance the ordinally smaller id wins, so the choice does
                // not depend on the order the huts come in.
                bool farther = d > c || (d == c && string.CompareOrdinal(h.Id, cur.Value.Id) < 0);
                if (farther) chosen[slice] = h;
            }

            foreach (RoundHut? h in chosen)
            {
                if (h.HasValue) island.Add(h.Value);
            }
            // The walking order is rising bearing, clockwise from +Z as Bearing measures it; equal
            // bearings fall back to the id so the order is stable.
            island.Sort((a, b) =>
            {
                int by = Bearing(middle, a.X, a.Z).CompareTo(Bearing(middle, b.X, b.Z));
                return by == 0 ? string.CompareOrdinal(a.Id, b.Id) : by;
            });
            return island;
        }

        /// <summary>
        /// Squared distances order the same as distances, so no square root is taken. The strict
        /// &lt; keeps the earlier index on a tie, and a null or empty outline returns -1.
        /// </summary>
        public static int NearestTo(IList<RoundHut> outline, float x, float z)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; outline != null && i < outline.Count; i++)
            {
                double ex = outline[i].X - x, ez = outline[i].Z - z;
                double c = ex * ex + ez * ez;
                if (c < bestDistance) { bestDistance = c; best = i; }
            }
            return best;
        }

        /// <param name="outline">every stop there is</param>
        /// <param name="nearestToPost">where the round starts</param>
        /// <param name="draw">values in 0..1; three of them per try, in order</param>
        /// <param name="lastStops">the round before it, which is not walked twice running</param>
        /// <param name="camp">
        ///   a stop added last to a round that skips every second one;
        ///   empty for none.
        /// </param>
        public static RoundPlan Plan(IList<RoundHut> outline, int nearestToPost,
                                     Func<double> draw, IList<string> lastStops,
                                     string camp)
        {
            // No stops means no plan: null is returned rather than an empty round.
            if (outline == null || outline.Count == 0) return null;
            int all = outline.Count;
            // An index outside the outline, such as NearestTo's -1, falls back to stop 0.
            int nearest = nearestToPost >= 0 && nearestToPost < all ? nearestToPost : 0;

            RoundPlan plan = null;
            for (int t = 0; t < Tries; t++)
            {
                // Without a draw source every try reads first = 0, sense = 0 and shape = 1. That
                // gives the nearest start, sunwise and a whole round, so every try builds the same
                // plan.
                double first = draw != null ? draw() : 0;
                double sense = draw != null ? draw() : 0;
                double shape = draw != null ? draw() : 1;

                // Example: with 5 stops and nearest 4, the other start is (4 + 1) % 5 = 0.
                int start = first < StartNearest ? nearest : (nearest + 1) % all;
                bool sunwise = sense < 0.5;
                // A half round needs at least HalfFrom stops and a shape draw below 1 - 2/3, so
                // about one round in three. With 3 stops or fewer every round is whole.
                bool half = all >= HalfFrom && shape < 1.0 - WholeShare;
                plan = Shape(outline, start, sunwise, half, camp);
                // A null lastStops never counts as the same, so the first try is taken.
                if (!Same(plan.Stops, lastStops)) return plan;
            }

            // He will not run the same one twice running, whoever asks him.
            foreach (int start in new[] { nearest, (nearest + 1) % all })
            {
                foreach (bool half in new[] { false, true })
                {
                    foreach (bool sunwise in new[] { true, false })
                    {
                        if (half && all < HalfFrom) continue;
                        RoundPlan p = Shape(outline, start, sunwise, half, camp);
                        if (!Same(p.Stops, lastStops)) return p;
                    }
                }
            }
            // Reached only when every shape matches the last round. A single stop is one such
            // case, since its round is always that one stop; the last rolled plan is then walked
            // again.
            return plan;
        }

        // The way the round goes.
        private static RoundPlan Shape(IList<RoundHut> outline, int start,
                                       bool sunwise, bool half, string camp)
        {
            int all = outline.Count;
            // A half round takes every second stop of the walking order, (all + 1) / 2 of them, so
            // 5 stops give 3 and 4 stops give 2.
            int count = half ? (all + 1) / 2 : all;
            var stops = new List<string>(count + 1);
            for (int i = 0; i < count; i++)
            {
                int step = (half ? 2 : 1) * (sunwise ? i : -i);
                // C# % keeps the sign of the left side, so adding all and taking % again folds a
                // negative step back. Starting at 0 the other way reads (-1 % 5 + 5) % 5 = 4, then
                // 3.
                int at = ((start + step) % all + all) % all;
                stops.Add(outline[at].Id);
            }

            // The camp is added only after a half round and only when it is non-empty; a whole
            // round never ends at it.
            bool sleeping = half && !string.IsNullOrEmpty(camp);
            if (sleeping) stops.Add(camp);

            // The last flag is true only for a one-stop outline.
            return new RoundPlan(stops, half ? RoundShape.AlternateHuts : RoundShape.Full,
                                 sunwise, sleeping, all == 1);
        }

        private static bool Same(IList<string> a, IList<string> b)
        {
            // Lists of different length never match, and neither does a null on either side.
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                // Ordinal: the culture's collation treats - and / as ignorable.
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether to stop here at all, and how long when he does.
        /// 4-10 s, heavier on the longer ones: a guard might look around for a
        /// few seconds but can't loiter at every landmark.
        /// </summary>
        public static float PauseFor(double pick, double length, bool always = false)
        {
            // Without always, a pick of PauseShare or more skips the stop with 0 s. With always
            // set, he pauses whatever the pick.
            if (!always && pick >= PauseShare) return 0f;
            // length is clamped to 0..1 and mapped linearly onto 4..10 s. A length of 0.5 gives 4
            // + 6 × 0.5 = 7 s, just enough for SecondGlance.
            return (float)(4.0 + (10.0 - 4.0) * Math.Max(0d, Math.Min(1d, length)));
        }

        /// <summary>a pause long enough to be asked to look back at the way he has come</summary>
        public static bool SecondGlance(float pause)
        {
            // Inclusive: a 7 s pause earns the glance, a 6.9 s one does not.
            return pause >= SecondGlanceFrom;
        }

        /// <summary>
        /// Eight spots around a stop, starting from the outward way and turning
        /// both ways round to the back: each lies SpotOut beyond the room's edge
        /// along that way, or SpotOut from the hut when there is no room.
        /// </summary>
        /// <param name="room">the stop's room, or null for a stop that has none</param>
        /// <param name="hut">where the stop is</param>
        /// <param name="outX">the outward way, x part</param>
        public static List<GroundPoint> SpotCandidates(Footprint room, GroundPoint hut,
                                                       float outX, float outZ)
        {
            // A zero outward way cannot be normalised, so it falls back to +Z, (0, 1).
            double len = Math.Sqrt(outX * outX + outZ * outZ);
            float nx = len > 0.0001 ? (float)(outX / len) : 0f;
            float nz = len > 0.0001 ? (float)(outZ / len) : 1f;
            // With a room the spots are measured from the room's centre, not from the hut
            // position.
            Vec3 centre = room != null ? room.Centre : new Vec3(hut.X, 0f, hut.Z);

            // Into the room's own frame, so a rotated room's walls are measured where they stand.
            Quat a = room != null ? room.Rotation.Inverse : Quat.Identity;
            float depth = (room != null ? room.HalfX : 0f) + SpotOut;
            float width = (room != null ? room.HalfZ : 0f) + SpotOut;

            var list = new List<GroundPoint>(8);
            // The turns go outward first and then alternate sides towards the back, so the list
            // runs from the most outward spot to the one straight behind.
            foreach (float turn in new float[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                WatchLook.Turn(nx, nz, turn, out float outwardX, out float outwardZ);

                Vec3 called = a.Rotate(new Vec3(outwardX, 0f, outwardZ));
                // Each direction is cast from the centre to the nearer face of the grown box. For
                // an unrotated room with HalfX 4 and HalfZ 2, straight along X gives 7 / 1 = 7 m;
                // at 45° it gives min(7 / 0.707, 5 / 0.707) ≈ 7.07 m. A near-zero component never
                // reaches its face and reads as MaxValue.
                double toWall = Math.Abs(called.X) > 1e-5 ? depth / Math.Abs(called.X) : double.MaxValue;
                double toBack = Math.Abs(called.Z) > 1e-5 ? width / Math.Abs(called.Z) : double.MaxValue;
                float reach = (float)Math.Min(toWall, toBack);

                if (room == null) reach = SpotOut; // no walls to stand inside; only raw open ground
                list.Add(new GroundPoint(centre.X + outwardX * reach, centre.Z + outwardZ * reach));
            }
            return list;
        }

        /// <summary>
        /// The ask for a spot to stand at among a stop's candidates, at the
        /// hut's height.
        /// </summary>
        public static StandAsk SpotAsk(Vec3 hut, IList<GroundPoint> candidates, IEnumerable<FireRing> fires,
                                       IEnumerable<Vec3> others, IEnumerable<Vec3> doors, Vec3 guard, Func<Vec3, bool> own)
        {
            var heights = new List<Vec3>(candidates.Count);
            // Every candidate takes the hut's height; only X and Z come from the ground points.
            foreach (GroundPoint c in candidates) heights.Add(new Vec3(c.X, hut.Y, c.Z));

            // The ask keeps others 1 m off. The door gap, the floor gap and the height allowance
            // all reuse ArriveWithin, 2 m.
            return new StandAsk
            {
                Anchor = hut,

                // Ground or the colony's own floor.
                Ground = StandOn.GroundOrFloor,
                FloorGap = ArriveWithin,
                MaxHeightOff = ArriveWithin,
                Candidates = heights,
                Fires = fires,
                Others = others,
                OthersGap = 1f,
                Doors = doors,
                DoorGap = ArriveWithin,
                Own = own,
                WayFrom = guard,
                WayChecks = heights.Count, // all of the ring can be it
            };
        }

        public static bool MayStart(bool due, bool mateOnRound, GuardOrders orders, bool alarm)
        {
            // All four must hold: the round is due, no tower mate is on a round, orders are left
            // on Auto, and there is no alarm.
            return due && !mateOnRound && orders == GuardOrders.Auto && !alarm;
        }

        /// <summary>whether a status says he is on a round</summary>
        public static bool OnRound(string status) => status != null && status.StartsWith("$vc_status_patrolling", System.StringComparison.Ordinal);

        /// <summary>on a round, or away from his post fighting or on watch</summary>
        public static bool MateOut(string status, float fromPost) =>
            OnRound(status) || (fromPost > MateAwayBeyond && OnTowersBusiness(status));

        /// <summary>
        /// Statuses are matched by an ordinal prefix of their keys. For MateOut a round counts at
        /// any distance, but fighting or watch counts only beyond 12 m: a mate fighting 10 m from
        /// his post is not out, one 15 m off is.
        /// </summary>
        private static bool OnTowersBusiness(string status) => status != null && (status.StartsWith("$vc_status_fighting", System.StringComparison.Ordinal) || status.StartsWith("$vc_status_on_watch", System.StringComparison.Ordinal));

        public static bool AsksForMate(bool due, GuardOrders orders, bool alarm, bool armed, bool retreating, bool hasTarget)
        {
            // All six must line up; any target, a retreat, a missing weapon or an alarm stops him
            // asking.
            return due && orders == GuardOrders.Auto && !alarm && armed && !retreating && !hasTarget;
        }

        public static bool StillComingHome(bool onWatch, bool alarm, bool holdPost, double sinceEnded)
        {
            // True only within 60 s of the round's end, and only while none of watch, alarm or
            // hold post has taken over.
            return !onWatch && !alarm && !holdPost && sinceEnded < ComingHomeSeconds;
        }

        /// <summary>still him to point out - on it, or back from one a minute ago</summary>
        public static bool StillOut(bool alive, bool onRound, double sinceBegan, bool comingHome, double sinceEnded)
        {
            // A dead guard is never out. On a round he stays out for up to 390 s after it began;
            // after a round, only while still coming home and under 60 s since it ended.
            if (!alive) return false;
            if (onRound) return sinceBegan < 390d;
            return comingHome && sinceEnded < ComingHomeSeconds;
        }

        /// <summary>how long a guard may go without a tick</summary>
        public static bool Stalled(double sinceTick)
        {
            // Inclusive: exactly 35 s without a tick already counts as stalled.
            return sinceTick >= StalledSeconds;
        }

        public static bool StaysHome(bool onRound, bool victimIsTowerMate, bool inWatch)
        {
            // Only a guard who is off his round, whose tower mate is the victim, and who is not in
            // the watch stays home.
            return !onRound && victimIsTowerMate && !inWatch;
        }

        public static bool StaysAtPost(bool holdPost, bool nearPost, bool mateStaysHome)
        {
            // Either a hold-post guard away from his post, or any guard whose mate stays home.
            return (holdPost && !nearPost) || mateStaysHome;
        }

        /// <summary>
        /// Inclusive at 10 m.
        /// </summary>
        public static bool NearPost(float fromPost) { return fromPost <= PostGround; }

        private static float Distance(GroundPoint middle, RoundHut h)
        {
            double dx = h.X - middle.X, dz = h.Z - middle.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Whether he can keep a target: still within the radius with
        /// KeepMargin to spare.
        /// </summary>
        public static bool CanKeep(float fromCentre, float radius, float chase, float outwardSpeed = 0f)
        {
            // The margin is added to his distance, so he lets go 2 m earlier. With radius 30 and
            // chase 5 he keeps while fromCentre + 2 ≤ 35, that is up to 33 m. Moving outward at 5
            // m/s adds 5 × 0.4 = 2 m more and brings that down to 31 m.
            return !GuardRules.LetGoFrom(fromCentre + KeepMargin, radius, chase, outwardSpeed);
        }

        /// <summary>One job a colony gives guarding, most pressing first.</summary>
        public static WatchTake Take(bool inWatch, bool helpCall, bool driveOff, bool staysHome,
                                     float fromCentre,
                                     float watch, float help, float driveReach,
                                     float chase, float outwardSpeed = 0f)
        {
            // The watch is checked before staysHome, so a guard who stays home still takes the
            // watch. Help and then drive-off are tried only after, each against its own radius.
            if (inWatch && CanKeep(fromCentre, watch, chase, outwardSpeed)) return WatchTake.Watch;
            if (staysHome) return WatchTake.None;
            if (helpCall && CanKeep(fromCentre, help, chase, outwardSpeed)) return WatchTake.Help;
            if (driveOff && CanKeep(fromCentre, driveReach, chase, outwardSpeed)) return WatchTake.DriveOff;
            return WatchTake.None;
        }

        /// <summary>Still waiting for a way, for up to NoWayWaitSeconds.</summary>
        public static bool WaitsForWay(bool noWayYet, double waited)
        {
            // Exclusive: at 6 s he no longer waits.
            return noWayYet && waited < NoWayWaitSeconds;
        }

        /// <summary>
        /// What an interruption does to a stop: a walk goes on; a pause near
        /// its spot is kept, else he goes on to the next stop.
        /// </summary>
        public static AfterInterrupt Interrupted(bool pausing, float fromSpot)
        {
            if (!pausing) return AfterInterrupt.WalkOn;
            // Within 5 m of the spot, inclusive, the pause goes on; any farther and the stop is
            // given up for the next.
            return fromSpot <= PauseStillWithin ? AfterInterrupt.KeepPause : AfterInterrupt.NextStop;
        }

        /// <summary>
        /// Whether the second glance draws at all: not while his head is on a player.
        /// </summary>
        public static bool SecondGlanceDraws(bool headOnPlayer)
        {
            return !headOnPlayer;
        }

        /// <summary>
        /// Keeps the direction he has been set on, unless the spot lies back
        /// against it from the hut; then he looks from the hut through the spot.
        /// </summary>
        public static void LookOut(
            GroundPoint hut, GroundPoint spot,
            float outX, float outZ, out float x, out float z)
        {
            double dx = spot.X - hut.X, dz = spot.Z - hut.Z;
            double len = Math.Sqrt(dx * dx + dz * dz);
            // A spot behind the set direction has a negative dot product with it. Within a
            // millimetre of the hut, or square to the direction, the direction is kept. Example:
            // set (0, 1) with the spot 3 south of the hut gives a dot of -3, so he looks along (0,
            // -1).
            if (len > 0.001 && dx * outX + dz * outZ < -0.001)
            {
                x = (float)(dx / len);
                z = (float)(dz / len);
            }
            else
            {
                // The set direction is passed back as it came, without normalising.
                x = outX; z = outZ;
            }
        }

        // What made the round come to an end - decided from the state alone.
        public static RoundEnd Ends(bool alarm, bool holdPost, bool retreating, bool armed)
        {
            // Having no weapon outranks the rest, then retreat, alarm and hold post in that order.
            // RoundEnd.None means the state alone gives no reason to stop.
            if (armed)
            {
                if (retreating) return RoundEnd.Hurt;  // he has given way, not finished
                if (alarm) return RoundEnd.Alarm;     // the bell goes before anything else
                if (holdPost) return RoundEnd.HoldPost;
                return RoundEnd.None;
            }
            return RoundEnd.Unarmed;
        }

        /// <summary>two skips running end the round</summary>
        public static bool AfterSkip(int skippedInRow)
        {
            return skippedInRow >= SkipsToEnd;
        }

        /// <summary>a round that has been going for six minutes has stopped being one</summary>
        public static bool TooLong(double seconds)
        {
            return seconds >= LongestSeconds;
        }

        public static float Reach(float patrol, float helpSetting)
        {
            // Example: patrol 25 with a setting of 40 gives max(40, 50) = 50.
            return GuardRules.HelpRadius(patrol, helpSetting);
        }

        public static string Why(RoundEnd end)
        {
            // Any value without a case, RoundEnd.None among them, reads "still on it".
            switch (end)
            {
                case RoundEnd.Done:           return "the last stop walked";
                case RoundEnd.Alarm:          return "the alarm";
                case RoundEnd.HoldPost:       return "Hold post";
                case RoundEnd.Hurt:           return "hurt";
                case RoundEnd.Unarmed:        return "no weapon";
                case RoundEnd.Skips:          return "two stops skipped in a row";
                case RoundEnd.TooLong:        return "six minutes on it";
                case RoundEnd.NothingInReach: return "no hut in reach";
                case RoundEnd.BackOnDuty:     return "back on duty";
                case RoundEnd.GuardsOff:      return "guards turned off";
                case RoundEnd.Stalled:        return "held up too long (knocked out)";
                default:                      return "still on it";
            }
        }
    }
}
