namespace VikingColonies.Core;

/// <summary>
/// Which creatures count as weak enough for the colony to stand up to.
/// A bigger Town Hall takes on more.
/// </summary>
public static class WeakRules
{
    public static bool IsWeakFor(string prefab, int level, int hallLevel)
    {
        // Anything above level 2 is never weak, whatever the hall.
        if (string.IsNullOrEmpty(prefab) || level > 2)
        {
            return false;
        }

        // A level below 1 is read as level 1 for the tracker.
        if (FleeTracker.IsWeak(prefab, System.Math.Max(1, level)))
        {
            return true;
        }

        // The hall level is held to 1..5, so a zero or oversized value still gives a sane answer.
        int hall = System.Math.Max(1, System.Math.Min(5, hallLevel));
        if (hall >= 2 && prefab == "Greydwarf")
        {
            return true;
        }

        return hall >= 3 && (prefab == "Skeleton" || prefab == "Skeleton_NoArcher");
    }
}
