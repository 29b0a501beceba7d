/*
 * Registers a cheat console command that, on test worlds only, starts the OwnPieceTest coroutine
 * on the plugin's coroutine host. The coroutine checks that an upgrade by the builder keeps the
 * player's own pieces.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using VikingColonies;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_ownpiecetest — the player's own pieces in and on a colony building are kept when it's upgraded.
    ///
    /// A Town Hall and a Builder's Hut placed here, the player's own pieces put in and on the hut,
    /// then the hut's upgrade to level 2 by its builder checked to keep them. Run it at vc_speed 5;
    /// it removes what it made.
    /// </summary>
    internal sealed class OwnPieceTestCommand : ConsoleCommand
    {
        public override string Name => "vc_ownpiecetest";
        public override string Help => "VikingColonies (test worlds): place a Town Hall and a Builder's Hut " +
            "here, put the player's own pieces in and on the hut, and check its upgrade to level 2 by its " +
            "builder keeps them (1.6). Run it at vc_speed 5. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player human = Player.m_localPlayer;
            // A missing local player, a missing network instance or a world that is not a test
            // world stops the command before anything is placed.
            if (human == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_ownpiecetest: test worlds only");
                return;
            }

            // The command returns at once, and the test runs over later frames.
            Plugin.Instance.StartCoroutine(OwnPieceTest.Run(human));
        }
    }
}
