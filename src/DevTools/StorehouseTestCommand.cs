/*
 * The vc_storehousetest command only starts the test. After confirming a local player, a running
 * network instance and a test-world name, it hands StorehouseTest.Run to the plugin as a coroutine
 * and returns at once, so the checks run over later frames. Off a test world it prints a refusal
 * and starts nothing.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // The storehouse test, run on the spot (vc_storehousetest, test worlds only). It places a
    // Town Hall, a Builder's Hut and a Storehouse here and checks the storehouse: one per colony,
    // which chests join its store, and a chest broken inside.
    internal sealed class StorehouseTestCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_storehousetest"; } }
        public override string Help
        {
            get { return "VikingColonies (test worlds): place a Town Hall, a Builder's Hut and a Storehouse here and check the storehouse of 1.5 (one per colony, which chests join its store, a chest broken inside). Removes what it made."; }
        }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null ||
                !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_storehousetest: test worlds only");
                return;
            }
            // The player is passed along, so the test places its buildings around where the
            // command was typed.
            Plugin.Instance.StartCoroutine(StorehouseTest.Run(player));
        }
    }
}
