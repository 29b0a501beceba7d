using System;

namespace VikingColonies.Core;

/// <summary>
/// How much fuel a settler should put in a hut's fire this round. Nothing while the fire
/// is at least half full; otherwise enough to get it a little past half, never past full.
/// </summary>
public static class FireFuel
{
    /// <summary>A settler always keeps this much back for the next fire, so filling one
    /// cannot empty the hut of fuel for all the ones after it.</summary>
    public const int Keep = 10;

    /// <summary>Enough to get the fire from where it is to half, plus one. 0 when it is at
    /// half or above already. Capped by what is left before full and by what is on offer
    /// beyond what is kept back.</summary>
    public static int ToFetch(float fuel, float max, int inChests, int keep = Keep)
    {
        if (max <= 0f || fuel >= max / 2f) return 0;
        // e.g. fuel 3 of max 10: ceil(5-3)+1 = 3 to fetch.
        int need = (int)Math.Ceiling(max / 2f - fuel) + 1;   // up to half, one over
        // Floored so a fractional gap never overfills; e.g. fuel 9.5 of 10 leaves room 0.
        int room = (int)Math.Floor(max - fuel);              // never past full
        // With chests at or below keep this gives 0, not a negative amount.
        return Math.Max(0, Math.Min(need, Math.Min(room, inChests - keep)));
    }
}
