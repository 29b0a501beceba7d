/*
 * Decides whose ground a point is on and where a colony's guards stand. AreaCircle tests a point
 * against one circle. ColonyArea cuts tower circles back to the hall's reach and picks one colony
 * among overlapping ones, halls before towers and nearest first. GuardLevels turns the hall's
 * level into a radius and a guard count, and GuardPosts lays out spots along a post, a spot in
 * front of it, and the rings guards gather on when the alarm goes. All members are pure functions
 * of their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// A read-only centre and radius; Holds counts a point on the rim as inside.
    /// </summary>
    public struct AreaCircle
    {
        public AreaCircle(GroundPoint centre, float radius)
        {
            Centre = centre;
            Radius = radius;
        }

        public GroundPoint Centre { get; }
        public float Radius { get; }

        /// <summary>Whether the point lies inside the circle.</summary>
        public bool Holds(GroundPoint p)
        {
            return ColonyRules.Distance(Centre, p) <= Radius;
        }
    }

    /// <summary>
    /// One colony's hall circle plus its towers' circles, as
    /// ColonyArea.ChooseColony asks about them.
    /// </summary>
    public sealed class ColonyAreaInfo
    {
        /// <summary>
        /// Defaults to an empty id, and ChooseColony returns this string as it stands.
        /// </summary>
        public string ColonyId = "";
        public AreaCircle Hall;
        public bool HallLoaded;
        public List<AreaCircle> Towers { get; } = new List<AreaCircle>();
    }

    /// <summary>
    /// Which colony's territory a point is on: the hall's circle, and each
    /// tower's circle. Several colonies' circles can cover one point, and
    /// ChooseColony says whose it is.
    /// </summary>
    public static class ColonyArea
    {
        /// <summary>
        /// The smallest circle a tower is given; a smaller one is none.
        /// </summary>
        public const float MinTowerRadius = 10f;

        public static bool Contains(IEnumerable<AreaCircle> circles, GroundPoint p)
        {
            // A null list holds nothing.
            return circles != null && circles.Any(c => c.Holds(p));
        }

        /// <summary>
        /// Whether the border is asked about: always, except for an upgrade of
        /// a hut that already belongs to a colony.
        /// </summary>
        public static bool AsksBorder(bool upgrade, string hutColonyId)
        {
            // Only an upgrade of a hut that already has a colony id skips the border check; new
            // buildings and upgrades of unclaimed huts are checked.
            return !upgrade || string.IsNullOrEmpty(hutColonyId);
        }

        /// <summary>
        /// Whether the colony there is another one than the own.
        /// </summary>
        public static bool OtherColony(string ownColonyId, string colonyThere)
        {
            // A null or empty colony there is never another one, while a null own id against any
            // named colony is.
            return !string.IsNullOrEmpty(colonyThere) && colonyThere != ownColonyId;
        }

        /// <summary>
        /// A tower's circle around where it stands: its own radius, cut back
        /// so it stays within maxReach of the hall. null when that leaves less
        /// than MinTowerRadius.
        /// </summary>
        public static System.Nullable<AreaCircle> TowerCircle(GroundPoint hall,
            GroundPoint tower, float radius, float maxReach)
        {
            // Example: radius 30, maxReach 50, tower 35 m from the hall gives min(30, 15) = 15, a
            // 15 m circle. At 45 m it would be 5 m, under MinTowerRadius, so there is no circle.
            // Beyond maxReach the remainder is negative and also gives none.
            float r = Math.Min(radius, maxReach - ColonyRules.Distance(hall, tower));
            return r >= MinTowerRadius ? new AreaCircle(tower, r) : new System.Nullable<AreaCircle>();
        }

        /// <summary>
        /// An unfinished tower does not stand yet; orders of any other kind,
        /// and no order at all, stand.
        /// </summary>
        public static bool TowerStands(BuildOrderRecord order)
        {
            // Only a tower order that is not yet Done makes the tower not stand.
            return order == null || order.Kind != OrderKind.Build
                || order.State == BuildState.Done;
        }

        /// <summary>
        /// Which colony's circle a point is on. A colony whose hall circle
        /// holds the point wins it; only where no hall reaches are the towers
        /// asked. Nearest wins otherwise, lexicographically smaller id on an
        /// exact tie; null when none of the colonies holds the point.
        /// </summary>
        public static string ChooseColony(GroundPoint at, IEnumerable<ColonyAreaInfo> colonies)
        {
            // Null entries are dropped, and the list is built once because it is walked twice.
            var all = (colonies ?? Enumerable.Empty<ColonyAreaInfo>())
                .Where(c => c != null).ToList();

            // Halls come first: a point inside any hall circle goes to the nearest such hall,
            // whatever towers also cover it.
            string bestId = Nearest(all
                .Where(c => c.Hall.Holds(at))
                .Select(c => new KeyValuePair<string, float>(
                    c.ColonyId, ColonyRules.Distance(c.Hall.Centre, at))));
            if (bestId != null) return bestId;

            // Only when no hall holds the point. Each tower that holds it is a candidate for its
            // colony, so one colony can appear more than once, and its nearest tower is what
            // counts.
            return Nearest(all.SelectMany(c => c.Towers.Where(t => t.Holds(at))
                .Select(t => new KeyValuePair<string, float>(
                    c.ColonyId, ColonyRules.Distance(t.Centre, at)))));
        }

        private static string Nearest(IEnumerable<KeyValuePair<string, float>> candidates)
        {
            string bestId = null;
            float bestDist = float.MaxValue;
            foreach (KeyValuePair<string, float> c in candidates)
            {
                // The first candidate is always taken. After that one nearer by 0.0001 m or more
                // wins, and one within 0.0001 m of the best wins only with an ordinally smaller id.
                // Empty input returns null.
                if (bestId == null || c.Value <= bestDist - 0.0001f ||
                    (Math.Abs(c.Value - bestDist) < 0.0001f && string.CompareOrdinal(c.Key, bestId) < 0))
                {
                    bestId = c.Key;
                    bestDist = c.Value;
                }
            }
            return bestId;
        }
    }

    /// <summary>
    /// A colony's guards scale with its hall's level: more of them and a
    /// longer reach.
    /// </summary>
    public static class GuardLevels
    {
        /// <summary>How far out the colony's bounds start, per level.</summary>
        public static float Radius(int level)
        {
            // 20 m plus 5 m per clamped level, so level 4 gives 40 m.
            return 20f + 5f * HutLevels.Clamp(level);
        }
        /// <summary>Half the level, rounded up.</summary>
        public static int Guards(int level)
        {
            // Integer division after adding one rounds up: level 3 gives 2 guards, level 4 gives
            // 2, level 5 gives 3.
            return (HutLevels.Clamp(level) + 1) / 2;
        }
    }

    /// <summary>
    /// Where a colony's guards stand: at their post, along it, and in rings
    /// when the alarm goes.
    /// </summary>
    public static class GuardPosts
    {
        /// <summary>The places along the post a guard may stand at.</summary>
        public static System.Collections.Generic.List<Vec3> Candidates(Vec3 post, Vec3 right)
        {
            // right is flattened and normalised, so neither its tilt nor its length moves the
            // spots.
            Vec3 along = right.Flat.Normalized;
            return s_postSteps.Select(step => post + along * step).ToList();
        }

        /// <summary>
        /// The post itself first, then one metre to each side, then two.
        /// </summary>
        private static readonly float[] s_postSteps =
            {
                0f,
                1f, -1f,
                2f, -2f
            };

        /// <summary>The ask for a spot to stand at among a post's candidates.</summary>
        public static StandAsk StandAsk(Vec3 post, IList<Vec3> candidates, IEnumerable<FireRing> fires,
                                        IEnumerable<Vec3> doors)
        {
            // Unlike a round's ask, this one sets no others, no ownership test and no way checks.
            return new StandAsk
            {
                Anchor = post,
                Ground = StandOn.GroundOrFloor,
                LookFrom = PostLookFrom,
                FloorGap = 2f,
                MaxHeightOff = 2f,
                Candidates = candidates,
                Fires = fires,
                Doors = doors,
                DoorGap = 2f,
            };
        }

        /// <summary>
        /// Where a guard stands at his post: DoorOut past the door when there
        /// is one in front, else ChestOut out from the post.
        /// </summary>
        public static void PostSpot(bool hasDoor, float doorX, float doorZ,
                                    out float x, out float z)
        {
            // A door at z 0 or behind counts as no door. A door at (0.5, 1.2) puts him at (0.5,
            // 4.0); no door puts him at (0, 3.5).
            if (!hasDoor || doorZ <= 0f) { x = 0f; z = ChestOut; return; }
            x = doorX;
            z = doorZ + DoorOut;
        }

        public const int PostLookFrom = 2;

        /// <summary>Metres between the places guards are called to.</summary>
        public const float Spacing = 3f;

        /// <summary>How far out from the post a guard stands when there is no door in front.</summary>
        public const float ChestOut = 3.5f;

        /// <summary>How far past the door a guard stands.</summary>
        public const float DoorOut = 2.8f;

        /// <summary>How long an alarm spot is kept before it is looked at again.</summary>
        public const float AlarmRecheckSeconds = 5f;

        /// <summary>
        /// Whether a tower's post is within this guard's reach.
        /// </summary>
        public static bool MayPost(float fromTower, float patrol)
        {
            // Inclusive: a tower exactly at the patrol distance is in reach.
            return fromTower <= patrol;
        }

        /// <summary>
        /// Where the n-th guard stands to watch: the post itself, then
        /// 3, -3, 6, -6... metres along the post.
        /// </summary>
        public static float Offset(int index)
        {
            if (index <= 0) return 0f;
            // Odd indices go to the positive side and even ones to the negative, 3 m per rank: 1 →
            // 3, 2 → -3, 3 → 6, 4 → -6.
            int rank = (index + 1) / 2;
            return (index % 2 == 1 ? 1f : -1f) * 3f * rank;
        }

        /// <summary>
        /// The places one ask tries: `tries` of them starting at `place` and
        /// `guards` apart.
        /// </summary>
        public static int[] AlarmSpotsToTry(int place, int guards, int tries)
        {
            // A negative place or tries count clamps to 0, and zero guards becomes a stride of 1.
            // Example: place 2, 3 guards, 4 tries gives 2, 5, 8, 11.
            int stride = Math.Max(1, guards);
            int start = Math.Max(0, place);
            int count = Math.Max(0, tries);

            int[] spots = new int[count];
            for (int t = 0; t < count; t++) spots[t] = start + t * stride;
            return spots;
        }

        /// <summary>
        /// Whether to ask for the way again: only when the spot was not chosen
        /// with a way to it.
        /// </summary>
        public static bool RecheckWay(bool chosenWithWay)
        {
            return !chosenWithWay;
        }

        /// <summary>
        /// An alarm spot is open on the ground or the alarm's own floor, out of water, within 3 m of
        /// height, with room to stand and clear of fires.
        /// </summary>
        public static bool AlarmSpotOpen(bool onGround, bool onAlarmsFloor, bool inWater, float heightOff,
                                         bool roomToStand, bool clearOfFires) =>
            (onGround || onAlarmsFloor) && !inWater && Math.Abs(heightOff) <= 3f
            && roomToStand && clearOfFires;

        /// <summary>the first open spot that can be walked to, else the first open one</summary>
        public static int ChooseAlarmSpot(int count, Func<int, bool> open, Func<int, bool> walkable, out bool reached)
        {
            // Returns the first index that is both open and walkable, with reached set. Otherwise
            // it returns the first open one with reached false, or -1 when none is open. walkable
            // is only asked of open spots, and the loop stops at the first that passes.
            reached = false;
            int first = -1;
            for (int i = 0; i < count; i++)
            {
                if (!open(i)) continue;
                if (first < 0) first = i;
                if (walkable(i)) { reached = true; return i; }
            }
            return first;
        }

        /// <summary>keeps the spot for the same alarm while it was checked lately or is still open</summary>
        public static bool KeepAlarmSpot(bool sameAlarm, float sinceChecked, bool stillOpen)
        {
            // Both cases need the same alarm; within 5 s of a check the spot is kept even when it
            // is no longer open.
            return sameAlarm && (sinceChecked < AlarmRecheckSeconds || stillOpen);
        }

        /// <summary>where the nth guard is called to gather, rings out from the colony's centre</summary>
        public static void AlarmSpot(int index, out float dx, out float dz)
        {
            dx = dz = 0f;
            if (index <= 0) return;

            // ring r holds 6r places, r * Spacing out
            int ring = 1;
            int first = 1;
            // Ring r starts at index first and holds 6r places: indices 1-6 are ring 1 and 7-18
            // are ring 2.
            while (index >= first + 6 * ring) { first += 6 * ring; ring++; }

            // Example: index 7 is the first of ring 2, angle 0, so (0, 6). Index 4 is half way
            // round ring 1, angle π, so (0, -3). Index 0 or below stays at the centre.
            double angle = Math.PI * 2.0 * (index - first) / (6 * ring);
            dx = (float)(Math.Sin(angle) * Spacing * ring);
            dz = (float)(Math.Cos(angle) * Spacing * ring);
        }
    }
}
