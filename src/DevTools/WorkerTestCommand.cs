using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_workertest: a crew in its place. A real Town Hall and a real turned Farm next to the player, the
    /// whole worker polish checked - turned huts, food stocked in seed batches, the field markers, the field
    /// limit, the Recall banner back to the hut, and the rescue of a worker wedged into scenery. Test worlds
    /// only. Cleans up after itself: "vc_workertest keep" leaves the buildings and the worker for hand-testing.
    /// </summary>
    internal sealed class WorkerTestCommand : ConsoleCommand
    {
        public override string Name => "vc_workertest";
        public override string Help => "VikingColonies (test worlds): place a Town Hall and a turned Farm here and check the worker polish of 0.20 " +
                                       "(turned huts, seed batches, field markers, the field limit, Recall to the hut, the wedged rescue) and of 0.21 " +
                                       "(keep in stock, carrying in free time, the full chest, the Keep in stock tab) and 0.22 (the Trees list, trees by " +
                                       "buildings, Stop at, skills) and 0.23 (hand over, take down). Removes what it made.";
        /// <summary>
        /// Marked as a cheat so the console treats it like other cheat commands.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Refuses unless a local player exists, networking is up and the world passes the
            // test-world check; the test places real buildings, so any other world is left
            // untouched.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_workertest: test worlds only");
                return;
            }

            // Any argument exactly equal to "keep" turns cleanup off, wherever it stands; a null
            // argument list counts as no keep.
            bool keep = args != null && System.Linq.Enumerable.Any<string>(args, a => a == "keep");
            // Runs as a coroutine on the plugin so the checks can span frames while workers act.
            Plugin.Instance.StartCoroutine(WorkerTest.Run(player, keep));
        }
    }
}
