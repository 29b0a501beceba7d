using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test worlds only: the whole colony standing here — a founded hall with every building built to finished and
    /// stocked — and every settler's status logged every 30 game seconds over the given game minutes, with a summary
    /// for each worker at the end. The colony is left standing.
    /// </summary>
    internal sealed class ObserveCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_observe"; } }
        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): put up a whole stocked colony here and log every settler's status " +
                    "every 30 s for the given game minutes (default 60), then a summary per worker. Leaves it standing.";
            }
        }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // The colony is built for real and left standing, so this refuses to run outside test
            // worlds.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_observe: test worlds only");
                return;
            }

            float minutes;
            // The argument is parsed with the invariant culture so "1.5" reads the same under any
            // locale. It is clamped to 1–600 game minutes, and a missing or unreadable value means
            // 60.
            minutes = args != null && args.Length > 0
                && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out minutes)
                ? Mathf.Clamp(minutes, 1f, 600f) : 60f;
            // Runs as a coroutine because observation spans game time; the colony is not removed
            // afterwards.
            Plugin.Instance.StartCoroutine(Observe.Run(player, minutes));
        }
    }
}
