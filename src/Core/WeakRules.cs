/*
 * Decides whether a creature counts as weak, for guards and for settlers alike, by its prefab, its
 * star level and the hall's level.
 */
using System;

namespace VikingColonies.Core;

// Which creatures count as weak for a colony: none above level 2, any
// the flee tracker calls weak, and by the hall's level greydwarves
// (from 2) and skeletons (from 3). A starred one only counts for the
// guards.
public static class WeakRules {
  public static bool GuardsDriveOff(string prefab, int level, int hallLevel) =>
    Weak(prefab, level, hallLevel, true);

  public static bool IsWeakFor(string prefab, int level, int hallLevel) =>
    Weak(prefab, level, hallLevel, false);

  static bool Weak(string prefab, int level, int hallLevel, bool addedWithStar) {
    if (string.IsNullOrEmpty(prefab) || level > 2) return false;
    if (FleeTracker.IsWeak(prefab, Math.Max(1, level))) return true;
    // Past FleeTracker, a level 2 creature goes no further for settlers: a level 2 Greydwarf with
    // hall 2 is weak for guards but not for settlers.
    if (level > 1 && !addedWithStar) return false;
    int hall = Math.Max(1, Math.Min(5, hallLevel));
    if (hall >= 2 && prefab == "Greydwarf") return true;
    return hall >= 3 &&
           (prefab == "Skeleton" || prefab == "Skeleton_NoArcher");
  }
}
