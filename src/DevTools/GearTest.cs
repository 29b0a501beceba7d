/*
 * Console command that refuses to run unless the player is in a test world. It then starts one of
 * two coroutines on the plugin: the wear measure over a number of game days, or the gear test,
 * either whole or for one named part. Argument parsing is all this class does; the tests
 * themselves live in GearTest.
 */
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Colony;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>'vc_geartest': the colony's gear test, whole or one named part of it, or
    /// 'measure', the wear measure over a number of game days. Test worlds only.</summary>
    internal sealed class GearTestCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "vc_geartest";
        public override string Help =>
            "VikingColonies (test worlds): a camp here with two Lumberjack's Huts and no axe in any chest; a bronze axe in the camp's chest becomes one lumberjack's own while the other needs one, a second becomes the other's, and 20 landed hits wear an axe by the rule; a better axe's direct chop is larger; a level-3 lumberjack with the best axe its level allows fells a beech in fewer hits than a level-1 one with flint; a builder keeps the pickaxe they took for a rock; one Cultivator for two farmers; the repair walk; Colony.GearWear at 0 and 200 and creative mode; a fired lumberjack's axe back in the hut's chest whole, a dead one's in their cairn, no outfit piece in either; a full bag leaves the axe in the chest; one axe after the body's items are made again; update day (a lumberjack keeps a flint axe, farmers get a Cultivator, the chests keep theirs, a guard waits, nothing twice); a lumberjack sent away hands their axe back, with every chest open and with nobody near them too. Removes what it made. " +
            "'vc_geartest axes|tools|repair|update': one part of it on a camp of its own (the scenario's parts: checks 1, 2 and 12; 3 and 4; 5, 6, 11 and 7-9; 10 and 13-20). " +
            "'vc_geartest measure [days]': the wear measure (G10): a lumberjack with a bronze axe works the game's own days and nights; the landed hits per game day and how long the axe lasts from full to a quarter.";
        /// <summary>
        /// Flags the command as a cheat for Jotunn's console handling.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Needs a local player and a running ZNet whose world name TestWorlds accepts;
            // otherwise it only prints a refusal.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_geartest: test worlds only"); return; }
            if (args.Length > 0 && args[0] == "measure")
            {
                // Defaults to one day when no count is given. TryParse uses the invariant culture,
                // so "0.5" reads the same in every locale. On a parse failure TryParse sets days
                // to 0, which the clamp below raises to 0.1. A value of "5" is clamped to 3.
                var days = 1f;
                if (args.Length > 1) float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out days);
                Plugin.Instance.StartCoroutine(GearTest.MeasureDays(player, Mathf.Clamp(days, 0.1f, 3f)));
                return;
            }
            // The first argument names a part. With no argument the whole test runs.
            var part = args.Length > 0 ? args[0] : null;
            // An unknown part prints the valid names. It also logs a "done" line with one failure,
            // in the same form as a finished run's summary.
            if (part is not null && !GearTest.Parts.Contains(part))
            {
                BuildCommand.Print("vc_geartest: no part '" + part + "'; its parts: " + string.Join(", ", GearTest.Parts) + ", or none for all of it");
                Log.Event("vc_geartest: done — 0 passed, 1 failed (no part '" + part + "')");
                return;
            }
            // Runs as a coroutine on the plugin instance, so the command returns right away.
            Plugin.Instance.StartCoroutine(GearTest.Run(player, part));
        }

    }
}
