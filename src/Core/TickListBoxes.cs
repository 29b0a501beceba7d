/*
 * Groups the interface boxes and table for one paged list, along with its height.
 */
namespace VikingColonies.Core
{
    public struct TickListBoxes
    {
        public UiBox Subtitle, Box, Hint, Foot, Prev, Next;
        public UiTable Table;
        public float Height;
    }
}
