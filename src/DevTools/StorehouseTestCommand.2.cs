/*
 * A test-world console command that starts StorehouseTest.Run for the local player as a coroutine
 * on the plugin's MonoBehaviour, so the test spans frames instead of blocking the console.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Content;
using VikingColonies.Core;
using VikingColonies.Economy;
using VikingColonies.Popup;

namespace VikingColonies.DevTools;

internal sealed class StorehouseTestCommand : ConsoleCommand
{
    public override string Name => "vc_storehousetest";

    public override string Help => "VikingColonies (test worlds): place a Town Hall, a Builder's Hut and a Storehouse here and check the storehouse of 1.5 (one per colony, which chests join its store, a chest broken inside). Removes what it made.";

    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player localPlayer = Player.m_localPlayer;
        // If the player, the network instance or the test world is missing, it only prints the
        // refusal and starts nothing.
        if ((Object)localPlayer == (Object)null || (Object)ZNet.instance == (Object)null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
        {
            BuildCommand.Print("vc_storehousetest: test worlds only");
        }
        else
        {
            ((MonoBehaviour)Plugin.Instance).StartCoroutine(StorehouseTest.Run(localPlayer));
        }
    }
}
