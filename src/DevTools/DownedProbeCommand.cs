/*
 * A console command, a cheat usable only on test worlds, that starts the downed-founder probe as a
 * coroutine around the local player.
 */
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>vc_downprobe, on test worlds only: run the downed-founder probe around the local player</summary>
    internal sealed class DownedProbeCommand : ConsoleCommand
    {
        public override string Name => "vc_downprobe";
        public override string Help => "VikingColonies (test worlds): a camp here, a founder downed beside a Greydwarf under three rules (none, skip, enemy), the Greydwarf's target logged each second. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Stops when there is no local player or network instance, or when the world name is
            // not a test world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_downprobe: test worlds only"); return; }
            // The probe runs as a coroutine on the plugin, so it can span frames and log once each
            // second.
            Plugin.Instance.StartCoroutine(DownedProbe.Run(player));
        }
    }
}
