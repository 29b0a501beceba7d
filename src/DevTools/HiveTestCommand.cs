/*
 * Registers the beehive console command. It checks for a local player and a test world, then runs
 * HiveTest.Run as a coroutine on the plugin, with a flag for the two-player variant.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using static VikingColonies.DevTools.DevHelpers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_hivetest' (test worlds only): puts up each hut level with a beehive — the
    /// Forager's Hut 2–5, the Farm 3–5 — and checks its hive makes honey, and that a hive
    /// where an older design had it moves to the design's place with its honey.
    /// 'vc_hivetest two' checks, with a second player in the world, that only the computer
    /// owning the hut moves its hive, once. Removes what it made.
    /// </summary>
    internal sealed class HiveTestCommand : ConsoleCommand
    {
        public override string Name => "vc_hivetest";
        public override string Help => "VikingColonies (test worlds): 'vc_hivetest' puts up each hut level with a beehive (the Forager's Hut 2-5, the Farm 3-5) here at once, and checks its hive makes honey: the cover the game measures at it against the hive's limit, and the honey after the clock goes on; at the Forager's 3 and the Farm's 5, that a hive where an older design had it moves to the design's place with its honey. 'vc_hivetest two': a level-5 Farm from an older save with a second player (vc_peer): only the computer owning the hut moves its hive, once. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // RefuseOutsideTestWorld is called only when a player exists; the command returns when
            // it reports true.
            if (player == null || DevHelpers.RefuseOutsideTestWorld(Name))
            {
                return;
            }

            // The first argument is lowercased before the comparison, so "Two" or "TWO" also picks
            // the two-player run. No argument, or any other word, gives the single-player run.
            Plugin.Instance.StartCoroutine(HiveTest.Run(player, args.Length > 0 && args[0].ToLowerInvariant() == "two"));
        }
    }
}
