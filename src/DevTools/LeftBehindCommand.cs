/*
 * The left-behind check's note of a settler this computer takes over: one still on the way to
 * the camp chosen for it is logged with the game time it is due there, so a run's log shows that
 * the walk carried on across the change of owner.
 */
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>Notes, for the left-behind checks, settlers taken over while on the way.</summary>
    internal static class LeftBehindCommand
    {
        /// <summary>The dev command's take-over switch, cleared with the left-behind watch's state.</summary>
        public static bool TakeOversOn;

        /// <summary>Called once a settler's record is loaded on the computer that took it over.</summary>
        public static void TakenOver(Citizen citizen, ZDO zdo)
        {
            // Without a record in the network there is nothing carried over to note.
            if (citizen == null || zdo == null) return;
            var record = citizen.Record;
            if (!record.HasColony || !LeftBehind.OnTheWay(record.Arrives)) return;
            Log.Info($"{citizen.CitizenName} is taken over on the way to the camp (due at {record.Arrives:0})");
        }
    }
}
