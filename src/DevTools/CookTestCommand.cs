/*
 * Registers a cheat console command that starts a cooking test, but only for a local player in a
 * test world. The test itself runs as a coroutine on the plugin instance. The first argument
 * chooses which variant runs.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools {
    /// Cooking, for real: a Chieftain's Camp and a Mead Hall, with a cooking
    /// station over a fire and a cook; raw meat waits on the floor.
    /// Left alone, the cook roasts it into the hall's chest, nothing left on the
    /// floor or burnt. Breakfast happens at the hall. Removes what it made.
    internal sealed class CookTestCommand : ConsoleCommand {
        public override string Name => "vc_cooktest";
        public override string Help =>
            "VikingColonies (test worlds): a Chieftain's Camp and a Mead Hall here with a " +
            "cooking station over a fire and a cook; raw meat roasted into the hall's chest, nothing left on the floor or burnt, " +
            "the hearth out, breakfast at the hall. Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// Run returns at once, while the test goes on over later frames. An exact first argument
        /// of "crowd" selects the crowd variant. No arguments, or any other word, runs the standard
        /// test.
        /// </summary>
        public override void Run(string[] args) {
            var player = Player.m_localPlayer;
            // The null check on ZNet.instance must come before GetWorldName is called. If any
            // check fails, only a message is printed and nothing is placed.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) {
                BuildCommand.Print("vc_cooktest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(args != null && args.Length > 0 && args[0] == "crowd" ? CookTest.Crowd(player) : CookTest.Run(player));
        }
    }
}
