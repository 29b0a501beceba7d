/*
 * The left-behind check's note of a settler this computer takes over: one still on the way to
 * the camp chosen for it is logged with the game time it is due there, so a run's log shows that
 * the walk carried on across the change of owner. The console command turns the host's watch on
 * in a test world, runs a look now, hurries the settlers on their way, and switches the take-over
 * note on or off; the note's switch is cleared with the watch's state for each world.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test worlds: drives the host's watch for settlers left behind by a lost camp, and notes settlers taken over
    /// while on the way.
    ///
    /// Usage:
    ///   vc_leftbehind on|off          the host's watch in this test world
    ///   vc_leftbehind now             the host's look, on the spot
    ///   vc_leftbehind hurry           every settler on the way arrives within seconds
    ///   vc_leftbehind takeovers on|off  log each settler this computer takes over on the way
    /// </summary>
    internal sealed class LeftBehindCommand : ConsoleCommand
    {
        /// <summary>While set, TakenOver logs the settlers this computer takes over on the way; cleared for each world.</summary>
        internal static bool TakeOversOn;

        public override string Name => "vc_leftbehind";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_leftbehind on|off' turns the host's watch for settlers left behind by a lost " +
            "camp on or off; 'vc_leftbehind now' runs its look at once; 'vc_leftbehind hurry' has every settler on the way " +
            "arrive within seconds; 'vc_leftbehind takeovers on|off' logs each settler taken over on the way.";

        public override bool IsCheat => true;

        public override List<string> CommandOptionList() => new List<string> { "on", "off", "now", "hurry", "takeovers" };

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            args ??= Array.Empty<string>();
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (verb)
            {
                case "on":
                case "off":
                    LeftBehindWatch.OnInTestWorlds = verb == "on";
                    BuildCommand.Print("vc_leftbehind: the watch is " + verb);
                    break;
                case "now":
                    BuildCommand.Print("vc_leftbehind: " + LeftBehindWatch.LookNow());
                    break;
                case "hurry":
                    BuildCommand.Print("vc_leftbehind: " + LeftBehindWatch.HurryForTest() + " settlers on the way hurried");
                    break;
                case "takeovers":
                    // No second word, or any word but 'off', turns it on.
                    TakeOversOn = args.Length < 2 || args[1].ToLowerInvariant() != "off";
                    BuildCommand.Print("vc_leftbehind: take-overs " + (TakeOversOn ? "noted" : "not noted"));
                    break;
                default:
                    BuildCommand.Print("vc_leftbehind: on | off | now | hurry | takeovers [on|off]");
                    break;
            }
        }

        /// <summary>Called once a settler's record is loaded on the computer that took it over.</summary>
        public static void TakenOver(Citizen citizen, ZDO zdo)
        {
            // Without a record in the network there is nothing carried over to note.
            if (!TakeOversOn || citizen == null || zdo == null) return;
            var record = citizen.Record;
            if (!record.HasColony || !LeftBehind.OnTheWay(record.Arrives)) return;
            Log.Info($"{citizen.CitizenName} is taken over on the way to the camp (due at {record.Arrives:0})");
        }
    }
}
