/*
 * Handles vc_walktest. After the test-world guard it pulls an optional facing out of the
 * arguments, then reads the remaining words as a target, a level and a mode word. The actual
 * walking is handed to a WalkTest coroutine started on the plugin. 'fire' and 'crowd' start their
 * own runs at once. For hut runs, the hut list, level and flags are all prepared and checked
 * before any coroutine starts, so a bad argument only prints a message and builds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Dev console command 'vc_walktest [hut|all] [level] [shelter|rescue|hugin|pair|stand]': puts each hut (or one) up here and has a settler walk in to it
    /// from four sides, checking every walk keeps near the shortest way round with no standing about. 'vc_walktest fire' walks across and past a burning
    /// fire pit; 'vc_walktest crowd' has settlers by one hut shelter at once. A facing may be given among the arguments.
    /// </summary>
    internal sealed class WalkTestCommand : ConsoleCommand
    {
        public override string Name => "vc_walktest";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_walktest [hut|all] [level] [shelter|rescue|hugin]' puts each hut (or one) up here at once at that level (1 by default), " +
            "walks a settler in to its chest from four sides, running in to shelter and out to behind it, its door shut each time, and checks every walk keeps near " +
            "the shortest way round with no standing about. With 'shelter': a settler sheltering in it is hit by a monster at its door (they stay in) and by one in " +
            "there with them (they leave it). With 'rescue' (one hut at a time: a settler is rescued at most twice in 10 minutes): a settler starting through its door " +
            "is rescued from burning, and no door passing is left going. With 'hugin': Hugin lands on the way to its door and a settler walks in past the raven. " +
            "'vc_walktest fire': walks across and past a burning fire pit (they go round it, never catching fire). 'vc_walktest crowd': eight settlers by one hut " +
            "shelter at once, two huts near and one far (they spread over the near two). Removes what it made.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // The player check comes first, so with no local player the guard is never asked and
            // nothing is printed.
            if (player == null || DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // The way to face, taken out of the arguments first; trouble with it is printed.
            var argring = new List<string>(args);
            float? turn = null;
            // A failed take with empty trouble means no facing was given, so turn stays null.
            if (VikingColonies.Core.WalkFacing.TryTake(argring, out float walkturn, out string trouble)) turn = walkturn;
            else if (trouble.Length > 0) { BuildCommand.Print("vc_walktest: facing: " + trouble); return; }
            args = argring.ToArray();
            string target = args.Length > 0 ? args[0] : "all";
            if (target == "fire")
            {
                // The fire run gets an empty hut list and level 1, with only the flag that hut
                // runs leave false set to true.
                Plugin.Instance.StartCoroutine(WalkTest.Run(player, new List<BuildingType>(), 1, false, false, true, false, false, false, turn));
                return;
            }
            if (target == "crowd")
            {
                Plugin.Instance.StartCoroutine(WalkTest.Crowd(player, turn));
                return;
            }
            // The town hall is never walk-tested. 'all' means every other building type, while a
            // word naming the town hall, or nothing known, gives an empty list.
            var types = target == "all"
                ? BuildingTypes.All.Where(t => t != BuildingTypes.TownHall).ToList()
                : new List<BuildingType> { DevHelpers.TypeByWord(target) }.Where(t => t != null && t != BuildingTypes.TownHall).ToList();
            // Defaults to level 1.
            int walkLevel = args.Length > 1 && int.TryParse(args[1], out int l) ? Mathf.Clamp(l, 1, 5) : 1;
            if (types.Count == 0) { BuildCommand.Print($"vc_walktest: no hut called '{target}'"); return; }
            // 'rescue' takes one hut at a time: a settler is rescued at most twice in 10 minutes.
            bool shelter = args.Length > 2 && args[2] == "shelter";
            // Only the third word is read as a mode, so at most one of these flags is true; an
            // unknown word leaves them all false and runs the plain walks.
            bool rescue = args.Length > 2 && args[2] == "rescue";
            bool hugin = args.Length > 2 && args[2] == "hugin";
            bool pair = args.Length > 2 && args[2] == "pair";
            bool stand = args.Length > 2 && args[2] == "stand";
            if (rescue && types.Count > 1) { BuildCommand.Print("vc_walktest: 'rescue' takes one hut at a time (one walker is rescued at most twice in 10 minutes)"); return; }
            // The coroutine runs on the plugin object, so the walks carry on over later frames
            // after this command returns.
            Plugin.Instance.StartCoroutine(WalkTest.Run(player, types, walkLevel, shelter, rescue, false, hugin, pair, stand, turn));
        }
    }
}
