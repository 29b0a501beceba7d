/*
 * Registers the cheat console command vc_finitetest, which runs only when a local player exists,
 * the network is up and the world is a test world, and then starts FinitePlaceTest.Run for that
 * player as a coroutine on the plugin instance.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn;
using Jotunn.Entities;
#pragma warning disable BepInEx002
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // A job or a bed sent for a place that isn't a real one (NaN) must be refused; the same sent for a real place must be taken.
    internal sealed class FinitePlaceTestCommand : ConsoleCommand
    {
        public override string Name => "vc_finitetest";
        public override string Help => "VikingColonies (test worlds): the multiplayer check-up's finding 10 (18 Nov). A camp beside you with two settlers; 'Bjorn' joins and sends one a job and a bed at a place that isn't a real one (NaN), the other the same at a real place. The first must be refused, the second taken. Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// On any failed condition it prints a refusal through BuildCommand.Print and starts
        /// nothing.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_finitetest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(FinitePlaceTest.Run(player));
        }
    }
}
