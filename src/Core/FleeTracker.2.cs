using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Where a fleeing man runs, and what kind of place it is.
    public struct Shelter
    {
        public Shelter(ShelterKind kind, GroundPoint point)
        {
            Kind = kind;
            Point = point;
        }

        public ShelterKind Kind { get; }
        public GroundPoint Point { get; }
    }

    // Pure decision rules for a settler fleeing to its great hall, kept free of Unity/game
    // types so the thresholds can be unit-tested.
    public sealed class FleeTracker
    {
        public bool Fleeing { get; private set; }
        /// <summary>
        /// Starts at negative infinity so no calm timer runs before the first threat.
        /// </summary>
        double _lastThreat = double.NegativeInfinity;

        // Evaluate once per frame. nearestMonster is the distance to the closest attacking
        // monster (double.PositiveInfinity if none), lastHitTime is the game time of the most recent
        // hit (negative infinity if never), now is the current game time. Returns
        // whether the settler is fleeing.
        public const float StartDistance = 12f;   // an enemy this close sets a man off
        public const float WatchDistance = 20f;   // close enough to hold the calm timer
        public const float HitMemorySeconds = 5f; // how long a hit is blamed on
        public const float CalmSeconds = 15f;     // quiet this long before settling
        public const float RunAwayDistance = 15f; // how far from the threat a man with nowhere to run to goes
        public const float WeakReach = 3f;        // how close a weak creature counts
        public const float WeakFightReach = 8f;   // how close a weak creature with a target counts
        public const int WeakMostLevel = 2;       // the highest level still counted as weak

        public const float ShelterClear = 5f;     // a shelter closer than this to the threat is none

        // A shelter is chosen again when there is none, the threat has moved this far,
        // he was bitten, or the threat is too near the shelter.
        public const float ChooseAgainMoved = 5f;

        public bool Update(float nearestMonster, double lastHitTime, double now,
                           float startDistance = StartDistance)
        {
            // The calm timer counts from the last time a monster was near or a hit landed;
            // a hit within HitMemorySeconds starts the flight.
            if (nearestMonster <= WatchDistance) _lastThreat = now;
            // A hit that lands later than the last sighting pushes the calm timer forward too.
            if (lastHitTime > _lastThreat) _lastThreat = lastHitTime;
            // With lastHitTime at negative infinity the difference is infinite, so never a recent
            // hit.
            bool hitRecently = (now - lastHitTime) <= HitMemorySeconds;
            // Starting uses startDistance and a recent hit; stopping needs CalmSeconds from the
            // last threat, so a monster between 12 and 20 metres keeps a fleeing man fleeing
            // without setting off a calm one.
            if (!Fleeing)
                Fleeing = nearestMonster <= startDistance || hitRecently;
            else if (now - _lastThreat >= CalmSeconds)
                Fleeing = false;
            return Fleeing;
        }

        // What counts as danger to a man. Nothing does while he sleeps.
        public static bool Counts(bool sleeping, bool alerted, bool hasTarget, float distance,
                                  bool passiveEnemies = false, bool weak = false,
                                  bool targetsHim = false)
        {
            if (sleeping) return false;
            // A weak creature that is not after him counts only when it is close.
            if (weak && !targetsHim)
                return (!passiveEnemies || alerted || hasTarget)
                    && (distance <= WeakReach || (hasTarget && distance <= WeakFightReach));
            // Anything else counts within StartDistance unless enemies are passive, or
            // once it is alerted or has a target.
            return (!passiveEnemies && distance <= StartDistance) || alerted || hasTarget;
        }

        public static bool IsWeak(string prefabName, int level = 1)
        {
            // Only the lowest levels of the weak creatures count as weak.
            return prefabName != null && s_weak.Contains(prefabName) && level <= WeakMostLevel;
        }

        /// <summary>
        /// Ordinal names of game prefabs; a match must be exact.
        /// </summary>
        static readonly HashSet<string> s_weak = new HashSet<string> { "Neck", "Greyling", "Boar" };

        // The nearer of the great hall and the hut that is safe from the threat; with
        // neither, away from the threat, or where he stands if there is no threat.
        public static Shelter ChooseShelter(GroundPoint me, GroundPoint? hall, GroundPoint? hut,
                                           GroundPoint? threat)
        {
            if (hall.HasValue && !SafeFrom(hall.Value, me, threat)) hall = null;
            if (hut.HasValue && !SafeFrom(hut.Value, me, threat)) hut = null;
            // On a tie the great hall wins.
            if (hall.HasValue && hut.HasValue)
                return ColonyRules.Distance(me, hall.Value) <= ColonyRules.Distance(me, hut.Value)
                    ? new Shelter(ShelterKind.TownHall, hall.Value)
                    : new Shelter(ShelterKind.Hut, hut.Value);
            if (hall.HasValue) return new Shelter(ShelterKind.TownHall, hall.Value);
            if (hut.HasValue) return new Shelter(ShelterKind.Hut, hut.Value);
            // With no threat he is told to stay where he stands.
            return threat.HasValue ? RunAway(me, threat.Value) : new Shelter(ShelterKind.AwayFromThreat, me);
        }

        // A shelter at least as far from the threat as the man, and never within a
        // few strides of it.
        static bool SafeFrom(GroundPoint shelter, GroundPoint me, GroundPoint? threat)
        {
            // The shelter must be no nearer the threat than he is and at least ShelterClear from
            // it, e.g. him 3 m from the threat needs a shelter 5 m off, him 10 m off needs 10 m.
            return threat == null
                || ColonyRules.Distance(shelter, threat.Value)
                       >= Math.Max(ShelterClear, ColonyRules.Distance(me, threat.Value));
        }

        public static bool ChooseShelterAgain(bool haveShelter, float threatMoved,
                                              bool bittenSince, float threatToShelter)
        {
            return !haveShelter || threatMoved > ChooseAgainMoved || bittenSince
                || threatToShelter < ShelterClear;
        }

        static Shelter RunAway(GroundPoint me, GroundPoint threat)
        {
            float dx = me.X - threat.X, dz = me.Z - threat.Z;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // Standing on the threat, any way is as good, so he runs along +X.
            if (len < 0.01f) { dx = 1f; dz = 0f; len = 1f; }
            return new Shelter(ShelterKind.AwayFromThreat,
                new GroundPoint(me.X + dx / len * RunAwayDistance,
                           me.Z + dz / len * RunAwayDistance));
        }
    }
}
