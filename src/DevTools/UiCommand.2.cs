using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// "vc_ui" — the windows' checks, for the modder and the builder's agent.
    /// "vc_ui window [townhall|builder|lumberjack|longhouse|forager]" opens the
    /// nearest such building's window and logs what it says. "vc_ui replant" opens
    /// the Lumberjack's Hut's Trees list, and logs what it says.
    /// </summary>
    internal sealed class UiCommand : ConsoleCommand
    {
        /// <summary>
        /// A typed accessor to the Minimap's private m_pins list, built once and read by LogPins,
        /// so no field lookup by name happens on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        public override string Name => "vc_ui";

        public override string Help => "VikingColonies (test worlds): " +
            "'vc_ui window [townhall|builder|lumberjack|longhouse|forager]' opens the nearest such building's window (within 8 m) and logs its text; " +
            "'vc_ui text' logs the open windows; " +
            "'vc_ui treelist' (or replant) opens the nearest Lumberjack's Hut's Trees list; " +
            "'vc_ui order <hut> first|aside|resume|cancel' presses a Work orders button on the open Town Hall window; " +
            "'vc_ui report' presses its Report a problem button (the bug form's address goes to the log); 'vc_ui feedback' presses its Feedback button; " +
            "'vc_ui feedback discord|github' presses that button in the open Feedback window (the address goes to the log); " +
            "'vc_ui feedback arm' forgets the feedback ask on this computer and lets it come in this test world; " +
            "'vc_ui feedback due' also makes it due now; 'vc_ui feedback state' logs it; " +
            "'vc_ui pick' the nearest Forager's Hut's \"What to pick\" list; 'vc_ui pickables' logs every pickable the game has (what it gives, whether it grows back, where it grows); " +
            "'vc_ui chest' opens the nearest colony chest; 'vc_ui shifte <hut>' logs its chest's hover, then presses Shift+E on it through every mod's hooks; " +
            "'vc_ui hover [metres]' logs the hover texts of settlers and cairns nearby; " +
            "'vc_ui tab <tab>' shows a tab of the open window (stock: Keep in stock); " +
            "'vc_ui keep <hut> <item|food> <amount>' sets the nearest such building's Keep in stock entry (0 takes it off); 'vc_ui close' closes everything";

        [PublicAPI]
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // This check comes before anything else, so no branch below can open, spawn or change
            // anything outside a test world.
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // Every branch measures from the local player, so nothing runs without one.
            var p = Player.m_localPlayer; if (p == null) return;
            // Only the first word is lower-cased. Later words such as "field", "recall" and "food"
            // are compared exactly as typed.
            var what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (what)
            {
                case "window":
                    // "field" is tested before Nearest, so it is never passed on as a building
                    // type word.
                    if (args.Length > 1 && args[1] == "field")
                    {
                        var marker = FieldMarker.All.Where(m => m != null && m.IsValid)
                            .OrderBy(m => Vector3.Distance(m.transform.position,
                                p.transform.position)).FirstOrDefault();
                        // The nearest marker can still be far away, so its distance is checked
                        // again against the same 8 m as the buildings.
                        if (marker == null || Vector3.Distance(marker.transform.position,
                                p.transform.position) > 8f)
                        { BuildCommand.Print("vc_ui: no field marker within 8 m"); return; }
                        Windows.Field.OpenOn(marker);
                        // LogSoon waits one real second before logging, so the window's labels
                        // have time to fill in.
                        Plugin.Instance.StartCoroutine(LogSoon());
                        break;
                    }
                    var building = Nearest(p, args.Length > 1 ? args[1] : null, 8f);
                    if (building == null)
                    {
                        BuildCommand.Print("vc_ui: no such colony building within 8 m");
                        return;
                    }
                    // The Town Hall has its own window. Every other colony building uses the
                    // shared Hut window.
                    if (building.IsTownHall) Windows.TownHall.Open(building);
                    else Windows.Hut.Open(building);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "treelist":
                case "replant":
                    var hut = Nearest(p, "lumberjack", 8f);
                    if (hut == null)
                    {
                        BuildCommand.Print("vc_ui: no Lumberjack's Hut within 8 m");
                        return;
                    }
                    Windows.Trees.Open(hut);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "report":
                    // The Town Hall's Report a problem button press, as a test does.
                    if (!Windows.TownHall.IsOpen)
                    {
                        BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                        return;
                    }
                    Windows.TownHall.PressReport(true);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "feedback":
                    Feedback(args.Length > 1 ? args[1].ToLowerInvariant() : "");
                    break;

                case "order":
                    // vc_ui order <hut id|type> first|aside|resume|cancel on the
                    // open Town Hall window's Worksite orders list.
                    if (!Windows.TownHall.IsOpen)
                    {
                        BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                        return;
                    }
                    var orderWho = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                    var orderWhat = args.Length > 2 ? args[2].ToLowerInvariant() : "";
                    // A word TypeByWord does not know gives null. That prints the same "no open
                    // order" line as an action the window turns down.
                    var orderType = DevHelpers.TypeByWord(orderWho);
                    BuildCommand.Print(orderType != null &&
                        Windows.TownHall.OrderActionForTest(orderType.Id, orderWhat)
                        ? $"vc_ui: {orderWhat} on the {orderType.Id}'s order"
                        : $"vc_ui: no open order for '{orderWho}'");
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "grow":
                    // The nearest Farm's Plant crops window.
                    var farm = Nearest(p, "farm", 8f);
                    if (farm == null)
                    {
                        BuildCommand.Print("vc_ui: no Farm within 8 m");
                        return;
                    }
                    Windows.Grow.Open(farm);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "pick":
                    // The nearest Forager's Hut's "What to pick" list.
                    var hutp = Nearest(p, "forager", 8f);
                    if (hutp == null)
                    {
                        BuildCommand.Print("vc_ui: no Forager's Hut within 8 m");
                        return;
                    }
                    Windows.Pick.Open(hutp);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "text":
                    LogWindows();
                    break;

                case "pickables":
                    LogPickables();
                    break;

                case "crops":
                    LogCrops();
                    break;

                case "chest":
                    // The nearest colony chest, opened as the player would press E by it.
                    var chestBuilding = Nearest(p, args.Length > 1 ? args[1] : null, 8f);
                    // The chest is the building's own Container component. A building without one
                    // counts as no chest.
                    var chest = chestBuilding != null
                        ? chestBuilding.GetComponent<Container>() : null;
                    // InventoryGui is checked as well, because Show is called on its instance.
                    if (chest == null || InventoryGui.instance == null)
                    {
                        BuildCommand.Print("vc_ui: no colony chest within 8 m");
                        return;
                    }
                    InventoryGui.instance.Show(chest);
                    // chestBuilding cannot be null here, because a non-null chest came from it.
                    BuildCommand.Print($"vc_ui: opened the {chestBuilding!.TypeId}'s chest " +
                        $"({chest.GetInventory().GetWidth()} x {chest.GetInventory().GetHeight()}, " +
                        $"{chest.GetInventory().GetAllItems().Count} stacks)");
                    break;

                case "shifte":
                    // Shift+E on the nearest colony chest: its hover is logged, then the
                    // game's own Interact is called with the alternate key held, while the
                    // text requests it raises are watched.
                    var castBuilding = Nearest(p, args.Length > 1 ? args[1] : null, 8f);
                    var cast = castBuilding != null
                        ? castBuilding.GetComponent<Container>() : null;
                    if (cast == null)
                    {
                        BuildCommand.Print("vc_ui: no colony chest within 8 m");
                        return;
                    }
                    BuildCommand.Print($"vc_ui: the {castBuilding!.TypeId}'s hover: " +
                        (cast.GetHoverText() ?? "").Replace("\n", " / "));
                    // Player.Interact is looked up by its exact signature (GameObject, bool,
                    // bool). The last true stands for the alternate key being held, as Shift+E
                    // does.
                    var interactM = AccessTools.Method(typeof(Player), "Interact",
                        new[] { typeof(GameObject), typeof(bool), typeof(bool) });
                    // "taken" only records whether the method was found and called. It does not
                    // say whether the interaction did anything.
                    bool taken = interactM != null;
                    // The watch is on only for the length of the call. The finally block turns it
                    // off again even if Invoke throws.
                    TextRequestWatch.On = true;
                    try { if (interactM != null) interactM.Invoke(p, new object[] { cast.gameObject, false, true }); }
                    finally { TextRequestWatch.On = false; }
                    // The window checked is the one this building would open: the Town Hall's own,
                    // or the shared Hut window.
                    WindowBase bed = castBuilding.IsTownHall ? (WindowBase)Windows.TownHall : Windows.Hut;
                    BuildCommand.Print($"vc_ui: Shift+E on the {castBuilding.TypeId}: " + (taken ? "taken" : "not taken") + $", its window {(bed.IsOpen ? "open" : "closed")}");
                    break;

                case "hammer":
                    // The hammer's piece menu: each tab's number, category and label, and
                    // the usage and category of each colony building's piece.
                    var hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
                    var table = hammer?.m_itemData?.m_shared?.m_buildPieces;
                    if (table == null)
                    {
                        BuildCommand.Print("vc_ui: hammer: no hammer piece table");
                        return;
                    }
                    // Both lists are read by field name. If a field is absent, "as IList" gives
                    // null, and the loop prints no tabs instead of throwing.
                    var cats = Traverse.Create(table).Field("m_categories").GetValue() as IList;
                    var labels = Traverse.Create(table).Field("m_categoryLabels").GetValue() as IList;
                    var tabs = new List<string>();
                    for (int i = 0; cats != null && i < cats.Count; i++)
                        tabs.Add($"{i}: {cats[i]} '{(labels != null && i < labels.Count ? Localization.instance.Localize(labels[i]?.ToString() ?? "") : "?")}'");
                    BuildCommand.Print("vc_ui: hammer tabs: " + string.Join(", ", tabs));
                    foreach (var type in BuildingTypes.All)
                    {
                        var pieceC = ZNetScene.instance.GetPrefab(type.PrefabName)?.GetComponent<Piece>();
                        if (pieceC == null) continue;
                        // The usage is printed both by name and as its raw integer, so a value
                        // with no enum name still shows.
                        BuildCommand.Print($"vc_ui: hammer: {type.Id} is in the menu's tabs {pieceC.m_usage} (usage {(int)pieceC.m_usage}; old category {pieceC.m_category})");
                    }
                    break;

                case "hover":
                    // The hover text of every settler and every cairn within a range of
                    // the player. Range: "vc_ui hover <m>".
                    var hoverRange = args.Length > 1 && float.TryParse(
                        args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hr)
                        ? hr : 15f;
                    LogHovers(p, hoverRange);
                    break;

                case "sleepers":
                    // Whether the settlers that sleep or shelter are inside their
                    // refuge's walls. Range: "vc_ui sleepers <m>" (default 60 m).
                    var sleeperRange = args.Length > 1 && float.TryParse(
                        args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sr)
                        ? sr : 60f;
                    LogSleepers(p, sleeperRange);
                    break;

                case "pins":
                    LogPins();
                    break;

                case "place":
                    // Equip the hammer and choose the building's piece.
                    PlaceMode(p, args.Length > 1 ? args[1] : "lumberjack");
                    break;

                case "field":
                    // A field marker of the nearest Farm (within 40 m), 6 m ahead of
                    // the player, crop optional: vc_ui field [size] [crop].
                    var farmF = Nearest(p, "farm", 40f);
                    // The size falls back to 5 when it is missing or not an integer.
                    var fsize = args.Length > 1 && int.TryParse(args[1], out var fs) ? fs : 5;
                    var fmarker = farmF != null ? DevHelpers.PlaceField(farmF,
                        p.transform.position + p.transform.forward * 6f, fsize,
                        args.Length > 2 ? args[2] : "") : null;
                    BuildCommand.Print(fmarker != null
                        ? $"vc_ui: a field marker of the farm {farmF!.Id} at {fmarker.transform.position}, size {fsize}"
                        : "vc_ui: no Farm within 40 m");
                    break;

                case "give":
                case "take":
                    GiveOrTake(p, what == "give", args);
                    break;

                case "forage":
                    LogForage(p);
                    break;

                case "health":
                    var healthRange = args.Length > 1 && float.TryParse(
                        args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hr2)
                        ? hr2 : 40f;
                    LogHealth(p, healthRange);
                    break;

                case "wallby":
                    WallBy(p, args.Length > 1 ? args[1] : "");
                    break;

                case "spawn":
                    SpawnAt(p, args);
                    break;

                case "face":
                    // The player turns to look at a point: "vc_ui face <x> <z>" (the
                    // ground's height comes from the heightmap) — so a screenshot
                    // shows the place, as a player at it would see it.
                    if (args.Length <= 2) break;
                    // Each coordinate goes through Coord, so "~" and "~<offset>" are taken
                    // relative to the player, as in "vc_ui face ~10 ~0".
                    var at = new Vector3(Coord(args[1], p.transform.position.x), 0,
                        Coord(args[2], p.transform.position.z));
                    // The look target sits 0.8 m above the heightmap's ground. For ground at 31.2
                    // the player looks at height 32.0.
                    at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.8f;
                    DevHelpers.Face(p, at);
                    BuildCommand.Print($"vc_ui: looking at ({at.x:0.0}, {at.z:0.0})");
                    break;

                case "signtext":
                    // "vc_ui signtext <words>" sets the text of the nearest sign
                    // within 10 m.
                    var sign = UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None)
                        .Where(s => Vector3.Distance(s.transform.position,
                            p.transform.position) < 10f)
                        .OrderBy(s => Vector3.Distance(s.transform.position,
                            p.transform.position)).FirstOrDefault();
                    var signZ = sign != null ? sign.GetComponent<ZNetView>() : null;
                    if (signZ != null && signZ.IsValid())
                        signZ.GetZDO().Set(ZDOVars.s_text, args.Length > 1
                            ? string.Join(" ", args.Skip(1)) : "");
                    BuildCommand.Print(sign != null ? "vc_ui: the sign says it" : "vc_ui: no sign within 10 m");
                    break;

                case "keep":
                    // "vc_ui keep <hut> <item|food> <amount>": the nearest such
                    // building's Keep in stock list, the window's buttons' own step.
                    var keepHut = args.Length > 3 ? Nearest(p, args[1], 8f) : null;
                    if (keepHut == null || !int.TryParse(args[3], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var keepAmount))
                    {
                        BuildCommand.Print("vc_ui: 'vc_ui keep <hut> <item> <amount>' near such a building (within 8 m)");
                        break;
                    }
                    // The word "food" becomes the "*food" entry. Any other word is used as a
                    // prefab name unchanged.
                    var keepPrefab = args[2] == "food" ? "*food" : args[2];
                    BuildCommand.Print(StockTab.SetForTest(keepHut, keepPrefab, keepAmount)
                        ? $"vc_ui: the {keepHut.TypeId} keeps {keepAmount} {keepPrefab} (asked its owner)"
                        : $"vc_ui: the {keepHut.TypeId}'s list is full");
                    break;

                case "tab":
                    // "vc_ui tab <name>" shows a tab of the open window — a building
                    // window's when one is open, else the Town Hall's — so a
                    // screenshot or a test sees it.
                    if (Windows.Hut.IsOpen)
                    {
                        // With no tab named, the building window shows "hut" and the Town Hall
                        // shows "citizens".
                        Windows.Hut.ShowTabForTest(args.Length > 1 ? args[1] : "hut");
                        Plugin.Instance.StartCoroutine(LogSoon());
                        break;
                    }
                    if (!Windows.TownHall.IsOpen)
                    {
                        BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                        break;
                    }
                    Windows.TownHall.ShowTabForTest(args.Length > 1 ? args[1] : "citizens");
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "choose":
                    // "vc_ui choose <name> [recall]" clicks the Town Hall's Citizens
                    // tab row for settler <name> of this Town Hall's roster (the
                    // "recall" suffix presses Recall now as well).
                    if (!Windows.TownHall.IsOpen)
                    {
                        BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                        break;
                    }
                    bool chose = args.Length > 1 && Windows.TownHall.ChooseForTest(args[1]);
                    // Recall is only pressed after the row was found and chosen.
                    if (chose && args.Length > 2 && args[2] == "recall")
                        Windows.TownHall.RecallForTest();
                    if (!chose)
                        BuildCommand.Print($"vc_ui: no citizen called '{(args.Length > 1 ? args[1] : "")}' in this Town Hall's roster");
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "recall":
                    // "vc_ui recall <name>" presses Recall now for the settler called
                    // <name> — the nearest one of that name.
                    var one = args.Length > 1 ? Citizen.All.Where(c => c != null
                        && c.CitizenName == args[1]).OrderBy(c =>
                        Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault() : null;
                    if (one == null)
                    {
                        BuildCommand.Print($"vc_ui: no settler called '{(args.Length > 1 ? args[1] : "")}'");
                        break;
                    }
                    one.RequestRecall();
                    BuildCommand.Print($"vc_ui: asked {one.CitizenName} to come back to the Town Hall " +
                        $"(from {Vector3.Distance(one.transform.position, p.transform.position):0} m away from you)");
                    break;

                case "recipe":
                    // Each named building piece's build costs, crafting station and size.
                    for (int r = 1; r < args.Length; r++) LogRecipe(args[r]);
                    break;

                case "prefabs":
                    // Prefab names, for when a build does not spawn: vc_ui prefabs woodwall trees
                    var pwords = args.Skip(1).Select(w => w.ToLowerInvariant()).ToArray();
                    var named = ZNetScene.instance.m_prefabs
                        .Where(g => g != null && pwords.Any(w =>
                            g.name.ToLowerInvariant().Contains(w)))
                        .Select(g => g.name + (g.GetComponent<Piece>() != null ? " (piece)" : ""))
                        .OrderBy(n => n).ToList();
                    // The full list goes to the log, because it can be too long for the console.
                    Log.Event($"vc_ui prefabs [{string.Join(" ", pwords)}]: {named.Count}: " +
                        string.Join(", ", named));
                    BuildCommand.Print($"vc_ui: {named.Count} prefabs (in the log)");
                    break;

                case "pieces":
                    // The pieces stood near you: vc_ui pieces [name|all] [range].
                    LogPieces(p, args.Length > 1 ? args[1] : "",
                        args.Length > 2 && float.TryParse(args[2], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var nr) ? nr : 6f);
                    break;

                case "trees":
                    // Every tree, log and stump within a range of the player: what it
                    // is, where, and the tool tier it asks.
                    var treeRange = args.Length > 1 && float.TryParse(
                        args[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var tr) ? tr : 15f;
                    LogTrees(p, treeRange);
                    break;

                case "cultivate":
                    BuildCommand.Print(GroundShaper.Cultivate(p.transform.position)
                        ? "vc_ui: the ground where you stand is cultivated (as with a Cultivator)"
                        : "vc_ui: no Cultivator in the game");
                    break;

                case "close":
                    Windows.Hut.Close();
                    Windows.TownHall.Close();
                    Windows.Trees.Close();
                    Windows.Pick.Close();
                    Windows.Grow.Close();
                    Windows.Field.Close();
                    Windows.FieldCrop.Close();
                    Windows.Feedback.Close();
                    // The colony chest's inventory window, if one is open ...
                    if (InventoryGui.instance != null && InventoryGui.IsVisible())
                        InventoryGui.instance.Hide();
                    // ... and the hammer is put away, if it is in hand.
                    var held = p.GetInventory().GetItem("$item_hammer");
                    if (held != null && p.IsItemEquiped(held))
                        p.UnequipItem(held);
                    BuildCommand.Print("vc_ui: closed");
                    break;

                default:
                    BuildCommand.Print("vc_ui: say window, text, replant, chest, hover or close");
                    break;
            }
        }

        /// <summary>
        /// "vc_ui give <item> [amount] [hut]" / "vc_ui take <item> [amount] [hut]":
        /// a quantity put into / taken out of the nearest colony chest (12 m of you).
        /// </summary>
        private static void GiveOrTake(Player p, bool give, string[] args)
        {
            var name = args.Length > 1 ? args[1] : "";
            // The amount falls back to 1 when it is missing or not an integer.
            var amount = args.Length > 2 && int.TryParse(args[2], out var a) ? a : 1;
            // Give and take search 12 m, wider than the 8 m the windows use.
            var huts = Nearest(p, args.Length > 3 ? args[3] : null, 12f);
            var chest = huts != null ? huts.GetComponent<Container>() : null;
            // The item is looked up by prefab name to add it. It is removed and counted by its
            // shared name token, because the inventory keys items by that token.
            var prefab = ZNetScene.instance.GetPrefab(name);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (chest == null || drop == null)
            {
                BuildCommand.Print("vc_ui: no colony chest within 12 m, or no item called '" + name + "'");
                return;
            }
            var inv = chest.GetInventory();
            var itemName = drop.m_itemData.m_shared.m_name;
            if (give) inv.AddItem(prefab, amount);
            else inv.RemoveItem(itemName, amount);
            BuildCommand.Print($"vc_ui: the {huts!.TypeId}'s chest now holds " +
                $"{inv.CountItems(itemName)} {name}");
        }

        /// <summary>
        /// "vc_ui forage": whether the ground where the player stands is cultivated,
        /// and for each pickable within 12 m whether the forager takes it, whether it
        /// grows back, is ready, stands on cultivated ground and was placed by a player.
        /// </summary>
        private static void LogForage(Player p)
        {
            var me = p.transform.position;
            var heightmap = Heightmap.FindHeightmap(me);
            BuildCommand.Print("vc_ui: the ground where you stand is " +
                (heightmap != null && heightmap.IsCultivated(me) ? "cultivated" : "not cultivated"));
            foreach (var thing in UnityEngine.Object.FindObjectsByType<Pickable>(
                    FindObjectsSortMode.None)
                .Where(b => b != null && Vector3.Distance(b.transform.position, me) <= 12f))
            {
                var tp = thing.transform.position;
                var ground = Heightmap.FindHeightmap(tp);
                var piece = thing.GetComponent<Piece>();
                // A fresh empty set is passed on every call, so no exclusions carry over from one
                // pickable to the next.
                BuildCommand.Print($"vc_ui: {Utils.GetPrefabName(thing.gameObject)} at " +
                    $"({tp.x:0.0}, {tp.z:0.0}): the forager's " +
                    $"{ForagerJob.IsHis(thing, new HashSet<string>())} (on the list, ticked or not) " +
                    $"(grows back {thing.m_respawnTimeMinutes > 0f}, ready {thing.CanBePicked()}, " +
                    $"on cultivated ground {(ground != null && ground.IsCultivated(tp))}, " +
                    $"placed by a player {piece != null && piece.GetCreator() != 0})");
            }
        }

        /// <summary>
        /// "vc_ui health [range]": the health of every colony building's chest and
        /// of every damaged piece within range.
        /// </summary>
        private static void LogHealth(Player p, float range)
        {
            var me = p.transform.position;
            foreach (var b in ColonyBuilding.All.Where(b => b != null && b.IsValid &&
                Vector3.Distance(b.transform.position, me) <= range))
            {
                var wear = b.GetComponent<WearNTear>();
                // -1 stands for a building with no WearNTear. Otherwise the fraction is scaled to
                // percent, so 0.75 prints as 75 %.
                BuildCommand.Print($"vc_ui: {b.TypeId} chest health {(wear != null ? wear.GetHealthPercentage() * 100f : -1f):0} %");
            }
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(me, range, pieces);
            var worn = pieces.Select(x => x != null ? x.GetComponent<WearNTear>() : null)
                .Where(w => w != null && w.GetHealthPercentage() < 0.999f).ToList();
            BuildCommand.Print($"vc_ui: {worn.Count} of {pieces.Count} pieces within {range:0} m " +
                "are damaged" + (worn.Count > 0 ? ": " + string.Join(", ", worn.Take(12)
                    .Select(w => $"{Utils.GetPrefabName(w.gameObject)} {w.GetHealthPercentage() * 100f:0} %"))
                    : ""));
        }

        /// <summary>
        /// "vc_ui wallby <tree>": a wood wall stood on the player's side of the
        /// nearest such tree (any tree when none is named), 1.3 m out from its centre.
        /// </summary>
        private static void WallBy(Player p, string treePrefab)
        {
            var me = p.transform.position;
            var tree = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => t != null && (treePrefab.Length == 0 ||
                    Utils.GetPrefabName(t.gameObject) == treePrefab))
                .OrderBy(t => Vector3.Distance(t.transform.position, me)).Select(t => t.gameObject)
                .FirstOrDefault();
            var wall = ZNetScene.instance.GetPrefab("woodwall");
            if (tree == null || wall == null)
            {
                BuildCommand.Print("vc_ui: no such tree loaded");
                return;
            }
            var bring = me - tree.transform.position;
            bring.y = 0;
            // Under 0.01 squared, meaning within 0.1 m of the tree's centre, the direction has no
            // usable length. Forward is used then instead of normalising near zero.
            bring = bring.sqrMagnitude > 0.01f ? bring.normalized : Vector3.forward;
            // An example: with the tree at (10, 0) and the player at (14, 3), the direction is
            // (0.8, 0.6) and the wall stands at (11.04, 0.78).
            var at = tree.transform.position + bring * 1.3f;
            // The wall's pivot is placed 1 m above the ground at that point.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
            // LookRotation(bring) faces the wall along the line from the tree to the player.
            UnityEngine.Object.Instantiate(wall, at, Quaternion.LookRotation(bring));
            BuildCommand.Print($"vc_ui: a woodwall stands 1.3 m from the {Utils.GetPrefabName(tree)} " +
                $"at ({tree.transform.position.x:0.0}, {tree.transform.position.z:0.0})");
        }

        /// <summary>
        /// "vc_ui spawn <prefab> [x z] [yaw] [height]": one instance of a prefab at
        /// the point (the player's own when none is given), turned by the yaw in
        /// degrees, and the given height above the ground.
        /// </summary>
        private static void SpawnAt(Player p, string[] args)
        {
            var prefab = args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
            var at = p.transform.position;
            var x = at.x; var z = at.z;
            // A point is only taken when both x and z are given. A lone x is ignored.
            if (args.Length > 3)
            {
                x = Coord(args[2], at.x);
                z = Coord(args[3], at.z);
            }
            if (prefab == null)
            {
                BuildCommand.Print("vc_ui: no prefab called '" + (args.Length > 1 ? args[1] : "") + "'");
                return;
            }
            // The yaw is in degrees about the vertical axis. The height is added to the ground's
            // height at the point.
            var yaw = args.Length > 4 ? float.Parse(args[4], CultureInfo.InvariantCulture) : 0f;
            var height = args.Length > 5 ? float.Parse(args[5], CultureInfo.InvariantCulture) : 0f;
            var place = new Vector3(x, 0, z);
            place.y = ZoneSystem.instance.GetGroundHeight(place) + height;
            UnityEngine.Object.Instantiate(prefab, place, Quaternion.Euler(0f, yaw, 0f));
            BuildCommand.Print($"vc_ui: a {args[1]} stands at ({place.x:0.0}, {place.y:0.0}, {place.z:0.0})");
        }

        /// <summary>A coordinate word: a plain number, or "~" (this place's) with an
        /// optional signed offset from this place.</summary>
        private static float Coord(string word, float mine)
        {
            // Examples with mine = 100: "~" gives 100, "~5" gives 105, "~-3" gives 97, and "42"
            // gives 42.
            if (!word.StartsWith("~")) return float.Parse(word, CultureInfo.InvariantCulture);
            return mine + (word.Length > 1
                ? float.Parse(word.Substring(1), CultureInfo.InvariantCulture) : 0f);
        }

        /// <summary>"vc_ui trees": the trees, logs and stumps within range, each with
        /// its place and the tool tier it asks.</summary>
        private static void LogTrees(Player p, float range)
        {
            var me = p.transform.position;
            var seen = new List<string>();
            // Trees, logs and destructibles such as stumps are three separate component types, so
            // each is scanned on its own.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => t != null && Vector3.Distance(t.transform.position, me) <= range))
                seen.Add($"{Utils.GetPrefabName(t.gameObject)} ({t.transform.position.x:0.0}, " +
                    $"{t.transform.position.z:0.0}) tier {t.m_minToolTier}");
            foreach (var t in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)
                .Where(t => t != null && Vector3.Distance(t.transform.position, me) <= range))
                seen.Add($"{Utils.GetPrefabName(t.gameObject)} (log) " +
                    $"({t.transform.position.x:0.0}, {t.transform.position.z:0.0}) tier {t.m_minToolTier}");
            foreach (var t in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                .Where(t => t != null && Vector3.Distance(t.transform.position, me) <= range))
                seen.Add($"{Utils.GetPrefabName(t.gameObject)} ({t.GetDestructibleType()}) " +
                    $"({t.transform.position.x:0.0}, {t.transform.position.z:0.0}) tier {t.m_minToolTier}");
            BuildCommand.Print($"vc_ui: {seen.Count} trees, logs and stumps within {range:0} m: " +
                string.Join(", ", seen));
        }

        /// <summary>
        /// "vc_ui recipe woodwall ...": a building piece's build costs, the
        /// crafting station it is made at and its size.
        /// </summary>
        private static void LogRecipe(string prefabName)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                BuildCommand.Print("vc_ui: no building piece called '" + prefabName + "'");
                return;
            }
            var costs = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} " +
                (r.m_resItem != null ? r.m_resItem.name : "?")));
            var bounds = PieceShape.Of(prefab).Extents;
            BuildCommand.Print($"vc_ui: {prefabName} ('{Localization.instance.Localize(piece.m_name)}'): {costs}; made at " +
                $"{(piece.m_craftingStation != null ? piece.m_craftingStation.name : "nothing")}; " +
                $"size {bounds.size.x:0.00} x {bounds.size.y:0.00} x {bounds.size.z:0.00}, " +
                $"centre {bounds.center.y:0.00} up");
        }

        /// <summary>
        /// "vc_ui pickables": every pickable in the game, prefab by prefab — what
        /// it gives, whether it regrows, its item's type and food, the biomes it
        /// grows wild in and whether it is a piece — written to the log, one line each.
        /// </summary>
        private static void LogPickables()
        {
            var seen = new List<string>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                if (pickable == null) continue;
                var fromItem = pickable.m_itemPrefab != null
                    ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                // biomes ORs the biome flags of every enabled vegetation entry that places this
                // prefab, and entries counts them. A prefab with no entries shows 0 and 0.
                var biomes = 0; var entries = 0;
                foreach (var veg in ZoneSystem.instance.m_vegetation)
                    if (veg != null && veg.m_enable && veg.m_prefab == prefab)
                        { biomes |= (int)veg.m_biome; entries++; }
                seen.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} x{2}, grows back {3:0} min, {4}, food {5:0}, " +
                    "wild in biomes {6} ({7} entries), piece {8}", prefab.name,
                    pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "-",
                    pickable.m_amount, pickable.m_respawnTimeMinutes,
                    fromItem != null ? fromItem.m_itemData.m_shared.m_itemType.ToString() : "-",
                    fromItem != null ? fromItem.m_itemData.m_shared.m_food : 0f,
                    biomes, entries, prefab.GetComponent<Piece>() != null));
            }
            // The lines are sorted by text, so two runs' logs line up.
            foreach (var line in seen.OrderBy(l => l)) Log.Info("vc_ui pickable " + line);
            BuildCommand.Print($"vc_ui: {seen.Count} pickables written to the log");
        }

        /// <summary>
        /// "vc_ui pieces [name|all] [range]": the pieces near the player — where each
        /// stands and is turned, its site, whether it wears, is wild vegetation, an
        /// item, loose or placed by a player, and the parts it carries.
        /// </summary>
        private static void LogPieces(Player p, string prefab, float range)
        {
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, range, found);
            var list = found.Where(x => x != null && (prefab == "" || prefab == "all" ||
                    Utils.GetPrefabName(x.gameObject) == prefab))
                .Select(x => $"{Utils.GetPrefabName(x.gameObject)} ({x.transform.position.x:0.0}, " +
                    $"{x.transform.position.y:0.0}, {x.transform.position.z:0.0}) " +
                    $"turned {x.transform.rotation.eulerAngles.y:0}, site '{PiecePlacer.SiteOf(x.gameObject)}'" +
                    (x.GetComponent<WearNTear>() != null ? ", wears" : "") +
                    (PiecePlacer.IsWildVegetation(x) ? ", wild vegetation" : "") +
                    (x.GetComponent<ItemDrop>() != null ? ", an item" : "") +
                    (x.GetComponent<ItemDrop>()?.IsPiece() == true ? " placed as a piece" : "") +
                    (PiecePlacer.IsLooseItem(x) ? ", loose" : "") +
                    (x.IsPlacedByPlayer() ? ", placed by a player" : "") +
                    ", parts: " + string.Join("/", x.GetComponents<Component>().Select(c =>
                        c.GetType().Name)))
                .ToList();
            BuildCommand.Print($"vc_ui: {list.Count} pieces within {range:0} m: " +
                string.Join("; ", list));
        }

        // "vc_ui crops": every crop of the Cultivator's menu, written to the
        // log, one line per plant — the seed its Piece's cost names, what it
        // grows into (and what each of those gives), the growth time and
        // radius, the cultivated-ground and biome conditions, and the tolerances.
        private static void LogCrops()
        {
            var hoe = ObjectDB.instance.GetItemPrefab("Cultivator");
            // The Cultivator's build-piece table is its menu of crops.
            var cropTable = hoe != null ? hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (cropTable == null) { BuildCommand.Print("vc_ui: no Cultivator"); return; }
            int crops = 0;
            foreach (var prefab in cropTable.m_pieces)
            {
                var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Only entries with both Plant and Piece count as crops.
                if (plant == null || piece == null) continue;
                var seeds = string.Join("+", piece.m_resources.Where(r => r.m_resItem != null)
                    .Select(r => $"{r.m_amount} {r.m_resItem.name}"));
                // A null grown list is treated as empty, so the plant still gets its line.
                var after = string.Join("/", (plant.m_grownPrefabs ?? new GameObject[0])
                    .Where(g => g != null).Select(g =>
                    {
                        var harvest = g.GetComponent<Pickable>();
                        return harvest != null
                            ? $"{g.name} gives {harvest.m_amount} " +
                                $"{(harvest.m_itemPrefab != null ? harvest.m_itemPrefab.name : "-")} " +
                                $"(grows back {harvest.m_respawnTimeMinutes:0} min)"
                            : g.GetComponent<TreeBase>() != null ? g.name + " (a tree)" : g.name;
                    }));
                Log.Event(string.Format(CultureInfo.InvariantCulture,
                    "vc_ui crop {0} ({1}): seed {2}; grows into {3}; {4:0}-{5:0} s; room {6:0.0} m; " +
                    "cultivated ground {7}; biomes {8}; heat {9}, cold {10}",
                    prefab.name, Localization.instance.Localize(piece.m_name), seeds, after,
                    plant.m_growTime, plant.m_growTimeMax, plant.m_growRadius,
                    plant.m_needCultivatedGround, (int)plant.m_biome, plant.m_tolerateHeat, plant.m_tolerateCold));
                crops++;
            }
            BuildCommand.Print($"vc_ui: {crops} plants written to the log");
        }

        private static void LogSleepers(Player p, float range)
        {
            var me = p.transform.position;
            int asleep = 0;
            int outside = 0;
            foreach (var settler in Citizen.All
                .Where(c => c != null && Vector3.Distance(c.transform.position, me) <= range))
            {
                string state = settler.Status;
                // Only settlers whose status is the sleeping or sheltering token are counted.
                if (state != "$vc_status_sleeping" && state != "$vc_status_sheltering") continue;
                var ai = settler.GetComponent<CitizenAI>();
                // Without an AI there is no refuge id, so hut stays null.
                var hut = ai != null ? ColonyBuilding.FindById(ai.RefugeIdForTest) : null;
                var site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                // A settler counts as inside only when it stands in the site's footprint and no
                // wall lies between it and the refuge chest.
                bool within = site != null && site.SiteFootprint.Contains(CoreVectors.V(settler.transform.position));
                bool blocked = ai != null && hut != null && ai.WallBetweenForTest(ai.RefugeChestForTest);
                bool indoors = within && !blocked;
                if (!indoors) outside++;
                asleep++;
                // The hut's id is shortened to its first 8 characters.
                BuildCommand.Print("vc_ui: " + settler.CitizenName + " " + Localization.instance.Localize(state) +
                    " in the " + (hut != null ? hut.TypeId + " " + hut.Id.Substring(0, 8) : "(no hut)") +
                    ": " + $"{(indoors ? "inside" : "NOT inside")} (within its walls {within}, " +
                    $"a wall between them and the chest {blocked}, " +
                    $"{(hut != null ? Utils.DistanceXZ(settler.transform.position, ai!.RefugeChestForTest) : -1):0.0} m from the chest)");
            }
            BuildCommand.Print($"vc_ui: {asleep} settlers indoors within {range:0} m, {outside} of them not inside");
        }

        private static void LogPins()
        {
            if (Minimap.instance == null) return;
            var pins = s_pins(Minimap.instance);
            // Pins with no name are left out of both the list and the count.
            var named = pins.Where(pin => !string.IsNullOrEmpty(pin.m_name))
                .Select(pin => $"{pin.m_name} ({pin.m_pos.x:0}, {pin.m_pos.z:0})").ToList();
            BuildCommand.Print($"vc_ui: {named.Count} named map pins: " + string.Join(", ", named));
        }

        /// <summary>
        /// "vc_ui place [lumberjack]": equips the hammer and chooses the building — a
        /// player standing, hammer in hand, with the piece ready to put down.
        /// </summary>
        private static void PlaceMode(Player p, string word)
        {
            var type = DevHelpers.TypeByWord(word);
            var pieceHut = type != null ? ZNetScene.instance.GetPrefab(type.PrefabName) : null;
            var hammer = ZNetScene.instance.GetPrefab("Hammer");
            if (pieceHut == null || hammer == null)
            {
                BuildCommand.Print("vc_ui: no building called '" + word + "'");
                return;
            }
            var inv = p.GetInventory();
            var held = inv.GetItem("$item_hammer");
            // A hammer is only added when none is held. AddItem returning false means the
            // inventory had no room.
            if (held == null && inv.AddItem(hammer, 1))
                held = inv.GetItem("$item_hammer");
            if (held == null)
            {
                BuildCommand.Print("vc_ui: no room for a hammer");
                return;
            }
            if (!p.IsItemEquiped(held))
                p.EquipItem(held);
            // SetSelectedPiece fails when the piece is not in the hammer's current list, as the
            // message below says.
            bool chosen = p.SetSelectedPiece(pieceHut.GetComponent<Piece>());
            BuildCommand.Print("vc_ui: hammer in hand, " + type!.Id + " " +
                (chosen ? "chosen" : "not in the hammer's list (no Town Hall near, or not known yet)"));
        }

        /// <summary>The nearest colony building of the type by name (any building
        /// when none is given) within a range of the player.</summary>
        private static ColonyBuilding? Nearest(Player p, [CanBeNull] string word, float range)
        {
            // An empty word, or one TypeByWord does not know, leaves type null. Then any colony
            // building matches.
            var type = string.IsNullOrEmpty(word) ? null : DevHelpers.TypeByWord(word);
            // Invalid buildings are skipped, and distances are taken in 3D from the player.
            return ColonyBuilding.All.Where(b => b != null && b.IsValid &&
                    (type == null || b.TypeId == type.Id) &&
                    Vector3.Distance(b.transform.position, p.transform.position) <= range)
                .OrderBy(b => Vector3.Distance(b.transform.position, p.transform.position))
                .FirstOrDefault();
        }

        // "vc_ui feedback": presses the Feedback button on the open Town Hall
        // window as a test does. "vc_ui feedback discord|github" presses one of
        // the open Feedback window's buttons. "vc_ui feedback arm|due" readies
        // the ask, "vc_ui feedback state" logs it.
        private static void Feedback(string what)
        {
            switch (what)
            {
                case "":
                    if (!Windows.TownHall.IsOpen)
                    {
                        BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                        return;
                    }
                    Windows.TownHall.PressFeedback();
                    Plugin.Instance.StartCoroutine(LogSoon());
                    break;

                case "discord":
                case "github":
                    if (!Windows.Feedback.IsOpen)
                    {
                        BuildCommand.Print("vc_ui: no Feedback window is open (vc_ui feedback, or vc_ui feedback due)");
                        return;
                    }
                    Windows.Feedback.Press(what == "discord", true);
                    BuildCommand.Print($"vc_ui: pressed {what}; the window is " +
                        (Windows.Feedback.IsOpen ? "open" : "closed"));
                    break;

                case "arm":
                case "due":
                    FeedbackAsker.ArmForTest(what == "due");
                    BuildCommand.Print("vc_ui: feedback " + what + ": " + FeedbackAsker.StateForTest());
                    break;

                case "state":
                    BuildCommand.Print("vc_ui: feedback " + FeedbackAsker.StateForTest() +
                        "; window " + (Windows.Feedback.IsOpen
                            ? (Windows.Feedback.Asking ? "open as the ask" : "open") : "closed"));
                    break;

                default:
                    BuildCommand.Print("vc_ui: feedback [discord|github|arm|due|state]");
                    break;
            }
        }

        /// <summary>Logs the open windows' text, once the labels have filled in.</summary>
        private static IEnumerator LogSoon()
        {
            // Real time is used so the wait also ends while the game is paused or its time scale
            // is 0.
            yield return new WaitForSecondsRealtime(1f);
            LogWindows();
        }

        private static void LogWindows()
        {
            int shown = 0;
            // The FieldCrop window is not in this list, so its text is never logged here.
            foreach (var window in new WindowBase[] { Windows.Hut, Windows.TownHall, Windows.Trees, Windows.Pick, Windows.Grow, Windows.Field, Windows.Feedback })
                if (window.IsOpen)
                {
                    shown++;
                    BuildCommand.Print("vc_ui: " + window.GetType().Name +
                        " shows: " + window.TextForTest());
                }
            if (shown == 0)
                BuildCommand.Print("vc_ui: no colony window is open");
        }

        /// <summary>
        /// Every settler's and every cairn's hover within a range: a settler's
        /// name and lines (Character hover); a cairn's text (Hoverable hover).
        /// </summary>
        private static void LogHovers(Player p, float range)
        {
            var me = p.transform.position;
            int said = 0;
            foreach (var c in Citizen.All.Where(c =>
                c != null && Vector3.Distance(c.transform.position, me) <= range))
            {
                // A settler with no Character component logs an empty hover.
                var hover = c.GetComponent<Character>()?.GetHoverText() ?? "";
                BuildCommand.Print("vc_ui: hover " + c.CitizenName + ": " +
                    hover.Replace("\n", " / "));
                said++;
            }
            foreach (var marker in UnityEngine.Object.FindObjectsByType<SettlerCairn>(
                FindObjectsSortMode.None)
                .Where(k => k != null && Vector3.Distance(k.transform.position, me) <= range))
            {
                // A cairn without a Hoverable logs "?".
                var hoverable = marker.GetComponent<Hoverable>();
                BuildCommand.Print("vc_ui: hover cairn: " +
                    (hoverable != null ? hoverable.GetHoverText().Replace("\n", " / ") : "?"));
                said++;
            }
            if (said == 0)
                BuildCommand.Print($"vc_ui: nobody and no cairn within {range:0} m");
        }
    }
}
