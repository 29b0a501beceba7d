/*
 * Two pure decisions from flags: where a scan's reply goes, in a fixed priority, and whether
 * Shift-E opens a building's exchange.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Where a scan's reply goes, decided apart from the game so a test runs where Valheim does
    /// not: the hut window when it is open, else the Hall window, else the corner.
    /// </summary>
    public static class Replies
    {
        public static ReplyPlace Place(bool hutWindowOpen, bool hallWindowOpen)
        {
            // The hut window wins even when both windows are open.
            if (hutWindowOpen) return ReplyPlace.HutWindow;
            if (hallWindowOpen) return ReplyPlace.HallWindow;
            return ReplyPlace.Corner;
        }
    }

    /// <summary>
    /// What Shift-E means where the cursor rests, decided apart from the game.
    /// </summary>
    public static class ShiftE
    {
        /// <summary>Whether this Shift-E opens a building's exchange.</summary>
        public static bool OpensWindow(bool alt, bool hold, bool localPlayer,
            bool onBuilding, bool nearestIsBuilding, bool attacking, bool dodging)
        {
            // Every flag must be in its required state; attacking or dodging alone blocks the
            // window.
            return alt && !hold && localPlayer && onBuilding && nearestIsBuilding
                && !attacking && !dodging;
        }
    }
}
