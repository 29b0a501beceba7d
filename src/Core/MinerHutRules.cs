/*
 * Gives the red-placement reason for a miner hut: none when the colony has no other miner hut,
 * otherwise the only-one reason.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// One Miner hut per colony.
    /// </summary>
    public static class MinerHutRules
    {
        public static readonly bool Open;

        public static RedReason PlaceRed(int otherMinerHutsInColony)
        {
            return otherMinerHutsInColony <= 0 ? RedReason.None : RedReason.OnlyOneMinerHut;
        }
    }
}
