/*
 * Holds one raw kind, what it cooks into, how much is spare and the cooked value NextRaw sorts on.
 */
namespace VikingColonies.Core
{
    // One kind of RAW food, as the planners want it listed.
    public sealed class RawFood
    {
        public string Item = "", Cooked = "";
        public int    Spare;
        public float  CookedValue;
    }
}
