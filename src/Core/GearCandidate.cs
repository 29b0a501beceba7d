/*
 * Plain data with no logic; Quality and DurabilityShare default to 1, and every other field to its
 * type's default.
 */
namespace VikingColonies.Core
{
    /// <summary>A piece of gear a settler owns, as weighed when choosing what to carry.</summary>
    public sealed class GearCandidate
    {
        public GearKind Kind;
        public int Tier;
        public int Store;
        public string Prefab = "";
        public int Quality = 1;
        public float DurabilityShare = 1f;
    }
}
