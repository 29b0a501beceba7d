/*
 * Stateless rules for getting a settler through hut doors: choosing a door, picking the side to
 * come at it from, judging when she is close and level enough to open it, when she has crossed,
 * when to close it behind her, and when to wait, go round someone or give up. Callers pass in
 * positions, timers and flags each time and act on the answer. Sides are +1, -1 or 0 as SideOf
 * measures them along the door's flattened forward, and OpenStateFrom, SwingsTowards, OnSide,
 * ThroughStep and Crossing all share that sign. Huts are Footprints, grown by -siteMargin to test
 * who is inside and by 0.5 - siteMargin to claim the doors in their walls.
 */
using System.Collections.Generic;
using System.Linq;
using SystemMath = System.Math;

namespace VikingColonies.Core
{
    public static class DoorRules
    {
        /// <summary>
        /// ShouldClose waits for this distance once she went through the door, and for CloseAway
        /// when she did not.
        /// </summary>
        public const float ClosePast = 2f;
        public const float CloseAway = 4f;
        /// <summary>
        /// ChooseDoor drops a door only when it is further than this from both her and her goal.
        /// </summary>
        public const float SearchRange = 25f;
        public const float AheadReach = 1.6f;
        public const float AheadSideways = 0.8f;
        /// <summary>
        /// The first of StandOffs: the line-up point ThroughStep sends her to, and the least
        /// distance past the middle before Crossing counts her as over.
        /// </summary>
        public const float StandOff = 1.2f;
        public const float StepBeyond = 1.5f;
        public const float WaitAside = 1.4f;
        /// <summary>
        /// In ThroughStep, how far off the door's line she may be before she is sent back to line
        /// up; LineUpSlack replaces it once she has lined up, so she does not keep being sent back.
        /// </summary>
        public const float LineUpSideways = 0.35f;
        public const float LineUpSlack = 0.8f;
        public const float OpenReach = 2f;
        public const float DoorwayReach = 1.3f;
        public const float CloserBy = 1f;
        public const float AskAgainSeconds = 1f;
        /// <summary>The widest a hut's walls are: a door of hers is within this of the spot itself.</summary>
        public const float HutDoorReach = 12f;
        /// <summary>
        /// ApproachGivesUp allows this base time plus one second per ApproachPace metres of the
        /// starting distance.
        /// </summary>
        public const float ApproachSeconds = 12f;
        public const float ApproachStallSeconds = 8f;
        public const float ApproachPace = 1.2f;
        /// <summary>However slowly she is going, never longer than this: a leg captured while she is in motion can outlast any distance-based giving-up time.</summary>
        public const float ApproachMaxSeconds = 90f;
        public const float LeaveByReach = 3.5f;
        public const float ShelteredCover = 0.8f;
        /// <summary>
        /// In MayLeaveBy, how far a sheltered door may be when it is the one nearest him.
        /// </summary>
        public const float RoomReach = 12f;
        public const float HutSideReach = 6f;
        public const float PlayerWaitSeconds = 2f;
        public const float OwnDoorMargin = 0.5f;
        public const float StraightAfterSeconds = 2f;
        /// <summary>How close counts as arrived: between what she bumps against and what she overshoots past.</summary>
        public const float WithinReach = 0.3f;
        public const float ReachHeight = 1.5f;
        public const float MovingSpeed = 0.3f;
        public const float MakeWaySeconds = 3f;
        public const double PassSeconds = 25d;
        public const double MaxPassSeconds = 120d;
        public const float EarlyLookGap = 2f;
        public const float EarlyLookReach = 12f;
        /// <summary>
        /// ReadyAfterStall lets her open after going this long without getting closer.
        /// </summary>
        public const float StallOpenSeconds = 1.5f;
        public const float StallOpenExtra = 0.8f;
        public const float ThroughSideways = 1.5f;
        public const float AboveFloor = 1.2f;
        /// <summary>
        /// The stand-off distances to try, nearest first; ReadyToOpen with a stand-off stays
        /// OpenReach - StandOff (0.8 m) beyond each of them.
        /// </summary>
        public static readonly float[] StandOffs = { StandOff, 2.0f, 2.8f };

        public const float SettlerHeight = 1.8f;
        /// <summary>
        /// AtDoorHeight accepts feet up to this far below the door's floor.
        /// </summary>
        public const float BelowFloor = 3f;

        /// <summary>Where to try standing off to: 3 metres first, each try beyond a little further out — she is searching for one free patch of ground, and closer is better when she finds one.</summary>
        public static float BackOff(int i) => 3f + i * 0.9f;

        /// <summary>
        /// It is inside that walls count for anything: far off the spot a wall blocked, a
        /// settler is covering ground normally, and a door there is for someone else.
        /// </summary>
        public static bool InColonyArea(float fromHall, float radius, float fromNearestHut)
            => fromHall <= radius || fromNearestHut <= HutDoorReach;

        /// <summary>
        /// Gives up after ApproachStallSeconds without getting closer, or after 12 s +
        /// startDistance / 1.2, capped at 90 s: a start 12 m away allows 22 s, while 120 m would
        /// give 112 s and is capped. A negative distance counts as 0.
        /// </summary>
        public static bool ApproachGivesUp(float elapsed, float sinceCloser, float startDistance)
            => sinceCloser > ApproachStallSeconds
                   || elapsed > SystemMath.Min(ApproachMaxSeconds,
                                               ApproachSeconds + SystemMath.Max(0f, startDistance) / ApproachPace);

        /// <summary>
        /// Needs the goal in the colony or a roof over the door, and then the door within 3.5 m, or
        /// within 12 m when it is sheltered and the one nearest him.
        /// </summary>
        public static bool MayLeaveBy(float fromSettler, bool goalInColony, bool underRoof = false,
                                      bool nearestToHim = false, bool sheltered = false)
            => (goalInColony || underRoof)
               && (fromSettler <= LeaveByReach || (sheltered && nearestToHim && fromSettler <= RoomReach));

        public static bool Sheltered(bool underRoof, float cover) => underRoof && cover >= ShelteredCover;

        /// <summary>
        /// Any one of these is enough; failing all of them, the door must be within 6 m.
        /// </summary>
        public static bool HutSideApplies(bool frontReachable, bool backReachable, float fromDoor,
                                          bool insideItsHut = false, bool outInTheOpen = false)
            => insideItsHut || outInTheOpen || frontReachable || backReachable || fromDoor <= HutSideReach;

        public static bool MayOpen(bool inColonyArea, bool needsKey, bool otherWard)
            => inColonyArea && !needsKey && !otherWard;

        /// <summary>
        /// The signed distance along the flattened forward, with a ±0.05 m dead band, so a point on
        /// the door's own plane gets 0 and has no side.
        /// </summary>
        public static int SideOf(Vec3 door, Vec3 forward, Vec3 point)
        {
            float along = Vec3.Dot((point - door).Flat, forward.Flat.Normalized);
            if (along > 0.05f) return 1;
            if (along < -0.05f) return -1;
            return 0;
        }

        /// <summary>
        /// A door opened from side s is set to state -s.
        /// </summary>
        public static int OpenStateFrom(int side) => -side;

        /// <summary>
        /// With states and sides of -1, 0 or +1, this is true only when the state equals her side:
        /// the door is not set the way she would open it from there.
        /// </summary>
        public static bool SwingsTowards(int state, int side)
            => state != 0 && side != 0 && state != OpenStateFrom(side);

        /// <summary>
        /// Heads for the first path point more than 0.3 m away across the ground, normalized; with
        /// a null path, or with every point that close, she keeps her facing as it was passed in.
        /// </summary>
        public static Vec3 WayHeading(Vec3 settler, IReadOnlyList<Vec3> path, Vec3 facing)
        {
            if (path != null)
            {
                foreach (var point in path)
                {
                    var flat = (point - settler).Flat;
                    if (flat.Length > 0.3f) return flat.Normalized;
                }
            }
            return facing;
        }

        public static bool PressOnPastPlayer(float waited) => waited >= PlayerWaitSeconds;

        /// <summary>
        /// Someone hostile in the doorway ends it at once; anyone else is waited for
        /// PlayerWaitSeconds (2 s) and then passed.
        /// </summary>
        public static DoorwayChoice PlayerInDoorway(bool hostileThere, float waited)
        {
            if (hostileThere) return DoorwayChoice.GiveUp;
            return PressOnPastPlayer(waited) ? DoorwayChoice.PressOn : DoorwayChoice.Wait;
        }

        /// <summary>
        /// Only one reswing, only for a door she did not open herself, only with the doorway clear,
        /// and only when it swings towards her side.
        /// </summary>
        public static bool MayReswing(bool openedIt, bool reswung, int state, int side, bool doorwayClear)
            => !openedIt && !reswung && doorwayClear && SwingsTowards(state, side);

        /// <summary>
        /// A side of 0 gives the door's own position.
        /// </summary>
        public static Vec3 OnSide(Vec3 door, Vec3 forward, int side, float distance)
            => door + forward.Flat.Normalized * (side * distance);

        public static bool ShouldClose(bool wentThrough, float distance, bool doorwayClear, bool othersPassing)
            => doorwayClear && !othersPassing && distance >= (wentThrough ? ClosePast : CloseAway);

        /// <summary>
        /// Returns door indices. Huts are tried in list order: if she is inside one and her goal is
        /// not, she uses that hut's doors, or every door when it has none; if her goal is inside a
        /// hut she is not in, she uses that hut's doors, even if there are none. Otherwise, and
        /// when huts is null, every door is a candidate.
        /// </summary>
        public static List<int> OwnDoors(IReadOnlyList<Vec3> doors, Vec3 settler, Vec3 goal,
                                         IReadOnlyList<Footprint> huts, float siteMargin = 0f, int roomDoor = -1)
        {
            var all = new List<int>();
            for (int i = 0; i < doors.Count; i++) all.Add(i);
            if (huts == null) return all;
            foreach (var site in huts)
            {
                if (site == null) continue;
                var inner = site.Grow(-siteMargin);
                if (inner.Contains(settler) && !inner.Contains(goal))
                {
                    // The first hut she is inside wins, even when a later hut also holds her.
                    var own = OwnOf(doors, all, site, siteMargin);
                    return own.Count > 0 ? own : all;
                }
            }
            foreach (var site in huts)
            {
                if (site == null) continue;
                var inner = site.Grow(-siteMargin);
                if (!inner.Contains(goal) || inner.Contains(settler)) continue;
                var own = OwnOf(doors, all, site, siteMargin);
                // Any hut, this one included, counts here.
                bool inAnother = huts.Any(h => h != null && h.Grow(-siteMargin).Contains(settler));
                // roomDoor counts as owned when it lies in any hut's walls, not only this one's.
                bool roomDoorOwned = roomDoor >= 0 && roomDoor < doors.Count
                                     && huts.Any(h => h != null && OwnOf(doors, new List<int> { roomDoor }, h, siteMargin).Count > 0);
                // roomDoor is added only when it is a valid index, not already in the list, she is
                // inside no hut, and no hut owns it.
                if (roomDoor >= 0 && roomDoor < doors.Count && !own.Contains(roomDoor) && !inAnother && !roomDoorOwned)
                    own.Add(roomDoor);
                return own;
            }
            return all;
        }

        /// <summary>
        /// The NaN defaults make the comparisons false, so with no gap or height given this reduces
        /// to doorNearGoal || underRoof; with values, it also needs a gap over 0.3 m or a height
        /// off by more than 1.5 m.
        /// </summary>
        public static bool ExplainNoDoor(bool doorNearGoal, bool underRoof,
                                         float gapFromHere = float.NaN, float heightOff = float.NaN)
            => (doorNearGoal || underRoof) && (!(gapFromHere <= 0.3f) || !(SystemMath.Abs(heightOff) <= ReachHeight));

        /// <summary>
        /// Whether the other side of a door is a way through rather than a wall that stops her where she
        /// was turned back — it leads the way, or reaches the goal. Unknown ground on the far side is
        /// left to be looked for, so this only says no where something was found and it is not along the way.
        /// </summary>
        public static bool LeadsTowards(float gapFromHere, float gapFromBeyond, bool reachesFromBeyond)
            => reachesFromBeyond || !(gapFromBeyond > gapFromHere - CloserBy);

        /// <summary>
        /// Which side of the wall to take the door from: the inside if only that side of him can reach it,
        /// the outside if only that one can, and either if both can or neither.
        /// </summary>
        public static int SideToUse(bool frontReachable, bool backReachable)
            => frontReachable == backReachable ? 0 : (frontReachable ? 1 : -1);

        /// <summary>
        /// Waits 30 s after a failed pass and 5 s after anything else.
        /// </summary>
        public static float RetryAfter(bool failedPassing) => failedPassing ? 30f : 5f;

        public static bool TryDoorFirst(bool pathEnded, float distance, float stopDistance)
            => pathEnded && distance > stopDistance;

        /// <summary>The open ground she turns to go round: a person, anyone but her enemy, is somewhere she is coming from and may well not be leaving — she goes round them.</summary>
        public static bool TakesATurn(bool person, bool settler, bool hostile, float speed)
            => !hostile && (settler || (person && speed > MovingSpeed));

        /// <summary>She has given up turning to go round a person in her way, and goes on past them.</summary>
        public static bool PassingOver(double sinceStart, double sinceProgress)
            => sinceProgress > PassSeconds || sinceStart > MaxPassSeconds;
        public static bool GiveUpAtOnce(bool hostile) => hostile;

        public static bool LookForDoorNow(float wayEndGap) => wayEndGap >= EarlyLookGap;
        /// <summary>
        /// Walls between the end of the way and the goal bring the look forward whatever the gap.
        /// </summary>
        public static bool LookForDoorNow(float wayEndGap, bool wallsBetween) => wallsBetween || LookForDoorNow(wayEndGap);

        public static bool NearEnoughToLookEarly(float doorFromHim) => doorFromHim <= EarlyLookReach;
        public static bool NearEnoughToLookEarly(float doorFromHim, bool ofWalledHut) => ofWalledHut || NearEnoughToLookEarly(doorFromHim);

        /// <summary>
        /// The first hut whose inner footprint holds exactly one of the way's end and the goal, so
        /// that one of its walls lies between them; null when none does.
        /// </summary>
        public static Footprint HutWallsBetween(Vec3 wayEnd, Vec3 goal, IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            if (huts == null) return null;
            foreach (var site in huts)
            {
                if (site == null) continue;
                var inner = site.Grow(-siteMargin);
                if (inner.Contains(goal) != inner.Contains(wayEnd)) return site;
            }
            return null;
        }

        /// <summary>
        /// Splits her offset from the door into along (signed, along forward) and sideways. If she
        /// is over 0.3 m out on her starting side and more than 0.35 m off the line (0.8 m once
        /// lined up), she is sent to StandOff on her own side; otherwise she steps 1.5 m beyond on
        /// the far side. For example, along 1, sideways 0.5 sends her to line up, unless linedUp,
        /// when she steps through.
        /// </summary>
        public static Vec3 ThroughStep(Vec3 door, Vec3 forward, int startSide, Vec3 settler, bool linedUp = false)
        {
            var across = forward.Flat.Normalized;
            var offset = (settler - door).Flat;
            float along = Vec3.Dot(offset, across);
            float sideways = (offset - across * along).Length;
            bool offLine = along * startSide > 0.3f && sideways > (linedUp ? LineUpSlack : LineUpSideways);
            return offLine ? OnSide(door, forward, startSide, StandOff)
                           : OnSide(door, forward, -startSide, StepBeyond);
        }

        public static bool ReadyToOpen(float distanceToDoor) => distanceToDoor <= OpenReach;

        /// <summary>
        /// For stand-offs of 1.2, 2.0 and 2.8 this allows 2.0, 2.8 and 3.6 m.
        /// </summary>
        public static bool ReadyToOpen(float distanceToDoor, float standOff)
            => distanceToDoor <= standOff + (OpenReach - StandOff);

        /// <summary>
        /// Also needs her within OpenReach of the door's middle line and at door height.
        /// </summary>
        public static bool ReadyToOpen(Doorway door, Vec3 settler, float standOff)
            => ReadyToOpen(Vec3.Distance(settler.Flat, door.Middle.Flat), standOff)
               && Sideways(door, settler) <= OpenReach
               && AtDoorHeight(door, settler.Y);

        /// <summary>
        /// The reach is a fixed 2.8 m, whatever the stand-off.
        /// </summary>
        public static bool ReadyAfterStall(Doorway door, Vec3 settler, float standOff, float secondsNotCloser)
            => secondsNotCloser >= StallOpenSeconds
               && Vec3.Distance(settler.Flat, door.Middle.Flat) <= 2.8f
               && Sideways(door, settler) <= ThroughSideways
               && AtDoorHeight(door, settler.Y);

        /// <summary>
        /// NotYet until she is strictly on the far side and at least 1.2 m from the middle. Round
        /// then means she got there more than 1.5 m off the line, or she is standing on the ground
        /// at the wrong height; Through means she is at door height. Off the ground at the wrong
        /// height, she is still NotYet.
        /// </summary>
        public static DoorCrossing Crossing(Doorway door, int startSide, Vec3 settler, bool onGround)
        {
            if (SideOf(door.Middle, door.Forward, settler) != -startSide
                || Vec3.Distance(settler.Flat, door.Middle.Flat) < StandOff)
                return DoorCrossing.NotYet;
            if (Sideways(door, settler) > ThroughSideways) return DoorCrossing.Round;
            if (AtDoorHeight(door, settler.Y)) return DoorCrossing.Through;
            return onGround ? DoorCrossing.Round : DoorCrossing.NotYet;
        }

        /// <summary>
        /// The upper limit is FloorY + max(1.2, Height - 1.8): 1.2 m for a 2.2 m door, and 2.2 m
        /// for a 4 m one.
        /// </summary>
        public static bool AtDoorHeight(Doorway door, float feetY)
            => feetY >= door.FloorY - BelowFloor && feetY <= door.FloorY + SystemMath.Max(AboveFloor, door.Height - SettlerHeight);

        /// <summary>
        /// The horizontal distance from the line through the door's middle along its forward.
        /// </summary>
        private static float Sideways(Doorway door, Vec3 point)
        {
            var across = door.Forward.Flat.Normalized;
            var offset = (point - door.Middle).Flat;
            return (offset - across * Vec3.Dot(offset, across)).Length;
        }

        /// <summary>
        /// Within 1.3 m across the ground, and from 2.5 m below the door's height to 1 m above it.
        /// </summary>
        public static bool InDoorway(Vec3 door, Vec3 person)
            => Vec3.Distance(person.Flat, door.Flat) <= DoorwayReach
               && person.Y >= door.Y - 2.5f && person.Y <= door.Y + 1f;

        public static bool AskAgain(float sinceAsked) => sinceAsked >= AskAgainSeconds;

        /// <summary>
        /// For each hut that has the door in its walls, the side of the door its centre lies on is
        /// the inside. She gets that side if she is inside, and the opposite side when she is in no
        /// other hut and her goal is in this one. Huts whose centre sits on the door's plane are
        /// skipped, and 0 means none settled it.
        /// </summary>
        public static int SideFromHut(Vec3 door, Vec3 forward, Vec3 settler, Vec3 goal, System.Collections.Generic.IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            if (huts == null) return 0;
            foreach (var site in huts)
            {
                if (site == null || !site.Grow(0.5f - siteMargin).Contains(door)) continue;
                int doorSide = SideOf(door, forward, site.Centre);
                if (doorSide == 0) continue;
                if (Inside(site, door, forward, settler, siteMargin)) return doorSide;
                bool elsewhere = System.Linq.Enumerable.Any(huts, h => h != null && !ReferenceEquals(h, site)
                                                                       && h.Grow(-siteMargin).Contains(settler));
                if (!elsewhere && site.Grow(-siteMargin).Contains(goal)) return -doorSide;
            }
            return 0;
        }
        /// <summary>
        /// Inside the inner footprint and on the same side of the door as its centre, so an
        /// overhanging footprint beyond the door does not count.
        /// </summary>
        private static bool Inside(Footprint site, Vec3 door, Vec3 forward, Vec3 settler, float siteMargin)
        {
            if (!site.Grow(-siteMargin).Contains(settler)) return false;
            var sd = SideOf(door, forward, settler);
            var sc = SideOf(door, forward, site.Centre);
            return sd == sc;
        }

        public static bool InsideItsHut(Vec3 door, Vec3 forward, Vec3 settler,
                                        System.Collections.Generic.IReadOnlyList<Footprint> huts, float siteMargin = 0f)
            => HutAround(door, forward, settler, huts, siteMargin) != null;

        /// <summary>
        /// The first hut, in list order, with the door in its walls and her inside it.
        /// </summary>
        public static Footprint HutAround(Vec3 door, Vec3 forward, Vec3 settler,
                System.Collections.Generic.IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            if (huts == null) return null;
            foreach (var site in huts)
            {
                if (site == null || !site.Grow(0.5f - siteMargin).Contains(door)) continue;
                if (Inside(site, door, forward, settler, siteMargin)) return site;
            }
            return null;
        }

        /// <summary>
        /// The sign of the 2D cross product of (middle - settler) and (spot - settler) picks the
        /// side; with the middle exactly on that line it gives 1.
        /// </summary>
        public static int AsideFromMiddle(Vec3 settler, Vec3 spot, Vec3 middle)
        {
            float looking = spot.X - settler.X, looking_z = spot.Z - settler.Z;
            float towardsMiddle = (middle.X - settler.X) * looking_z - (middle.Z - settler.Z) * looking;
            return towardsMiddle > 0f ? -1 : 1;
        }

        public static bool WalkStraight(bool insideItsHut, bool wayEnded, float secondsNotCloser)
            => insideItsHut && (wayEnded || secondsNotCloser >= StraightAfterSeconds);

        /// <summary>
        /// Keeps the order of all and returns a new list, which OwnDoors may add roomDoor to.
        /// </summary>
        private static List<int> OwnOf(IReadOnlyList<Vec3> doors, List<int> all, Footprint site, float siteMargin)
        {
            var around = site.Grow(0.5f - siteMargin);
            var own = new List<int>();
            foreach (int i in all)
                if (around.Contains(doors[i])) own.Add(i);
            return own;
        }

        /// <summary>
        /// The least sum of the flat distances settler→door→goal wins. For example, a door 5 m from
        /// her and 10 m from the goal (15) beats one 30 m and 3 m away (33); one 30 m and 26 m away
        /// is skipped. Ties keep the earlier door, and -1 means none.
        /// </summary>
        public static int ChooseDoor(System.Collections.Generic.IReadOnlyList<Vec3> doors, Vec3 settler, Vec3 goal)
        {
            int best = -1;
            float bestTotal = float.MaxValue;
            for (int i = 0; i < doors.Count; i++)
            {
                var door = doors[i];
                float toHim = Vec3.Distance(settler.Flat, door.Flat);
                float toGoal = Vec3.Distance(door.Flat, goal.Flat);
                if (toHim > SearchRange && toGoal > SearchRange) continue;
                float total = toHim + toGoal;
                if (total >= bestTotal) continue;
                best = i; bestTotal = total;
            }
            return best;
        }

        /// <summary>
        /// Whether the heading along her path still carries her straight at the door and through it.
        /// </summary>
        public static bool IsOnWayThrough(Vec3 settler, Vec3 heading, Vec3 door, Vec3 forward, Vec3 goal)
        {
            var across = forward.Flat.Normalized;
            var toDoor = (door - settler).Flat;
            // Only within 1.6 m of the door, and never with a zero heading or zero forward.
            if (heading.Flat.Length < 0.01f || across.Length < 0.01f || toDoor.Length > AheadReach) return false;
            int side = SideOf(door, forward, settler);
            // She must be on one side and the goal on the other.
            if (side == 0 || SideOf(door, forward, goal) != -side) return false;
            var lateral = toDoor - across * Vec3.Dot(toDoor, across);
            if (lateral.Length > AheadSideways) return false;
            // A dot of at least 0.5 keeps the heading within 60° of straight across towards the
            // far side.
            return Vec3.Dot(heading.Flat.Normalized, across * (-side)) >= 0.5f;
        }
    }
}
