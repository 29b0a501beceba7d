/*
 * Builds ordered lists of candidate standing spots, best first, so whatever checks them in order
 * takes the earliest that passes. The fanned lists hand a centre, a way out and a table of turns
 * to StandPlace.Turns. The ground lists work on flat GroundPoints and share Unit to turn an offset
 * into a flat direction, skipping any way that has no length.
 */
using System.Collections.Generic;

namespace VikingColonies.Core;

// The spot-making each step uses, pure so its shape can be
// checked here rather than only on a map.
public static class StandCandidates {
  /// <summary>
  /// Where a settler stands to turn an animal away: close to it,
  /// on the settler's side of it, fanned the whole way round.
  /// </summary>
  public static List<Vec3> AroundTame(Vec3 animal, Vec3 settler) =>
    StandPlace.Turns(animal, settler - animal, 1.2f, s_tameTurns);

  /// <summary>
  /// Where to take a felled tree's hit: behind its base, opposite the
  /// way it falls, fanned to both sides.
  /// </summary>
  public static List<Vec3> BehindTree(Vec3 trunk, Vec3 fall,
                                      float standOff) =>
    StandPlace.Turns(trunk, new Vec3(-fall.X, 0, -fall.Z), standOff,
                     s_behindTurns);

  /// <summary>
  /// Where to stand to fell a tree: the given way out from the trunk,
  /// fanned to both sides.
  /// </summary>
  public static List<Vec3> TreeStance(Vec3 trunk, Vec3 away,
                                      float distance) =>
    StandPlace.Turns(trunk, away, distance, s_stanceTurns);

  /// <summary>
  /// Where a mover stands next to a piece: the given way out from it,
  /// then fanned to both sides.
  /// </summary>
  public static List<Vec3> BesidePiece(Vec3 piece, Vec3 outward,
                                       float distance) =>
    StandPlace.Turns(piece, outward, distance, s_besideTurns);

  /// <summary>
  /// Where to stand when hitting a log on the ground: at either end,
  /// the chosen one first, or slid along the log from it — a slid spot
  /// is only kept while it stays within the log's length.
  /// </summary>
  public static List<GroundPoint> LogStance(GroundPoint chosen,
                                            GroundPoint other,
                                            GroundPoint a, GroundPoint b,
                                            float radius)
  {
    var spots = new List<GroundPoint>();
    // The unit direction from a to b; with a and b on one spot it stays zero, so every slid spot
    // lands on the end and is kept.
    Unit(b.X - a.X, b.Z - a.Z, out float alongX, out float alongZ);
    float length = (b.X - a.X) * alongX + (b.Z - a.Z) * alongZ;
    // The chosen end's spots all come before the other end's.
    foreach (GroundPoint end in new[] { chosen, other })
      foreach (float slide in s_logSlides) {
        var spot = new GroundPoint(end.X + alongX * slide,
                                   end.Z + alongZ * slide);
        // How far the spot lies along the log from a: with a at (0,0), b at (3,0) and b chosen,
        // the slides give 3, 3.5, 2.5, 4 and 2, so 3.5 and 4 are dropped.
        float beyond = (spot.X - a.X) * alongX + (spot.Z - a.Z) * alongZ;
        // The ends themselves always count; slid spots only on the log.
        if (slide == 0 || (beyond >= 0 && beyond <= length))
          spots.Add(spot);
      }
    return spots;
  }

  /// <summary>
  /// Where to stand after hitting a felled trunk: back from the stump
  /// against the fall, turned toward the side the settler is on first,
  /// then the other side.
  /// </summary>
  public static List<GroundPoint> Retreat(GroundPoint stump,
                                          GroundPoint fallDir,
                                          GroundPoint settler)
  {
    // A fall with no flat length has no side to work from, so only the spot RetreatSpot.FromFall
    // gives at 4 is returned.
    if (!Unit(fallDir.X, fallDir.Z, out float fx, out float fz))
      return new List<GroundPoint>
        { RetreatSpot.FromFall(stump, fallDir, settler, 4) };

    // The side to stand on: sideways of the fall line, on the side
    // the settler is already on.
    float px = -fz, pz = fx;
    // (-fz, fx) is the fall turned a quarter; it is flipped when the settler is on the opposite
    // side, so side +1 below is always hers.
    if (px * (settler.X - stump.X) + pz * (settler.Z - stump.Z) < 0) {
      px = -px;
      pz = -pz;
    }

    var spots = new List<GroundPoint>();
    foreach (float side in new float[] { +1, -1 })
      foreach (float far in s_retreatFar)
        foreach (float degrees in s_retreatDegrees) {
          // Turned off the way back from the fall toward the side.
          double angle = degrees * System.Math.PI / 180.0;
          float cos = (float)System.Math.Cos(angle);
          float sin = (float)System.Math.Sin(angle) * side;
          // With the fall along +X and the settler on +Z, 45° at 4 gives the stump plus (-2.83,
          // 2.83), back and toward her. Two sides, two distances and three angles make 12 spots.
          spots.Add(new GroundPoint(
            stump.X + (-fx * cos + px * sin) * far,
            stump.Z + (-fz * cos + pz * sin) * far));
        }
    return spots;
  }

  /// <summary>
  /// A spot found to be in the way: the spot itself, then one and two
  /// metres further along the line from the settler through it.
  /// </summary>
  public static List<GroundPoint> OutOfPath(GroundPoint spot,
                                            GroundPoint settler)
  {
    var ways = new List<GroundPoint> { spot };
    // With the settler on the spot there is no line through it, so only the spot is returned.
    if (!Unit(spot.X - settler.X, spot.Z - settler.Z,
              out float backX, out float backZ))
      return ways;
    ways.Add(new GroundPoint(spot.X + backX, spot.Z + backZ));
    ways.Add(new GroundPoint(spot.X + backX * 2, spot.Z + backZ * 2));
    return ways;
  }

  /// <summary>
  /// The steps along a few ways out from a point, in the order the
  /// ways are given, each every [step] out to [far].
  /// </summary>
  public static List<Vec3> Steps(Vec3 from, IEnumerable<Vec3> ways,
                                 float step, float far)
  {
    var spots = new List<Vec3>();
    // Ways with no flat length are skipped; each kept way gives step, twice step and so on up to
    // far, so step 1 and far 3 give three spots, all at from's height.
    foreach (Vec3 way in ways)
      if (Unit(way.X, way.Z, out float x, out float z))
        for (float distance = step; distance <= far; distance += step)
          spots.Add(new Vec3(from.X + x * distance, from.Y,
                             from.Z + z * distance));
    return spots;
  }

  /// <summary>
  /// Spots to the front, back, right and left of a point, each
  /// [distance] out.
  /// </summary>
  public static List<Vec3> Sides(Vec3 at, Vec3 forward, Vec3 right,
                                 float distance)
  {
    var spots = new List<Vec3>();
    // The order is front, back, right, left; a way with no flat length is left out, so fewer than
    // four spots may come back.
    foreach (Vec3 way in new[] { forward,
                                 new Vec3(-forward.X, 0, -forward.Z),
                                 right,
                                 new Vec3(-right.X, 0, -right.Z) })
      if (Unit(way.X, way.Z, out float x, out float z))
        spots.Add(new Vec3(at.X + x * distance, at.Y, at.Z + z * distance));
    return spots;
  }

  static bool Unit(float x, float z, out float ux, out float uz)
  {
    float len = (float)System.Math.Sqrt(x * x + z * z);
    // Shorter than 1e-4 counts as no direction: both outputs are zero and the caller skips the way
    // or falls back.
    if (len < 1e-4f) {
      ux = uz = 0;
      return false;
    }
    ux = x / len;
    uz = z / len;
    return true;
  }

  /// <summary>
  /// Turns are in degrees, straight first, then alternating sides further out; Turns reads them in
  /// this order.
  /// </summary>
  static readonly float[] s_behindTurns = { 0, 20, -20, 40, -40 };
  static readonly float[] s_stanceTurns = { 0, 15, -15, 30, -30 };
  static readonly float[] s_besideTurns = { 0, 30, -30, 60, -60 };
  // The whole way round, every 45°.
  static readonly float[] s_tameTurns =
    { 0, 45, -45, 90, -90, 135, -135, 180 };
  static readonly float[] s_logSlides = { 0, 0.5f, -0.5f, 1, -1 };
  static readonly float[] s_retreatDegrees = { 45, 60, 30 };
  static readonly float[] s_retreatFar = { 4, 5 };
}
