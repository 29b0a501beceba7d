/*
 * Plain data with no logic; Quality starts at 1 and every other field at its type's default, so
 * Durability starts at 0.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// One of her own tools: whether it is broken, its metal tier, whether it is in hand, how worn it
    /// is and its quality.
    /// </summary>
    public sealed class OwnTool
    {
        public bool Broken;
        public int Tier;
        public bool InHand;
        public float Durability;
        public int Quality = 1;
    }
}
