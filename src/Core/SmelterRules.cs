/*
 * Gates placing the smelters building on the camp's level and on there being no other one in the
 * colony.
 */
namespace VikingColonies.Core;

// The smelters building — the furnace-and-kiln line. It is switched
// off for now.
public static class SmelterRules {
  public static readonly bool Open;

  // It wants a bigger camp than the other buildings: level 2.
  public const int CampLevel = 2;
  public static bool CanPlace(int hutCap) => hutCap >= CampLevel;

  // Why it cannot be built here — at most one in a colony, and only in
  // a camp of the level above.
  public static RedReason PlaceRed(int otherSmeltersHutsInColony, int hutCap)
  {
    // The one-per-colony check comes first, so a second hut in a level 1 camp reports
    // OnlyOneSmeltersHut.
    if (otherSmeltersHutsInColony > 0) return RedReason.OnlyOneSmeltersHut;
    if (!CanPlace(hutCap)) return RedReason.SmeltersHutNeedsCamp2;
    return RedReason.None;
  }
}
