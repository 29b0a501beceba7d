namespace VikingColonies.Core
{
    /// <summary>
    /// Who may run a colony. Anyone may run one that is still unowned; otherwise a loaded character may
    /// when they are its owner or stand in the owner's ward.
    /// </summary>
    public static class ColonyManagers
    {
        /// <param name="owner">0 while the colony is unowned.</param>
        /// <param name="player">0 with no character loaded, which decides nothing.</param>
        public static bool MayManage(long owner, long player, bool onOwnersWard)
        {
            // An unowned colony is open to all; otherwise player 0 is refused even while standing
            // in the owner's ward.
            return owner == 0 || (player != 0 && (player == owner || onOwnersWard));
        }
    }
}
