/*
 * Lists the kinds of speech bubble; Need is the default value.
 */
namespace VikingColonies.Core
{
    public enum BubbleKind
    {
        Need,
        Unhappy,
        Talk,
        Npc
    }
}
