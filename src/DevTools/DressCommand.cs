/*
 * A console command for test worlds only, used to set up screenshots. It can list the settlers
 * within 80 m, paint bare earth over a rectangle, or dress a chosen settler and stand them at a
 * world position and heading for ten minutes. The nearby settlers are sorted by name with ordinal
 * comparison, so that Pick's numbered choices such as m1 or w2 point at the same person each time
 * while the group stays the same. Items may be split per body with 'a|b', or filled from a trade
 * outfit. Items the game lacks are left off and reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingColonies.DevTools
{
    // testing only: dresses a settler in the given items and stands them somewhere
    // for pictures, or paints bare earth where the pictures are taken.
    internal sealed class DressCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "vc_dress";
        public override string Help => "VikingColonies (test worlds): 'vc_dress <who> <X> <Z> <facing> [item ...]' dresses a settler in those items (in place of their trade's clothes; 'a|b': a on a man's body, b on a woman's; none: their clothes as they are) and stands them at X Z of the world, facing that many degrees from north, for ten minutes; <who> is m1, m2 … (the men within 80 m by name), w1, w2 … (the women) or 1, 2 … (anyone); 'vc_dress <who> off' gives their own clothes back; 'vc_dress list' names them; 'vc_dress earth <X> <Z> <half width> <half depth>' paints bare earth there (no grass in the pictures); items 'outfit <job> <level>': their trade's outfit at that level, as the game puts it on (the job outfits' pictures from the build)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            // refuses to run unless a local player exists, the world is a test world and ObjectDB
            // is loaded.
            if (p == null || ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()) || ObjectDB.instance == null)
            { Construction.BuildCommand.Print("vc_dress: test worlds only"); return; }
            args = args ?? new string[0];
            // Record is required because Model 1 (woman) or any other value (man) is read from it
            // later.
            var near = Citizens.Citizen.All.Where(c => c != null && c.Record != null && Vector3.Distance(c.transform.position, p.transform.position) < 80f)
                .OrderBy(c => c.CitizenName, StringComparer.Ordinal).ToList();
            if (args.Length == 1 && args[0] == "list")
            { Construction.BuildCommand.Print("vc_dress: " + string.Join(", ", near.Select(c => c.CitizenName + " (" + (c.Record.Model == 1 ? "w" : "m") + ")"))); return; }
            // paints bare earth, one spot per metre, over the given rectangle
            if (args.Length == 5 && args[0] == "earth")
            {
                // v holds X, Z, half width and half depth; if any of them fails to parse, the
                // command returns without a message.
                var v = args.Skip(1).Select(a => float.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : float.NaN).ToArray();
                if (v.Any(float.IsNaN)) return;
                int done = 0;
                // steps 1 m with both ends included: X 10 with half width 2 gives 8 to 12, five
                // columns; half depth 1 gives three rows, so 15 spots.
                for (float px = v[0] - v[2]; px <= v[0] + v[2]; px++)
                    for (float pz = v[1] - v[3]; pz <= v[1] + v[3]; pz++)
                    {
                        var spot = new Vector3(px, 0f, pz); spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                        Construction.GroundShaper.Earth(spot); done++;
                    }
                Construction.BuildCommand.Print($"vc_dress: bare earth painted at {done} spots round ({v[0]:0.#}, {v[1]:0.#})");
                return;
            }
            var who = args.Length > 0 ? Pick(near, args[0]) : null;
            if (who == null) { Construction.BuildCommand.Print($"vc_dress: no settler '{(args.Length > 0 ? args[0] : "")}' within 80 m ({near.Count(c => c.Record.Model != 1)} men, {near.Count(c => c.Record.Model == 1)} women)"); return; }
            // claims the settler's network object so that the dressing and the standing are made
            // here.
            if (!who.IsOwner) who.GetComponent<ZNetView>().ClaimOwnership();
            // null hands the settler their own clothes back.
            if (args.Length == 2 && args[1] == "off") { who.DressForTest(null); Construction.BuildCommand.Print($"vc_dress: {who.CitizenName} wears their own clothes again"); return; }
            var floats = args.Skip(1).Take(3).Select(a => float.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
            // facing is the third number; Take(3) yields fewer than three values when arguments
            // are missing.
            if (floats.Length < 3 || floats.Any(float.IsNaN)) { Construction.BuildCommand.Print("vc_dress: '<who> <X> <Z> <facing> <item> [item ...]'"); return; }
            bool woman = who.Record.Model == 1;
            // 'a|b': a on a man's body, b on a woman's
            var items = args.Skip(4).Select(a =>
            {
                int bar = a.IndexOf('|');
                // on a man '|b' becomes empty and is dropped by the Where, so an item can be given
                // to one body only.
                return bar < 0 ? a : woman ? a.Substring(bar + 1) : a.Substring(0, bar);
            }).Where(a => a.Length > 0).ToArray();
            // 'vc_dress <who> <X> <Z> <heading> outfit <job|jobless> <level>' — their trade's outfit at that
            // level, as the game itself puts it on
            if (items.Length == 3 && items[0] == "outfit" && int.TryParse(items[2], out var level))
                items = Core.Outfits.For(items[1] == "jobless" ? "" : items[1], level, i => ObjectDB.instance.GetItemPrefab(i) != null)
                    .Select(o => o.Prefab).ToArray();
            var missing = items.Where(i => ObjectDB.instance.GetItemPrefab(i) == null).ToArray();
            var at = new Vector3(floats[0], 0f, floats[1]); at.y = ZoneSystem.instance.GetGroundHeight(at);
            who.GetComponent<AI.CitizenAI>()?.StandForTest(at, floats[2], 600f);
            // with no items at all, DressForTest isn't called, so the settler keeps the clothes
            // they wear; the stand still applies.
            if (items.Length > 0) who.DressForTest(items.Except(missing).ToArray());
            Construction.BuildCommand.Print($"vc_dress: {who.CitizenName} ({(woman ? "a woman" : "a man")}) at ({floats[0]:0.#}, {floats[1]:0.#}) wears "
                + (items.Length > 0 ? string.Join(" ", items.Except(missing)) : "their own clothes")
                + (missing.Length > 0 ? "; not in the game: " + string.Join(" ", missing) : ""));
        }

        // <who>: m1, m2 … the Nth man by name; likewise w; a bare number the Nth of either
        private static Citizens.Citizen Pick(List<Citizens.Citizen> near, string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            var pool = word[0] == 'w' ? near.Where(c => c.Record.Model == 1)
                : word[0] == 'm' ? near.Where(c => c.Record.Model != 1) : near;
            // 'm3' picks the third man; '0', a negative number or text that isn't a number gives
            // null.
            return int.TryParse(word[0] == 'm' || word[0] == 'w' ? word.Substring(1) : word, out int n) && n > 0
                ? pool.Skip(n - 1).FirstOrDefault() : null;
        }
    }
}
