/*
 * Thin wrapper over one shared ClaimBoard that lets settlers claim, check and release seats by id,
 * reducing each position to its x and z ground coordinates and passing the current game time with
 * claims and checks.
 */
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    internal static class FreeTimeClaims
    {
        private static readonly ClaimBoard s_board = new ClaimBoard();

        public static bool TryClaim(string seatId, global::UnityEngine.Vector3 at, string settlerId)
        {
            return s_board.TryClaim(seatId, new GroundPoint(at.x, at.z), settlerId, global::UnityEngine.Time.time);
        }

        public static bool TakenByOther(string seatId, global::UnityEngine.Vector3 at, string settlerId)
        {
            return s_board.IsTakenByOther(seatId, new GroundPoint(at.x, at.z), settlerId, global::UnityEngine.Time.time);
        }

        public static void Release(string seatId, string settlerId)
        {
            s_board.Release(seatId, settlerId);
        }
    }
}
