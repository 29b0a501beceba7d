/*
 * Rejects the command unless there is a local player, a network instance and a world that
 * TestWorlds accepts. It then clamps the number of game minutes and hands the player and the
 * minutes to Observe.Run, started as a coroutine on the plugin.
 */
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
	// "vc_observe" (test worlds): puts up a whole stocked colony here and watches it: every
	// settler's status logged every 30 s for the given game minutes, then a summary per worker.
	internal sealed class ObserveCommand : ConsoleCommand
	{
		public override string Name => "vc_observe";
		public override string Help => "VikingColonies (test worlds): put up a whole stocked colony here and log every settler's status every 30 s " +
			"for the given game minutes (default 60), then a summary per worker. Leaves it standing.";
		public override bool IsCheat => true;

		public override void Run(string[] args)
		{
			var player = Player.m_localPlayer;
			if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
			{
				Construction.BuildCommand.Print("vc_observe: test worlds only");
				return;
			}
			// For example, "0.5" gives 1, "1000" gives 600, and no argument or an unparsable one
			// gives 60.
			float minutes = args != null && args.Length > 0
				&& float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked)
				? Mathf.Clamp(asked, 1f, 600f) : 60f;
			Plugin.Instance.StartCoroutine(Observe.Run(player, minutes));
		}
	}
}
