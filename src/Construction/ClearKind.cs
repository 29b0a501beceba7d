/*
 * What a thing found on a building site is, for clearing it away: loose items, plants, trees,
 * logs, stumps, rocks, or leftover pieces of something built. None is a thing that is not
 * cleared.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// The kind of a thing in the way on a building site.
    /// </summary>
    public enum ClearKind
    {
        None,
        Item,
        Plant,
        Tree,
        Log,
        Stump,
        Rock,
        Leftover
    }
}
