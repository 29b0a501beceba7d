/*
 * Decides when a settler drops his work to flee and where he goes. An instance keeps a threat
 * clock across calls to Update and turns Fleeing on and off from it. The static members are pure:
 * Counts and IsWeak filter which creatures are threats. ChooseShelter keeps the nearer of hall or
 * hut that passes SafeFrom, and otherwise builds a run-away point. That point turns away from the
 * threat in widening steps, and each straight line is tested against building footprints.
 */
namespace VikingColonies.Core;

/// <summary>
/// When to drop the work and run, and where to run to when there is no shelter.
/// </summary>
public sealed class FleeTracker
{
    /// <summary>
    /// Height band, up or down, within which a run-away spot still counts as his own ground in
    /// RunAwayAsk.
    /// </summary>
    public const float RunAwayBand = 4f;
    /// <summary>
    /// A threat this close starts a flight, and Counts also uses it for hostiles when enemies are
    /// not passive.
    /// </summary>
    public const float StartDistance = 12f;
    /// <summary>
    /// Anything inside this ring keeps refreshing the threat clock, so a monster lingering between
    /// 12 and 20 stops the flight from ending.
    /// </summary>
    public const float WatchDistance = 20f;
    public const float HitMemorySeconds = 5f;
    public const float CalmSeconds = 15f;
    /// <summary>
    /// Length of each leg tried by RunAway.
    /// </summary>
    public const float RunAwayDistance = 15f;

    /// <summary>
    /// Candidate run-away points: each turn at the full distance, then each turn
    /// at two thirds of it.
    /// </summary>
    public static System.Collections.Generic.List<Vec3> RunAwayCandidates(Vec3 me, Vec3 point)
    {
        // Both bearing and distance come from point minus me, flattened, so the candidates lie
        // along the way towards point at its own range.
        Vec3 fromThreat = (point - me).Flat;
        float distance = fromThreat.Length;
        var spots = StandPlace.Turns(me, fromThreat, distance, s_runTurns);
        // The second set is at two thirds of the distance, for example 15 becomes 10, and is
        // appended after the full-distance set.
        spots.AddRange(StandPlace.Turns(me, fromThreat, distance * 2f / 3f, s_runTurns));
        return spots;
    }

    /// <summary>
    /// Builds the StandAsk that judges run-away candidates on terrain from where he stands, with
    /// the given fires passed along.
    /// </summary>
    public static StandAsk RunAwayAsk(Vec3 me,
                                      System.Collections.Generic.IList<Vec3> spots,
                                      System.Collections.Generic.IEnumerable<FireRing> fires)
        => new()
        {
            Anchor = me,
            Ground = StandOn.Terrain,
            Candidates = spots,
            Fires = fires,

            // Only points at about his own height count as his.
            Own = at => System.Math.Abs(at.Y - me.Y) <= RunAwayBand,
        };

    /// <summary>Turns, in degrees, tried for the run-away points.</summary>
    static readonly float[] s_runTurns = { 0, 25, -25, 50, -50 };

    /// <summary>
    /// Negative infinity means no threat yet; now minus it is infinite, so a new tracker always
    /// counts as calm.
    /// </summary>
    private double _lastThreat = double.NegativeInfinity;
    public bool Fleeing { get; private set; }

    /// <summary>
    /// Starts fleeing when a monster is close or he was hit recently; stops once
    /// nothing has threatened him for <see cref="CalmSeconds"/>.
    /// </summary>
    public bool Update(float nearestMonster, double lastHitTime, double now, float startDistance = StartDistance)
    {
        // A monster inside the watch ring refreshes the clock even when it is too far off to start
        // a flight.
        if (nearestMonster <= WatchDistance)
            _lastThreat = now;

        // A hit newer than the last sighting also refreshes the clock.
        if (lastHitTime > _lastThreat)
            _lastThreat = lastHitTime;

        // Example: hit at 100 and now 104 gives 4, which is within 5, so he was recently hit; at
        // 106 he was not.
        bool recentlyHit = now - lastHitTime <= HitMemorySeconds;

        // Starting needs a close monster or a recent hit, but stopping needs CalmSeconds with no
        // sighting or hit; for example, a last threat at 100 keeps him fleeing until now reaches
        // 115.
        if (!Fleeing)
            Fleeing = nearestMonster <= startDistance || recentlyHit;
        else if (now - _lastThreat >= CalmSeconds)
            Fleeing = false;

        return Fleeing;
    }

    /// <summary>Reach of a weak creature, inside which it counts as a threat.</summary>
    public const float WeakReach = 3f;
    /// <summary>How close a weak creature with a target has to be to count.</summary>
    public const float WeakFightReach = 8f;
    /// <summary>Higher than this and a creature is no longer weak.</summary>
    public const int WeakMostLevel = 2;

    /// <summary>How close to the shelter is close enough to stop.</summary>
    public const float ShelterStop = 4f;

    /// <summary>The other stop: close to the spot itself.</summary>
    public const float SpotStop = 1f;

    /// <summary>How close to the spot is close enough when clear of fires.</summary>
    public const float SpotNear = 2.5f;

    /// <summary>How far clear of hostiles a shelter has to be.</summary>
    public const float ShelterClear = 5f;

    public const float StandOff = 4f;

    /// <summary>Choose a shelter again once the threat has moved this far.</summary>
    public const float ChooseAgainMoved = 5f;

    /// <summary>How much room is kept around a wall when judging a run.</summary>
    public const float WallClearance = 1f;
    /// <summary>
    /// A sleeping creature never counts. A weak one not targeting him counts only within WeakReach,
    /// or within WeakFightReach when it has a target; with passive enemies it must also be alerted
    /// or have a target. Any other creature counts when alerted, when it has a target, or within
    /// StartDistance unless enemies are passive. Example: weak, 6 away, with a target: 6 is over 3
    /// but within 8, so it counts.
    /// </summary>
    public static bool Counts(bool sleeping, bool alerted, bool hasTarget, float distance,
                              bool passiveEnemies = false, bool weak = false, bool targetsHim = false)
        => !sleeping
           && (weak && !targetsHim
               ? (!passiveEnemies || alerted || hasTarget)
                 && (distance <= WeakReach || (hasTarget && distance <= WeakFightReach))
               : (!passiveEnemies && distance <= StartDistance) || alerted || hasTarget);

    /// <summary>
    /// Weak means a listed name at level WeakMostLevel or below; null or empty is never weak, and
    /// the set lookup is case-sensitive.
    /// </summary>
    public static bool IsWeak(string prefabName, int level = 1)
        => !string.IsNullOrEmpty(prefabName) && s_weak.Contains(prefabName)
           && !(level > WeakMostLevel);

    static readonly System.Collections.Generic.HashSet<string> s_weak = new()
    {
        "Neck",
        "Greyling", "Boar",
    };

    /// <param name="me">Where the settler stands.</param>
    /// <param name="hall">Town hall, if one counts as his.</param>
    /// <param name="hut">Home hut, if one counts as his.</param>
    /// <param name="threat">Nearest hostile, if there is one.</param>
    /// <param name="chaser">What is chasing him, if anything.</param>
    public static Shelter ChooseShelter(GroundPoint me, GroundPoint? hall, GroundPoint? hut,
                                        GroundPoint? threat,
                                        Chaser? chaser = null,
                                        ShelterKind? keep = null,
                                        System.Collections.Generic.IReadOnlyList<Footprint> walls = null)
    {
        // A shelter that fails SafeFrom is dropped; keep marks the kind already chosen, which
        // SafeFrom races with no margin.
        if (hall != null && !SafeFrom(hall.Value, me, threat, chaser, keep == ShelterKind.TownHall))
            hall = null;

        if (hut != null && !SafeFrom(hut.Value, me, threat, chaser, keep == ShelterKind.Hut))
            hut = null;

        // When both are safe the nearer wins, and a tie goes to the hall.
        if (hall != null && hut != null)
            return ColonyRules.Distance(me, hall.Value) <= ColonyRules.Distance(me, hut.Value)
                ? new(ShelterKind.TownHall, hall.Value)
                : new(ShelterKind.Hut, hut.Value);

        if (hall != null) return new(ShelterKind.TownHall, hall.Value);
        if (hut != null)  return new(ShelterKind.Hut, hut.Value);
        // With no shelter and no threat, his own position is the target.
        if (threat == null) return new(ShelterKind.AwayFromThreat, me);

        return RunAway(me, threat.Value, walls);
    }

    /// <summary>
    /// Example: he is 8 from the threat, so a hut 6 from it fails because 6 is under max(5, 8),
    /// while a hut 9 away passes this test.
    /// </summary>
    static bool SafeFrom(GroundPoint shelter, GroundPoint me,
                         GroundPoint? threat, Chaser? chaser, bool kept)
    {
        // The shelter has to be at least as far from the threat as he is now.
        if (threat != null
            && ColonyRules.Distance(shelter, threat.Value) < System.Math.Max(ShelterClear, ColonyRules.Distance(me, threat.Value)))
            return false;

        // With a chaser he must also win the race to the door; the kept shelter is raced with a
        // margin of 0 and any other with 1.
        return chaser == null || DoorRace.GetsTo(me, shelter, chaser.Value, kept ? 0f : 1f);
    }

    /// <summary>
    /// Clear of fires, being within ShelterStop of the shelter or SpotNear of the spot is enough;
    /// otherwise only SpotStop of the spot counts. Example: 3 from the shelter near a fire and 1.5
    /// from the spot is not arrived.
    /// </summary>
    public static bool AtShelter(float fromShelter, bool clearOfFires, float fromSpot)
        => (clearOfFires && (fromShelter <= ShelterStop || fromSpot <= SpotNear)) || fromSpot <= SpotStop;

    /// <summary>
    /// Is the spot at least as far from the threat as the shelter itself?
    /// </summary>
    public static bool BehindShelter(GroundPoint spot, GroundPoint shelter, GroundPoint? threat)
        => threat == null
           || ColonyRules.Distance(spot, threat.Value) >= ColonyRules.Distance(shelter, threat.Value);

    /// <summary>
    /// Clearance a shelter needs from a hostile with the given reach: a reach of 3 gives max(5, 7)
    /// = 7, and small reaches fall back to ShelterClear.
    /// </summary>
    public static float ClearFor(float reach)
        => System.Math.Max(ShelterClear, reach + ShelterStop);

    /// <summary>
    /// Chooses again when there is no shelter, the threat moved more than ChooseAgainMoved, he was
    /// bitten, or the threat is inside the clearance.
    /// </summary>
    public static bool ChooseShelterAgain(bool haveShelter, float threatMoved, bool bittenSince,
                                          float threatToShelter, float clear = ShelterClear)
        => !haveShelter || threatMoved > ChooseAgainMoved || bittenSince || threatToShelter < clear;

    static Shelter RunAway(GroundPoint me, GroundPoint threat,
                            System.Collections.Generic.IReadOnlyList<Footprint> walls)
    {
        // Unit vector from the threat to him; if they share a spot it falls back to +X, so the
        // division never goes by zero.
        float ax = me.X - threat.X;
        float az = me.Z - threat.Z;
        float len = (float)System.Math.Sqrt(ax * ax + az * az);
        if (len < 0.01f) { ax = 1; az = 0; len = 1; }
        ax /= len; az /= len;

        // Straight out first, then ever wider.
        var chosen = default(GroundPoint);
        // Below zero, so the first walled turn is always taken, even one with a run of 0.
        float best = -1f;

        // The first turn whose straight line is not walled wins outright.
        foreach (float turn in s_turns)
        {
            double radians = turn * System.Math.PI / 180.0;
            float cos = (float)System.Math.Cos(radians);
            float sin = (float)System.Math.Sin(radians);
            // Turns the unit direction by the angle in the ground plane and scales it to
            // RunAwayDistance; turn 90 gives a point 15 to his side, square to the threat.
            var point = new GroundPoint(
                me.X + (ax * cos - az * sin) * RunAwayDistance,
                me.Z + (ax * sin + az * cos) * RunAwayDistance);

            if (!Walled(me, point, walls))
                return new(ShelterKind.AwayFromThreat, point);

            // How far he gets this way before a footprint stops him; a tie keeps
            // the straightest one.
            float run = RunBeforeWall(me, point, walls);
            // The run is a fraction of the leg, so 0.4 means 6 metres before the footprint.
            if (run > best)
            {
                chosen = point;
                best = run;
            }
        }

        // Nowhere fully open: he runs as far that way as he can.
        return new(ShelterKind.AwayFromThreat, chosen);
    }

    /// <summary>
    /// Alternates left and right in 30-degree steps and never goes past square to the threat.
    /// </summary>
    static readonly float[] s_turns = { 0, 30, -30, 60, -60, 90, -90 };

    /// <summary>
    /// How far along the way from <paramref name="from"/> to <paramref name="to"/>
    /// the first footprint he is not already inside would stop him: infinity if
    /// none is on the way.
    /// </summary>
    public static float RunBeforeWall(GroundPoint from, GroundPoint to,
                                       System.Collections.Generic.IReadOnlyList<Footprint> walls)
    {
        // A finite result is a fraction from 0 to 1 along the segment.
        float run = float.PositiveInfinity;

        if (walls == null)
            return run;

        foreach (var wall in walls)
        {
            // He is set at the wall's centre height, so the test works in the wall's ground plane.
            var at = new Vec3(from.X, wall.Centre.Y, from.Z);
            // A footprint he already stands in is skipped, so it never blocks his way out of a
            // building he is inside.
            if (!wall.Contains(at))
                run = System.Math.Min(run, wall.Enters(at, new Vec3(to.X, wall.Centre.Y, to.Z)));
        }

        return run;
    }

    static bool Walled(GroundPoint from, GroundPoint to,
                       System.Collections.Generic.IReadOnlyList<Footprint> walls)
    {
        if (walls == null)
            return false;

        foreach (var wall in walls)
        {
            var at = new Vec3(from.X, wall.Centre.Y, from.Z);

            if (!wall.Contains(at))
            {
                // The footprint grown by WallClearance is used, but if he already stands in that
                // margin the bare footprint is judged, so the margin he stands in does not block
                // every way out.
                var outline = wall.Grow(WallClearance);
                var judged = outline.Contains(at) ? wall : outline;

                if (judged.Crosses(at, new Vec3(to.X, wall.Centre.Y, to.Z)))
                    return true;
            }
        }

        return false;
    }
}
