using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Buildings.ColonyBuilding;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_halltest</c>: places a town hall here and raises it twice — once over a chest with
    /// a trophy in it, once over an item stand with one on it — checking that the area, the
    /// settler ceiling, the hut cap, the chest and the Hall tab all follow. Nothing the command
    /// makes is left behind.
    /// </summary>
    internal sealed class HallTestCommand : ConsoleCommand
    {
        public override string Name => "vc_halltest";
        public override string Help =>
            "VikingColonies (test worlds): place a Town Hall here and raise it twice (a trophy in its chest, then one on an item stand), checking the area, the settler limit, the hut cap, the chest and the Hall tab. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player local = Player.m_localPlayer;
            // Refuses unless a local player exists and the world is listed as a test world.
            if (local == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_halltest: test worlds only");
                return;
            }
            // Runs as a coroutine on the plugin so the test can wait across frames without
            // blocking the console.
            Plugin.Instance.StartCoroutine(HallTest.Run(local));
        }
    }
}
