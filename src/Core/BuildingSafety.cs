/*
 * Yes/no rules for which damage colony buildings ignore, each fed facts the caller has already
 * worked out about a hit or a piece. SpawnsSettlerLog marks a log as a settler's, and
 * IgnoresSettlerLogHit then lets the hits from such a log pass without damage.
 */
namespace VikingColonies.Core
{
    // Which hits and falls a colony building is kept safe from.
    public static class BuildingSafety
    {
        // A tree's hit is ignored, and so is an impact with no attacker.
        public static bool IgnoresHit(bool treeHit, bool impactHit, bool hasAttacker)
        {
            // An impact with an attacker still lands, but a tree hit is ignored even when it has
            // one.
            return treeHit || (impactHit && !hasAttacker);
        }

        // Whether a piece is shielded from falling damage.
        public static bool ShieldedFromFalls(bool colonyPiece, bool houseRoomPiece, bool colonyMarker)
        {
            return colonyPiece || houseRoomPiece || colonyMarker;
        }

        // A settler's own hits are ignored.
        public static bool IgnoresSettlerHit(bool attackerIsSettler)
        {
            return attackerIsSettler;
        }

        // A tree or impact hit from a log a settler felled, with no attacker, is ignored.
        public static bool IgnoresSettlerLogHit(bool fromSettlerLog, bool treeHit, bool impactHit, bool hasAttacker)
        {
            // Any hit with an attacker lands, even one from a settler's log.
            return fromSettlerLog && !hasAttacker && (treeHit || impactHit);
        }

        // A log counts as a settler's when a settler struck the blow or it came from a settler's log.
        public static bool SpawnsSettlerLog(bool blowBySettler, bool fromSettlerLog)
        {
            // A log that came from a settler's log stays a settler's, whoever struck the blow.
            return blowBySettler || fromSettlerLog;
        }
    }
}
