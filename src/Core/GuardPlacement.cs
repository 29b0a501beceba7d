using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class PlacementOffset
    {
        public float Value { get; private set; }
        public const float Step = 0.25f;
        public const float Limit = 2f;

        public void Raise() => Value = Clamp(Value + Step);
        public void Lower() => Value = Clamp(Value - Step);

        /// Choosing another piece resets the offset to that piece's start.
        public void Select(string piece)
        {
            piece = piece ?? "";
            // Choosing the same piece again keeps a changed offset.
            if (piece == _piece)
                return;
            _piece = piece;
            Value = StartFor(piece);
        }

        /// The storehouse starts a little raised; everything else at 0.
        public static float StartFor(string piece) =>
            piece == "vc_hut_storehouse" ? 0.75f : 0f;

        static float Clamp(float value) =>
            (float)(Math.Round(Math.Max(-Limit, Math.Min(Limit, value)) / Step) * Step);

        string _piece = "";
    }

    /// Lifts the ghost by the offset, remembering the position it was lifted
    /// from so a position already lifted is not lifted again.
    public sealed class GhostLift
    {
        Vec3 _base;
        Vec3 _lifted;
        bool _have;

        public Vec3 Lift(Vec3 position, float offset)
        {
            // A position equal to the last lifted one is treated as already lifted, so repeated
            // calls don't stack the offset each frame.
            Vec3 s_from = _have && Vec3.Distance(position, _lifted) < 0.0005f ? _base : position;
            _base = s_from;
            _lifted = new Vec3(s_from.X, s_from.Y + offset, s_from.Z);
            _have = true;
            return _lifted;
        }

        /// <summary>
        /// After this the next position is taken as unlifted.
        /// </summary>
        public void Forget() => _have = false;
    }

    /// A round area on the ground.
    public struct AreaCircle
    {
        public GroundPoint Centre { get; }
        public float Radius { get; }

        public AreaCircle(GroundPoint centre, float radius)
        {
            Centre = centre;
            Radius = radius;
        }

        public bool Holds(GroundPoint p) => ColonyRules.Distance(Centre, p) <= Radius;
    }

    /// A colony's hall area and the areas of its towers.
    public sealed class ColonyAreaInfo
    {
        public AreaCircle Hall;
        public bool HallLoaded;
        public string ColonyId = "";
        public List<AreaCircle> Towers { get; } = new List<AreaCircle>();
    }

    /// Which colony a spot belongs to.
    public static class ColonyArea
    {
        public const float MinTowerRadius = 10f;

        public static bool Contains(IEnumerable<AreaCircle> circles, GroundPoint p) =>
            circles != null && circles.Any(c => c.Holds(p));

        /// A tower's area, cut back so it stays within the colony's reach;
        /// none when too little of it is left.
        public static AreaCircle? TowerCircle(GroundPoint hall, GroundPoint tower, float radius, float maxReach)
        {
            float s_radius = Math.Min(radius, maxReach - ColonyRules.Distance(hall, tower));
            // The negated test also turns NaN down; towers left under 10 metres get no area.
            if (!(s_radius >= MinTowerRadius))
                return null;
            return new AreaCircle(tower, s_radius);
        }

        /// A tower stands unless it is still being built.
        public static bool TowerStands(BuildOrderRecord order) =>
            order == null || order.Kind != BuildKind.New || order.State == BuildState.Done;

        /// The colony whose hall holds the spot, nearest first; failing that,
        /// the colony with the nearest tower holding it.
        public static string ChooseColony(GroundPoint at, IEnumerable<ColonyAreaInfo> colonies)
        {
            List<ColonyAreaInfo> s_all = (colonies ?? Enumerable.Empty<ColonyAreaInfo>())
                .Where(c => c != null)
                .ToList();
            string s_hall = Nearest(s_all
                .Where(c => c.Hall.Holds(at))
                .Select(c => new KeyValuePair<string, float>(c.ColonyId, ColonyRules.Distance(c.Hall.Centre, at))));
            // A hall always beats a tower, even a nearer one.
            if (s_hall != null)
                return s_hall;
            return Nearest(s_all.SelectMany(c => c.Towers
                .Where(t => t.Holds(at))
                .Select(t => new KeyValuePair<string, float>(c.ColonyId, ColonyRules.Distance(t.Centre, at)))));
        }

        static string Nearest(IEnumerable<KeyValuePair<string, float>> candidates)
        {
            string s_best = null;
            float s_distance = float.MaxValue;
            foreach (KeyValuePair<string, float> c in candidates)
            {
                // Near ties (within 0.0001) go to the lower id by ordinal order, so the choice
                // doesn't depend on list order.
                if (s_best == null || c.Value <= s_distance - 0.0001f
                    || (Math.Abs(c.Value - s_distance) < 0.0001f && string.CompareOrdinal(c.Key, s_best) < 0))
                {
                    s_best = c.Key;
                    s_distance = c.Value;
                }
            }
            return s_best;
        }
    }

    /// What a guard tower gives at each level.
    public static class GuardLevels
    {
        /// <summary>
        /// Example: level 2 gives 30 metres, if HutLevels.Clamp leaves it at 2.
        /// </summary>
        public static float Radius(int level) => 20f + 5f * HutLevels.Clamp(level);

        /// <summary>
        /// One guard per two levels, rounded up: levels 1 and 2 give 1, 3 gives 2.
        /// </summary>
        public static int Guards(int level) => (HutLevels.Clamp(level) + 1) / 2;
    }

    /// Where guards stand.
    public static class GuardPosts
    {
        public const float Spacing = 3f;
        public const float ChestOut = 3.5f;
        public const float DoorOut = 2.8f;
        public const float AlarmRecheckSeconds = 5f;

        /// In front of the door when there is one ahead, else in front of the chest.
        public static void PostSpot(bool hasDoor, float doorX, float doorZ, out float x, out float z)
        {
            // A door at or behind the centre along Z is ignored and the chest is used.
            if (!hasDoor || doorZ <= 0f)
            {
                x = 0f;
                z = ChestOut;
                return;
            }
            x = doorX;
            z = doorZ + DoorOut;
        }

        public static bool MayPost(float fromTower, float patrol) => fromTower <= patrol;

        /// Guards stand side by side, alternating right and left of the first.
        public static float Offset(int index)
        {
            if (index <= 0)
                return 0f;
            // Index 1 goes 3 right, 2 goes 3 left, 3 goes 6 right, 4 goes 6 left.
            int s_pair = (index + 1) / 2;
            return (index % 2 == 1 ? 1f : -1f) * Spacing * s_pair;
        }

        /// The alarm spots a guard tries, each guard taking every n-th.
        public static int[] AlarmSpotsToTry(int place, int guards, int tries)
        {
            int s_guards = Math.Max(1, guards);
            int s_place = Math.Max(0, place);
            int s_tries = Math.Max(0, tries);
            int[] s_spots = new int[s_tries];
            for (int i = 0; i < s_tries; i++)
                s_spots[i] = s_place + i * s_guards;
            return s_spots;
        }

        public static bool AlarmSpotOpen(bool onGround, bool onAlarmsFloor, bool inWater, float heightOff,
                                         bool roomToStand, bool clearOfFires) =>
            (onGround || onAlarmsFloor) && !inWater && Math.Abs(heightOff) <= 3f
            && roomToStand && clearOfFires;

        /// The first open spot that can be walked to; failing that, the first
        /// open one, or -1.
        public static int ChooseAlarmSpot(int count, Func<int, bool> open, Func<int, bool> walkable, out bool reached)
        {
            reached = false;
            int s_first = -1;
            for (int i = 0; i < count; i++)
            {
                if (!open(i))
                    continue;
                if (s_first < 0)
                    s_first = i;
                if (walkable(i))
                {
                    reached = true;
                    return i;
                }
            }
            // reached stays false here, so the caller knows the spot may not be reachable.
            return s_first;
        }

        /// <summary>
        /// Only a spot chosen without a known way needs its way checked again.
        /// </summary>
        public static bool RecheckWay(bool chosenWithWay) => !chosenWithWay;

        public static bool KeepAlarmSpot(bool sameAlarm, float sinceChecked, bool stillOpen) =>
            sameAlarm && (sinceChecked < AlarmRecheckSeconds || stillOpen);

        /// Alarm spots in rings around the centre: six in the first ring,
        /// twelve in the second, and so on, a spacing apart.
        public static void AlarmSpot(int index, out float dx, out float dz)
        {
            dx = dz = 0f;
            if (index <= 0)
                return;
            int s_ring = 1;
            int s_first = 1;
            // Ring n holds 6n spots and starts after 1 + 3n(n−1) earlier ones: ring 1 is indices 1
            // to 6, ring 2 is 7 to 18.
            while (index >= s_first + 6 * s_ring)
            {
                s_first += 6 * s_ring;
                s_ring++;
            }
            // Spots go evenly round each ring from +Z, at radius Spacing times ring; index 7 is
            // (0, 6).
            double s_angle = 2 * Math.PI * (index - s_first) / (6 * s_ring);
            dx = (float)(Math.Sin(s_angle) * Spacing * s_ring);
            dz = (float)(Math.Cos(s_angle) * Spacing * s_ring);
        }
    }
}
