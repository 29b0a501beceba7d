using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core;

/// <summary>
/// Where a Storehouse is allowed -- a single world fact, so the place gate is the only
/// authority on placement.
/// </summary>
public static class StorehouseRules
{
    /// <summary>
    /// How often placement is checked again, in seconds.
    /// </summary>
    public const float ScanSeconds = 5f;
    public const float UnderTheFloor = 0.3f;
    public const float Through = 0.1f;

    /// <summary>The place gate reason: a second Storehouse in the colony, no builder hut, or None.</summary>
    public static RedReason PlaceRed(int otherStorehousesInColony, bool hasBuilderHut) =>
        otherStorehousesInColony > 0 ? RedReason.OnlyOneStorehouse
        : !hasBuilderHut ? RedReason.NeedsBuilderHut
        : RedReason.None;

    /// <summary>INSIDE one of this colony's Hut rooms, a piece that is no colony building,
    /// not personal and not on a vehicle, and no further than <see cref="UnderTheFloor"/>
    /// below the floor -- under that is a pit.</summary>
    public static bool Joins(bool insideRoom, bool isPiece, bool isColonyBuilding, bool isPersonal,
        bool onVehicle, float aboveFloor = 0f) =>
        insideRoom && isPiece && !isColonyBuilding && !isPersonal && !onVehicle && aboveFloor >= -UnderTheFloor;

    /// <summary>The placed chest is still there after the upgrade: nothing new runs through
    /// it, and it stands on the ground or rests on one of the new pieces.</summary>
    public static bool ChestStaysThroughUpgrade(PieceBox chest, IReadOnlyList<PieceBox> newPieces, bool onGround) =>
        InTheWayOf(chest, newPieces) < 0
        && (onGround || (newPieces != null && newPieces.Any(c => RemovalOrder.RestsOn(chest, c))));

    /// <summary>Index of the new-pieces box the chest's footprint is inside, or -1.</summary>
    public static int InTheWayOf(PieceBox chest, IReadOnlyList<PieceBox> newPieces)
    {
        if (newPieces == null) return -1;
        for (var i = 0; i < newPieces.Count; i++)
            if (RunsThrough(chest, newPieces[i])) return i;
        return -1;
    }

    private static bool RunsThrough(PieceBox a, PieceBox b)
    {
        // Overlaps of Through (0.1 m) or less on any axis count as touching, not running through,
        // so a chest flush against a wall stays.
        if (Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) <= Through) return false;
        if (Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) <= Through) return false;
        // All three axes must overlap by more than Through; e.g. boxes sharing a 0.05 m strip in X
        // never count.
        return Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > Through;
    }

    /// <summary>The colony's spot for a chest: 0 its own Hut, 2 a Storehouse, 3 the Town
    /// Hall, 4 anywhere else. Identity leads, so a hut's chest is its own no matter what
    /// stands there.</summary>
    public static int Rank(bool isOwnHut, bool isStorehouse, bool isTownHall) =>
        Rank(isOwnHut, isStorehouse, isTownHall, false);

    /// <summary>The same, with a Construction Site at 1 -- ahead of the Storehouse it sits
    /// beside.</summary>
    public static int Rank(bool isOwnHut, bool isStorehouse, bool isTownHall, bool isSite) =>
        isOwnHut ? 0 : isSite ? 1 : isStorehouse ? 2 : isTownHall ? 3 : 4;
}
