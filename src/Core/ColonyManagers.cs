/*
 * Two pure permission checks over owner and player ids, where an owner of 0 means no owner.
 */
namespace VikingColonies.Core
{
    // Who may take a colony's work office: a colony with NO owner has a manager
    // for anyone, so a fresh world stays playable; an OWNED colony is managed by
    // its owner, or by whoever stands on the owner's ward - but never by an
    // offline player (player 0).
    public static class ColonyManagers
    {
        /// <summary>
        /// Example: owner 7 and player 7 may manage; owner 7 and player 0 may not, even on the
        /// ward; owner 0 admits everyone, player 0 included.
        /// </summary>
        public static bool MayManage(long owner, long player, bool onOwnersWard)
        {
            return owner == 0 || (player != 0 && (player == owner || onOwnersWard));
        }
        // The Office's take-in rule: an OWNED thing moves into another owner's
        // colony only when either side is ownerless, the owners match, or it
        // stands on its owner's ward.
        public static bool MayTakeIn(long thingsOwner, long colonyOwner, bool onThingsOwnersWard)
        {
            // Unlike MayManage, there is no player-0 test, and standing on the thing owner's ward
            // is enough on its own: owners 3 and 4 pass only with the ward.
            return ((thingsOwner == 0 || colonyOwner == 0 || colonyOwner == thingsOwner) || onThingsOwnersWard);
        }
    }
}
