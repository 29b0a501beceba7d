/*
 * A cheat console command for test worlds that starts, stops or clears a scripted colony build
 * run. Run first refuses when there is no local player or the world is not a test world. It then
 * handles 'clear' and 'stop', and only after that checks BuildRun.Running, so both still work
 * while a run is going. Otherwise it starts BuildRun.Run as a coroutine on the plugin, using the
 * arguments as the building list or BuildRun.All when none are given.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed class BuildRunCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_buildrun"; } }

        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): 'vc_buildrun [lumberjack forager farm longhouse watchtower builder storehouse camp]' "
                     + "puts a colony in front of you whose builders build each hut (default: all, and the Town Hall's camp) level 1 to 5 "
                     + "from materials put in its chest; 'vc_buildrun stop' ends it";
            }
        }

        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;

            // Both ZNet.instance and the local player are required, because the run is placed in
            // front of the player.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_buildrun: test worlds only");
                return;
            }

            if (args != null && args.Length > 0 && args[0] == "clear")
            {
                BuildCommand.Print("vc_buildrun: " + BuildRun.Clear());
                return;
            }

            if (args != null && args.Length > 0 && args[0] == "stop")
            {
                // Only raises the shared BuildRun.Stop flag; the coroutine is not stopped from
                // here.
                BuildRun.Stop = true;
                BuildCommand.Print("vc_buildrun: stopping");
                return;
            }

            if (BuildRun.Running)
            {
                BuildCommand.Print("vc_buildrun: already running ('vc_buildrun stop')");
                return;
            }

            // Arguments are passed through as building names exactly as typed, with no checking at
            // this point.
            var buildings = args != null && args.Length > 0
                ? args.ToList()
                : BuildRun.All.ToList();

            // Plugin.Instance hosts the coroutine because this command is not a MonoBehaviour.
            Plugin.Instance.StartCoroutine(BuildRun.Run(player, buildings));
        }
    }
}
