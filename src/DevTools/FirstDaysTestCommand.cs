/*
 * Registers a cheat console command that starts a FirstDaysTest coroutine on the plugin's
 * MonoBehaviour, only when a local player exists on a test world. A first argument of exactly
 * "try" selects TryFinds, and any other argument or none selects Run.
 */
using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.DevTools
{
    // vc_firstdaystest [try] — the first hour (1.8.0).
    // Test worlds only, and it removes what it made.
    //
    //   plain  — a camp here, and its founders are knocked out and then up again.
    //   try    — the finds pass (FirstDaysTest.TryFinds) instead.
    internal sealed class FirstDaysTestCommand : ConsoleCommand
    {
        public override string Name => "vc_firstdaystest";
        public override string Help => "VikingColonies (test worlds): a camp here, its founders knocked out and up again (the first hour, 1.8.0). Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Refuses outside a loaded test world and prints why, without starting anything.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_firstdaystest: test worlds only");
                return;
            }
            // The cast gives both branches of the conditional the common IEnumerator type that
            // StartCoroutine takes.
            Plugin.Instance.StartCoroutine(args.Length > 0 && args[0] == "try"
                ? (IEnumerator)FirstDaysTest.TryFinds(player)
                : FirstDaysTest.Run(player));
        }
    }
}
