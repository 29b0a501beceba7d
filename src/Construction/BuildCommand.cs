/*
 * Runs the vc_build console command, which acts on one colony hut for hand testing. Run first
 * finds the hut: the one looked at, the nearest within 10 m, or with '@<hut>' the nearest of that
 * kind within 40 m. It then sends the first remaining word to one action, and most actions hand
 * the real work to the hut's ConstructionModule. The private helpers build the printed reports
 * (status, stations, drops) and edit the hut's work lists and chest. CostChestAt, MarkCostChest
 * and IsCostChestPiece are internal: they set up and tag chests of a level's cost, and 'costchest
 * clear' later finds and removes them by that tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.DevTools;

namespace VikingColonies.Construction
{
    /// <summary>
    /// 'vc_build' in the console, for testing building by hand, on the hut looked at (or the nearest
    /// within 10 m): 'vc_build done' counts it as built, 'vc_build finish' puts up what its building
    /// still lacks at once, 'vc_build clear' takes up what the builders put up for it (and counts it as
    /// built), 'vc_build upgrade' makes it step to its next level at once, 'vc_build window' opens that
    /// hut's own window (and 'vc_build status' what the builders know of it). '@&lt;hut&gt;' anywhere names
    /// the hut (the nearest of that kind within 40 m) instead of the one looked at.
    /// </summary>
    internal sealed class BuildCommand : ConsoleCommand
    {
        /// <summary>
        /// The word typed in the console; the Help text below lists every action it takes.
        /// </summary>
        public override string Name => "vc_build";
        public override string Help => "VikingColonies: 'vc_build done' counts the hut you look at as built, "
            + "'vc_build finish' puts up the rest of its building at once, "
            + "'vc_build ready' skips clearing and flattening its site, "
            + "'vc_build clear' removes the pieces the builder put up for it (and counts it as built), "
            + "'vc_build leftovers' removes the pieces the builder put up for it that its design no longer has, "
            + "'vc_build upgrade' upgrades it to its next level at once, "
            + "'vc_build halllevel <1-5>' sets a Town Hall's level at once (no trophies or materials), "
            + "'vc_build order' and 'vc_build cancel' do what the window's Upgrade and Cancel buttons do, "
            + "'vc_build window' opens its window, 'vc_build stock' puts what its next level needs in its chest, "
            + "'vc_build replant [kind on|off]' shows or changes a Lumberjack's Hut's replanting list, "
            + "'vc_build pick [kind on|off]' a Forager's Hut's \"What to pick\" list, "
            + "'vc_build give <item> [amount] [worn to %]' puts an item in it (a tool worn to that percent, if given),"
            + "'vc_build status' shows its build order, "
            + "'vc_build costchest' sets a chest beside it holding what its level cost the builder, "
            + "with a sign naming it (the hut gallery), "
            + "'vc_build mend' puts its design's missing pieces back at once (as the builder's repairs do in time), "
            + "'vc_build earth' paints the earth under its roof as trodden earth now "
            + "(a finished building does it on its own within a minute), "
            + "'vc_build stands' lists its design's pieces that don't stand (fell, or never went up) "
            + "and those nearest to falling, "
            + "'vc_build fuel' fills each of its fires (a hearth, a fire pit, the oven's own) with fuel, "
            + "'vc_build drops' the items lying within 12 m of it and how high each lies over the ground, "
            + "'vc_build stations' each of its crafting stations' level, roof and cover "
            + "(and whether one that needs a fire has it), and each cooking station's fire, "
            + "'vc_build sunk' how far its floor sits from the world's untouched ground there, "
            + "'vc_build cover [step]' writes the game's cover at each of its stations and beds and "
            + "on a grid through it (every step metres, 1 by default) to "
            + "BepInEx/VikingColonies/cover/<hut>-<level>.json (the hut tool's cover check), 'vc_build down' "
            + "takes it down as the hammer does (its settlers stay where they are; a camp taken "
            + "down this way is lost as a player's is), 'vc_build support <x> <y> <z>' tells how the game holds up "
            + "the piece standing nearest that spot of the design (its support boxes, what they find, its support); "
            + "'@<hut>' anywhere names the hut (the nearest of that kind within 40 m) instead of the one you look at";

        /// <summary>
        /// Marks the command as a cheat for Jotunn's console, so it runs only while cheats are
        /// allowed there.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // The helper returns true when it has refused, so nothing below runs outside a test
            // world, not even the clearing of cost chests.
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // 'vc_build costchest clear' removes the cost chests, posts and signs near the player
            // rather than naming a hut. '@<hut>' reaches a hut that isn't being looked at.
            if (args != null && args.Length > 1 && args[0].ToLowerInvariant() == "costchest"
                && args[1].ToLowerInvariant() == "clear")
            {
                // The clear form needs no hut, so it is handled before any hut is looked up. An
                // optional third word sets the radius, read with the invariant culture so "80.5"
                // parses the same on every locale; a missing or unreadable radius falls back to
                // 150 m.
                float clearRange = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float extent) ? extent : 150f;
                Print(ClearCostChests(Player.m_localPlayer, clearRange));
                return;
            }
            // Only the first word starting with '@' names the hut, e.g. '@farm'; the rest of the
            // word, after the '@', is what Named matches.
            string named = args?.FirstOrDefault(a => a.StartsWith("@"));
            if (named != null)
            {
                // Dropping the '@' word keeps every action's arguments in place: 'vc_build @farm
                // grow turnip off' becomes ["grow","turnip","off"]. Every copy equal to that word
                // is dropped.
                args = args.Where(a => a != named).ToArray();
            }

            // A named hut is searched within 40 m, a looked-at or nearby one within 10 m; both
            // return null when nothing fits, which is reported below.
            ConstructionModule site = named != null ? Named(Player.m_localPlayer, named.Substring(1), 40f)
                : Target(Player.m_localPlayer, 10f);
            if (site == null)
            {
                Print(named != null ? "vc_build: no " + named.Substring(1) + " within 40 m."
                    : "vc_build: look at a hut's chest, or stand within 10 m of one.");
                return;
            }

            // With no words at all the action is "status"; any word not matched below also falls
            // through to the status report in the default case.
            string action = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            switch (action)
            {
                case "done":
                    // Passes allPiecesPlaced: false, so the hut is counted as built without looking
                    // at which pieces stand.
                    site.RequestMarkBuilt(allPiecesPlaced: false);
                    Print("vc_build: " + site.Building.TypeId + " counts as built.");
                    break;
                case "clear":
                    // The pieces are removed first and the hut is then counted as built, so the
                    // printed count is only what RemoveBuilderPieces took up.
                    int taken = site.RemoveBuilderPieces();
                    site.RequestMarkBuilt(allPiecesPlaced: false);
                    Print($"vc_build: removed {taken} pieces the builder put up for this {site.Building.TypeId}; it counts as built.");
                    break;
                case "leftovers":
                    // The 'count' form only reports and removes nothing; it refuses while the
                    // order isn't Done, since the old level's pieces can't be told apart from
                    // leftovers then.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "count")
                    {
                        BuildOrderRecord mine = site.Order;
                        if (mine == null || mine.State != BuildState.Done)
                        {
                            Print("vc_build leftovers: " + site.Building.TypeId +
                                "'s order is still under way (its old pieces aren't leftovers yet).");
                            break;
                        }
                        // remove: false makes RemoveLeftovers return the number it finds without
                        // taking them up; the message prints that number as pieces still standing.
                        Print($"vc_build leftovers: {site.RemoveLeftovers(remove: false)} pieces of {site.Building.TypeId}'s"
                            + " that its design no longer has stand.");
                        break;
                    }
                    int left = site.RemoveLeftovers();
                    Print($"vc_build: removed {left} pieces of {site.Building.TypeId}'s that its design no longer has.");
                    break;
                case "ready":
                    // Moves the order straight to the Building state, skipping the clearing and
                    // flattening steps.
                    site.RequestAdvance(BuildState.Building);
                    Print("vc_build: " + site.Building.TypeId + "'s site counts as prepared; the builder starts building.");
                    break;
                case "finish":
                    // A hut in the middle of an upgrade is finished through the upgrade path (old
                    // pieces out, new ones in), not FinishNow, which puts up the current plan's
                    // missing pieces.
                    if (site.IsUpgrading)
                    {
                        site.RequestUpgradeNow();
                        Print("vc_build: finishing the upgrade of " + site.Building.TypeId + " at once: the old pieces go,"
                            + " then the new ones go up.");
                    }
                    else
                    {
                        int put = site.FinishNow();
                        Print($"vc_build: putting up {put} pieces (a site not yet flattened is flattened first, which"
                            + $" takes a few seconds); then {site.Building.TypeId} counts as built.");
                    }
                    break;
                case "upgrade":
                    site.RequestUpgradeNow();
                    // The level printed is the one before the upgrade, since the request has only
                    // been made; a Town Hall gets an extra hint because its own level comes from
                    // elsewhere.
                    Print($"vc_build: upgrading {site.Building.TypeId} from level {site.Building.Level} at once (a"
                        + " bigger site is flattened first, which takes a few seconds)."
                        + (site.Building.IsTownHall ? " A Town Hall's own level comes from its Raise: "
                            + "'vc_build halllevel <1-5>' sets it for a test." : ""));
                    break;
                case "halllevel":
                    // Only a hut with a TownHallModule takes this action; a missing or non-numeric
                    // level prints the usage. The number is passed on unchecked, and
                    // SetLevelForTest's returned text is printed.
                    TownHallModule hall = site.GetComponent<TownHallModule>();
                    if (hall == null || args.Length < 2 || !int.TryParse(args[1], out int hallLevel))
                    {
                        Print("vc_build halllevel <1-5>: at a Town Hall, sets its level at once (no trophies or materials).");
                        break;
                    }
                    Print("vc_build: " + hall.SetLevelForTest(hallLevel));
                    break;
                case "order":
                    Print(Order(site));
                    break;
                case "support":
                    // 'vc_build support <x> <y> <z>': a spot in the hut's design, measured from its chest.
                    if (args.Length < 4
                        || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float sx)
                        || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float sy)
                        || !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float sz))
                    {
                        Print("vc_build support <x> <y> <z>: a spot in the hut's design (from its chest, as" +
                              " 'vc_build stands' gives them)");
                        break;
                    }
                    // The three numbers are in the chest's own frame, and TransformPoint turns
                    // them into a world spot using the hut's position and turn: 'support 0 2 3' is
                    // 2 m above the chest and 3 m along its forward.
                    foreach (string line in SupportInfo.Describe(site.transform.TransformPoint(
                        new Vector3(sx, sy, sz)), site.transform))
                    {
                        Print("vc_build support: " + line);
                    }
                    break;
                case "costchest":
                    // Checked again under its own name, so a refusal message names 'vc_build
                    // costchest'.
                    if (DevHelpers.RefuseOutsideTestWorld("vc_build costchest")) break;
                    Print(CostChest(site));
                    break;
                case "earth":
                    int trodden = site.PaintEarthNow();
                    // PaintEarthNow uses a negative count for ground that can't be painted from
                    // here, and zero for no roof or a hut another computer owns, so the three
                    // cases get their own message.
                    Print(trodden < 0
                        ? "vc_build: the ground under " + site.Building.TypeId +
                          "'s roof isn't loaded here, or another computer changes it: come nearer"
                        : $"vc_build: painted the earth under {site.Building.TypeId}'s roof at {trodden} spots " +
                          "(0: no roof, or another computer owns the hut)");
                    break;
                case "mend":
                    if (DevHelpers.RefuseOutsideTestWorld("vc_build mend")) break;
                    Print($"vc_build: put {site.MendNow()} missing pieces of {site.Building.TypeId} back up.");
                    break;
                case "stands":
                    // Which of the level's pieces stand, and which are nearest to falling.
                    List<string> stands = site.StandReport(out int wanted, out int standing);
                    // StandReport fills both counts through out parameters and returns one line
                    // for each piece that doesn't stand or is near falling.
                    Print($"vc_build stands: {site.Building.TypeId} level {site.Building.Level}: {standing} of " +
                          $"{wanted} pieces stand");
                    foreach (string line in stands)
                    {
                        Print("vc_build stands: " + line);
                    }
                    break;
                case "stations":
                    foreach (string line in Stations(site))
                    {
                        Print(line);
                    }
                    break;
                case "drops":
                    foreach (string line in Drops(site))
                    {
                        Print(line);
                    }
                    break;
                case "sunk":
                    // The hut's position is taken at its chest.
                    Vector3 at = site.transform.position;
                    // The world generator's height is the terrain before any digging or raising,
                    // while GetGroundHeight reads the ground as it stands now. Chest at 31.20,
                    // generated 30.00 and ground now 30.50 print "+1.20" and "+0.50".
                    float standardGround = WorldGenerator.instance.GetHeight(at.x, at.z);
                    float groundHere = ZoneSystem.instance.GetGroundHeight(at);
                    Print("vc_build sunk: " + site.Building.TypeId + " floor " + F2(at.y - standardGround) +
                          " m from the untouched ground (the ground under it now " + F2(groundHere - standardGround) + ")");
                    break;
                case "cover":
                    // The grid step must parse and be at least 0.25 m; anything smaller, missing
                    // or unreadable uses 1 m, which keeps the grid from growing too fine.
                    float coverStep = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float stepGiven) && stepGiven >= 0.25f
                        ? stepGiven : 1f;
                    foreach (string line in CoverProbe.Report(site, coverStep))
                    {
                        Print(line);
                    }
                    break;
                case "fuel":
                    {
                        // Each of the hut's fires, and each of its cooking stations that burns fuel,
                        // filled to its own cap.
                        int fed = 0;
                        // Every loaded Fireplace in the scene is scanned, and only those whose
                        // SiteOf matches this building's id are fed.
                        foreach (Fireplace fire in UnityEngine.Object.FindObjectsByType<Fireplace>(
                            UnityEngine.FindObjectsSortMode.None))
                        {
                            if (fire == null || PiecePlacer.SiteOf(fire.gameObject) != site.Building.Id) continue;
                            ZNetView view = fire.GetComponent<ZNetView>();
                            if (view == null || !view.IsValid()) continue;
                            // Ownership is claimed before writing so that this client owns the
                            // object's ZDO when it sets the fuel.
                            if (!view.IsOwner()) view.ClaimOwnership();
                            view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
                            fed++;
                        }
                        foreach (CookingStation cooking in UnityEngine.Object.FindObjectsByType<CookingStation>(
                            UnityEngine.FindObjectsSortMode.None))
                        {
                            // Cooking stations that don't burn their own fuel are skipped here;
                            // their fire is a separate fireplace, fed by the loop above.
                            if (cooking == null || !cooking.m_useFuel
                                || PiecePlacer.SiteOf(cooking.gameObject) != site.Building.Id) continue;
                            ZNetView view = cooking.GetComponent<ZNetView>();
                            if (view == null || !view.IsValid()) continue;
                            if (!view.IsOwner()) view.ClaimOwnership();
                            // The station's cap is cast to float because the fuel value in the ZDO
                            // is a float, the same key as the fireplaces above.
                            view.GetZDO().Set(ZDOVars.s_fuel, (float)cooking.m_maxFuel);
                            fed++;
                        }
                        Print($"vc_build: fed {fed} fires of {site.Building.TypeId} full");
                        break;
                    }
                case "cancel":
                    // Cancelling is refused both when no upgrade is under way and when one is
                    // under way but can no longer be cancelled; IsUpgrading tells which message
                    // fits.
                    if (!site.CanCancelUpgrade)
                    {
                        Print("vc_build: nothing to cancel (" + (site.IsUpgrading
                            ? "the builder has changed a piece already" : "no upgrade under way") + ").");
                        break;
                    }
                    site.RequestCancelUpgrade();
                    Print("vc_build: the upgrade of " + site.Building.TypeId + " is cancelled.");
                    break;
                case "window":
                    VikingColonies.Gui.Windows.Hut.Open(site.Building);
                    break;
                case "stock":
                    Print(Stock(site));
                    break;
                case "replant":
                    Print(Replant(site, args));
                    break;
                case "pick":
                    Print(Pick(site, args));
                    break;
                case "grow":
                    Print(Grow(site, args));
                    break;
                case "down":
                    Print(DevHelpers.TakeDown(site));
                    break;
                case "give":
                    // Words after 'give': the item's prefab name, an amount (1 if missing or
                    // unreadable), and a wear percent (-1, meaning not worn, if missing or
                    // unreadable).
                    Print(Give(site, args.Length > 1 ? args[1] : "",
                        args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1,
                        args.Length > 3 && int.TryParse(args[3], out int worn) ? worn : -1));
                    break;
                default:
                    Print("vc_build: " + Status(site));
                    break;
            }
        }

        /// <summary>
        /// Gives the sign always, with two decimals, in the invariant culture: 1.234 prints
        /// "+1.23", -0.5 prints "-0.50", and zero uses the third section, "0.00".
        /// </summary>
        private static string F2(float v) => v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

        /// <summary>The site the player is looking at, else the nearest within range of the player.</summary>
        public static ConstructionModule Target(Player player, float range)
        {
            // Looking at the hut wins: the hovered object, or any of its parents, carrying a valid
            // ConstructionModule is taken before distance is considered.
            if (player == null) return null;
            GameObject hover = player.GetHoverObject();
            ConstructionModule byLook = hover != null ? hover.GetComponentInParent<ConstructionModule>() : null;
            if (byLook != null && byLook.IsValid) return byLook;

            Vector3 me = player.transform.position;
            // Otherwise the valid site with the smallest Away within range, so a hut whose door is
            // near counts even when its chest is further away.
            return ConstructionModule.All
                .Where(s => s != null && s.IsValid)
                .Select(s => new { Site = s, Away = Away(s, me) })
                .Where(x => x.Away <= range)
                .OrderBy(x => x.Away)
                .Select(x => x.Site)
                .FirstOrDefault();
        }

        /// <summary>
        /// The nearest hut of one named kind within range of the player: for reaching one that
        /// isn't the one looked at.
        /// </summary>
        internal static ConstructionModule Named(Player player, string word, float range)
        {
            // The word is mapped to a building type first; an unknown word or no player returns
            // null, which Run reports as "no <word> within 40 m".
            BuildingType type = DevHelpers.TypeByWord(word);
            if (player == null || type == null) return null;
            Vector3 me = player.transform.position;
            return ConstructionModule.All
                .Where(s => s != null && s.IsValid && s.Building != null && s.Building.TypeId == type.Id)
                .Select(s => new { Site = s, Away = Away(s, me) })
                .Where(x => x.Away <= range)
                .OrderBy(x => x.Away)
                .Select(x => x.Site)
                .FirstOrDefault();
        }

        /// <summary>
        /// How far the hut is from the player: from its chest, or from its door, if that is nearer.
        /// </summary>
        private static float Away(ConstructionModule site, Vector3 me)
        {
            // Example: the chest 12 m off and the door 8 m off gives 8, inside the 10 m reach of
            // Target; a hut with no door is measured from its chest only.
            float chest = Vector3.Distance(site.transform.position, me);
            Door door = HutDoors.DoorOf(site);
            return door != null ? Mathf.Min(chest, Vector3.Distance(door.transform.position, me)) : chest;
        }

        /// <summary>'vc_build replant' shows the Lumberjack's Hut's planting list (which saplings it
        /// offers, ticked or not); 'vc_build replant birch on|off' changes one line.</summary>
        private static string Replant(ConstructionModule site, string[] args)
        {
            // The list lives on the hut's WorkerModule, so both that component and the lumberjack
            // type id are required.
            var worker = site.GetComponent<VikingColonies.Buildings.WorkerModule>();
            if (worker == null || site.Building.TypeId != "lumberjack_hut")
            {
                return "vc_build: only a Lumberjack's Hut has a replanting list.";
            }
            List<VikingColonies.Core.ReplantLine> lines = VikingColonies.Jobs.ReplantList.For(site.Building);
            // Three or more words (replant, a sapling, on/off) change one line; fewer just print
            // the list.
            if (args.Length >= 3)
            {
                string word = args[1].ToLowerInvariant();
                // An exact name wins over a prefix, and among prefixes the first in list order:
                // "birch" finds Birch even when another name also starts with it.
                VikingColonies.Core.ReplantLine hit = lines.FirstOrDefault(l => l.Sapling.Sapling.ToLowerInvariant() == word)
                    ?? lines.FirstOrDefault(l => l.Sapling.Sapling.ToLowerInvariant().StartsWith(word));
                if (hit == null) return "vc_build: no sapling called '" + args[1] + "'";
                // Only "on" ticks; any other third word, not just "off", unticks.
                bool on = args[2].ToLowerInvariant() == "on";
                worker.RequestSetTicked(hit.Sapling.Sapling, on);
                return "vc_build: " + hit.Sapling.Sapling + " " + (on ? "ticked" : "unticked");
            }
            return "vc_build: replanting list: "
                + string.Join("; ", lines.Select(l => l.Sapling.Sapling + " " + (l.Ticked ? "ticked" : l.Offered ? "unticked"
                    : l.CostsMore ? "greyed (takes more than a seed)" : l.NeedsLevel > 0
                    ? $"greyed (needs a level {l.NeedsLevel} hut)" : "greyed (doesn't grow here)")));
        }

        /// <summary>'vc_build pick' shows the Forager's Hut's ticked lines; 'vc_build pick berry off'
        /// unticks one.</summary>
        private static string Pick(ConstructionModule site, string[] args)
        {
            // Same shape as Replant, but for the Forager's Hut list and the WorkerModule's pick
            // ticks.
            var worker = site.GetComponent<VikingColonies.Buildings.WorkerModule>();
            if (worker == null || site.Building.TypeId != "forager_hut")
            {
                return "vc_build: only a Forager's Hut has a \"What to pick\" list.";
            }
            List<VikingColonies.Core.ForageLine> lines = VikingColonies.Jobs.ForageList.For(site.Building);
            if (args.Length >= 3)
            {
                string word = args[1].ToLowerInvariant();
                // Exact item name first, then the first item in list order that starts with the
                // word.
                VikingColonies.Core.ForageLine hit = lines.FirstOrDefault(l => l.Kind.Item.ToLowerInvariant() == word)
                    ?? lines.FirstOrDefault(l => l.Kind.Item.ToLowerInvariant().StartsWith(word));
                if (hit == null) return "vc_build: nothing called '" + args[1] + "' on the list";
                bool on = args[2].ToLowerInvariant() == "on";
                worker.RequestSetPickTicked(hit.Kind.Item, on);
                return "vc_build: " + hit.Kind.Item + " " + (on ? "ticked" : "unticked");
            }
            // Unlike the replanting list, this one shows only ticked or unticked for each line.
            return "vc_build: what to pick: " + string.Join("; ", lines.Select(l => l.Kind.Item + " "
                + (l.Ticked ? "ticked" : "unticked")));
        }

        /// <summary>'vc_build grow' shows the Farm's What-to-grow list; 'vc_build grow turnip off'
        /// unticks a crop.</summary>
        private static string Grow(ConstructionModule site, string[] args)
        {
            var worker = site.GetComponent<VikingColonies.Buildings.WorkerModule>();
            // The Farm's crop list also sits on the WorkerModule; any other hut type is refused.
            if (worker == null || site.Building.TypeId != "farm")
            {
                return "vc_build: only a Farm has a What to grow list.";
            }
            List<VikingColonies.Core.CropLine> lines = VikingColonies.Jobs.CropList.For(site.Building);
            if (args.Length >= 3)
            {
                string word = args[1].ToLowerInvariant();
                // After the exact name, the fallback here is a substring, not a prefix, so "nip"
                // can find a turnip line.
                VikingColonies.Core.CropLine hit = lines.FirstOrDefault(l => l.Crop.Piece.ToLowerInvariant() == word)
                    ?? lines.FirstOrDefault(l => l.Crop.Piece.ToLowerInvariant().Contains(word));
                if (hit == null) return "vc_build: no crop called '" + args[1] + "' on the list";
                // A greyed crop can't be ticked or unticked from here; the request is never sent.
                if (hit.CostsMore) return "vc_build: " + hit.Crop.Piece + " is greyed (takes more than its seed)";
                bool on = args[2].ToLowerInvariant() == "on";
                worker.RequestSetGrowTicked(hit.Crop.Piece, on);
                return "vc_build: " + hit.Crop.Piece + " " + (on ? "ticked" : "unticked");
            }
            // The plot count comes from FarmerJob.RulesOf for this building; each crop shows its
            // seed, with a count only when more than one is needed.
            return $"vc_build: what to grow ({VikingColonies.Jobs.FarmerJob.RulesOf(site.Building).Count} plots): "
                + string.Join("; ", lines.Select(l => l.Crop.Piece
                    + " (seed " + (l.Crop.SeedCount > 1 ? l.Crop.SeedCount + " " : "") + l.Crop.Seed + ") "
                    + (l.Ticked ? "ticked" : l.Offered ? "unticked" : l.CostsMore
                        ? "greyed (takes more than its seed)" : "doesn't grow here")));
        }

        /// <summary>'vc_build order': orders the hut's upgrade from the console, as the Upgrade
        /// button does, or tells why it can't be ordered.</summary>
        private static string Order(ConstructionModule site)
        {
            // Three checks in order, each returning its reason: the upgrade lock, a next level
            // with no design, then a red site. Only if all pass is the upgrade requested.
            UpgradeLock locked = site.UpgradeCheck();
            if (locked != UpgradeLock.None)
            {
                return $"vc_build: can't order an upgrade of {site.Building.TypeId}: {locked}";
            }
            UpgradePreview preview = site.PreviewUpgrade();
            if (preview == null)
            {
                return "vc_build: " + site.Building.TypeId + "'s next level has no usable design";
            }
            if (preview.Site.Colour == SiteColour.Red)
            {
                return "vc_build: the bigger building can't go here: " + SiteText.Describe(preview.Site);
            }
            site.RequestUpgrade();
            // The needs are run through Localization so item names print as the game shows them.
            return $"vc_build: upgrade of {site.Building.TypeId} to level {preview.Level} ordered; it needs "
                + $"{Localization.instance.Localize(PiecePlacer.DescribeItems(preview.Needs))}";
        }

        /// <summary>
        /// 'vc_build drops': the items on the ground within 12 m of the hut, where each lies from
        /// the hut's chest, and how high each one lies over the ground under it; one more than a
        /// metre up counts as up off the ground.
        /// </summary>
        private static List<string> Drops(ConstructionModule site)
        {
            // proud counts drops lying more than 1 m over the ground under them.
            var lines = new List<string>();
            int proud = 0;
            Vector3 at = site.transform.position;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(
                         UnityEngine.FindObjectsSortMode.None))
            {
                // The 12 m test is flat (x and z only), so a drop high on a roof or low in a pit
                // within that circle still counts.
                if (drop == null || Utils.DistanceXZ(drop.transform.position, at) > 12f) continue;
                Vector3 p = drop.transform.position;
                // Height over the ground as it stands now: a drop at y 32.5 over ground at 31.0
                // lies +1.50 up and counts as up off the ground.
                float over = p.y - ZoneSystem.instance.GetGroundHeight(p);
                if (over > 1f) proud++;
                // Undoing the hut's turn gives the offset in the chest's own frame, the same frame
                // 'vc_build support' and 'stands' use.
                Vector3 local = Quaternion.Inverse(site.transform.rotation) * (p - at);
                lines.Add($"vc_build drops: {Utils.GetPrefabName(drop.gameObject)} x{drop.m_itemData.m_stack} at {local:F1} " +
                          "from the hut's chest, " +
                          F2(over) + " m over the ground" + (over > 1f ? " (up off the ground)" : ""));
            }
            // The header goes in after the loop, so its count covers the drop lines only.
            lines.Insert(0, $"vc_build drops: {site.Building.TypeId} level {site.Building.Level}: {lines.Count} " +
                            $"lying within 12 m, {proud} up off the ground");
            return lines;
        }

        /// <summary>
        /// 'vc_build stations': the hut's crafting stations, each with its level, whether it is under
        /// a roof, its cover, and whether a fire burns under one that needs it; each cooking station's
        /// fire or fuel; and each fire's height over the hut's chest, its fuel, and whether it burns.
        /// </summary>
        private static List<string> Stations(ConstructionModule site)
        {
            var lines = new List<string>();
            string prefix = $"vc_build stations: {site.Building.TypeId} level {site.Building.Level}: ";
            foreach (CraftingStation station in UnityEngine.Object.FindObjectsByType<CraftingStation>(
                         UnityEngine.FindObjectsSortMode.None))
            {
                if (station == null || PiecePlacer.SiteOf(station.gameObject) != site.Building.Id) continue;
                // The game's roof check point is used where the station has one, so cover and roof
                // are read where the game reads them; otherwise the station's own position.
                Transform spot = station.m_roofCheckPoint != null ? station.m_roofCheckPoint : station.transform;
                Cover.GetCoverForPoint(spot.position, out float cover, out bool roof);
                // The fire part is added only for stations that need a fire; HaveFire gives null
                // when the game's field couldn't be reached, and FireWords then prints "unknown".
                lines.Add(prefix + Utils.GetPrefabName(station.gameObject) + $" level {station.GetLevel(true)}" +
                          $", under a roof {roof}, cover {cover.ToString("0.00", CultureInfo.InvariantCulture)}" +
                          (station.m_craftRequireRoof ? " (needs a roof)" : "") +
                          (!station.m_craftRequireFire ? "" : FireWords(HaveFire(station),
                              ", a fire burns under it", ", no fire under it")));
            }
            foreach (CookingStation cooking in UnityEngine.Object.FindObjectsByType<CookingStation>(
                         UnityEngine.FindObjectsSortMode.None))
            {
                if (cooking == null || PiecePlacer.SiteOf(cooking.gameObject) != site.Building.Id) continue;
                // A station burning its own fuel shows its fuel from the ZDO; one that cooks over
                // a fire shows whether the game finds that fire lit.
                string fire = cooking.m_useFuel
                    ? " burns its own wood (fuel " + Fuel(cooking.GetComponent<ZNetView>())
                        .ToString("0.0", CultureInfo.InvariantCulture) + ")"
                    : FireWords(FireLit(cooking), " cooks over a burning fire", " has no fire burning");
                lines.Add(prefix + Utils.GetPrefabName(cooking.gameObject) + fire);
            }
            // Every fire too, whatever it is for: how high it stands over the hut's chest, and its fuel.
            foreach (Fireplace fire in UnityEngine.Object.FindObjectsByType<Fireplace>(
                         UnityEngine.FindObjectsSortMode.None))
            {
                if (fire == null || PiecePlacer.SiteOf(fire.gameObject) != site.Building.Id) continue;
                // Height is measured from the hut's chest, so a fire on an upper floor shows a
                // larger value than one on the ground floor.
                Vector3 up = fire.transform.position - site.transform.position;
                lines.Add(prefix + Utils.GetPrefabName(fire.gameObject)
                          + " at height " + up.y.ToString("0.00", CultureInfo.InvariantCulture)
                          + ", fuel " + Fuel(fire.GetComponent<ZNetView>()).ToString("0.0", CultureInfo.InvariantCulture)
                          + (fire.IsBurning() ? ", burning" : ", out"));
            }
            // "none" appears only when all three loops found nothing belonging to this hut.
            if (lines.Count == 0) lines.Add(prefix + "none");
            return lines;
        }

        /// <summary>
        /// Reads the shared fuel value; a missing or invalid view reads as 0.
        /// </summary>
        private static float Fuel(ZNetView view) => view != null && view.IsValid()
            ? view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

        // The game keeps its own reading of each station's fire on the piece, but it's private;
        // the same readings, read back through Harmony where the game has them.
        private static AccessTools.FieldRef<CraftingStation, bool> s_haveFire;
        /// <summary>
        /// Bound to the game's IsFireLit method, or left null when it can't be found.
        /// </summary>
        private static Func<CookingStation, bool> s_fireLit;
        /// <summary>
        /// Set before any lookup is tried, so a failed lookup is not repeated and its warning is
        /// logged only once.
        /// </summary>
        private static bool s_fireChecksLooked;

        private static void LookUpFireChecks()
        {
            if (s_fireChecksLooked) return;
            s_fireChecksLooked = true;
            // FieldRefAccess binds to the field by name; if the field is missing it throws, the
            // warning is logged and s_haveFire stays null.
            try { s_haveFire = AccessTools.FieldRefAccess<CraftingStation, bool>("m_haveFire"); }
            catch (Exception e) { Log.Warn("vc_build stations: the game's m_haveFire wasn't found (" + e.Message + ")"); }
            try
            {
                var isFireLit = AccessTools.Method(typeof(CookingStation), "IsFireLit");
                // A missing method returns null rather than throwing, hence the separate warning
                // in the else branch.
                if (isFireLit != null) s_fireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(isFireLit);
                else Log.Warn("vc_build stations: the game's IsFireLit wasn't found");
            }
            catch (Exception e) { Log.Warn("vc_build stations: the game's IsFireLit wasn't found (" + e.Message + ")"); }
        }

        private static bool? HaveFire(CraftingStation station)
        {
            // The lookups happen on first use, not when the command is registered.
            LookUpFireChecks();
            // null means the reading is unknown, which FireWords reports as such.
            return s_haveFire == null ? null : (bool?)s_haveFire(station);
        }

        private static bool? FireLit(CookingStation station)
        {
            LookUpFireChecks();
            // Same as HaveFire: null when IsFireLit couldn't be bound.
            return s_fireLit == null ? null : (bool?)s_fireLit(station);
        }

        /// <summary>A fire's reading, or the plain words when the game's own check isn't there.</summary>
        private static string FireWords(bool? fire, string burns, string none)
            => fire == null ? ", the fire unknown (the game's check wasn't found)" : fire.Value ? burns : none;

        /// <summary>
        /// 'vc_build stock': puts what the next level needs in the hut's chest by hand, as far as it fits.
        /// </summary>
        private static string Stock(ConstructionModule site)
        {
            // The preview's Needs is what the next level asks for; no preview means there is
            // nothing to stock for.
            UpgradePreview preview = site.PreviewUpgrade();
            if (preview == null) return "vc_build: " + site.Building.TypeId + " has no next level.";
            // The chest is the Container on the hut itself; a hut with none can't be stocked.
            Inventory inventory = site.GetComponent<Container>()?.GetInventory();
            if (inventory == null) return "vc_build: " + site.Building.TypeId + " has no chest.";

            var put = new List<string>();
            foreach (KeyValuePair<string, int> pair in preview.Needs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                int added = 0;
                while (prefab != null && added < pair.Value && inventory.AddItem(prefab, 1)) added++;
                put.Add($"{added} of {pair.Value} {pair.Key}");
            }
            return $"vc_build: put {string.Join(", ", put)} in the {site.Building.TypeId}'s chest" +
                   $" (for level {preview.Level}).";
        }

        /// <summary>
        /// 'vc_build costchest': sets chests beside the hut holding what its level cost, with a sign
        /// naming the hut and its level. 'vc_build costchest clear' takes them up.
        /// </summary>
        private static string CostChest(ConstructionModule site)
        {
            // PlanReach gives how far the plan reaches from the chest along x and z, so the chests
            // can be set just past the building.
            site.PlanReach(out float maxX, out float maxZ);
            string hut = Localization.instance.Localize(Saga.HutWord(site.Building));
            // The cost is what this level cost (LevelCost), not what the next one needs as in
            // Stock.
            return CostChestAt(site.transform.position, site.transform.rotation, maxX, maxZ,
                site.LevelCost(), $"{hut}, level {site.Building.Level}", "vc_build costchest");
        }

        /// <summary>Sets black metal chests past the plan's reach holding the cost, with a post and a
        /// sign facing both ways that names the label.</summary>
        internal static string CostChestAt(UnityEngine.Vector3 origin, UnityEngine.Quaternion rotation,
            float maxX, float maxZ, Dictionary<string, int> cost, string label, string command)
        {
            // A point on the ground, x and z metres out from the origin in its own frame.
            Vector3 Spot(float x, float z)
            {
                // Turning the offset by the hut's rotation keeps x and z in its own frame, and the
                // height is then dropped or raised to the ground there.
                Vector3 world = origin + rotation * new Vector3(x, 0f, z);
                world.y = ZoneSystem.instance.GetGroundHeight(world);
                return world;
            }

            // Two and a half metres past the plan's reach either way.
            float x0 = maxX + 2.5f;
            float z0 = maxZ + 2.5f;

            // The chest prefab must exist and have a Container, since every item is put into its
            // inventory.
            GameObject chestPrefab = PiecePlacer.Prefab("piece_chest_blackmetal");
            if (chestPrefab == null || chestPrefab.GetComponent<Container>() == null)
            {
                return command + ": no black metal chest in this game";
            }
            var found = new List<string>();
            // The chest being filled now; it is shared across all cost items, so a new item
            // carries on in the same chest until that one is full.
            Inventory chest = null;
            int chests = 0;
            bool PutIn(string item, int count)
            {
                // An unknown item is only named in the report; no chest is placed for it.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                if (prefab == null)
                {
                    found.Add($"{count} {item} (no such item)");
                    return true;
                }
                int left = count;
                while (left > 0)
                {
                    // A new chest 2.4 m further along each time the last one is full.
                    if (chest == null || !chest.AddItem(prefab, 1))
                    {
                        GameObject placed = UnityEngine.Object.Instantiate(chestPrefab, Spot(x0 + 2.4f * chests, z0),
                            rotation);
                        // Each chest is tagged as it is placed so 'costchest clear' can find it
                        // later.
                        MarkCostChest(placed);
                        chest = placed.GetComponent<Container>().GetInventory();
                        chests++;
                    }
                    else left--;
                }
                // The report uses the item's localized shared name, not its prefab name.
                found.Add($"{count} {Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}");
                return true;
            }
            // Largest counts go in first, so the biggest stacks fill the first chests.
            foreach (KeyValuePair<string, int> pair in cost.OrderByDescending(n => n.Value))
            {
                PutIn(pair.Key, pair.Value);
            }

            // A post beside the first chest with a sign on it, one face each way, naming the label.
            Vector3 at = Spot(x0, z0 + 2f);
            GameObject post = PiecePlacer.Prefab("wood_pole2");
            GameObject board = PiecePlacer.Prefab("sign");
            if (post != null) MarkCostChest(UnityEngine.Object.Instantiate(post, at + Vector3.up, rotation));
            // With no sign prefab the loop runs over an empty array and no sign is placed; each
            // sign sits 0.15 m to either side along forward, the second turned 180° so the label
            // reads from both sides.
            foreach (float side in board != null ? new[] { 1f, -1f } : new float[0])
            {
                GameObject sign = UnityEngine.Object.Instantiate(board, at + Vector3.up * 1.6f +
                    rotation * Vector3.forward * (0.15f * side), rotation * Quaternion.Euler(0f,
                    side > 0f ? 0f : 180f, 0f));
                ZNetView view = sign.GetComponent<ZNetView>();
                // Writing the label into the ZDO's text value is what shows on the sign.
                if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_text, label);
                MarkCostChest(sign);
            }

            return $"{command}: {label}: " +
                   $"{(found.Count == 0 ? "nothing" : string.Join(", ", found))} in {chests} chest{(chests == 1 ? "" : "s")} beside it";
        }

        /// <summary>Tags a cost chest, its post and its sign so they can be taken up by themselves.</summary>
        internal static void MarkCostChest(GameObject go)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            // The tag is a bool in the object's ZDO, saved with the piece in the world, so it
            // survives reloads and is what IsCostChestPiece reads.
            if (view != null && view.IsValid()) view.GetZDO().Set(CostChestKey, true);
        }

        private const string CostChestKey = "vc_costchest";

        /// <summary>Whether a piece is one of the cost chests (or their post and sign) this command sets up.</summary>
        internal static bool IsCostChestPiece(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            // Pieces without a valid view, or without the tag, read false.
            return view != null && view.IsValid() && view.GetZDO().GetBool(CostChestKey, false);
        }

        /// <summary>
        /// 'vc_build costchest clear' (test worlds only): takes up the marked cost chests, posts and
        /// signs within the radius of the player, and unmarked leftovers of them.
        /// </summary>
        private static string ClearCostChests(Player player, float radius)
        {
            // Checked here through TestWorlds on the world's name, apart from the helper call at
            // the top of Run.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                return "vc_build costchest clear: test worlds only";
            }
            var near = new List<Piece>();
            // GetAllPiecesInRadius fills the list with building pieces around the player; only
            // tagged ones and untagged leftovers of the same kinds are kept.
            Piece.GetAllPiecesInRadius(player.transform.position, radius, near);
            var found = near.Where(p => p != null && (IsCostChestPiece(p) || UnmarkedCostChest(p))).ToList();
            int removed = 0;
            foreach (Piece piece in found)
            {
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Ownership is claimed before ZNetScene destroys the piece.
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(piece.gameObject);
                removed++;
            }
            return $"vc_build costchest clear: removed {removed} cost chests, posts and signs within {radius:0} m";
        }

        /// <summary>
        /// An unmarked leftover of the cost chests: a black metal chest, a wooden pole or a sign with
        /// no creator, belonging to no site and not a colony building.
        /// </summary>
        private static bool UnmarkedCostChest(Piece piece)
        {
            string prefab = Utils.GetPrefabName(piece.gameObject);
            bool targetPiece = prefab == "piece_chest_blackmetal" || prefab == "wood_pole2" || prefab == "sign";
            // All four must hold: one of the three prefabs, a creator id of 0 (no player placed
            // it), no site id from PiecePlacer, and no ColonyBuilding component. A player's own
            // chest or sign has a creator and is kept.
            return targetPiece && piece.GetCreator() == 0L && PiecePlacer.SiteOf(piece.gameObject).Length == 0
                && piece.GetComponent<ColonyBuilding>() == null;
        }

        private static string Give(ConstructionModule site, string item, int amount, int wornTo = -1)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            Inventory inventory = site.GetComponent<Container>()?.GetInventory();
            // An unknown item name and a hut without a chest give the same message.
            if (prefab == null || inventory == null) return "vc_build: no item called '" + item + "', or no chest.";
            int added = 0;
            // A wear of 0 or more makes each item a separate stack of one with its own durability;
            // -1 means plain items.
            if (wornTo >= 0)
            {
                // A stack of one each, its durability set to that percent of its maximum.
                var drop = prefab.GetComponent<ItemDrop>();
                while (added < amount)
                {
                    // Each unit clones the prefab's item data so every copy carries its own
                    // durability; the drop prefab is set on the clone.
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = 1;
                    // The percent is clamped to 0–100 before scaling: a tool with a 200 maximum
                    // worn to 25 gets 50.
                    data.m_durability = data.GetMaxDurability() * Mathf.Clamp(wornTo, 0, 100) / 100f;
                    // Stops at the first item that doesn't fit, so added shows how many went in.
                    if (!inventory.AddItem(data)) break;
                    added++;
                }
                string shortFull = added < amount ? $" The chest is full: {amount - added} didn't fit." : "";
                return $"vc_build: put {added} of {amount} {item} worn to {wornTo}% in the {site.Building.TypeId}'s" +
                       $" chest.{shortFull}";
            }
            while (added < amount && inventory.AddItem(prefab, 1)) added++;
            string full = added < amount ? $" The chest is full: {amount - added} didn't fit." : "";
            return $"vc_build: put {added} of {amount} {item} in the {site.Building.TypeId}'s chest.{full}";
        }

        private static string Status(ConstructionModule site)
        {
            BuildOrderRecord order = site.Order;
            string who = site.Building.TypeId + " " + site.Building.Id;
            // A hut with no build order record is reported as built.
            if (order == null) return who + ": no build order (placed before builders existed; counts as built)";

            // The builder's claim is checked against ConstructionModule's clock, so a claim past
            // its time prints as lapsed.
            string lapsed = order.HasLiveClaim(ConstructionModule.Now()) ? "live" : "lapsed";
            // NaN means no ground level has been set, printed as "-".
            string ground = float.IsNaN(order.Ground) ? "-" : order.Ground.ToString("0.00");
            // The next level's site findings are only shown once the current order is Done; while
            // it runs, the text ends after the builder and needs.
            UpgradePreview findings = order.State == BuildState.Done ? site.PreviewUpgrade() : null;
            SiteFindings findingsNow = findings?.Findings;
            string findingsText = findingsNow == null ? ""
                : $"; level {findings.Level}'s site: {findings.Site.Colour}, red [{string.Join(", ", findingsNow.Red)}], " +
                  $"floor {findingsNow.Floor:0.00}, reaches {findingsNow.ReachBelow:0.00} below it, " +
                  $"ground at the chest {findingsNow.Natural:0.00}, to flatten to {findingsNow.Target:0.00}, " +
                  $"dig {findingsNow.Dig}, raise {findingsNow.Raise}";
            // One line sums up the order: its kind and target level, state, pieces up of total,
            // pieces to take away and put back, skipped pieces, plan size, ground against the
            // chest's height, the builder and what it needs.
            return $"{who}: level {site.Building.Level}, {order.Kind} to level {order.TargetLevel}, {order.State}, " +
                   $"{order.DoneCount} of {order.Total} pieces up, " +
                   $"{order.TakeAwayLeft} old pieces to take away, {order.PutBacksLeft} of the player's to put back, " +
                   $"{order.SkippedCount} skipped, " +
                   $"plan of {site.Plan.Count}, ground level {ground} (chest at {site.transform.position.y:0.00}), " +
                   $"builder '{order.Builder}' ({lapsed}), needs '{order.Needs}'" + findingsText;
        }

        public static void Print(string text)
        {
            // Every line goes to the log as well, so output is kept even when the console isn't
            // open or doesn't exist.
            Log.Event(text);
            if (Console.instance != null) Console.instance.AddString(text);
        }
    }
}
