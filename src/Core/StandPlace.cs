/*
 * Decides where someone on foot may stand. A StandAsk carries the candidates and limits, Rank runs
 * each candidate in order through Check's gates and asks the world through IStandWorld, and a
 * StandResult records every candidate's outcome, the passing spots and the first open one.
 * StandRing wraps Rank for a fixed ring of spots: it keeps each spot's outcome for 30 seconds and
 * each reachability answer for 10, and it picks among the ring with StandSpots.Choose. Turns and
 * Rings make candidate lists around a centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

// What it must ask of the caller — what the world is, on the game's side.
public sealed class StandAsk {
  /// <summary>
  /// Its height is the reference for floors and, without BandY, for the height gate; the
  /// solid-surface search also starts from it.
  /// </summary>
  public Vec3 Anchor;
  /// <summary>
  /// When set, the height gate on ground measures against this instead of the anchor.
  /// </summary>
  public float? BandY;
  public StandOn Ground;
  /// <summary>
  /// Checked in list order, so earlier ones win.
  /// </summary>
  public IList<Vec3> Candidates;
  public IEnumerable<FireRing> Fires;
  public IEnumerable<Vec3> Others;
  public IEnumerable<Vec3> Doors;
  /// <summary>
  /// The caller's extra gate, handed the grounded spot; false blocks it.
  /// </summary>
  public Func<Vec3, bool> Own;
  public StandBody Body;
  public Vec3? WallFrom;
  public Vec3? WayFrom;
  /// <summary>
  /// The most the ground may differ from the band or anchor before the spot is refused for height.
  /// </summary>
  public float MaxHeightOff = 2f;
  /// <summary>
  /// How far a found floor may sit from the anchor's height and still count.
  /// </summary>
  public float FloorGap = 0.5f;
  public int LookFrom = 1000;
  /// <summary>
  /// How many passing spots to collect; anything under 1 counts as 1.
  /// </summary>
  public int Want = 1;
  public float FireGap = 1.5f;
  public float OthersGap = 1f;
  public float DoorGap = 2f;
  public bool NeedRoom = true;
  /// <summary>
  /// With WayFrom set, checking stops after this many candidates pass the gates but cannot be
  /// reached.
  /// </summary>
  public int WayChecks = 8;
}

// What it must ask of the caller — a candidate, and what it found of it.
public struct StandCheck {
  public StandCheck(Vec3 at, StandBlock why) {
    At = at;
    Why = why;
  }
  public Vec3 At { get; }
  public StandBlock Why { get; }
}

// What it hands back — which candidates passed, and where each one stood.
public sealed class StandResult {
  public bool Open;
  public Vec3 OpenSpot;
  /// <summary>
  /// What Tally returns when candidates were checked but none was blocked.
  /// </summary>
  public const string NoneDropped = "none dropped";

  // True if at least one candidate passed all gates.
  public bool Found => Spots.Count > 0;
  // The best one, or the zero value if none passed.
  public Vec3 Spot => Spots.Count > 0 ? Spots[0] : default;
  public readonly List<StandCheck> Checked = new List<StandCheck>();
  public readonly List<Vec3> Spots = new List<Vec3>();

  // What the checks turned up, counted out — "3 fire, 1 door, 2 water" —
  // so that a wake that found nothing says why. Unchecked ones are left
  // out rather than counted.
  public string Tally() {
    if (Checked.Count == 0) return "no candidates";
    var count = new Dictionary<StandBlock, int>();
    foreach (StandCheck c in Checked)
      if (c.Why != StandBlock.None && c.Why != StandBlock.Unchecked)
        count[c.Why] = count.TryGetValue(c.Why, out int n) ? n + 1 : 1;
    if (count.Count == 0) return NoneDropped;
    // Largest count first, with ties broken by the enum's value: 3 fire, 2 water and 1 door read
    // "3 fire, 2 water, 1 door".
    return string.Join(", ", count
      .OrderByDescending(kv => kv.Value)
      .ThenBy(kv => (int)kv.Key)
      // Readable words rather than the enum's names: "1 own rule" and
      // "2 no way".
      .Select(kv => kv.Value + " " + Word(kv.Key)));
  }

  /// <summary>
  /// Any block without its own wording uses its lower-cased name, so Fire reads "fire".
  /// </summary>
  static string Word(StandBlock why) => why switch {
    StandBlock.Other => "others",
    StandBlock.Own => "own rule",
    StandBlock.NoWay => "no way",
    _ => why.ToString().ToLowerInvariant()
  };
}

// The rule for where someone on foot is allowed to stand — no barriers,
// and nowhere a building has already decided against.
//
// The gates, in order: clear of fire, on ground it can stand on at a
// sensible height, not where someone else already is, not in water, not
// at a door, not against the caller's own rule, with room for the body,
// and not behind a wall.
//
// Nothing here touches the game. The questions that do — what is the
// ground here, is there room, is there a wall between these two — are
// asked through [IStandWorld], so the ranking below works on plain types.
public static class StandPlace {
  public const float AtFireGap = 0.8f;
  public const float RingFloorGap = 0.3f;
  public const float BodyHeight = 2f;
  public const float DoorHeight = 3f;
  public const float OnGround = 0.3f;
  const float OnTheLine = 0.01f;

  /// <summary>
  /// Checks the candidates in order through every gate. Once as many as
  /// were wanted have passed — or, when a way is asked for, once enough
  /// ways have failed — the rest are listed as unchecked.
  /// </summary>
  public static StandResult Rank(StandAsk ask, IStandWorld world) {
    var result = new StandResult();
    // A null ask or candidate list gives an empty result: nothing found, and Spot is the zero
    // value.
    if (ask == null || ask.Candidates == null) return result;
    int checkedWays = 0;
    foreach (Vec3 candidate in ask.Candidates) {
      // Once all that was asked for has been found, nothing else on the
      // list is checked.
      if (result.Spots.Count >= System.Math.Max(1, ask.Want) ||
          ask.WayFrom != null && checkedWays >= ask.WayChecks) {
        // On the list so the tally can leave it out: cut short is not
        // an answer.
        result.Checked.Add(
          new StandCheck(candidate, StandBlock.Unchecked));
        continue;
      }
      Vec3 at;
      StandBlock why = Check(ask, world, candidate, out at);
      if (why == StandBlock.None && ask.WayFrom != null) {
        // The first place that passes the gates is the open one, even
        // if there is no way to it.
        if (!result.Open) {
          result.Open = true;
          result.OpenSpot = at;
        }
        // Reachability is asked only of spots that passed every gate, and only failures count
        // against WayChecks: with 8 allowed, the eighth unreachable spot stops the checking.
        if (!world.Reaches(ask.WayFrom.Value, at)) {
          why = StandBlock.NoWay;
          checkedWays++;
        }
      } else if (why == StandBlock.None && !result.Open) {
        // Nobody asked for a way, so the first stand that passes is
        // the open one.
        result.Open = true;
        result.OpenSpot = at;
      }
      // One entry per candidate, in list order, holding the grounded spot; StandRing copies
      // outcomes back by index on this.
      result.Checked.Add(new StandCheck(at, why));
      if (why == StandBlock.None) result.Spots.Add(at);
    }
    return result;
  }

  static StandBlock Check(StandAsk ask, IStandWorld world,
                          Vec3 candidate, out Vec3 at) {
    // If the fire or ground gate fails, at stays the raw candidate.
    at = candidate;

    // 1. Not on or near a fire.
    if (!ClearOfFires(candidate.X, candidate.Z, ask.Fires, ask.FireGap))
      return StandBlock.Fire;

    // Gates 2 and 3, grounding the spot; after this, at carries the grounded height and the later
    // gates use it.
    StandBlock grounded = Stand(ask, world, candidate, out float y);
    if (grounded != StandBlock.None) return grounded;
    at = new Vec3(candidate.X, y, candidate.Z);

    // 4. Not on the place someone else is standing on.
    if (ask.Others != null)
      foreach (Vec3 other in ask.Others)
        if (Flat(other, at) < ask.OthersGap &&
            Math.Abs(other.Y - at.Y) < 2f) return StandBlock.Other;

    // 5. No standing below the water level.
    if (y < world.WaterLevel) return StandBlock.Water;

    // 6. Not on or beside a door.
    if (ask.Doors != null)
      foreach (Vec3 door in ask.Doors)
        if (Flat(door, at) < ask.DoorGap &&
            Math.Abs(door.Y - at.Y) < DoorHeight) return StandBlock.Door;

    // 7. Not where the caller's own rule says no.
    if (ask.Own != null && !ask.Own(at)) return StandBlock.Own;

    // 8. Its body still fits in what is here, when asked for.
    if (ask.NeedRoom && !world.Room(at, ask.Body)) return StandBlock.Room;

    // 9. Not on the far side of a wall.
    if (ask.WallFrom.HasValue && world.WallBetween(ask.WallFrom.Value, at))
      return StandBlock.Wall;

    return StandBlock.None;
  }

  static StandBlock Stand(StandAsk ask, IStandWorld world,
                          Vec3 candidate, out float y) {
    y = candidate.Y;
    // Terrain takes the terrain height and AsGiven keeps the candidate's own height; a failed
    // terrain lookup refuses the spot.
    switch (ask.Ground) {
      // 2 and 3. Ordinary ground only.
      case StandOn.Terrain:
        return world.Terrain(candidate.X, candidate.Z, out y)
          ? StandBlock.None : StandBlock.Ground;
      // The caller worked out the standing itself.
      case StandOn.AsGiven:
        return StandBlock.None;
    }

    // Ground or a floor: the solid surface found from the anchor's
    // height, else the ground itself.
    if (!world.Terrain(candidate.X, candidate.Z, out float ground))
      return StandBlock.Ground;
    if (!world.Solid(new Vec3(candidate.X, ask.Anchor.Y, candidate.Z),
                     ask.LookFrom, out float floor))
      floor = ground;

    // With the anchor at 10, ground 4 and a floor at 10.2 is on the floor, stands at 10.2 and
    // skips the height gate; ground 4 and a floor at 4.1 is on the ground, stands at 4.1, then
    // fails height since 6 exceeds 2, unless BandY is near 4.
    bool onGround = floor - ground <= OnGround;
    bool onFloor = Math.Abs(floor - ask.Anchor.Y) <= ask.FloorGap;
    if (!onGround && !onFloor) return StandBlock.Ground;

    // A floor found below the ground still counts as on the ground, and she stands on the ground.
    y = onGround ? Math.Max(ground, floor) : floor;

    // Ground, unless the ground itself is too high or low against the
    // band, or the anchor when no band is given.
    if (onGround && Math.Abs(ground - (ask.BandY ?? ask.Anchor.Y)) > ask.MaxHeightOff)
      return StandBlock.Height;
    return StandBlock.None;
  }

  /// <summary>
  /// True if a point is not inside, or within <paramref name="gap"/>
  /// of, any of the fires. No fires at all is simply a clear place.
  /// </summary>
  public static bool ClearOfFires(float x, float z,
                                  IEnumerable<FireRing> fires, float gap) {
    if (fires == null) return true;
    foreach (FireRing fire in fires) {
      float dx = x - fire.X, dz = z - fire.Z;
      // A spot exactly at radius plus gap passes; with radius 1 and gap 1.5, anything under 2.49
      // is blocked. A negative radius counts as 0.
      if (Math.Sqrt(dx * dx + dz * dz) <
          Math.Max(0, fire.Radius) + gap - OnTheLine) return false;
    }
    return true;
  }

  /// <summary>
  /// Spots on rings around a centre: [perRing] spots taken evenly round
  /// each radius, at the centre's height, ring after ring.
  /// </summary>
  public static List<Vec3> Rings(Vec3 centre, IList<float> radii,
                                 int perRing) {
    var spots = new List<Vec3>();
    foreach (float radius in radii)
      for (int i = 0; i < perRing; i++) {
        // Angle 0 points along +X; a perRing of 0 adds nothing, and spots come ring by ring in
        // radii order.
        double a = i * 2 * System.Math.PI / perRing;
        spots.Add(new Vec3(centre.X + (float)System.Math.Cos(a) * radius,
                           centre.Y,
                           centre.Z + (float)System.Math.Sin(a) * radius));
      }
    return spots;
  }

  /// <summary>
  /// Spots turned off <paramref name="away"/> by each of
  /// <paramref name="turns"/> (degrees, first is straight), each
  /// <paramref name="radius"/> out. If <paramref name="away"/> is
  /// degenerate, behaves as +Z so the first spot is straight ahead.
  /// </summary>
  public static List<Vec3> Turns(Vec3 centre, Vec3 away, float radius,
                                 IList<float> turns) {
    Vec3 f = away.Flat.Normalized;
    // Less than half a unit after normalizing means there was no flat way out, so +Z is used.
    if (f.Length < 0.5f) f = new Vec3(0, 0, 1);
    var spots = new List<Vec3>();
    foreach (float turn in turns) {
      double a = turn * System.Math.PI / 180;
      float c = (float)System.Math.Cos(a), s = (float)System.Math.Sin(a);
      // Turning +Z by 90 gives +X and by -90 gives -X; 0 keeps the way itself.
      var dir = new Vec3(f.X * c + f.Z * s, 0, -f.X * s + f.Z * c);
      spots.Add(new Vec3(centre.X + dir.X * radius, centre.Y,
                         centre.Z + dir.Z * radius));
    }
    return spots;
  }
  static float Flat(Vec3 x, Vec3 y) {
    float dx = x.X - y.X, dz = x.Z - y.Z;
    return (float)System.Math.Sqrt(dx * dx + dz * dz);
  }
}

// A ring of spots with its checks cached.
//
// The spots are checked all at once and the answers kept until the
// refresh is due, and the way to each spot is asked at most once every
// [WaySeconds]. Nothing here persists.
public sealed class StandRing {
  public const float RefreshSeconds = 30f;
  public const float WaySeconds = 10f;
  public const int WayTries = 4;
  public const float BodyGap = 1f;
  readonly List<Vec3> _spots;
  /// <summary>
  /// One outcome per spot, Unchecked until the first Check.
  /// </summary>
  readonly StandBlock[] _found;
  readonly bool[] _way;
  /// <summary>
  /// When each reachability answer was taken; negative infinity makes the first HasWay always ask.
  /// </summary>
  readonly double[] _wayAt;
  double _checkedAt;
  bool _checked;

  // What the last check turned up, in words — "3 fire, 1 door".
  public string Why { get; private set; } = "";

  public StandRing(IEnumerable<Vec3> spots) {
    // Copied into a list; the spot order fixes the indices every other member uses.
    _spots = spots.ToList();
    _found = new StandBlock[_spots.Count];
    for (int i = 0; i < _found.Length; i++) _found[i] = StandBlock.Unchecked;
    // Where the settler could get to, never asked yet.
    _way = new bool[_spots.Count];
    _wayAt = new double[_spots.Count];
    for (int i = 0; i < _wayAt.Length; i++) _wayAt[i] = double.NegativeInfinity;
  }

  /// <summary>
  /// The spots, in the order they were given to the constructor — the
  /// same indices [Good] and [Choose] use.
  /// </summary>
  public IReadOnlyList<Vec3> Spots => _spots;

  /// <summary>
  /// True if the ring wants [Check] again: it never has been, or its
  /// answers are older than the refresh.
  /// </summary>
  public bool Due(double now) =>
    !_checked || now - _checkedAt >= RefreshSeconds;

  /// <summary>
  /// Checks every spot through the gates — without other bodies and
  /// without the settler's way — and keeps what found what.
  /// </summary>
  public void Check(StandAsk ask, IStandWorld world, double now) {
    // Overwrites these fields of the caller's ask. With no others, no way, and Want covering every
    // spot, nothing is cut short, so r.Checked lines up with the spots index for index.
    ask.Candidates = _spots;
    ask.Others = null; // taken fresh by [Choose]
    ask.WayFrom = null; // the way is asked, cached, by [HasWay]
    ask.Want = Math.Max(1, _spots.Count); // check them all
    StandResult r = StandPlace.Rank(ask, world);
    for (int i = 0; i < _found.Length; i++) _found[i] = r.Checked[i].Why;
    // With no spots, Tally gives "no candidates".
    Why = r.Tally();
    _checked = true;
    _checkedAt = now;
  }

  /// <summary>True if the last check passed spot <paramref name="i"/>.</summary>
  public bool Good(int i) => _found[i] == StandBlock.None;

  /// <summary>
  /// The spot to stand on near <paramref name="target"/>: one the last
  /// check passed and no body stands on, else one that is at least not
  /// in a fire or water. The current spot is kept while the settler is
  /// close to it, taken or not.
  /// </summary>
  public int Choose(Vec3 target, float reach, Vec3 settler,
                    Func<int, bool> usable, IEnumerable<Vec3> bodies,
                    int current = -1) {
    // Listed once, so each spot's Taken test does not enumerate the bodies again.
    List<Vec3> others = bodies as List<Vec3> ?? bodies.ToList();
    // First pass: only spots the last Check passed and no body stands on. The current spot is
    // exempt from the body test while she is within reach of it, so her own body does not push her
    // off it.
    int spot = StandSpots.Choose(_spots, target, reach, settler,
      i => usable(i) && Good(i) &&
           (i == current && Flat(_spots[i], settler) <= reach ||
            !Taken(i, others)), current);
    // Second pass, when the first finds none: any spot not found in fire or water, even an
    // unchecked one or one blocked by another gate.
    return spot >= 0 ? spot : StandSpots.Choose(_spots, target, reach,
      settler, i => usable(i) && !Never(i) &&
        (i == current && Flat(_spots[i], settler) <= reach ||
         !Taken(i, others)), current);
  }

  /// <summary>
  /// True if the settler could get to spot <paramref name="i"/>, as
  /// answered by <paramref name="ask"/> — asked again only once the last
  /// answer is [WaySeconds] old.
  /// </summary>
  public bool HasWay(int i, double now, Func<bool> ask) {
    // An answer is reused until it is WaySeconds old: asked at 0, it is asked again at 10 but not
    // at 9.9.
    if (now - _wayAt[i] >= WaySeconds) {
      _way[i] = ask();
      _wayAt[i] = now;
    }
    return _way[i];
  }

  /// <summary>
  /// The spot to aim for: the chosen one if there is a way to it, else
  /// the next one chosen — first within [work], then within [reach] —
  /// trying at most [WayTries] spots. If none has a way, the chosen one.
  /// </summary>
  public int PreferWay(int chosen, Vec3 target, float work, float reach,
                       Vec3 settler, Func<int, bool> usable,
                       IEnumerable<Vec3> bodies, double now,
                       Func<int, bool> way) {
    var tried = new HashSet<int>();
    int spot = chosen;
    // Each failing spot joins tried and is left out of the next choice, so at most four different
    // spots have their way asked; a chosen of -1 skips the loop and comes back as -1.
    while (spot >= 0 && tried.Count < WayTries) {
      int asked = spot;
      if (HasWay(asked, now, () => way(asked))) return asked;
      tried.Add(asked);
      Func<int, bool> next = i => usable(i) && !tried.Contains(i);
      // The nearer one first, the further one only when there is none.
      spot = Choose(target, work, settler, next, bodies);
      if (spot < 0) spot = Choose(target, reach, settler, next, bodies);
    }
    // When every tried spot lacks a way, or no other spot is left, the original choice stands.
    return chosen;
  }

  /// <summary>
  /// True if the ring has checked this spot and found it in a fire or
  /// under water.
  /// </summary>
  public bool Never(int i) =>
    _found[i] == StandBlock.Fire || _found[i] == StandBlock.Water;

  // Whether a body (a player, a settler, an animal) is at a spot: within
  // [BodyGap] flat, and within two metres of height.
  bool Taken(int i, List<Vec3> others) {
    // Like the Other gate in Rank, but with the fixed BodyGap.
    foreach (Vec3 o in others)
      if (Flat(_spots[i], o) < BodyGap)
        if (Math.Abs(o.Y - _spots[i].Y) < 2f) return true;
    return false;
  }

  static float Flat(Vec3 a, Vec3 b) {
    float dx = a.X - b.X, dz = a.Z - b.Z;
    return (float)Math.Sqrt(dx * dx + dz * dz);
  }
}
