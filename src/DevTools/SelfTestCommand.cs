/*
 * Starts the colony self-test as a coroutine on the plugin for the local player. This happens only
 * in a test world and only with a player present.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace VikingColonies.DevTools
{
    internal sealed class SelfTestCommand : ConsoleCommand
    {
        public override string Name => "vc_selftest";
        public override string Help =>
            "VikingColonies: place a Town Hall, a Builder's Hut and a Lumberjack's Hut here and test " +
            "hiring and building (test worlds only, ~4 minutes). Removes what it made afterwards; " +
            "'vc_selftest keep' leaves it standing.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null || DevHelpers.RefuseOutsideTestWorld("vc_selftest")) return;
            // "keep" counts as any argument in any case. Null args mean nothing is kept.
            bool keep = args != null && args.Any(a => string.Equals(a, "keep", System.StringComparison.OrdinalIgnoreCase));
            Plugin.Instance.StartCoroutine(SelfTest.Run(Player.m_localPlayer, keep));
        }
    }
}
