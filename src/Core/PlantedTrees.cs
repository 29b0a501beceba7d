namespace VikingColonies.Core;

/// <summary>What planting trees means in the wood: whether a piece carries the mod's planting
/// stamp, whether a planted tree may be felled, and what it says when hovered.</summary>
public static class PlantedTrees
{
    /// <summary>Whether a piece's claim counts: it carries a planter's stamp.</summary>
    /// <param name="planterId">The creator stamp the flow sets; 0 is none.</param>
    public static bool Stamps(long planterId) => planterId != 0;

    /// <summary>Whether a tree may be felled: any that wasn't planted, and a planted one only in its
    /// own wood.</summary>
    /// <param name="planted">Whether it's a planted piece.</param>
    /// <param name="inOwnWood">Whether it stands on given ground.</param>
    public static bool Fells(bool planted, bool inOwnWood) => !planted || inOwnWood;

    /// <summary>What a planted tree says when hovered: the wood's line in given wood, the left-over
    /// line within the lumberjack's reach, and nothing otherwise.</summary>
    public static string Hover(bool inGivenWood, bool inLumberjackReach)
        => inGivenWood ? "$vc_tree_planted_wood" : inLumberjackReach ? "$vc_tree_planted_left" : "";
}
