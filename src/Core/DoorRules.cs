/*
 * Pure, stateless rules for door use. Each rule takes positions, hut footprints, speeds and timers
 * from the caller and returns a door index, a side, a spot or a yes/no. ChooseDoor and OwnDoors
 * pick the door. SideOf, SideFromHut and SideToUse pick the side to start from. ReadyToOpen,
 * ThroughStep and Crossing drive the crossing, and ShouldClose decides when the door shuts behind.
 * MakeWaySpots, GoesFirst and AsksToMakeWay settle who yields to whom. ApproachGivesUp and
 * PassingOver end attempts that stall. A side is +1 or -1 along the door's flattened forward axis,
 * and 0 means on the door's plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Holds no state, so the methods may be called in any order and from any caller.
    /// </summary>
    public static class DoorRules
    {
        /// <summary>
        /// Distance from the door at which ShouldClose lets a settler who went through close it.
        /// CloseAway is the distance used when he did not go through.
        /// </summary>
        public const float ClosePast = 2f;

        public const float CloseAway = 4f;

        /// <summary>
        /// A door is a candidate in ChooseDoor and InChain when the settler or the goal lies within
        /// this flat distance of it.
        /// </summary>
        public const float SearchRange = 25f;

        /// <summary>How far ahead, measured from the door, the way still counts as going through it.</summary>
        public const float AheadReach = 1.6f;

        /// <summary>How far across the side path the ROUTE may run and still be a way THROUGH this door.</summary>
        public const float AheadSideways = 0.8f;

        /// <summary>
        /// Distance of the standing spot on either side of the door. OpenReach minus this value is
        /// the extra room ReadyToOpen allows past any stand-off.
        /// </summary>
        public const float StandOff = 1.2f;
        public const float StepBeyond = 1.5f;
        public const float LandingReach = 0.6f;
        public const float OutsideBodyGap = 0.9f;
        /// <summary>
        /// Number of way checks asked for each outside spot in OutsideAsk.
        /// </summary>
        public const int OutsideWays = 4;
        public const float WaitAside = 1.4f;
        public const float LineUpSideways = 0.35f;
        public const float LineUpSlack = 0.8f;
        public const float OpenReach = 2f;
        public const float DoorwayReach = 1.3f;
        public const float CloserBy = 1f;
        public const float AskAgainSeconds = 1f;
        public const float HutDoorReach = 12f;
        public const float ApproachSeconds = 12f;
        public const float ApproachStallSeconds = 8f;
        public const float ApproachPace = 1.2f;
        public const float ApproachMaxSeconds = 90f;
        public const float LeaveByReach = 3.5f;
        public const float ShelteredCover = 0.8f;

        public const float RoomReach = 12f;

        public const float HutSideReach = 6f;

        public const float PlayerWaitSeconds = 2f;

        public const float OwnDoorMargin = 0.5f;

        public const float StraightAfterSeconds = 2f;

        public const float WithinReach = 0.3f;

        public const float ReachHeight = 1.5f;

        public const float HandReachGap = 1.5f;

        /// <summary>
        /// Deepest number of doors ChainReaches will cross in a row.
        /// </summary>
        public const int ChainDoors = 3;

        /// <summary>Most walks the chain search spends before it gives up.</summary>
        public const int ChainWalks = 48;

        /// <summary>Most doors the pool is sorted down to before the per-door walks.</summary>
        public const int ChainNearest = 8;

        public const float ChainSeconds = 5f;

        public const float MovingSpeed = 0.3f;

        public const float MakeWaySeconds = 3f;

        public const float AskedWaitSeconds = 8f;

        public const float DoorwayKeepAwaySeconds = 15f;

        /// <summary>
        /// PassingOver ends a pass after this many seconds without progress, or after
        /// MaxPassSeconds in total.
        /// </summary>
        public const double PassSeconds = 25d;
        public const double MaxPassSeconds = 120d;
        public const float EarlyLookGap = 2f;
        public const float SameGoalWithin = 1f;
        public const float EarlyLookReach = 12f;
        public const float StallOpenSeconds = 1.5f;
        public const float StallOpenExtra = 0.8f;
        public const float ThroughSideways = 1.5f;
        public const float AboveFloor = 1.2f;
        public const float SettlerHeight = 1.8f;
        public const float BelowFloor = 3f;

        /// <summary>
        /// Stand-off distances along the axis. MakeWaySpots places a wait spot WaitAside to each
        /// side of every one of them.
        /// </summary>
        public static readonly float[] StandOffs = { 1.2f, 2f, 2.8f };
        public static readonly float[] MakeWayDistances = { 2.5f, 3.3f, 4.1f };
        /// <summary>
        /// Radius and angle pairs form a ring of spots around the door, measured from its axis.
        /// They are used by MakeWaySpots.
        /// </summary>
        private static readonly float[] MakeWayRingRadii = { 1.8f, 2.3f };
        private static readonly float[] MakeWayRingAngles = { 70f, 55f, 40f };

        /// <summary>
        /// Asks for exactly the given spot, with no other bodies to keep clear of.
        /// </summary>
        public static StandAsk WaitAsk(Vec3 spot, IEnumerable<FireRing> fires)
        {
            StandAsk ask = new StandAsk();
            ask.Anchor = spot;
            ask.Ground = StandOn.AsGiven;
            ask.Candidates = new[] { spot };
            ask.Fires = fires;
            return ask;
        }

        /// <summary>
        /// Offers several spots outside the door, each kept OutsideBodyGap from the given bodies.
        /// When walkFrom is set, each spot is checked for a way from there.
        /// </summary>
        public static StandAsk OutsideAsk(Vec3 door, IList<Vec3> spots, IEnumerable<FireRing> fires,
            IEnumerable<Vec3> bodies, Vec3? walkFrom) =>
            new StandAsk
            {
                Anchor = door,
                Ground = StandOn.AsGiven,
                Candidates = spots,
                Fires = fires,
                Others = bodies,
                OthersGap = OutsideBodyGap,
                WayFrom = walkFrom,
                WayChecks = OutsideWays
            };

        /// <summary>
        /// Steps back from 3 in gaps of OutsideBodyGap: i=0 gives 3, and i=2 gives 3 + 2*0.9 = 4.8.
        /// </summary>
        public static float BackOff(int i) => 3f + i * OutsideBodyGap;

        public static bool InColonyArea(float fromHall, float radius, float fromNearestHut) =>
            fromHall <= radius || fromNearestHut <= HutDoorReach;

        /// <summary>
        /// The time limit grows with the starting distance, capped at 90 s. A start of 18 gives 12
        /// + 18/1.2 = 27 s, and a start of 120 would give 112, so 90 applies. A negative distance
        /// counts as 0, which gives 12 s. Eight seconds without getting closer ends the approach
        /// regardless.
        /// </summary>
        public static bool ApproachGivesUp(float elapsed, float sinceCloser, float startDistance) =>
            sinceCloser > ApproachStallSeconds
            || elapsed > Math.Min(ApproachMaxSeconds, ApproachSeconds + Math.Max(0f, startDistance) / ApproachPace);

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the wider 12 reach needs all three: sheltered,
        /// nearest to him and within reach. Otherwise the door must be within 3.5.
        /// </summary>
        public static bool MayLeaveBy(float fromSettler, bool goalInColony, bool underRoof = false,
            bool nearestToHim = false, bool sheltered = false) =>
            (goalInColony || underRoof)
            && (fromSettler <= LeaveByReach || sheltered && nearestToHim && fromSettler <= HutDoorReach);

        public static bool Sheltered(bool underRoof, float cover) => underRoof && cover >= ShelteredCover;

        /// <summary>
        /// A room's door ignores being out in the open and the distance. Any other door also
        /// applies whenever it is within HutSideReach.
        /// </summary>
        public static bool HutSideApplies(bool frontReachable, bool backReachable, float fromDoor,
            bool insideItsHut = false, bool outInTheOpen = false, bool roomsDoor = false)
        {
            if (roomsDoor)
                return insideItsHut || frontReachable || backReachable;
            return insideItsHut || outInTheOpen || frontReachable || backReachable || fromDoor <= HutSideReach;
        }

        public static bool MayOpen(bool inColonyArea, bool needsKey, bool otherWard) =>
            inColonyArea && !needsKey && !otherWard;

        /// <summary>
        /// Only horizontal offset counts. A dead band of 0.05 on each side of the plane returns 0,
        /// so a settler standing in the doorway has no side.
        /// </summary>
        public static int SideOf(Vec3 door, Vec3 forward, Vec3 point)
        {
            float along = Vec3.Dot((point - door).Flat, forward.Flat.Normalized);
            if (along > 0.05f) return 1;
            if (along < -0.05f) return -1;
            return 0;
        }

        /// <summary>
        /// Opening from a side gives the opposite state. Side 1 expects state -1, so
        /// SwingsTowards(1, 1) is true: the leaf is open towards that settler.
        /// </summary>
        public static int OpenStateFrom(int side) => -side;

        public static bool SwingsTowards(int state, int side) =>
            state != 0 && side != 0 && state != OpenStateFrom(side);

        /// <summary>
        /// Takes the direction to the first path point more than WithinReach away. When there is no
        /// path, or every point is that close, it falls back to facing.
        /// </summary>
        public static Vec3 WayHeading(Vec3 settler, IReadOnlyList<Vec3> path, Vec3 facing)
        {
            if (path != null)
            {
                foreach (Vec3 point in path)
                {
                    Vec3 flat = (point - settler).Flat;
                    if (flat.Length > WithinReach)
                        return flat.Normalized;
                }
            }
            return facing;
        }

        public static bool PressOnPastPlayer(float waited) => waited >= PlayerWaitSeconds;

        /// <summary>
        /// A hostile in the doorway ends the attempt at once. Otherwise the settler waits
        /// PlayerWaitSeconds and then presses on.
        /// </summary>
        public static DoorwayChoice PlayerInDoorway(bool hostileThere, float waited)
        {
            if (hostileThere) return DoorwayChoice.GiveUp;
            return PressOnPastPlayer(waited) ? DoorwayChoice.PressOn : DoorwayChoice.Wait;
        }

        /// <summary>
        /// Only a door he did not open himself, not already swung again, and with an empty doorway,
        /// may be swung to open away from him.
        /// </summary>
        public static bool MayReswing(bool openedIt, bool reswung, int state, int side, bool doorwayClear) =>
            !openedIt && !reswung && doorwayClear && SwingsTowards(state, side);

        /// <summary>
        /// Side 0 returns the door point itself. Negative sides mirror the offset to the back.
        /// </summary>
        public static Vec3 OnSide(Vec3 door, Vec3 forward, int side, float distance) =>
            door + forward.Flat.Normalized * (side * distance);

        /// <summary>
        /// A settler who went through needs 2 m to close the door. Any other settler needs 4 m.
        /// Nobody closes the door while the doorway is occupied or others are passing.
        /// </summary>
        public static bool ShouldClose(bool wentThrough, float distance, bool doorwayClear, bool othersPassing) =>
            doorwayClear && !othersPassing && distance >= (wentThrough ? ClosePast : CloseAway);

        /// <summary>
        /// Chooses the doors worth trying. A settler inside a hut heading out gets that hut's
        /// doors, or all doors if it owns none. A goal inside a hut the settler is outside of gets
        /// that hut's doors, and this second case may return an empty list. Every other case gets
        /// all doors.
        /// </summary>
        public static List<int> OwnDoors(IReadOnlyList<Vec3> doors, Vec3 settler, Vec3 goal,
            IReadOnlyList<Footprint> huts, float siteMargin = 0f, int roomDoor = -1)
        {
            List<int> all = new List<int>();
            for (int i = 0; i < doors.Count; i++)
                all.Add(i);
            if (huts == null) return all;

            foreach (Footprint hut in huts)
            {
                if (hut == null) continue;
                Footprint inner = hut.Grow(-siteMargin);
                if (inner.Contains(settler) && !inner.Contains(goal))
                {
                    List<int> own = OwnOf(doors, all, hut, siteMargin);
                    return own.Count > 0 ? own : all;
                }
            }

            foreach (Footprint hut in huts)
            {
                if (hut == null) continue;
                Footprint inner = hut.Grow(-siteMargin);
                if (!inner.Contains(goal) || inner.Contains(settler)) continue;

                List<int> own = OwnOf(doors, all, hut, siteMargin);
                // The goal is in a room, so doors that no plain hut owns may also lead into it.
                if (hut is RoomOutline)
                {
                    foreach (int i in all)
                    {
                        if (!own.Contains(i) && !PlainHutOwns(doors[i], huts, siteMargin))
                            own.Add(i);
                    }
                }
                // The room door is added only when the settler is in no footprint and no
                // footprint, room or hut, already owns that door.
                bool settlerInHut = huts.Any(h => h != null && h.Grow(-siteMargin).Contains(settler));
                bool roomDoorOwned = roomDoor >= 0 && roomDoor < doors.Count
                    && huts.Any(h => h != null && OwnOf(doors, new List<int> { roomDoor }, h, siteMargin).Count > 0);
                if (roomDoor >= 0 && roomDoor < doors.Count && !own.Contains(roomDoor) && !settlerInHut && !roomDoorOwned)
                    own.Add(roomDoor);
                return own;
            }
            return all;
        }

        /// <summary>
        /// Returns the hut's inner side when the settler is inside that hut on its inner side.
        /// Returns the outer side when the goal is in the hut and the settler is in no other
        /// footprint. Returns 0 when no owning hut decides. The first hut in list order that
        /// decides wins.
        /// </summary>
        public static int SideFromHut(Vec3 door, Vec3 forward, Vec3 settler, Vec3 goal,
            IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            if (huts == null) return 0;
            foreach (Footprint site in huts)
            {
                if (site == null || !site.Grow(OwnDoorMargin - siteMargin).Contains(door)) continue;
                int innerSide = site.InnerSide(door, forward);
                if (innerSide == 0) continue;
                // A settler inside the hut starts from inside.
                if (Inside(site, door, forward, settler, siteMargin))
                    return innerSide;
                bool settlerInOther = huts.Any(h => h != null && !ReferenceEquals(h, site)
                    && h.Grow(-siteMargin).Contains(settler));
                if (!settlerInOther && site.Grow(-siteMargin).Contains(goal))
                    return -innerSide;
            }
            return 0;
        }

        /// <summary>
        /// Being inside the shrunk footprint is not enough. The settler must also be on the door's
        /// inner side, so a point just outside a wall near the door does not count.
        /// </summary>
        private static bool Inside(Footprint site, Vec3 door, Vec3 forward, Vec3 settler, float siteMargin) =>
            site.Grow(-siteMargin).Contains(settler) && site.OnInnerSide(door, forward, settler);

        public static bool InsideItsHut(Vec3 door, Vec3 forward, Vec3 settler, IReadOnlyList<Footprint> huts,
            float siteMargin = 0f) =>
            HutAround(door, forward, settler, huts, siteMargin) != null;

        /// <summary>
        /// Returns the first hut in list order that owns the door and holds the settler on its
        /// inner side, or null.
        /// </summary>
        public static Footprint HutAround(Vec3 door, Vec3 forward, Vec3 settler, IReadOnlyList<Footprint> huts,
            float siteMargin = 0f)
        {
            if (huts == null) return null;
            foreach (Footprint hut in huts)
            {
                if (hut != null && hut.Grow(OwnDoorMargin - siteMargin).Contains(door)
                    && Inside(hut, door, forward, settler, siteMargin))
                    return hut;
            }
            return null;
        }

        /// <summary>
        /// For a room, any door with a known inner side counts. For a plain hut, the goal may lie
        /// at most OwnDoorMargin outside the door plane. With innerSide 1 and the goal 0.3 on the
        /// -1 side, outward is 0.3, which is within 0.5, so the result is true.
        /// </summary>
        public static bool BothInside(Vec3 door, Vec3 forward, Vec3 settler, Vec3 goal,
            IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            Footprint hut = HutAround(door, forward, settler, huts, siteMargin);
            if (hut == null || !hut.Grow(-siteMargin).Contains(goal)) return false;
            int innerSide = hut.InnerSide(door, forward);
            if (hut is RoomOutline) return innerSide != 0;
            float outward = -innerSide * Vec3.Dot((goal - door).Flat, forward.Flat.Normalized);
            return innerSide != 0 && outward <= OwnDoorMargin;
        }

        /// <summary>
        /// The sign of the 2D cross product tells which side of the settler-to-spot line the middle
        /// lies on. A cross of exactly 0 returns 1.
        /// </summary>
        public static int AsideFromMiddle(Vec3 settler, Vec3 spot, Vec3 middle)
        {
            float dx = spot.X - settler.X;
            float dz = spot.Z - settler.Z;
            float cross = (middle.X - settler.X) * dz - (middle.Z - settler.Z) * dx;
            return cross > 0f ? -1 : 1;
        }

        public static bool WalkStraight(bool insideItsHut, bool wayEnded, float secondsNotCloser) =>
            insideItsHut && (wayEnded || secondsNotCloser >= StraightAfterSeconds);

        /// <summary>
        /// Keeps the listed indices whose door lies in the footprint after Grow(OwnDoorMargin -
        /// siteMargin).
        /// </summary>
        private static List<int> OwnOf(IReadOnlyList<Vec3> doors, List<int> all, Footprint site, float siteMargin)
        {
            Footprint grown = site.Grow(OwnDoorMargin - siteMargin);
            List<int> own = new List<int>();
            foreach (int i in all)
            {
                if (grown.Contains(doors[i]))
                    own.Add(i);
            }
            return own;
        }

        /// <summary>
        /// Picks the smallest detour, settler to door plus door to goal, over flat distances. A
        /// door is skipped only if both legs exceed 25. With door A at 5 + 10 = 15 and door B at 3
        /// + 14 = 17, A wins. On equal sums the earlier door is kept. Returns -1 when no door
        /// qualifies.
        /// </summary>
        public static int ChooseDoor(IReadOnlyList<Vec3> doors, Vec3 settler, Vec3 goal)
        {
            int best = -1;
            float bestSum = float.MaxValue;
            for (int i = 0; i < doors.Count; i++)
            {
                float fromSettler = Vec3.Distance(settler.Flat, doors[i].Flat);
                float toGoal = Vec3.Distance(doors[i].Flat, goal.Flat);
                if (fromSettler > SearchRange && toGoal > SearchRange) continue;
                if (fromSettler + toGoal < bestSum)
                {
                    best = i;
                    bestSum = fromSettler + toGoal;
                }
            }
            return best;
        }

        /// <summary>
        /// The door must be within 1.6, the settler and goal must be on opposite non-zero sides,
        /// and the settler must be within 0.8 of the axis line.
        /// </summary>
        public static bool IsOnWayThrough(Vec3 settler, Vec3 heading, Vec3 door, Vec3 forward, Vec3 goal)
        {
            Vec3 axis = forward.Flat.Normalized;
            Vec3 toDoor = (door - settler).Flat;
            if (heading.Flat.Length < 0.01f || axis.Length < 0.01f || toDoor.Length > AheadReach)
                return false;
            int side = SideOf(door, forward, settler);
            if (side == 0 || SideOf(door, forward, goal) != -side)
                return false;
            Vec3 across = toDoor - axis * Vec3.Dot(toDoor, axis);
            if (across.Length > AheadSideways)
                return false;
            // A dot product of at least 0.5 means the heading is within 60 degrees of the crossing
            // direction.
            return Vec3.Dot(heading.Flat.Normalized, axis * (float)(-side)) >= 0.5f;
        }

        /// <summary>
        /// The NaN defaults make each !(x &lt;= limit) true, so with no gap given the result is
        /// doorNearGoal || underRoof.
        /// </summary>
        public static bool ExplainNoDoor(bool doorNearGoal, bool underRoof, float gapFromHere = float.NaN,
            float heightOff = float.NaN) =>
            (doorNearGoal || underRoof) && (!(gapFromHere <= WithinReach) || !(Math.Abs(heightOff) <= ReachHeight));

        /// <summary>
        /// The settler's own way out always leads on. Both ends inside one footprint need a reach
        /// to another floor. Otherwise reaching from beyond is enough, or, unless onlyIfReaches is
        /// set, being at least 1 closer. With a gap of 6 here and 4.5 beyond, 4.5 ≤ 5 holds. A wall
        /// here with clear ground beyond also counts when beyond is within 1.5.
        /// </summary>
        public static bool LeadsTowards(float gapFromHere, float gapFromBeyond, bool reachesFromBeyond,
            bool bothInside = false, bool otherFloor = false, bool ownWayOut = false, bool onlyIfReaches = false,
            bool wallFromHere = false, bool clearBeyond = false)
        {
            if (ownWayOut) return true;
            if (bothInside) return reachesFromBeyond && otherFloor;
            return reachesFromBeyond
                || !onlyIfReaches && (gapFromBeyond <= gapFromHere - CloserBy
                    || wallFromHere && clearBeyond && gapFromBeyond <= StepBeyond);
        }

        public static bool InChain(Vec3 other, Vec3 door, Vec3 goal) =>
            FlatDistance(other, door) <= SearchRange || FlatDistance(other, goal) <= SearchRange;

        private static float FlatDistance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Only RoomOutline footprints count. The first matching room in list order is returned.
        /// </summary>
        public static RoomOutline RoomOfPoint(Vec3 point, IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            if (huts == null) return null;
            foreach (Footprint hut in huts)
            {
                RoomOutline room = hut as RoomOutline;
                if (room != null && room.Grow(-siteMargin).Contains(point))
                    return room;
            }
            return null;
        }

        public static bool PlainHutOwns(Vec3 door, IReadOnlyList<Footprint> huts, float siteMargin = 0f) =>
            huts != null && huts.Any(h => h != null && !(h is RoomOutline) && h.Grow(OwnDoorMargin - siteMargin).Contains(door));

        private static bool Owns(Footprint site, Vec3 door, float siteMargin) =>
            site.Grow(OwnDoorMargin - siteMargin).Contains(door);

        private static bool InPlainHut(Vec3 point, IReadOnlyList<Footprint> huts, float siteMargin) =>
            huts != null && huts.Any(h => h != null && !(h is RoomOutline) && h.Grow(-siteMargin).Contains(point));

        /// <summary>
        /// A door that both a room and a plain hut own counts as the hut's, not the room's.
        /// </summary>
        public static bool IsRoomsDoor(Vec3 door, IReadOnlyList<Footprint> huts, float siteMargin = 0f) =>
            huts != null
            && huts.Any(h => h is RoomOutline && Owns(h, door, siteMargin))
            && !PlainHutOwns(door, huts, siteMargin);

        /// <summary>
        /// True when the settler is in a room the goal is not in, the room owns this door, and the
        /// room leads out at this doorway.
        /// </summary>
        public static bool LeavesRoomBy(Vec3 door, Vec3 doorway, Vec3 settler, Vec3 goal,
            IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            RoomOutline room = RoomOfPoint(settler, huts, siteMargin);
            return room != null && !room.Grow(-siteMargin).Contains(goal) && Owns(room, door, siteMargin)
                && room.LeadsOutAt(doorway);
        }

        /// <summary>
        /// The first case is a room door that does not lead out. The second is a goal room the
        /// settler is outside of, entered by a door it does not own, while the settler is in no
        /// plain hut and no plain hut owns the door. In both cases the door counts only if a way
        /// beyond it reaches the goal.
        /// </summary>
        public static bool OnlyIfItReaches(Vec3 door, Vec3 doorway, Vec3 settler, Vec3 goal,
            IReadOnlyList<Footprint> huts, float siteMargin = 0f)
        {
            RoomOutline settlerRoom = RoomOfPoint(settler, huts, siteMargin);
            if (settlerRoom != null && !settlerRoom.Grow(-siteMargin).Contains(goal)
                && Owns(settlerRoom, door, siteMargin) && !settlerRoom.LeadsOutAt(doorway))
                return true;
            RoomOutline goalRoom = RoomOfPoint(goal, huts, siteMargin);
            return goalRoom != null && !goalRoom.Grow(-siteMargin).Contains(settler)
                && !Owns(goalRoom, door, siteMargin) && !InPlainHut(settler, huts, siteMargin)
                && !PlainHutOwns(door, huts, siteMargin);
        }

        /// <summary>
        /// Any plain hut involved disables the chain search. Otherwise the search needs the goal to
        /// be in a room, or the door to be within RoomReach of some room.
        /// </summary>
        public static bool ChainApplies(Vec3 door, Vec3 settler, Vec3 goal, IReadOnlyList<Footprint> huts,
            float siteMargin = 0f)
        {
            if (huts == null || InPlainHut(settler, huts, siteMargin) || InPlainHut(goal, huts, siteMargin)
                || PlainHutOwns(door, huts, siteMargin))
                return false;
            return RoomOfPoint(goal, huts, siteMargin) != null
                || huts.Any(h => h is RoomOutline && h.Grow(RoomReach - siteMargin).Contains(door));
        }

        /// <summary>
        /// Breadth-first search over doors, up to maxDoors deep, using the caller's walk test. A
        /// door reachable on exactly one side separates the ground: its far stand spot is tried
        /// against the goal and, failing that, becomes part of the next frontier. The skip index is
        /// never used.
        /// </summary>
        public static bool ChainReaches(Vec3 start, Vec3 goal, IReadOnlyList<Doorway> doors,
            Func<Vec3, Vec3, bool> walks, int skip = -1, int maxDoors = ChainDoors)
        {
            if (doors == null || walks == null) return false;
            bool[] used = new bool[doors.Count];
            if (skip >= 0 && skip < used.Length)
                used[skip] = true;
            List<Vec3> frontier = new List<Vec3> { start };
            int walked = 0;
            for (int depth = 0; depth < maxDoors && frontier.Count > 0; depth++)
            {
                List<Vec3> next = new List<Vec3>();
                foreach (Vec3 from in frontier)
                {
                    foreach (int i in NearestDoors(doors, used, from, goal))
                    {
                        if (used[i]) continue;
                        // Each door may cost 3 walks, so the search stops before the 48 budget
                        // could be exceeded.
                        if (walked + 3 > ChainWalks) return false;
                        // Takes the door's floor height with its middle's X and Z, so the stand
                        // spots lie on the floor.
                        Vec3 middle = new Vec3(doors[i].Middle.X, doors[i].FloorY, doors[i].Middle.Z);
                        Vec3 front = OnSide(middle, doors[i].Forward, 1, StandOff);
                        Vec3 back = OnSide(middle, doors[i].Forward, -1, StandOff);
                        bool toFront = walks(from, front);
                        bool toBack = walks(from, back);
                        walked += 2;
                        // Reachable on both sides means the door divides nothing and is marked
                        // used. Reachable on neither side leaves it unmarked, so a later frontier
                        // point may still try it.
                        if (toFront == toBack)
                        {
                            if (toFront) used[i] = true;
                            continue;
                        }
                        used[i] = true;
                        Vec3 beyond = toFront ? back : front;
                        walked++;
                        if (walks(beyond, goal)) return true;
                        next.Add(beyond);
                    }
                }
                frontier = next;
            }
            return false;
        }

        /// <summary>
        /// Merges the 4 doors nearest the spot, the 1 nearest the goal, and then the rest by summed
        /// distance. Distinct keeps the first occurrence, and the list is capped at 8. The list is
        /// built once per frontier point, so the caller rechecks used for doors marked during the
        /// loop.
        /// </summary>
        private static List<int> NearestDoors(IReadOnlyList<Doorway> doors, bool[] used, Vec3 spot, Vec3 goal)
        {
            List<int> free = Enumerable.Range(0, doors.Count).Where(i => !used[i]).ToList();
            IEnumerable<int> nearSpot = free.OrderBy(i => (doors[i].Middle - spot).Flat.Length).Take(4);
            IEnumerable<int> nearGoal = free.OrderBy(i => (doors[i].Middle - goal).Flat.Length).Take(1);
            IEnumerable<int> bySum = free.OrderBy(i =>
                (doors[i].Middle - spot).Flat.Length + (doors[i].Middle - goal).Flat.Length);
            return nearSpot.Concat(nearGoal).Concat(bySum).Distinct().Take(ChainNearest).ToList();
        }

        /// <summary>
        /// More than 1.5 apart in height counts as another floor.
        /// </summary>
        public static bool OtherFloor(float settlerY, float goalY) => Math.Abs(goalY - settlerY) > HandReachGap;

        /// <summary>
        /// Equal reachability, whether both sides or neither, gives 0.
        /// </summary>
        public static int SideToUse(bool frontReachable, bool backReachable)
        {
            if (frontReachable == backReachable) return 0;
            return frontReachable ? 1 : -1;
        }

        public static float RetryAfter(bool failedPassing) => failedPassing ? 30f : 5f;

        public static bool TryDoorFirst(bool pathEnded, float distance, float stopDistance) =>
            pathEnded && distance > stopDistance;

        /// <summary>
        /// Hostiles never take a turn. A person who is not a settler does so only while moving
        /// faster than 0.3.
        /// </summary>
        public static bool TakesATurn(bool person, bool settler, bool hostile, float speed) =>
            !hostile && (settler || person && speed > MovingSpeed);

        /// <summary>
        /// Only someone on the other side can go first, and the ordinally smaller name does. Null
        /// counts as empty, and equal names let neither go first.
        /// </summary>
        public static bool GoesFirst(bool otherSide, string me, string them) =>
            otherSide && string.CompareOrdinal(me ?? "", them ?? "") < 0;

        public static bool AsksToMakeWay(bool settler, bool passing, bool hostile, bool runHere, float speed) =>
            settler && !passing && !hostile && runHere && speed <= MovingSpeed;

        /// <summary>
        /// Clears onto their side, or onto the side opposite the waiter when theirs is 0. Both at 0
        /// give no spots. The result lists straight-out, offset and ring spots, minus those that
        /// block the way.
        /// </summary>
        public static List<Vec3> MakeWaySpots(Vec3 door, Vec3 forward, int theirSide, int waiterSide)
        {
            Vec3 axis = forward.Flat.Normalized;
            // The axis turned 90 degrees in the horizontal plane.
            Vec3 across = new Vec3(axis.Z, 0f, -axis.X);
            int side = theirSide != 0 ? theirSide : -waiterSide;
            if (side == 0) return new List<Vec3>();

            Vec3 first = OnSide(door, axis, side, MakeWayDistances[0]);
            // On the waiter's own side, the first spot is pushed 2.6 aside and the straight spot
            // at 2.5 is skipped, which keeps the waiter's line clear.
            float aside = side == waiterSide ? 2.6f : WaitAside;
            List<Vec3> spots = new List<Vec3> { first + across * aside, first - across * aside };
            for (int i = side == waiterSide ? 1 : 0; i < MakeWayDistances.Length; i++)
                spots.Add(OnSide(door, axis, side, MakeWayDistances[i]));
            foreach (float radius in MakeWayRingRadii)
            {
                foreach (float angle in MakeWayRingAngles)
                {
                    // For radius 1.8 at 70 degrees, the spot lies about 0.62 along the axis and
                    // about 1.69 across it.
                    double radians = angle * Math.PI / 180d;
                    Vec3 along = axis * (float)(side * radius * Math.Cos(radians));
                    Vec3 sideways = across * (float)(radius * Math.Sin(radians));
                    spots.Add(door + along + sideways);
                    spots.Add(door + along - sideways);
                }
            }

            Vec3 landing = OnSide(door, axis, -waiterSide, StepBeyond);
            Vec3 standing = OnSide(door, axis, waiterSide, StandOff);
            List<Vec3> waitSpots = new List<Vec3>();
            if (side == waiterSide)
            {
                foreach (float standOff in StandOffs)
                {
                    Vec3 at = OnSide(door, axis, waiterSide, standOff);
                    waitSpots.Add(at + across * WaitAside);
                    waitSpots.Add(at - across * WaitAside);
                }
            }
            // Keeps spots that are on the chosen side and outside the doorway, more than 0.9 from
            // the far landing, more than 1 from the waiter's standing spot, and more than 0.8 from
            // each wait spot.
            return spots.Where(spot => SideOf(door, axis, spot) == side
                && !InDoorway(door, spot)
                && Vec3.Distance(spot.Flat, landing.Flat) > LandingReach + WithinReach
                && Vec3.Distance(spot.Flat, standing.Flat) > 1f
                && waitSpots.All(wait => Vec3.Distance(spot.Flat, wait.Flat) > LineUpSlack)).ToList();
        }

        public static bool PassingOver(double sinceStart, double sinceProgress) =>
            sinceProgress > PassSeconds || sinceStart > MaxPassSeconds;

        /// <summary>
        /// Already past by a stand-off, with the door open and a way on to the goal, so the
        /// crossing needs no door work.
        /// </summary>
        public static bool AlreadyThrough(float pastDoor, bool openToDoor, bool wayReachesGoal) =>
            pastDoor >= StandOff && openToDoor && wayReachesGoal;

        public static bool GiveUpAtOnce(bool hostile) => hostile;

        public static bool LookForDoorNow(float wayEndGap) => wayEndGap >= EarlyLookGap;

        public static bool LookForDoorNow(float wayEndGap, bool wallsBetween) =>
            wallsBetween || LookForDoorNow(wayEndGap);

        /// <summary>
        /// The stored way still serves the goal when its target lies within 1 flat of it.
        /// </summary>
        public static bool WayIsFor(Vec3 askedFor, Vec3 goal) => (askedFor - goal).Flat.Length < SameGoalWithin;

        public static bool NearEnoughToLookEarly(float doorFromHim) => doorFromHim <= EarlyLookReach;

        public static bool NearEnoughToLookEarly(float doorFromHim, bool ofWalledHut) =>
            ofWalledHut || NearEnoughToLookEarly(doorFromHim);

        /// <summary>
        /// Returns the first footprint in list order that holds exactly one of the way's end and
        /// the goal, meaning its walls lie between them.
        /// </summary>
        public static Footprint HutWallsBetween(Vec3 wayEnd, Vec3 goal, IReadOnlyList<Footprint> huts,
            float siteMargin = 0f)
        {
            if (huts == null) return null;
            foreach (Footprint hut in huts)
            {
                if (hut == null) continue;
                Footprint inner = hut.Grow(-siteMargin);
                if (inner.Contains(goal) != inner.Contains(wayEnd))
                    return hut;
            }
            return null;
        }

        /// <summary>
        /// A settler still more than 0.3 on the start side and too far off the axis is first sent
        /// to the stand spot to line up. Otherwise he steps 1.5 beyond. The tolerance widens once
        /// he is lined up: at 0.5 off the axis, 0.35 fails but 0.8 passes, so he does not bounce
        /// between the two targets.
        /// </summary>
        public static Vec3 ThroughStep(Vec3 door, Vec3 forward, int startSide, Vec3 settler, bool linedUp = false)
        {
            Vec3 axis = forward.Flat.Normalized;
            Vec3 offset = (settler - door).Flat;
            float along = Vec3.Dot(offset, axis);
            float sideways = (offset - axis * along).Length;
            if (along * startSide > WithinReach && sideways > (linedUp ? LineUpSlack : LineUpSideways))
                return OnSide(door, forward, startSide, StandOff);
            return OnSide(door, forward, -startSide, StepBeyond);
        }

        public static bool ReadyToOpen(float distanceToDoor) => distanceToDoor <= OpenReach;

        /// <summary>
        /// Allows 0.8 past any stand-off, so a stand-off of 2.8 opens from 3.6.
        /// </summary>
        public static bool ReadyToOpen(float distanceToDoor, float standOff) =>
            distanceToDoor <= standOff + (OpenReach - StandOff);

        public static bool ReadyToOpen(Doorway door, Vec3 settler, float standOff) =>
            ReadyToOpen(Vec3.Distance(settler.Flat, door.Middle.Flat), standOff)
            && Sideways(door, settler) <= OpenReach
            && AtDoorHeight(door, settler.Y);

        /// <summary>
        /// After 1.5 s without getting closer, a settler may open from up to 2.8 away, and he must
        /// be within 1.5 of the axis.
        /// </summary>
        public static bool ReadyAfterStall(Doorway door, Vec3 settler, float standOff, float secondsNotCloser) =>
            secondsNotCloser >= StallOpenSeconds
            && Vec3.Distance(settler.Flat, door.Middle.Flat) <= OpenReach + StallOpenExtra
            && Sideways(door, settler) <= ThroughSideways
            && AtDoorHeight(door, settler.Y);

        /// <summary>
        /// The crossing is NotYet until the settler is on the far side and at least a stand-off
        /// away. Too far from the axis counts as having gone round. At door height counts as
        /// Through. Otherwise, on the ground it is Round, and airborne it stays NotYet.
        /// </summary>
        public static DoorCrossing Crossing(Doorway door, int startSide, Vec3 settler, bool onGround)
        {
            if (SideOf(door.Middle, door.Forward, settler) != -startSide
                || Vec3.Distance(settler.Flat, door.Middle.Flat) < StandOff)
                return DoorCrossing.NotYet;
            if (Sideways(door, settler) > ThroughSideways)
                return DoorCrossing.Round;
            if (AtDoorHeight(door, settler.Y))
                return DoorCrossing.Through;
            return onGround ? DoorCrossing.Round : DoorCrossing.NotYet;
        }

        /// <summary>
        /// Allows from 3 below the floor up to the larger of 1.2 or the door's height minus 1.8. A
        /// door 4 high allows up to 2.2 above its floor.
        /// </summary>
        public static bool AtDoorHeight(Doorway door, float feetY) =>
            feetY >= door.FloorY - BelowFloor
            && feetY <= door.FloorY + Math.Max(AboveFloor, door.Height - SettlerHeight);

        /// <summary>
        /// Perpendicular flat distance from the line through the door's middle along its forward
        /// axis.
        /// </summary>
        private static float Sideways(Doorway door, Vec3 point)
        {
            Vec3 axis = door.Forward.Flat.Normalized;
            Vec3 offset = (point - door.Middle).Flat;
            return (offset - axis * Vec3.Dot(offset, axis)).Length;
        }

        /// <summary>
        /// Within 1.3 flat of the door, and from 2.5 below to 1 above its height.
        /// </summary>
        public static bool InDoorway(Vec3 door, Vec3 person) =>
            Vec3.Distance(person.Flat, door.Flat) <= DoorwayReach
            && person.Y >= door.Y - 2.5f
            && person.Y <= door.Y + 1f;

        public static bool AskAgain(float sinceAsked) => sinceAsked >= AskAgainSeconds;
    }
}
