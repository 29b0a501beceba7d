using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Effects;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// A developer command, for judging settler movement by eye rather than from
    /// reading code. 'vc_walktest' puts each hut (or one of them) up here at once
    /// at the level asked for; a settler walks to its chest from every side, and
    /// every walk is checked against the shortest way round, with no standing
    /// about. Everything the test made is removed afterwards.
    /// </summary>
    internal sealed class WalkTestCommand : ConsoleCommand
    {
        public override string Name => "vc_walktest";

        public override bool IsCheat => true;

        public override string Help =>
            "VikingColonies (test worlds): 'vc_walktest [hut|all] [level] [shelter]' puts each hut (or one) up here "
            + "at once at that level (1 by default), walks a settler in to its chest from four sides, running in to "
            + "shelter and out to behind it, its door shut each time, and checks every walk keeps near the shortest "
            + "way round with no standing about. With 'shelter': a settler sheltering in it is hit by a monster at "
            + "its door (they stay in) and by one in there with them (they leave it). Removes what it made.";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || DevHelpers.RefuseOutsideTestWorld(Name)) return;

            // No arguments tests every hut.
            string which = args.Length > 0 ? args[0] : "all";
            // The town hall is left out in both paths, and an unknown word yields an empty list,
            // which is caught below.
            List<BuildingType> types = which == "all"
                ? BuildingTypes.All.Where(t => t != BuildingTypes.TownHall).ToList()
                : new List<BuildingType> { DevHelpers.TypeByWord(which) }
                    .Where(t => t != null && t != BuildingTypes.TownHall).ToList();
            // A level outside 1 to 5 is clamped into it, so 9 becomes 5 and 0 becomes 1; one that
            // cannot be read falls back to 1.
            int level = args.Length > 1 && int.TryParse(args[1], out int asked) ? Mathf.Clamp(asked, 1, 5) : 1;
            if (types.Count == 0)
            {
                BuildCommand.Print($"vc_walktest: no hut called '{which}'");
                return;
            }
            // 'shelter' after the level turns on the monster attacks inside a hut -
            // opt-in, so an ordinary test neither leaves creatures behind on a path
            // it has to walk or risks a settler an ordinary run is counting on.
            bool shelter = args.Length > 2 && args[2] == "shelter";
            // The test runs across frames as a coroutine on the plugin, so the console returns at
            // once while the walks play out.
            Plugin.Instance.StartCoroutine(WalkTest.Run(player, types, level, shelter));
        }
    }
}
