using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.DevTools;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Test handles on construction, for a test world (<see cref="DevHelpers.RefuseOutsideTestWorld"/>):
    /// 'vc_build done' counts the hut you look at as built, exactly as when its build completes,
    /// 'vc_build finish' puts up the rest of its building at once (a site not yet flattened is
    /// flattened first, which takes a few seconds),
    /// 'vc_build ready' skips only the clearing and flattening of its site, so the builder starts
    /// piece by piece,
    /// 'vc_build clear' removes the pieces the builder put up for it (and counts it as built),
    /// 'vc_build leftovers' removes the pieces the builder put up for it that its design no
    /// longer has,
    /// 'vc_build upgrade' upgrades it to its next level at once (its old pieces go, then the new
    /// ones go up; a bigger site is flattened first, which takes a few seconds),
    /// 'vc_build halllevel' sets a Town Hall's level at once (no trophies or materials),
    /// 'vc_build order' and 'vc_build cancel' do what the window's Upgrade and Cancel buttons
    /// do; 'vc_build window' opens its window,
    /// 'vc_build stock' puts what its next level needs in its chest,
    /// 'vc_build replant [kind on|off]' shows or changes a Lumberjack's Hut's replanting list,
    /// 'vc_build pick [kind on|off]' a Forager's Hut's "What to pick" list,
    /// 'vc_build give &lt;item&gt; [amount]' puts an item in it,
    /// 'vc_build status' shows its build order; '@&lt;hut&gt;' anywhere names the hut
    /// (the nearest of that kind within 40 m) instead of the one you look at,
    /// 'vc_build costchest' sets a chest beside it holding what its level cost the builder,
    /// with a sign naming it (the hut gallery),
    /// 'vc_build mend' puts its design's missing pieces back at once (as the builder's
    /// repairs do in time),
    /// 'vc_build earth' paints the earth under its roof as trodden earth now (a finished
    /// building does it on its own within a minute),
    /// 'vc_build stands' lists its design's pieces that don't stand (fell, or never went up)
    /// and those nearest to falling,
    /// 'vc_build stations' each of its crafting stations' level, roof and cover,
    /// 'vc_build support &lt;x&gt; &lt;y&gt; &lt;z&gt;' tells how the game holds up the piece
    /// standing nearest that spot of the design (its support boxes, what they find, its support).
    /// </summary>
    internal sealed class BuildCommand : ConsoleCommand
    {
        const string CostChestKey = "vc_costchest";
        public override string Name { get { return "vc_build"; } }

        public override string Help
        {
            get
            {
                return "VikingColonies: 'vc_build done' counts the hut you look at as built, " +
                       "'vc_build finish' puts up the rest of its building at once, " +
                       "'vc_build ready' skips clearing and flattening its site, " +
                       "'vc_build clear' removes the pieces the builder put up for it (and counts " +
                       "it as built), " +
                       "'vc_build leftovers' removes the pieces the builder put up for it that its " +
                       "design no longer has, " +
                       "'vc_build upgrade' upgrades it to its next level at once, " +
                       "'vc_build halllevel <1-5>' sets a Town Hall's level at once (no trophies or " +
                       "materials), " +
                       "'vc_build order' and 'vc_build cancel' do what the window's Upgrade and " +
                       "Cancel buttons do, 'vc_build window' opens its window, 'vc_build stock' " +
                       "puts what its next level needs in its chest, " +
                       "'vc_build replant [kind on|off]' shows or changes a Lumberjack's Hut's " +
                       "replanting list, " +
                       "'vc_build pick [kind on|off]' a Forager's Hut's \"What to pick\" list, " +
                       "'vc_build give <item> [amount]' puts an item in it, " +
                       "'vc_build status' shows its build order, " +
                       "'vc_build costchest' sets a chest beside it holding what its level cost the " +
                       "builder, with a sign naming it (the hut gallery), " +
                       "'vc_build mend' puts its design's missing pieces back at once (as the " +
                       "builder's repairs do in time), " +
                       "'vc_build earth' paints the earth under its roof as trodden earth now (a " +
                       "finished building does it on its own within a minute), " +
                       "'vc_build stands' lists its design's pieces that don't stand (fell, or never " +
                       "went up) and those nearest to falling, " +
                       "'vc_build stations' each of its crafting stations' level, roof and cover, " +
                       "'vc_build support <x> <y> <z>' tells how the game holds up the piece " +
                       "standing nearest that spot of the design (its support boxes, what they " +
                       "find, its support); " +
                       "'@<hut>' anywhere names the hut (the nearest of that kind within 40 m) " +
                       "instead of the one you look at";
            }
        }

        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // The "costchest clear" form is handled before any hut is looked up, so it works with
            // no hut nearby; an unparsable or missing radius falls back to 150 m.
            if (args != null && args.Length > 1 && args[0].ToLowerInvariant() == "costchest" &&
                args[1].ToLowerInvariant() == "clear")
            {
                float searched;
                float radius = args.Length > 2 && float.TryParse(args[2],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out searched) ? searched : 150f;
                Print(ClearCostChests(Player.m_localPlayer, radius));
                return;
            }
            // Only the first "@" word names the hut; it is dropped from args so the verb stays at
            // args[0]. Every copy equal to it goes too.
            var named = args == null ? null : args.FirstOrDefault(a => a.StartsWith("@"));
            if (named != null) args = args.Where(a => a != named).ToArray();
            // A named hut is searched within 40 m, a looked-at or nearby one within 10 m; the
            // messages below repeat these ranges, so change them together.
            var site = named != null ? Named(Player.m_localPlayer, named.Substring(1), 40f)
                                     : Target(Player.m_localPlayer, 10f);
            if (site == null)
            {
                Print(named != null ? "vc_build: no " + named.Substring(1) + " within 40 m."
                                    : "vc_build: look at a hut's chest, or stand within 10 m of one.");
                return;
            }
            // With no verb left (only "@hut", or no args) the command shows status, as does any
            // unknown verb through the default case.
            var what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            switch (what)
            {
                case "done":
                    site.RequestMarkBuilt();
                    Print("vc_build: " + site.Building.TypeId + " counts as built.");
                    break;
                case "clear":
                {
                    var removed = site.RemoveBuilderPieces();
                    // The builder's pieces are removed before the hut is marked built, so the
                    // count printed is only what this call took away.
                    site.RequestMarkBuilt();
                    Print("vc_build: removed " + removed + " pieces the builder put up for this " +
                          site.Building.TypeId + "; it counts as built.");
                    break;
                }
                case "leftovers":
                {
                    // "leftovers count" only counts (RemoveLeftovers(false)); it refuses while the
                    // order is under way, since old pieces still in the design then aren't
                    // leftovers.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "count")
                    {
                        var kind = site.Order;
                        if (kind == null || kind.State != BuildState.Done)
                        {
                            Print("vc_build leftovers: " + site.Building.TypeId + "'s order is still " +
                                  "under way (its old pieces aren't leftovers yet).");
                            break;
                        }
                        Print("vc_build leftovers: " +
                            site.RemoveLeftovers(false) + " pieces of " +
                            site.Building.TypeId + "'s that its design no longer has stand.");
                        break;
                    }
                    var removed = site.RemoveLeftovers(true);
                    Print("vc_build: removed " + removed + " pieces of " + site.Building.TypeId +
                          "'s that its design no longer has.");
                    break;
                }
                case "ready":
                    site.RequestAdvance(BuildState.Building);
                    Print("vc_build: " + site.Building.TypeId + "'s site counts as prepared; the " +
                          "builder starts building.");
                    break;
                case "finish":
                    // During an upgrade "finish" takes the upgrade path, so the old pieces go
                    // before the new ones rise; FinishNow alone would only put up pieces.
                    if (site.IsUpgrading)
                    {
                        site.RequestUpgradeNow();
                        Print("vc_build: finishing the upgrade of " + site.Building.TypeId +
                              " at once: the old pieces go, then the new ones go up.");
                        break;
                    }
                    var done = site.FinishNow();
                    Print("vc_build: putting up " + done + " pieces (a site not yet flattened is flattened " +
                          "first, which takes a few seconds); then " + site.Building.TypeId +
                          " counts as built.");
                    break;
                case "upgrade":
                    site.RequestUpgradeNow();
                    Print("vc_build: upgrading " + site.Building.TypeId + " from level " +
                          site.Building.Level + " at once (a bigger site is flattened first, which " +
                          "takes a few seconds)." +
                          (site.Building.IsTownHall ? " A Town Hall's own level comes from its Raise: " +
                          "'vc_build halllevel <1-5>' sets it for a test." : ""));
                    break;
                case "halllevel":
                {
                    var hall = site.GetComponent<TownHallModule>();
                    int level;
                    // A non-hall hut, a missing level or a non-number all print the usage; the
                    // range 1-5 is left to SetLevelForTest.
                    if (hall == null || args.Length < 2 || !int.TryParse(args[1], out level))
                    {
                        Print("vc_build halllevel <1-5>: at a Town Hall, sets its level at once " +
                              "(no trophies or materials).");
                        break;
                    }
                    Print("vc_build: " + hall.SetLevelForTest(level));
                    break;
                }
                case "order":
                    Print(Order(site));
                    break;
                case "support":
                    float x, y, z;
                    if (args.Length < 4 ||
                        !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                        !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                        !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        Print("vc_build support <x> <y> <z>: a spot in the hut's design (from its "
                            + "chest, as 'vc_build stands' gives them)");
                        break;
                    }
                    // The numbers are local to the hut's chest transform, the same frame 'vc_build
                    // stands' prints, so x 1, y 0, z 2 means 1 m along its right and 2 m along its
                    // forward from the chest.
                    var at = site.transform.TransformPoint(new Vector3(x, y, z));
                    foreach (var line in SupportInfo.Describe(at, site.transform))
                        Print("vc_build support: " + line);
                    break;
                case "costchest":
                    // costchest and mend check the test world again under their own names, so a
                    // refusal names the subcommand.
                    if (DevHelpers.RefuseOutsideTestWorld("vc_build costchest")) break;
                    Print(CostChest(site));
                    break;
                case "earth":
                {
                    var painted = site.PaintEarthNow();
                    // A negative count means the ground couldn't be painted here; zero means no
                    // roof or the hut belongs to another computer.
                    Print(painted < 0
                        ? "vc_build: the ground under " + site.Building.TypeId + "'s roof isn't " +
                          "loaded here, or another computer changes it: come nearer"
                        : "vc_build: painted the earth under " + site.Building.TypeId +
                          "'s roof at " + painted + " spots (0: no roof, or another computer owns " +
                          "the hut)");
                    break;
                }
                case "mend":
                    if (DevHelpers.RefuseOutsideTestWorld("vc_build mend")) break;
                    Print("vc_build: put " + site.MendNow() + " missing pieces of " +
                          site.Building.TypeId + " back up.");
                    break;
                case "stands":
                {
                    int designed, standing;
                    var lines = site.StandReport(out designed, out standing);
                    Print("vc_build stands: " + site.Building.TypeId + " level " + site.Building.Level
                        + ": " + standing + " of " + designed + " pieces stand");
                    foreach (var line in lines) Print("vc_build stands: " + line);
                    break;
                }
                case "stations":
                    foreach (var line in Stations(site)) Print(line);
                    break;
                case "cancel":
                    // Cancel is only allowed while no piece has changed; the message tells apart
                    // "no upgrade" from "already started" via IsUpgrading.
                    if (!site.CanCancelUpgrade)
                    {
                        Print("vc_build: nothing to cancel (" +
                              (site.IsUpgrading ? "the builder has changed a piece already" : "no upgrade under way") + ").");
                        break;
                    }
                    site.RequestCancelUpgrade();
                    Print("vc_build: the upgrade of " + site.Building.TypeId + " is cancelled.");
                    break;
                case "window":
                    Hut.Open(site.Building);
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
                case "give":
                    int amount;
                    // A missing item name becomes "", which finds no prefab and reports no item;
                    // an amount that isn't a number gives 1.
                    Print(Give(site, args.Length > 1 ? args[1] : "",
                               args.Length > 2 && int.TryParse(args[2], out amount) ? amount : 1));
                    break;
                default:
                    Print("vc_build: " + Status(site));
                    break;
            }
        }

        /// <summary>The hut to act on: a colony building's chest a few metres away.</summary>
        public static ConstructionModule Target(Player player, float range)
        {
            // A hovered object wins if it sits under a valid ConstructionModule; otherwise the
            // nearest valid hut within range, by chest or door distance, is used.
            if (player == null) return null;
            var hovered = player.GetHoverObject();
            var looked = hovered != null ? hovered.GetComponentInParent<ConstructionModule>() : null;
            if (looked != null && looked.IsValid) return looked;
            var me = player.transform.position;
            return ConstructionModule.All.Where(s => s != null && s.IsValid)
                .Select(s => new { Site = s, Away = Away(s, me) })
                .Where(x => x.Away <= range).OrderBy(x => x.Away).Select(x => x.Site).FirstOrDefault();
        }

        /// <summary>The hut named by a type word (lumberjack, farm, ...), the nearest of that
        /// kind within range: 'vc_build @lumberjack ...' acts without standing at its chest.</summary>
        static ConstructionModule Named(Player player, string word, float range)
        {
            // An unknown type word returns null, so the caller reports "no <word> within 40 m".
            var type = DevHelpers.TypeByWord(word);
            if (player == null || type == null) return null;
            var me = player.transform.position;
            return ConstructionModule.All.Where(s => s != null && s.IsValid && s.Building != null &&
                       s.Building.TypeId == type.Id)
                .Select(s => new { Site = s, Away = Away(s, me) })
                .Where(x => x.Away <= range).OrderBy(x => x.Away).Select(x => x.Site).FirstOrDefault();
        }

        /// <summary>How far the player is from a hut: its chest or its door, whichever is
        /// nearer.</summary>
        static float Away(ConstructionModule site, Vector3 me)
        {
            // Taking the nearer of chest and door lets a player at the door, far from a chest
            // inside a big hut, still reach it.
            float away = Vector3.Distance(site.transform.position, me);
            var door = HutDoors.DoorOf(site);
            return door != null ? Mathf.Min(away, Vector3.Distance(door.transform.position, me)) : away;
        }

        /// <summary>'vc_build replant' lists a Lumberjack's Hut's replanting list, 'vc_build
        /// replant kind on|off' (kind matched as whole word, then as a prefix: 'beech' for
        /// 'beech' and 'beech_small') ticks one.</summary>
        static string Replant(ConstructionModule site, string[] args)
        {
            var worker = site.GetComponent<WorkerModule>();
            // Both checks are needed: a worker module alone doesn't mean this hut keeps a
            // replanting list.
            if (worker == null || site.Building.TypeId != "lumberjack_hut")
                return "vc_build: only a Lumberjack's Hut has a replanting list.";
            var mine = ReplantList.For(site.Building);
            if (args.Length >= 3)
            {
                var word = args[1].ToLowerInvariant();
                // An exact name wins over a prefix, so "beech" picks "beech" even when
                // "beech_small" comes first in the list.
                var hit = mine.FirstOrDefault(l => l.Sapling.Sapling.ToLowerInvariant() == word)
                       ?? mine.FirstOrDefault(l => l.Sapling.Sapling.ToLowerInvariant().StartsWith(word));
                if (hit == null) return "vc_build: no sapling called '" + args[1] + "'";
                // Anything but "on" (case ignored) unticks, so a typo turns the entry off.
                bool on = args[2].ToLowerInvariant() == "on";
                worker.RequestSetTicked(hit.Sapling.Sapling, on);
                return "vc_build: " + hit.Sapling.Sapling + (on ? " ticked" : " unticked");
            }
            return "vc_build: replanting list: " + string.Join("; ", mine.Select(delegate(ReplantLine l)
            {
                string state;
                // Order matters: ticked, then offered, then greyed by level (NeedsLevel > 0), else
                // greyed as not growing here.
                if (l.Ticked) state = "ticked";
                else if (l.Offered) state = "unticked";
                else if (l.NeedsLevel > 0) state = "greyed (needs a level " + l.NeedsLevel + " hut)";
                else state = "greyed (doesn't grow here)";
                return l.Sapling.Sapling + " " + state;
            }));
        }

        /// <summary>'vc_build pick' lists a Forager's Hut's "What to pick" list, 'vc_build pick
        /// kind on|off' (kind: item name, whole word then prefix) ticks one.</summary>
        static string Pick(ConstructionModule site, string[] args)
        {
            var worker = site.GetComponent<WorkerModule>();
            if (worker == null || site.Building.TypeId != "forager_hut")
                return "vc_build: only a Forager's Hut has a \"What to pick\" list.";
            var mine = ForageList.For(site.Building);
            if (args.Length >= 3)
            {
                var word = args[1].ToLowerInvariant();
                // Exact item name first, then the first whose name starts with the word.
                var hit = mine.FirstOrDefault(l => l.Kind.Item.ToLowerInvariant() == word)
                       ?? mine.FirstOrDefault(l => l.Kind.Item.ToLowerInvariant().StartsWith(word));
                if (hit == null) return "vc_build: nothing called '" + args[1] + "' on the list";
                bool on = args[2].ToLowerInvariant() == "on";
                worker.RequestSetPickTicked(hit.Kind.Item, on);
                return "vc_build: " + hit.Kind.Item + (on ? " ticked" : " unticked");
            }
            return "vc_build: what to pick: " + string.Join("; ", mine.Select(
                l => l.Kind.Item + " " + (l.Ticked ? "ticked" : "unticked")));
        }

        /// <summary>'vc_build grow' lists a Farm's crop rules, 'vc_build grow kind on|off' ticks.</summary>
        static string Grow(ConstructionModule site, string[] args)
        {
            var worker = site.GetComponent<WorkerModule>();
            if (worker == null || site.Building.TypeId != "farm")
                return "vc_build: only a Farm has a What to grow list.";
            var mine = CropList.For(site.Building);
            if (args.Length >= 3)
            {
                var word = args[1].ToLowerInvariant();
                // Crops fall back to a substring match, not a prefix, so a short word can hit the
                // first crop whose name merely contains it.
                var hit = mine.FirstOrDefault(l => l.Crop.Piece.ToLowerInvariant() == word)
                       ?? mine.FirstOrDefault(l => l.Crop.Piece.ToLowerInvariant().Contains(word));
                if (hit == null) return "vc_build: no crop called '" + args[1] + "' on the list";
                bool on = args[2].ToLowerInvariant() == "on";
                worker.RequestSetGrowTicked(hit.Crop.Piece, on);
                return "vc_build: " + hit.Crop.Piece + (on ? " ticked" : " unticked");
            }
            return "vc_build: what to grow (" + FarmerJob.RulesOf(site.Building).Count + " plots): " +
                   string.Join("; ", mine.Select(l => l.Crop.Piece + " (seed " + l.Crop.Seed + ") " +
                       (l.Ticked ? "ticked" : l.Offered ? "unticked" : "doesn't grow here")));
        }

        static string Order(ConstructionModule site)
        {
            // The lock is checked first; a red site is only refused after a usable design is
            // previewed, and only then is the upgrade requested.
            var locked = site.UpgradeCheck();
            if (locked != UpgradeLock.None)
            {
                return "vc_build: can't order an upgrade of " + site.Building.TypeId + ": " + locked;
            }
            var kind = site.PreviewUpgrade();
            if (kind == null)
            {
                return "vc_build: " + site.Building.TypeId + "'s next level has no usable design";
            }
            if (kind.Site.Colour == SiteColour.Red)
            {
                return "vc_build: the bigger building can't go here: " +
                       SiteText.Describe(kind.Site, 0f);
            }
            site.RequestUpgrade();
            return "vc_build: upgrade of " + site.Building.TypeId + " to level " + kind.Level +
                   " ordered; it needs " + Localization.instance.Localize(PiecePlacer.DescribeItems(kind.Needs));
        }

        /// <summary>'vc_build stations': each crafting station inside the hut, whatever kind:
        /// level, whether it has its roof and how much of it covers it.</summary>
        static List<string> Stations(ConstructionModule site)
        {
            var lines = new List<string>();
            string head = "vc_build stations: " + site.Building.TypeId + " level " + site.Building.Level + ": ";
            // This scans every crafting station in the scene and keeps those whose site id is this
            // building's, so stations of any kind count wherever they stand.
            foreach (var station in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                if (station == null) continue;
                if (PiecePlacer.SiteOf(station.gameObject) != site.Building.Id) continue;
                // Roof and cover are measured at the station's roof check point when it has one,
                // matching how the game checks that station.
                var anchor = station.m_roofCheckPoint != null ? station.m_roofCheckPoint.transform :
                    station.transform;
                float cover;
                bool roofed;
                Cover.GetCoverForPoint(anchor.position, out cover, out roofed);
                lines.Add(head + Utils.GetPrefabName(station.gameObject) + " level " +
                          station.GetLevel() + ", under a roof " + roofed + ", cover " +
                          cover.ToString("0.00", CultureInfo.InvariantCulture) +
                          (station.m_craftRequireRoof ? " (needs a roof)" : ""));
            }
            // Leaves one line saying "none" so the command never prints nothing.
            if (lines.Count == 0) lines.Add(head + "none");
            return lines;
        }

        static string Stock(ConstructionModule site)
        {
            var kind = site.PreviewUpgrade();
            if (kind == null)
            {
                return "vc_build: " + site.Building.TypeId + " has no next level.";
            }
            var chest = site.GetComponent<Container>();
            var inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null)
            {
                return "vc_build: " + site.Building.TypeId + " has no chest.";
            }
            var stocked = new List<string>();
            foreach (var item in kind.Needs)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(item.Key);
                int put = 0;
                while (prefab != null && put < item.Value && inventory.AddItem(prefab, 1)) put++;
                stocked.Add(put + " of " + item.Value + " " + item.Key);
            }
            return "vc_build: put " + string.Join(", ", stocked) + " in the " +
                   site.Building.TypeId + "'s chest (for level " + kind.Level + ").";
        }

        /// <summary>'vc_build costchest': a black metal chest beside the hut with everything the
        /// hut's level cost the builder in it, and a sign naming what it is.</summary>
        static string CostChest(ConstructionModule site)
        {
            float maxX, maxZ;
            site.PlanReach(out maxX, out maxZ);
            var label = Localization.instance.Localize(Colony.Saga.HutWord(site.Building)) +
                ", level " + site.Building.Level;
            return CostChestAt(site.transform.position, site.transform.rotation, maxX, maxZ,
                site.LevelCost(), label, "vc_build costchest");
        }

        /// <summary>Black metal chests with what one level of a hut cost, in a row just past a
        /// footprint spanning +/-maxX and +/-maxZ along the plan, as many as the costs take, and a
        /// post with a sign on both sides naming it.</summary>
        internal static string CostChestAt(Vector3 origin, Quaternion rotation,
            float maxX, float maxZ, Dictionary<string, int> cost, string label, string command)
        {
            // Spots are laid out in the hut's frame and dropped onto the ground height at that
            // point.
            Vector3 Spot(float x, float z)
            {
                var p = origin + rotation * new Vector3(x, 0f, z);
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                return p;
            }
            // Chests start 2.5 m past the footprint's X edge and 2.5 m beyond its Z edge; each
            // next chest sits 2.4 m further along X, so the third is at maxX + 2.5 + 4.8.
            float pastX = maxX + 2.5f;
            float sideZ = maxZ + 2.5f;
            var chestPrefab = PiecePlacer.Prefab("piece_chest_blackmetal");
            if (chestPrefab == null || chestPrefab.GetComponent<Container>() == null)
            {
                return command + ": no black metal chest in this game";
            }
            var stocked = new List<string>();
            Inventory inventory = null;
            int count = 0;
            // Largest stacks first.
            foreach (var item in cost.OrderByDescending(n => n.Value))
            {
                var prefab = ObjectDB.instance.GetItemPrefab(item.Key);
                if (prefab == null)
                {
                    stocked.Add(item.Value + " " + item.Key + " (no such item)");
                    continue;
                }
                int remaining = item.Value;
                while (remaining > 0)
                {
                    // A new chest is made when none exists yet or the current one is full;
                    // remaining only drops on a successful add, so the same unit is retried in the
                    // new chest. If a fresh chest took nothing this would loop for ever.
                    if (inventory == null || !inventory.AddItem(prefab, 1))
                    {
                        var chest = Object.Instantiate(chestPrefab, Spot(pastX + 2.4f * count, sideZ),
                            rotation);
                        MarkCostChest(chest);
                        inventory = chest.GetComponent<Container>().GetInventory();
                        count++;
                    }
                    else remaining--;
                }
                // Missing items are listed with their raw key and skipped; found ones are reported
                // by their localized name.
                stocked.Add(item.Value + " " +
                    Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }
            var post = PiecePlacer.Prefab("wood_pole2");
            var signPrefab = PiecePlacer.Prefab("sign");
            // The post stands 2 m beyond the first chest's row, raised 1 m; the signs hang 1.6 m
            // up on either side of it.
            var at = Spot(pastX, sideZ + 2f);
            if (post != null)
            {
                var made = Object.Instantiate(post, at + Vector3.up, rotation);
                MarkCostChest(made);
            }
            // Two signs face opposite ways (0 and 180 degrees), 0.15 m in front of and behind the
            // post, so the label reads from both sides; with no sign prefab none are made.
            foreach (var side in signPrefab != null ? new[] { 1f, -1f } : new float[0])
            {
                var sign = Object.Instantiate(signPrefab, at + Vector3.up * 1.6f +
                    rotation * Vector3.forward * (0.15f * side),
                    rotation * Quaternion.Euler(0f, side > 0f ? 0f : 180f, 0f));
                var net = sign.GetComponent<ZNetView>();
                // The label is written to the sign's stored text only if its network view is
                // valid, so other clients see it too.
                if (net != null && net.IsValid()) net.GetZDO().Set(ZDOVars.s_text, label);
                MarkCostChest(sign);
            }
            return command + ": " + label + ": " + (stocked.Count == 0 ? "nothing" : string.Join(", ", stocked)) +
                " in " + count + " chest" + (count == 1 ? "" : "s") + " beside it";
        }

        /// <summary>Marks a gallery piece (chest, post or sign) so 'vc_build costchest clear'
        /// removes it.</summary>
        internal static void MarkCostChest(GameObject go)
        {
            var net = go != null ? go.GetComponent<ZNetView>() : null;
            // The mark lives in the object's ZDO, so it is kept with the world and read back by
            // IsCostChestPiece.
            if (net != null && net.IsValid()) net.GetZDO().Set(CostChestKey, true);
        }

        /// <summary>A piece carrying the cost chest mark.</summary>
        internal static bool IsCostChestPiece(Piece piece)
        {
            var net = piece != null ? piece.GetComponent<ZNetView>() : null;
            return net != null && net.IsValid() && net.GetZDO().GetBool(CostChestKey, false);
        }

        /// <summary>'vc_build costchest clear': removes, within the radius, the chests, posts and
        /// signs carrying the mark and the unmarked ones that look like them (test worlds only).</summary>
        static string ClearCostChests(Player player, float radius)
        {
            // This path runs before Run's own test-world check for a hut, so it checks the world
            // itself.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                return "vc_build costchest clear: test worlds only";
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(player.transform.position, radius, pieces);
            int removed = 0;
            // The matches are copied to a list before any destroy, so removing pieces can't
            // disturb the sequence being walked.
            foreach (var piece in pieces.Where(p => p != null && (IsCostChestPiece(p) || UnmarkedCostChest(p))).ToList())
            {
                var net = piece.GetComponent<ZNetView>();
                if (net == null || !net.IsValid()) continue;
                // Ownership is claimed first because the destroy is done through the network
                // scene, which acts for the owner.
                if (!net.IsOwner()) net.ClaimOwnership();
                ZNetScene.instance.Destroy(piece.gameObject);
                removed++;
            }
            return "vc_build costchest clear: removed " + removed + " cost chests, posts and signs within "
                + radius.ToString("0") + " m";
        }

        /// <summary>A black metal chest, post or sign with no creator and no site, and not a
        /// colony building.</summary>
        static bool UnmarkedCostChest(Piece piece)
        {
            var prefab = Utils.GetPrefabName(piece.gameObject);
            // Unmarked pieces count only with no creator, no site and no colony building, so
            // player-built chests, posts and signs and hut parts are left alone.
            return (prefab == "piece_chest_blackmetal" || prefab == "wood_pole2" || prefab == "sign")
                && piece.GetCreator() == 0 && PiecePlacer.SiteOf(piece.gameObject).Length == 0
                && piece.GetComponent<ColonyBuilding>() == null;
        }

        static string Give(ConstructionModule site, string item, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            var chest = site.GetComponent<Container>();
            var inventory = chest != null ? chest.GetInventory() : null;
            if (prefab == null || inventory == null)
            {
                return "vc_build: no item called '" + item + "', or no chest.";
            }
            int put = 0;
            while (put < amount && inventory.AddItem(prefab, 1)) put++;
            // Reports how many didn't fit instead of failing the whole give.
            var full = put < amount ? " The chest is full: " + (amount - put) + " didn't fit." : "";
            return "vc_build: put " + put + " of " + amount + " " + item + " in the " +
                   site.Building.TypeId + "'s chest." + full;
        }

        /// <summary>The one-liner behind 'vc_build status': the build order a hut of this name
        /// carries, where its work stands, and what its build needs.</summary>
        static string Status(ConstructionModule site)
        {
            var order = site.Order;
            var name = site.Building.TypeId + " " + site.Building.Id;
            if (order == null)
            {
                // A hut with no build order counts as built.
                return name + ": no build order (placed before builders existed; counts as built)";
            }
            // The builder's claim is judged against the current time from
            // ConstructionModule.Now().
            var claim = order.HasLiveClaim(ConstructionModule.Now()) ? "live" : "lapsed";
            var ground = float.IsNaN(order.Ground) ? "-" : order.Ground.ToString("0.00");
            // The next level's site findings are only previewed once the current order is done.
            var next = order.State == BuildState.Done ? site.PreviewUpgrade() : null;
            var findings = next == null ? null : next.Findings;
            var evades = findings == null ? "" :
                "; level " + next.Level + "'s site: " + next.Site.Colour + ", red [" +
                string.Join(", ", findings.Red) + "], floor " +
                findings.Floor.ToString("0.00") + ", reaches " +
                findings.ReachBelow.ToString("0.00") + " below it, ground at the chest " +
                findings.Natural.ToString("0.00") + ", to flatten to " +
                findings.Target.ToString("0.00") + ", dig " + findings.Dig + ", raise " +
                findings.Raise;
            return name + ": level " + site.Building.Level + ", " + order.Kind + " to level " +
                order.TargetLevel + ", " + order.State + ", " + order.DoneCount + " of " +
                order.Total + " pieces up, " + order.TakeAwayLeft + " old pieces to take away, " +
                order.SkippedCount + " skipped, plan of " + site.Plan.Count +
                ", ground level " + ground + " (chest at " +
                site.transform.position.y.ToString("0.00") + "), " +
                "builder '" + order.Builder + "' (" + claim + "), needs '" + order.Needs + "'" +
                evades;
        }

        public static void Print(string text)
        {
            Log.Event(text);
            // Always written to the log; the console line only when the console exists.
            if (Console.instance != null) Console.instance.AddString(text);
        }
    }
}
