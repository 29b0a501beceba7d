/*
 * Runs the guard-post test command in test worlds only, and only when a local player exists. The
 * first argument picks an action, and "list" is the default. An action whose arguments don't parse
 * falls through to the listing at the end, as does an unknown word. The nearest valid post is
 * found once, before the switch, and is shared by the remove, stale and stranger actions. Towers
 * are matched to their posts through GuardPost.For on the tower building's Id. Guards are matched
 * to a tower by their record's Workplace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    internal sealed class GuardPostCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_gpost"; } }
        public override string Help { get { return "VikingColonies (test worlds), guard posts: 'vc_gpost place X Z' builds one there as you; 'vc_gpost list' each post (its tower) and each Watchtower (its post, how far its guards' spots are from it); 'vc_gpost remove' takes the nearest down as the hammer does; 'vc_gpost stranger' asks the nearest for Next tower as someone else; 'vc_gpost chosen X Z' gives the nearest tower a post chosen the old way (1.3's Post here); 'vc_gpost look A|B|C' dresses every post in that look (the player's pick, 3 Nov); 'vc_gpost towergone' takes the nearest tower out of the world."; } }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Among towers whose building is still valid, returns the one nearest the player on the
        /// ground plane, or null if there are none.
        /// </summary>
        private static WatchtowerModule NearestTower(Player p)
        {
            return WatchtowerModule.All.Where(delegate(WatchtowerModule t) { return t != null && t.Building != null && t.Building.IsValid; }).OrderBy(delegate(WatchtowerModule t) { return Utils.DistanceXZ(t.transform.position, p.transform.position); }).FirstOrDefault();
        }

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) { return; }
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            // Only the action word is lower-cased, so "LIST" and "list" behave the same.
            string op = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            GuardPost post = GuardPost.All.Where(delegate(GuardPost m) { return m != null && m.IsValid; }).OrderBy(delegate(GuardPost m) { return Utils.DistanceXZ(m.transform.position, p.transform.position); }).FirstOrDefault();
            switch (op)
            {
                case "place":
                    float px; float pz;
                    // float.TryParse here uses the current culture, so the decimal separator
                    // depends on the machine's settings.
                    if (args.Length > 2 && float.TryParse(args[1], out px) && float.TryParse(args[2], out pz))
                    {
                        GameObject marker = ZNetScene.instance.GetPrefab("vc_guard_marker");
                        if (marker == null) { BuildCommand.Print("vc_gpost: no guard post piece"); return; }
                        Vector3 pos = new Vector3(px, 0f, pz);
                        // The post is placed at ground height, whatever height the player is
                        // standing at.
                        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                        GameObject built = UnityEngine.Object.Instantiate(marker, pos, Quaternion.identity);
                        // Records the player as the post's creator, the same as a hammer build
                        // would. If the piece has no ZNetView, this step is skipped.
                        built.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, p.GetPlayerID());
                        BuildCommand.Print(string.Format("vc_gpost: placed {0} at ({1:0}, {2:0})", built.GetComponent<GuardPost>()?.Id, px, pz));
                        return;
                    }
                    break;
                case "remove":
                    if (post == null) { BuildCommand.Print("vc_gpost: no guard post"); return; }
                    BuildCommand.Print("vc_gpost: removing " + post.Id);
                    WearNTear w = post.GetComponent<WearNTear>();
                    // Taking the piece down through WearNTear matches the hammer. A post without
                    // one is destroyed through the scene instead.
                    if (w != null) { w.Remove(false); } else { ZNetScene.instance.Destroy(post.gameObject); }
                    return;
                case "hurt":
                    // Only towers that already have a linked post are considered, so the hurt
                    // guard has a post to fall back on.
                    WatchtowerModule tower = WatchtowerModule.All.Where(delegate(WatchtowerModule t) { return t != null && t.Building != null && t.Building.IsValid && GuardPost.For(t.Building.Id) != null; }).OrderBy(delegate(WatchtowerModule t) { return Utils.DistanceXZ(t.transform.position, p.transform.position); }).FirstOrDefault();
                    // Guards are ordered by Id with ordinal comparison, so repeated runs pick the
                    // same guard.
                    Citizen guard = tower == null ? null : Citizen.All.Where(delegate(Citizen c) { return c != null && c.Body != null && c.Record.Workplace == tower.Building.Id; }).OrderBy(delegate(Citizen c) { return c.Id; }, StringComparer.Ordinal).FirstOrDefault();
                    if (guard == null) { BuildCommand.Print("vc_gpost: no guard at a tower with a post"); return; }
                    // Sets health to 10% of max. For example, 200 max becomes 20. That is below
                    // the 90% line the listing uses to report hurt guards.
                    guard.Body.SetHealth(guard.Body.GetMaxHealth() * 0.1f);
                    BuildCommand.Print("vc_gpost: " + guard.CitizenName + " hurt");
                    return;
                case "stale":
                    if (post == null) { BuildCommand.Print("vc_gpost: no guard post"); return; }
                    post.StaleUnlinkForTest();
                    return;
                case "stranger":
                    if (post == null) { BuildCommand.Print("vc_gpost: no guard post"); return; }
                    // Asks the post as someone other than the local player, by passing a fixed
                    // value in place of the player's.
                    post.NextAsForTest(4242L);
                    return;
                case "chosen":
                    float cx; float cz;
                    if (args.Length > 2 && float.TryParse(args[1], out cx) && float.TryParse(args[2], out cz))
                    {
                        WatchtowerModule chosenTower = NearestTower(p);
                        // The height of the requested spot is always passed as zero. The tower
                        // receives only the X and Z values.
                        if (chosenTower != null) { chosenTower.RequestSetPost(new Vector3(cx, 0f, cz)); } else { BuildCommand.Print("vc_gpost: no Watchtower"); }
                        return;
                    }
                    break;
                case "look":
                    GuardPostLook.Look style;
                    // The name is upper-cased before parsing, so "b" selects B. Enum.TryParse also
                    // accepts numeric text.
                    if (args.Length > 1 && Enum.TryParse(args[1].ToUpperInvariant(), out style))
                    {
                        // Prints the number of posts that Restyle reports having changed.
                        BuildCommand.Print(string.Format("vc_gpost: look {0} on {1} posts", style, GuardPostLook.Restyle(style)));
                        return;
                    }
                    break;
                case "measure":
                    foreach (GuardPost here in GuardPost.All.Where(delegate(GuardPost m) { return m != null && m.IsValid; }))
                    {
                        string said;
                        // Prints PASS or FAIL for each valid post, followed by the measured
                        // numbers.
                        bool passed = GuardPostMeasure.Measure(here.transform, out said);
                        BuildCommand.Print(string.Format("vc_gpost measure: {0} post at ({1:0.0}, {2:0.0}): {3}", passed ? "PASS" : "FAIL", here.transform.position.x, here.transform.position.z, said));
                    }
                    return;
                case "towergone":
                    WatchtowerModule gone = NearestTower(p);
                    // The tower object is destroyed directly, without going through WearNTear, so
                    // no hammer-style removal takes place.
                    if (gone != null) { BuildCommand.Print("vc_gpost: tower " + gone.Building.Id + " gone"); ZNetScene.instance.Destroy(gone.gameObject); } else { BuildCommand.Print("vc_gpost: no Watchtower"); }
                    return;
            }
            // Lists each post with its tower, or "none" when its TowerId is empty.
            foreach (GuardPost here in GuardPost.All.Where(delegate(GuardPost m) { return m != null && m.IsValid; }))
            {
                BuildCommand.Print(string.Format("vc_gpost: post {0} at ({1:0}, {2:0}): tower {3}; ", here.Id, here.transform.position.x, here.transform.position.z, here.TowerId.Length > 0 ? here.TowerId : "none") + DevHelpers.Plain(here.TowerLine()));
            }
            foreach (WatchtowerModule t in WatchtowerModule.All.Where(delegate(WatchtowerModule t) { return t != null && t.Building != null && t.Building.IsValid; }))
            {
                GuardPost linked = GuardPost.For(t.Building.Id);
                // For a tower with a linked post, gives how far each guard's assigned PostSpot is
                // from that post. Citizens without a GuardJob are left out.
                string spots = linked == null ? "" : ", guards' spots " + string.Join(" ", Citizen.All.Where(delegate(Citizen c) { return c != null && c.Record.Workplace == t.Building.Id; }).Select(JobOf).Where(delegate(GuardJob j) { return j != null; }).Select(delegate(GuardJob j) { return M(Utils.DistanceXZ(j.PostSpot, linked.transform.position)); }).ToArray());
                // Gives where the tower's citizens actually stand, measured from the post. Unlike
                // the spots above, this includes every citizen of the workplace.
                string holding = linked == null ? "" : ", guards at " + string.Join(" ", Citizen.All.Where(delegate(Citizen c) { return c != null && c.Record.Workplace == t.Building.Id; }).Select(delegate(Citizen c) { return M(Utils.DistanceXZ(c.transform.position, linked.transform.position)); }).ToArray());
                BuildCommand.Print(string.Format("vc_gpost: tower {0} level {1} orders {2}: post {3}{4}{5} m", t.Building.Id, t.Building.Level, t.Orders, linked != null ? linked.Id : "none", spots, holding));
                // A guard counts as hurt below 90% health. For each, the line shows how far they
                // are from their HomeSpot and, if a post is linked, how far that home is from the
                // post.
                foreach (Citizen c in Citizen.All.Where(delegate(Citizen c) { return c != null && c.Body != null && c.Record.Workplace == t.Building.Id && c.Body.GetHealthPercentage() < 0.9f; }))
                {
                    GuardJob job = JobOf(c);
                    if (job != null) { BuildCommand.Print("vc_gpost: hurt guard " + c.CitizenName + ": " + M(Utils.DistanceXZ(c.transform.position, job.HomeSpot)) + " m from home" + (linked != null ? ", home " + M(Utils.DistanceXZ(job.HomeSpot, linked.transform.position)) + " m from the post" : "")); }
                }
            }
        }

        /// <summary>
        /// Formats to one decimal with invariant culture, so 3.14159 becomes "3.1" on every locale.
        /// </summary>
        private static string M(float metres)
        {
            return metres.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when the citizen has no CitizenAI or when its job is not a GuardJob.
        /// </summary>
        private static GuardJob JobOf(Citizen c)
        {
            return c.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
        }
    }
}
