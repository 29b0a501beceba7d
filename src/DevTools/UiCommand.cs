/*
 * Implements the cheat console command vc_ui, which works only in test worlds. It opens the mod's
 * colony windows, presses their buttons through test hooks on those windows, and logs what
 * windows, settlers, signs, pieces, trees, crops and pickables show. Run lowercases the first word
 * and walks one long if-else chain. Each branch finds its target (mostly the nearest colony
 * building through Nearest, within 8 or 12 m), acts, and prints through BuildCommand.Print. Many
 * branches then start LogSoon on the plugin's coroutine runner, so every open window's text is
 * logged one real second later. The only state kept between calls is the saved raven-hint setting.
 */
using HarmonyLib;
using Jotunn.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Gui;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Command <c>vc_ui</c> (test worlds only): opens colony windows, presses their buttons and
    /// logs what they say, for testing.
    /// </summary>
    internal sealed class UiCommand : ConsoleCommand
    {
        /// <summary>
        /// The raven-hint setting as it stood before the first 'ravenhints on' or 'ravenhints off';
        /// null while nothing is saved. Only the first change saves it, so 'off', then 'on', then
        /// 'back' still restores the value from before both changes. 'back' clears it, so the next
        /// change saves afresh. Being static, it lasts for the whole game session, across worlds.
        /// </summary>
        private static bool? s_ravenHintsWas;

        public override string Name => "vc_ui";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_ui window [townhall|builder|lumberjack|longhouse" +
            "|forager]' opens the nearest such building's window (within 8 m) and logs its" +
            " text; 'vc_ui text' logs the open windows; 'vc_ui treelist' (or replant)" +
            " opens the nearest Lumberjack's Hut's Trees list; 'vc_ui order <hut>" +
            " first|aside|resume|cancel' presses a Work orders button on the open Town Hall" +
            " window; 'vc_ui quick' presses its Quick start box's main button (Find spots," +
            " then Place them); 'vc_ui report' presses its Report a problem button (its" +
            " window opens and writes the report); 'vc_ui report github|discord|folder' presses" +
            " that button in the open Report a problem window (the address goes to the log; no" +
            " browser, folder or clipboard); 'vc_ui feedback' presses its Feedback button;" +
            " 'vc_ui feedback discord|github' presses that button in the open Feedback window" +
            " (the address goes to the log); 'vc_ui feedback arm' forgets the feedback ask on" +
            " this computer and lets it come in this test world; 'vc_ui feedback due' also makes" +
            " it due now; 'vc_ui feedback state' logs it; 'vc_ui pick' the nearest" +
            " Forager's Hut's \"What to pick\" list; 'vc_ui pickables' logs every pickable the game" +
            " has (what it gives, whether it grows back, where it grows); 'vc_ui chest' opens the" +
            " nearest colony chest; 'vc_ui shifte <hut>' logs its chest's hover, then presses" +
            " Shift+E on it through every mod's hooks; 'vc_ui hover [metres]' logs the hover texts of" +
            " settlers and cairns nearby; 'vc_ui tab <tab>' shows a tab of the open window" +
            " (stock: Keep in stock; kitchen, feasts: a Mead Hall's Kitchen tab); 'vc_ui keep" +
            " <hut> <item|food> <amount>' sets the nearest such building's Keep in stock" +
            " entry (0 takes it off); 'vc_ui kitchen <dish> <amount>' sets the nearest Mead" +
            " Hall's Kitchen list (as − / + would); 'vc_ui rowclick kitchen|feasts' and" +
            " 'vc_ui choose first' work on an open Mead Hall's Kitchen tab too; 'vc_ui sendaway" +
            " <name>' presses Send away twice on the open camp window (1.7.0); 'vc_ui" +
            " ravenhints on|off|back' turns the game's raven hints (its Settings' \"Enable raven" +
            " hints\") on or off for this game, or back as they were; 'vc_ui" +
            " campdiscord' presses the camp's Discord line (the address goes to the log);" +
            " 'vc_ui campguide' its Guide button; 'vc_ui camptakedown' the hammer's remove on the nearest" +
            " camp, asked (nothing comes down); 'vc_ui sort' presses the People tab's Sort; 'vc_ui" +
            " bag <item> <n>' puts things in your bag; 'vc_ui window field' opens the nearest field" +
            " marker's window; 'vc_ui fieldcrop' its crop list; 'vc_ui stockadd <hut>'" +
            " that building's Keep in stock Add… list; 'vc_ui tickrow <words>' clicks that" +
            " line's tick in the open tick list; 'vc_ui tips' each open window's tooltips," +
            " 'vc_ui tip <label>' shows one; 'vc_ui tiphover <label>' puts the game's mouse on that" +
            " button (not the Windows cursor) and logs what its tooltip does; 'vc_ui fit' measures" +
            " every text in the open windows and logs each one cut or shrunk below 11 (vc_lang pseudo" +
            " makes them longer); 'vc_ui select LABEL' makes the open window's button with those words" +
            " the Unity UI selection (as a controller's choice); 'vc_ui chosen' logs what is selected" +
            " (1.10.0); 'vc_ui reach' which shown controls the d-pad reaches from the chosen one; 'vc_ui" +
            " doorsign <hut> [beside|over|far|inside] [words]' hangs the game's sign by that hut's" +
            " door (owned here); 'vc_ui doorsigns [metres]' looks now and logs each sign near, its hut" +
            " and text; 'vc_ui doorcam <hut> [metres]' puts the camera on its door; 'vc_ui signrig <x>" +
            " <z>' puts up the door signs' looks side by side, 'vc_ui signcam <n|s> [metres]'" +
            " looks at them, 'vc_ui signlook' says what a sign's text is drawn with; 'vc_ui close'" +
            " closes everything";

        /// <summary>
        /// Marks the command as a cheat for Jotunn's console, so it needs cheats allowed on top of
        /// Run's own test-world check.
        /// </summary>
        public override bool IsCheat => true;

        /// <summary>
        /// Dispatches on the first argument, lowercased, so 'VC_UI Window' and 'vc_ui window' match
        /// alike; later words are mostly compared as typed. Each branch prints a reason and returns
        /// when its target is missing.
        /// </summary>
        public override void Run(string[] args)
        {
            // Every subcommand runs only when this check lets it through. 'bag', 'tip' and
            // 'tiphover' repeat a test-world check of their own before they change the bag or take
            // over the tooltip or the mouse.
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;

            var player = Player.m_localPlayer;
            // Nothing runs without a local player, since most branches measure distances from it
            // or act on it.
            if (player == null) return;
            // No arguments give an empty word, which matches no branch and falls through to the
            // usage line at the end of the chain.
            string what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";

            if (what == "window")
            {
                // The field, post and area words each pick their own kind of object from its own
                // list and open its own window, instead of using the building search at the end of
                // this branch. Each needs one within 8 m.
                if (args.Length > 1 && args[1] == "field")
                {
                    // Null and invalid markers are dropped before sorting, so a stale list entry
                    // cannot be chosen as the nearest.
                    var field = Colony.FieldMarker.All.Where(m => m != null && m.IsValid)
                        .OrderBy(m => Vector3.Distance(m.transform.position,
                            Player.m_localPlayer.transform.position)).FirstOrDefault();
                    // FirstOrDefault gives null on an empty list. The distance is measured again
                    // so that a nearest marker still more than 8 m away is refused. The same
                    // two-step pattern repeats for guard posts, work area posts and the crop list.
                    if (field == null || Vector3.Distance(field.transform.position,
                        Player.m_localPlayer.transform.position) > 8f)
                    {
                        Construction.BuildCommand.Print("vc_ui: no field marker within 8 m");
                        return;
                    }
                    Gui.Windows.Field.OpenOn(field);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    return;
                }
                if (args.Length > 1 && args[1] == "post")
                {
                    var post = Colony.GuardPost.All.Where(m => m != null && m.IsValid)
                        .OrderBy(m => Vector3.Distance(m.transform.position,
                            Player.m_localPlayer.transform.position)).FirstOrDefault();
                    if (post == null || Vector3.Distance(post.transform.position,
                        Player.m_localPlayer.transform.position) > 8f)
                    {
                        Construction.BuildCommand.Print("vc_ui: no guard post within 8 m");
                        return;
                    }
                    Gui.Windows.GuardPost.OpenOn(post);
                    Plugin.Instance.StartCoroutine(LogSoon());
                    return;
                }
                if (args.Length > 1 && args[1] == "area")
                {
                    // The work zones are raw posts, never ColonyBuilding, so the generic
                    // window search below misses them: find the nearest one and open it.
                    var area = Colony.AreaPost.All.OrderBy(m => Vector3.Distance(m.transform.position,
                        Player.m_localPlayer.transform.position)).FirstOrDefault();
                    if (area == null || Vector3.Distance(area.transform.position,
                        Player.m_localPlayer.transform.position) > 8f)
                    {
                        Construction.BuildCommand.Print("vc_ui: no work area post within 8 m");
                        return;
                    }
                    Gui.Windows.Area.OpenOn(area);
                    // The area window is read after two frames by AreaWindowSoon, through the area
                    // window's own text hook. It is not read by LogSoon's one-second pass over all
                    // open windows.
                    Plugin.Instance.StartCoroutine(AreaWindowSoon());
                    return;
                }
                // Any other word, or none, names a colony building type for Nearest; with no word,
                // the nearest building of any type within 12 m is taken. The 12 m reach here is
                // wider than the 8 m used by the list windows below.
                var building = Nearest(player, args.Length > 1 ? args[1] : null, 12f);
                if (building == null) { Construction.BuildCommand.Print("vc_ui: no such colony building within 12 m"); return; }
                // A coroutine, because the player may first have to walk up to the building.
                // Inside it, a Town Hall opens the Town Hall window and any other building opens
                // the hut window.
                Plugin.Instance.StartCoroutine(OpenWithin(player, building));
            }
            else if (what == "outline")
            {
                // With 'look', the outline looks at the nearest work area post for three
                // seconds; a few frames later, log where the work area outline was drawn.
                if (args.Length > 1 && args[1] == "look")
                {
                    // Sets the outline's test target to the nearest work area post and holds it
                    // for three seconds of game time. With no post in the world, FirstOrDefault
                    // leaves the target null.
                    Visuals.FieldOutline.LookForTest = Colony.AreaPost.All
                        .OrderBy(m => Vector3.Distance(m.transform.position,
                            Player.m_localPlayer.transform.position)).FirstOrDefault();
                    Visuals.FieldOutline.LookForTestUntil = Time.time + 3f;
                }
                // Without 'look', the outline is logged as it already stands, three frames later.
                Plugin.Instance.StartCoroutine(OutlineSoon());
            }
            else if (what == "press")
            {
                // Press the open window's button whose words are given.
                string words = string.Join(" ", args.Skip(1));
                // Only the first open window is pressed, in the order Gui.Windows.All lists them.
                // With two windows open, the press goes to whichever comes first in that list.
                var window = OpenWindows().FirstOrDefault();
                // PressForTest's reply is printed at once. LogSoon then logs every open window one
                // second later, so the log holds both the reply and what the press changed.
                Construction.BuildCommand.Print(window == null
                    ? "vc_ui: no colony window is open"
                    : "vc_ui: press: " + window.PressForTest(words));
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "replant" || what == "treelist")
            {
                // Both words open the Trees list of the nearest Lumberjack's Hut within 8 m.
                var hut = Nearest(player, "lumberjack", 8f);
                if (hut == null) { Construction.BuildCommand.Print("vc_ui: no Lumberjack's Hut within 8 m"); return; }
                Gui.Windows.Trees.Open(hut);
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "fieldcrop")
            {
                // The nearest marker's crop list.
                var field = Colony.FieldMarker.All.Where(m => m != null && m.IsValid)
                    .OrderBy(m => Vector3.Distance(m.transform.position,
                        Player.m_localPlayer.transform.position)).FirstOrDefault();
                if (field == null || Vector3.Distance(field.transform.position,
                    Player.m_localPlayer.transform.position) > 8f)
                {
                    Construction.BuildCommand.Print("vc_ui: no field marker within 8 m");
                    return;
                }
                Gui.Windows.FieldCrop.OpenOn(field);
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "stockadd")
            {
                // An omitted building word lets Nearest take the nearest colony building of any
                // type within 8 m.
                var hut = Nearest(player, args.Length > 1 ? args[1] : null, 8f);
                if (hut == null) { Construction.BuildCommand.Print("vc_ui: no such colony building within 8 m"); return; }
                Gui.Windows.StockAdd.Open(hut);
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "report")
            {
                // Bare: the Town Hall's button, which opens the report window. With a way
                // (github, discord or folder): that button in the open report window.
                string way = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                if (way == "")
                {
                    // The bare form goes through the Town Hall window, so that window must already
                    // be open.
                    if (!Gui.Windows.TownHall.IsOpen)
                    {
                        Construction.BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                        return;
                    }
                    Gui.Windows.TownHall.PressReport(true);
                }
                else
                {
                    if (!Gui.Windows.Report.IsOpen)
                    {
                        Construction.BuildCommand.Print("vc_ui: no Report a problem window is open (vc_ui report)");
                        return;
                    }
                    if (way != "github" && way != "discord" && way != "folder")
                    {
                        Construction.BuildCommand.Print("vc_ui: report [github|discord|folder]");
                        return;
                    }
                    // Maps the word onto a report way: discord to a Discord message, folder to the
                    // folder, and github, the only word left after the check above, to the GitHub
                    // issue form. The second argument, true, is passed to Press as it stands.
                    Gui.Windows.Report.Press(way == "discord" ? ReportProblem.Way.Discord
                        : way == "folder" ? ReportProblem.Way.Folder : ReportProblem.Way.Form, true);
                    // ReplyForTest is read right after the press, so it shows the window's reply
                    // before the one-second LogSoon pass logs the window as a whole.
                    Construction.BuildCommand.Print("vc_ui: the Report window says: "
                        + Gui.Windows.Report.ReplyForTest);
                }
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "feedback")
            {
                // The Town Hall's Feedback button, that window's own buttons, or the
                // feedback ask's arming and state.
                Feedback(args.Length > 1 ? args[1].ToLowerInvariant() : "");
            }
            else if (what == "campdiscord")
                FeedbackWindow.OpenDiscordLine(true);
            else if (what == "campguide")
                FeedbackWindow.OpenGuide(true);
            else if (what == "sort")
            {
                // The open window's People tab's Sort button, which orders that tab's list.
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                    return;
                }
                // PressSortForTest returns what the People list is now sorted by, which is printed
                // after 'by'.
                Construction.BuildCommand.Print("vc_ui: sort: by " + Gui.Windows.TownHall.PressSortForTest());
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "bag")
            {
                // Put a named amount of a named item in the player's bag, and say how many went in.
                var item = args.Length > 1 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
                // The amount defaults to 1 when it is absent or not a whole number.
                int count = args.Length > 2 && int.TryParse(args[2], out var n) ? n : 1;
                // Checked again here, because this branch puts items straight into the player's
                // bag.
                if (ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                {
                    Construction.BuildCommand.Print("vc_ui: bag: test worlds only");
                    return;
                }
                if (item == null || Player.m_localPlayer == null)
                {
                    Construction.BuildCommand.Print("vc_ui: bag: no item '" + (args.Length > 1 ? args[1] : "") + "'");
                    return;
                }
                var bag = Player.m_localPlayer.GetInventory();
                // The count is keyed by the item's shared name, which is what Inventory.CountItems
                // compares. With no ItemDrop on the prefab, the name is empty.
                string itemName = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? "";
                // The bag is counted before and after AddItem, so a full bag shows up as a
                // shortfall. For example, asking for 50 with room for 30 counts 10 before and 40
                // after, so added is 30 and the second message says only 30 of 50 went in.
                int before = bag.CountItems(itemName);
                bag.AddItem(item, count);
                int added = bag.CountItems(itemName) - before;
                Construction.BuildCommand.Print(added >= count
                    ? string.Format("vc_ui: bag: {0} {1} in the bag", count, args[1])
                    : string.Format("vc_ui: bag: only {0} of {1} {2} in the bag: no room for the rest", added, count, args[1]));
            }
            else if (what == "hammer")
            {
                // The hammer's menu tabs, and where each colony building sits in them.
                var hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?
                    .GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (hammer == null)
                {
                    Construction.BuildCommand.Print("vc_ui: hammer: no hammer piece table");
                    return;
                }
                // m_categories and m_categoryLabels are read by name through Harmony's Traverse
                // and taken as plain lists. A value that is not a list leaves null, which the loop
                // below treats as no tabs, or as '?' for a label.
                var cats = Traverse.Create(hammer).Field("m_categories").GetValue() as System.Collections.IList;
                var labels = Traverse.Create(hammer).Field("m_categoryLabels").GetValue() as System.Collections.IList;
                var tabLines = new List<string>();
                // Each tab prints as 'index: category 'label'', with the label localized. Indexes
                // past the end of the label list print '?'.
                for (int i = 0; cats != null && i < cats.Count; i++)
                    tabLines.Add(i + ": " + cats[i] + " '" + (labels != null && i < labels.Count
                        ? Localization.instance.Localize(labels[i]?.ToString() ?? "") : "?") + "'");
                Construction.BuildCommand.Print("vc_ui: hammer tabs: " + string.Join(", ", tabLines.ToArray()));
                // For every colony building type: which menu tab its piece sits in, whether the
                // hammer offers it, and the no-cost cheat's state. Types whose prefab is not in
                // the scene are skipped.
                foreach (var type in BuildingTypes.All)
                {
                    var piece = ZNetScene.instance.GetPrefab(type.PrefabName)?.GetComponent<Piece>();
                    if (piece == null) continue;
                    Construction.BuildCommand.Print("vc_ui: hammer: " + type.Id
                        + " is in the menu's tabs " + piece.m_usage + " (usage " + (int)piece.m_usage
                        + "; old category " + piece.m_category + "); "
                        + "offered " + (ScarecrowCommand.InHammer(piece) ? "yes" : "no")
                        + ", no-cost mode " + (player != null && player.NoCostCheat() ? "on" : "off"));
                }
            }
            else if (what == "camptakedown")
            {
                // The camp is the nearest valid Town Hall at any distance, not one within a range.
                // Its TownHallModule is what Ask takes.
                var camp = Player.m_localPlayer == null ? null
                    : ColonyBuilding.All.Where(b => b != null && b.IsValid && b.IsTownHall)
                        .OrderBy(b => Vector3.Distance(b.transform.position, Player.m_localPlayer.transform.position))
                        .FirstOrDefault()
                        ?.GetComponent<TownHallModule>();
                // GameRefuses is asked first and gives an empty string when the game would let the
                // piece be removed. A non-empty reason stops the branch before anything is asked.
                string refused = camp == null ? ""
                    : Gui.CampTakeDownPatch.GameRefuses(Player.m_localPlayer,
                        camp.GetComponent<Piece>());
                if (camp == null)
                {
                    Construction.BuildCommand.Print("vc_ui: no camp near");
                }
                else if (refused.Length > 0)
                {
                    Construction.BuildCommand.Print("vc_ui: camptakedown: the game refuses ("
                        + refused + "), nothing asked");
                }
                else
                {
                    // Ask gets the current game time and returns true when the camp would come
                    // down now. Otherwise the id it hands back through its out value is printed.
                    Construction.BuildCommand.Print(
                        Gui.CampTakeDownPatch.Ask(camp, Time.time, out var cbid)
                            ? "vc_ui: camptakedown: it would come down now"
                            : "vc_ui: camptakedown: asked: " + cbid);
                }
            }
            else if (what == "quick")
            {
                // The open window's Quick start box's main button: Find spots when
                // some are owed, Place them when they are all set.
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                    return;
                }
                // PressQuickForTest's reply is printed after 'quick'.
                Construction.BuildCommand.Print("vc_ui: quick "
                    + Gui.Windows.TownHall.PressQuickForTest());
            }
            else if (what == "order")
            {
                // 'vc_ui order <hut id> first|aside|resume|cancel': the open window's Work
                // orders button for that hut.
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                    return;
                }
                // Both words are lowercased. The hut word goes through TypeByWord, so any word
                // that names a type there works here.
                string id = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                string act = args.Length > 2 ? args[2].ToLowerInvariant() : "";
                var type = DevHelpers.TypeByWord(id);
                // An unknown hut word and a hut with no open order print the same message, because
                // a null type short-circuits the && before OrderActionForTest is called.
                Construction.BuildCommand.Print(type != null
                    && Gui.Windows.TownHall.OrderActionForTest(type.Id, act)
                    ? "vc_ui: " + act + " on the " + type.Id + "'s order"
                    : "vc_ui: no open order for '" + id + "'");
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "grow")
            {
                // Opens the Grow window on the nearest Farm within 8 m.
                var hut = Nearest(player, "farm", 8f);
                if (hut == null) { Construction.BuildCommand.Print("vc_ui: no Farm within 8 m"); return; }
                Gui.Windows.Grow.Open(hut);
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "pick")
            {
                // Opens the "What to pick" list of the nearest Forager's Hut within 8 m.
                var hut = Nearest(player, "forager", 8f);
                if (hut == null) { Construction.BuildCommand.Print("vc_ui: no Forager's Hut within 8 m"); return; }
                Gui.Windows.Pick.Open(hut);
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "text")
            {
                LogWindows();
            }
            else if (what == "fit")
            {
                // Every text of every open window is measured, and what would be cut or
                // would shrink below 11 is logged.
                UiFit.Run(OpenWindows());
            }
            else if (what == "measure")
            {
                // Measure one text in the game's font: 'vc_ui measure <size> <text>', logged.
                if (args.Length < 3 || !int.TryParse(args[1], out int size)) { Construction.BuildCommand.Print("vc_ui measure: SIZE TEXT"); return; }
                // The words after the size are joined with single spaces into the line that is
                // measured.
                UiFit.MeasureLine(OpenWindows(), size, string.Join(" ", args.Skip(2)));
            }
            else if (what == "tips")
            {
                // One line per open window, named by the window's class.
                foreach (var window in OpenWindows())
                    Construction.BuildCommand.Print("vc_ui: " + window.GetType().Name
                        + " tips: " + window.TipsForTest());
            }
            else if (what == "keys")
            {
                // The header's line of keys while placing.
                Construction.BuildCommand.Print("vc_ui: placing keys: "
                    + DevHelpers.Plain(Construction.PlacementPatches.KeysLine()));
            }
            else if (what == "tip")
            {
                // Show one button's tooltip panel and say what it says: 'vc_ui tip <label>'.
                if (ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                {
                    Construction.BuildCommand.Print("vc_ui: tip holds a tooltip open: test worlds only");
                    return;
                }
                // All the words after 'tip' make up the label, so a label with spaces can be
                // given.
                string label = string.Join(" ", args.Skip(1));
                // An empty label is refused before any window is asked. Otherwise Any stops at the
                // first window whose ShowTipForTest accepts the label, so only one tooltip is
                // shown even when two windows have such a button.
                Construction.BuildCommand.Print(label.Length > 0
                    && OpenWindows().Any(w => w.ShowTipForTest(label))
                    ? "vc_ui: tip shown for '" + label + "'"
                    : "vc_ui: no shown button '" + label + "' with a tooltip");
            }
            // vc_ui tiphover <label>: put the game's mouse on the button and log what its
            // tooltip does.
            else if (what == "tiphover")
            {
                if (ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                {
                    Construction.BuildCommand.Print("vc_ui: tiphover moves the mouse: test worlds only");
                    return;
                }
                string label = string.Join(" ", args.Skip(1));
                // Each open window is asked in turn for a button with that label, and the first
                // non-null answer is used.
                var button = label.Length == 0 ? null
                    : OpenWindows().Select(w => w.TipButtonForTest(label))
                        .FirstOrDefault(b => b != null);
                if (button == null) { Construction.BuildCommand.Print("vc_ui: no shown button '" + label + "' with a tooltip"); return; }
                // The hover runs as a coroutine, so this branch prints nothing of its own once a
                // button is found.
                Plugin.Instance.StartCoroutine(Gui.UiKit.HoverForTest(button));
            }
            else if (what == "tickrow")
            {
                // Click that line's box in the open tick-list window, as a box click does.
                string words = string.Join(" ", args.Skip(1));
                // Only tick-list windows are asked. ClickTickForTest gives back the clicked line,
                // or null when the window has no such line, and the first hit wins.
                string row = words.Length == 0 ? null
                    : OpenWindows().OfType<TickListWindow>()
                        .Select(w => w.ClickTickForTest(words))
                        .FirstOrDefault(r => r != null);
                Construction.BuildCommand.Print(row != null
                    ? "vc_ui: tickrow '" + words + "': " + row
                    : "vc_ui: no shown line '" + words + "' in a tick list");
            }
            else if (what == "pickables")
            {
                LogPickables();
            }
            else if (what == "crops")
            {
                // What the Cultivator plants, and what the game says each grows from and
                // grows into.
                LogCrops();
            }
            else if (what == "chest")
            {
                var hut = Nearest(player, args.Length > 1 ? args[1] : null, 8f);
                // Only a building with a Container counts as a colony chest. A building without
                // one prints the same message as no building at all.
                var chest = hut != null ? hut.GetComponent<Container>() : null;
                if (chest == null || InventoryGui.instance == null)
                {
                    Construction.BuildCommand.Print("vc_ui: no colony chest within 8 m");
                }
                else
                {
                    // Opens the game's inventory window with this container, the way the game
                    // shows a chest beside the player's bag.
                    InventoryGui.instance.Show(chest);
                    // Prints the chest grid's width and height and how many stacks it holds, so a
                    // resized or filled chest can be checked.
                    Construction.BuildCommand.Print("vc_ui: opened the " + hut.TypeId
                        + "'s chest (" + chest.GetInventory().GetWidth() + " x " + chest.GetInventory().GetHeight()
                        + ", " + chest.GetInventory().GetAllItems().Count + " stacks)");
                }
            }
            else if (what == "shifte")
            {
                // Logs that hut's chest's hover, then calls the game's own Interact on it
                // with the text requests watched, and says whether its window is open.
                var hut = Nearest(player, args.Length > 1 ? args[1] : null, 8f);
                var chest = hut != null ? hut.GetComponent<Container>() : null;
                if (chest == null)
                {
                    Construction.BuildCommand.Print("vc_ui: no colony chest within 8 m");
                    return;
                }
                Construction.BuildCommand.Print("vc_ui: the " + hut.TypeId + "'s hover: "
                    + (chest.GetHoverText() ?? "").Replace("\n", " / "));
                // Interact is private: invoked direct.
                var interact = AccessTools.Method(typeof(Player), "Interact",
                    new[] { typeof(GameObject), typeof(bool), typeof(bool) });
                // 'taken' records only that the method was found and called; it does not say
                // whether the chest answered the interaction.
                bool taken = interact != null;
                // Text requests are watched only while Interact runs. The finally turns the watch
                // off even when the invoked method throws, so later commands are not watched.
                TextRequestWatch.On = true;
                try
                {
                    // The arguments are the chest's object, false for a plain press rather than a
                    // held one, and true for the alternate use that Shift+E makes. The call goes
                    // to the method that Harmony patches, so every mod's hooks on it run.
                    if (interact != null)
                        interact.Invoke(player, new object[] { chest.gameObject, false, true });
                }
                finally
                {
                    TextRequestWatch.On = false;
                }
                // A Town Hall answers in the Town Hall window and any other hut in the hut window,
                // so the matching window is checked for being open.
                var window = hut.IsTownHall ? (WindowBase)Gui.Windows.TownHall : Gui.Windows.Hut;
                Construction.BuildCommand.Print("vc_ui: Shift+E on the " + hut.TypeId + ": "
                    + (taken ? "taken" : "not taken") + ", its window "
                    + (window.IsOpen ? "open" : "closed"));
            }
            else if (what == "hover")
            {
                // The range is parsed with the invariant culture, so '7.5' means seven and a half
                // metres on any system. Without a valid number, it is 15 m.
                float range = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 15f;
                LogHovers(player, range);
            }
            else if (what == "workers")
            {
                // Same range parsing as 'hover', with 60 m when no number is given.
                LogWorkers(player, args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 60f);
            }
            else if (what == "sleepers")
            {
                // the settlers at night or sheltering within the range, whether each is inside and whether in bed.
                LogSleepers(player, args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 60f);
            }
            else if (what == "pins")
            {
                LogPins();
            }
            else if (what == "signs")
            {
                // The hut signs: what they are, how many are drawn and whether they are hidden.
                Construction.BuildCommand.Print("vc_ui: signs: " + (Gui.HutSignsView.Describe.Length > 0
                    ? Gui.HutSignsView.Describe : "none")
                    + " · " + Gui.HutSignsView.DrawnNow + " drawn"
                    + (Gui.HutSignsView.HiddenNow ? " (hidden)" : ""));
                // The sites line is printed only when there are sites to describe.
                if (Gui.HutSignsView.SitesNow.Length > 0)
                    Construction.BuildCommand.Print("vc_ui: sites: "
                        + Gui.HutSignsView.SitesNow);
            }
            else if (what == "bubbles")
            {
                // The worker bubbles: how many whole, how many as signs, how many overlap,
                // and which settlers' lines are chosen or waiting.
                Construction.BuildCommand.Print("vc_ui: bubbles: " + Gui.SpeechBubbles.WholeNow
                    + " whole, " + Gui.SpeechBubbles.SignsNow + " signs, "
                    + Gui.SpeechBubbles.OverlappingNow + " overlapping"
                    + (Gui.SpeechBubbles.DescribeNow.Length > 0
                        ? ": " + Gui.SpeechBubbles.DescribeNow : "")
                    + " · " + Gui.SettlerWords.ShownCount + " chosen, "
                    + Gui.SettlerWords.WaitingNow + " waiting"
                    + (Gui.SettlerWords.WaitedForWindowNow ? " (hidden)" : ""));
                // the most at one moment since the last this was read
                Gui.SpeechBubbles.TakeMost(out int most, out int over, out string at);
                // 'at' is empty when no place was recorded with the peak, and then the colon and
                // place are left out.
                Construction.BuildCommand.Print("vc_ui: bubbles since the last: most " + most
                    + " whole together, " + over + " overlapping"
                    + (at.Length > 0 ? ": " + at : ""));
            }
            else if (what == "bubblewall")
            {
                // Put a board between a line of talk and the camera while the line is up,
                // and check what happens to the line.
                Plugin.Instance.StartCoroutine(BubbleBehindWall());
            }
            else if (what == "idle")
            {
                LogIdle();
            }
            else if (what == "place")
            {
                PlaceMode(player, args.Length > 1 ? args[1] : "lumberjack");
            }
            else if (what == "growline")
            {
                // What the hut's site preview says as it grows.
                var gtype = DevHelpers.TypeByWord(args.Length > 1 ? args[1] : "lumberjack");
                // GrowLine is asked for the type with 0 as its second argument. An unknown word
                // gives no type and prints 'none' under '?'.
                var grow = gtype != null ? Construction.SitePreview.GrowLine(gtype, 0) : "";
                Construction.BuildCommand.Print("vc_ui: grow line " + (gtype?.Id ?? "?") + ": "
                    + (grow.Length == 0 ? "none" : DevHelpers.Plain(grow).Trim()));
            }
            else if (what == "field")
            {
                // A field marker of the nearest farm, 6 m ahead, of a given size and optional crop.
                var hut = Nearest(player, "farm", 40f);
                // The size defaults to 5 when absent or not a whole number. A crop word, when
                // given, goes to PlaceField as typed; otherwise it is empty.
                int size = args.Length > 1 && int.TryParse(args[1], out var s) ? s : 5;
                // The marker goes 6 m ahead along the player's facing. The farm is searched within
                // 40 m, far wider than the windows' 8 m.
                var marker = hut != null
                    ? DevHelpers.PlaceField(hut, player.transform.position + player.transform.forward * 6f,
                        size, args.Length > 2 ? args[2] : "")
                    : null;
                Construction.BuildCommand.Print(marker != null
                    ? "vc_ui: a field marker of the farm " + hut.Id + " at " + marker.transform.position
                        + ", size " + size
                    : "vc_ui: no Farm within 40 m");
            }
            else if (what == "give" || what == "take")
            {
                // The same helper does both; the flag says whether items go into the chest or come
                // out.
                GiveOrTake(player, what == "give", args);
            }
            else if (what == "forage")
            {
                // What every pickable within 12 m is, and whose it is.
                LogForage(player);
            }
            else if (what == "health")
            {
                // What the colony buildings and the pieces near you hold in health.
                LogHealth(player, args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 40f);
            }
            else if (what == "wallby")
            {
                // A woodwall beside the nearest tree of this prefab (any tree when none is named).
                WallBy(player, args.Length > 1 ? args[1] : "");
            }
            else if (what == "spawn")
            {
                // Place a prefab on the terrain.
                SpawnAt(player, args);
            }
            else if (what == "face")
            {
                // Turn the player toward a world spot: 'vc_ui face X Z'; '~' stands for the
                // player's own coordinate.
                if (args.Length > 2)
                {
                    // Each coordinate goes through Coord, so '~' keeps the player's own value. At
                    // x 100, z 50, 'vc_ui face ~10 ~' looks at (110, 50). With fewer than two
                    // coordinates, nothing happens and nothing is printed.
                    var target = new Vector3(Coord(args[1], player.transform.position.x), 0f,
                        Coord(args[2], player.transform.position.z));
                    // The target is lifted to 0.8 m above the ground at that spot, so the look
                    // aims a little above the terrain rather than into it.
                    target.y = ZoneSystem.instance.GetGroundHeight(target) + 0.8f;
                    DevHelpers.Face(player, target, true);
                    Construction.BuildCommand.Print(string.Format("vc_ui: looking at ({0:0.0}, {1:0.0})",
                        target.x, target.z));
                }
            }
            else if (what == "doorsign")
            {
                // All the door-sign words are handled in DoorSignCommands, each given the full
                // argument list so it can read its own words.
                DoorSignCommands.Place(player, args);
            }
            else if (what == "doorsigns")
            {
                DoorSignCommands.List(player, args);
            }
            else if (what == "doorcam")
            {
                DoorSignCommands.Cam(player, args);
            }
            else if (what == "signrig")
            {
                DoorSignCommands.Rig(player, args);
            }
            else if (what == "signcam")
            {
                DoorSignCommands.RigCam(args);
            }
            else if (what == "signlook")
            {
                DoorSignCommands.Look(player);
            }
            else if (what == "signtext")
            {
                // The nearest sign's text, written into its data. 'vc_ui signtext' clears it.
                var sign = UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None)
                    .Where(s => Vector3.Distance(s.transform.position, player.transform.position) < 10f)
                    .OrderBy(s => Vector3.Distance(s.transform.position, player.transform.position))
                    .FirstOrDefault();
                // The text goes into the sign's ZDO under the game's sign-text key, so it travels
                // with the sign's networked data. All the words after 'signtext' make up the text;
                // with none, an empty string is written.
                var sview = sign != null ? sign.GetComponent<ZNetView>() : null;
                if (sview != null && sview.IsValid())
                {
                    sview.GetZDO().Set(ZDOVars.s_text,
                        args.Length > 1 ? string.Join(" ", args.Skip(1)) : "");
                }
                // The message only says whether a sign was found within 10 m.
                Construction.BuildCommand.Print(sign != null ? "vc_ui: the sign says it"
                    : "vc_ui: no sign within 10 m");
            }
            else if (what == "keep")
            {
                // 'vc_ui keep <hut> <item|food> <amount>': set that building's Keep in stock
                // entry as a press would. 'food' names the Mead Hall's food entry.
                var hall = args.Length > 3 ? Nearest(player, args[1], 8f) : null;
                // hall is null whenever fewer than four words were given, and the || stops there,
                // so args[3] is read only when it exists. The amount is parsed with the invariant
                // culture.
                if (hall == null || !int.TryParse(args[3], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var amount))
                {
                    Construction.BuildCommand.Print("vc_ui: 'vc_ui keep <hut> <item> <amount>' near such a building (within 8 m)");
                }
                else
                {
                    // 'food' becomes the '*food' key for the Mead Hall's food entry; any other
                    // item word goes through as typed.
                    string key = args[2] == "food" ? "*food" : args[2];
                    // SetForTest returns false when the building's list has no room for the entry,
                    // and that is reported as a full list.
                    Construction.BuildCommand.Print(StockTab.SetForTest(hall, key, amount)
                        ? string.Format("vc_ui: the {0} keeps {1} {2} (asked its owner)", hall.TypeId, amount, key)
                        : "vc_ui: the " + hall.TypeId + "'s list is full");
                }
            }
            else if (what == "kitchen")
            {
                // 'vc_ui kitchen <dish> <amount>': set the Mead Hall's Kitchen list as - / +
                // would.
                var hall = args.Length > 2 ? Nearest(player, "meadhall", 8f) : null;
                // The nearest building is taken as a Mead Hall only if it carries a
                // MeadHallModule. With none within 8 m, or too few words, the usage is printed.
                var module = hall?.GetComponent<MeadHallModule>();
                // args[2] is read only when module is non-null, which already required at least
                // three words.
                if (module == null
                    || !int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
                {
                    Construction.BuildCommand.Print("vc_ui: 'vc_ui kitchen <dish> <amount>' near a Mead Hall (within 8 m)");
                }
                else
                {
                    // The dish word goes to RequestSetAmount as typed, and the amount as parsed.
                    module.RequestSetAmount(args[1], amount);
                    Construction.BuildCommand.Print(string.Format("vc_ui: the Mead Hall keeps {0} {1} ready (asked its owner)",
                        amount, args[1]));
                }
            }
            // Turn the game's raven hints on or off for this game, or back as they were.
            else if (what == "ravenhints")
            {
                // No second word means 'on'; any word other than 'off' and 'back' also turns the
                // hints on.
                string how = args.Length > 1 ? args[1].ToLowerInvariant() : "on";
                if (how == "back")
                {
                    // With nothing saved, 'back' leaves the setting as it is, and the printed
                    // state shows it unchanged.
                    if (s_ravenHintsWas.HasValue) Raven.m_tutorialsEnabled = s_ravenHintsWas.Value;
                    s_ravenHintsWas = null;
                }
                else
                {
                    // Only the first change saves the old value. Starting with hints on, 'off'
                    // saves on; a later 'on' leaves the save alone; 'back' restores on and clears
                    // the save.
                    if (!s_ravenHintsWas.HasValue) s_ravenHintsWas = Raven.m_tutorialsEnabled;
                    Raven.m_tutorialsEnabled = how != "off";
                }
                Construction.BuildCommand.Print("vc_ui: the game's raven hints are "
                    + (Raven.m_tutorialsEnabled ? "on" : "off"));
            }
            else if (what == "yours")
            {
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                    return;
                }
                // The second word is passed lowercased to YoursForTest, or empty when absent, and
                // printed with its reply.
                string how = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                Construction.BuildCommand.Print("vc_ui: yours " + how + ": "
                    + Gui.Windows.TownHall.YoursForTest(how));
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "scale")
            {
                // Each open window's scale, as the window itself reads it.
                foreach (var window in OpenWindows())
                    Construction.BuildCommand.Print("vc_ui: " + window.GetType().Name + " "
                        + window.ScaleForTest());
            }
            else if (what == "tab")
            {
                // 'vc_ui tab hut|stock|kitchen|feasts' shows a tab of the open window.
                if (Gui.Windows.Hut.IsOpen)
                {
                    // The hut window is tried first, so with both windows open the tab word goes
                    // to the hut window. The word defaults to 'hut' there and to 'citizens' on the
                    // Town Hall.
                    Gui.Windows.Hut.ShowTabForTest(args.Length > 1 ? args[1] : "hut");
                    Plugin.Instance.StartCoroutine(LogSoon());
                    return;
                }
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                    return;
                }
                Gui.Windows.TownHall.ShowTabForTest(args.Length > 1 ? args[1] : "citizens");
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "choose")
            {
                // Choose a row of the open window's own list, as a press of it would: the
                // first row on a Kitchen tab, or the named settler's row on the People tab.
                if (Gui.Windows.Hut.IsOpen)
                {
                    // KitchenChooseFirstForTest gives back the chosen dish, or an empty string
                    // when there is no row to choose.
                    string chosen = Gui.Windows.Hut.KitchenChooseFirstForTest();
                    Construction.BuildCommand.Print(chosen.Length > 0
                        ? "vc_ui: chose " + chosen + " on the Kitchen tab"
                        : "vc_ui: nothing to choose (open a Mead Hall's Kitchen tab with a row)");
                    Plugin.Instance.StartCoroutine(LogSoon());
                    return;
                }
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                    return;
                }
                // ChooseForTest selects the named settler's row and returns false when the roster
                // has no such name. Only after a successful choice is 'recall' acted on, as an
                // optional third word.
                bool suggested = args.Length > 1 && Gui.Windows.TownHall.ChooseForTest(args[1]);
                if (suggested && args.Length > 2 && args[2] == "recall")
                    Gui.Windows.TownHall.RecallForTest();
                if (!suggested) Construction.BuildCommand.Print("vc_ui: no citizen called '" + (args.Length > 1 ? args[1] : "") + "' in this Town Hall's roster");
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "sendaway")
            {
                // The open camp window's Send away button, pressed twice: the first press
                // asks, the second carries it out. The named settler is chosen first.
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the camp's window first (vc_ui window townhall)");
                    return;
                }
                // The settler is chosen first, so both Send away presses act on that row. An
                // unknown name stops the branch before any press.
                if (args.Length < 2 || !Gui.Windows.TownHall.ChooseForTest(args[1]))
                {
                    Construction.BuildCommand.Print("vc_ui: no citizen called '"
                        + (args.Length > 1 ? args[1] : "") + "' in this camp's roster");
                    return;
                }
                Gui.Windows.TownHall.SendAwayForTest();
                Gui.Windows.TownHall.SendAwayForTest();
                Plugin.Instance.StartCoroutine(LogSoon());
            }
            else if (what == "recall")
            {
                // Send one named settler back to the Town Hall, as the People-tab button does.
                var citizenR = args.Length > 1
                    ? Citizens.Citizen.All.Where(c => c != null && c.CitizenName == args[1])
                        .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault()
                    : null;
                // Settlers are matched by exact, case-sensitive name. Among several with the same
                // name, the one nearest the player is asked.
                if (citizenR == null) { Construction.BuildCommand.Print("vc_ui: no settler called '" + (args.Length > 1 ? args[1] : "") + "'"); return; }
                citizenR.RequestRecall();
                // The distance is taken at the moment of asking, so it shows how far the settler
                // has to come.
                Construction.BuildCommand.Print("vc_ui: asked " + citizenR.CitizenName + " to come back to the Town Hall (from "
                    + Vector3.Distance(citizenR.transform.position, player.transform.position).ToString("0")
                    + " m away from you)");
            }
            else if (what == "recipe")
            {
                // The inputs and size of the named prefabs.
                for (int i = 1; i < args.Length; i++)
                    LogRecipe(args[i]);
            }
            else if (what == "prefabs")
            {
                // Every prefab in the game whose name holds any of the given words (names
                // lower-cased), written to the log.
                var words = args.Skip(1).Select(w => w.ToLowerInvariant()).ToArray();
                // A word matches anywhere in the lowercased name, so 'wall' hits 'woodwall'. With
                // no words, Any is false for every prefab and nothing matches.
                var hits = ZNetScene.instance.m_prefabs
                    .Where(g => g != null && words.Any(w => g.name.ToLowerInvariant().Contains(w)))
                    .Select(g => g.name + (g.GetComponent<Piece>() != null ? " (piece)" : ""))
                    .OrderBy(n => n)
                    .ToList();
                // The full list goes to the log; the console gets only the count.
                Log.Event("vc_ui prefabs [" + string.Join(" ", words) + "]: " + hits.Count
                    + ": " + string.Join(", ", hits));
                Construction.BuildCommand.Print("vc_ui: " + hits.Count + " prefabs (in the log)");
            }
            else if (what == "pieces")
            {
                // Every piece of that prefab within the range (all pieces when none is named).
                LogPieces(player, args.Length > 1 ? args[1] : "", args.Length > 2 && float.TryParse(args[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 6f);
            }
            else if (what == "trees")
            {
                // Every tree, log and stump within range.
                float range = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 15f;
                // Trees, logs and everything destructible within the range are listed on one
                // console line.
                LogTrees(player, range);
            }
            else if (what == "cultivate")
            {
                // Cultivate the ground where the player stands, as the game's own hoe does.
                Construction.BuildCommand.Print(Construction.GroundShaper.Cultivate(player.transform.position)
                    ? "vc_ui: the ground where you stand is cultivated (as with a Cultivator)"
                    : "vc_ui: no Cultivator in the game");
            }
            else if (what == "showme")
            {
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                    return;
                }
                // 'first' is passed when no name is given. A false reply means there was nobody by
                // that name to show.
                if (!Gui.Windows.TownHall.ShowMeForTest(
                        args.Length > 1 ? string.Join(" ", args.Skip(1)) : "first"))
                    Construction.BuildCommand.Print("vc_ui: showme: nobody by that name here to show");
            }
            else if (what == "rowclick")
            {
                // Choose an open window's row, as a click on it would: 'kitchen' or 'feasts'
                // on the Mead Hall's window, otherwise the People tab.
                if (Gui.Windows.Hut.IsOpen)
                {
                    // The hut window is tried first with 'kitchen' as its default; otherwise the
                    // Town Hall's rows are clicked with 'people' as the default.
                    Construction.BuildCommand.Print("vc_ui: " + Gui.Windows.Hut.KitchenRowClickForTest(
                        args.Length > 1 ? args[1] : "kitchen"));
                    return;
                }
                if (!Gui.Windows.TownHall.IsOpen)
                {
                    Construction.BuildCommand.Print("vc_ui: open the Town Hall's window first (vc_ui window townhall)");
                    return;
                }
                Construction.BuildCommand.Print("vc_ui: " + Gui.Windows.TownHall.RowClickForTest(
                    args.Length > 1 ? args[1] : "people"));
            }
            // 'vc_ui select <label>': make the open window's button with those words the
            // Unity UI selection. No press is made.
            else if (what == "select")
            {
                string words = string.Join(" ", args.Skip(1));
                // Only buttons active in the hierarchy are searched. A button matches when the
                // first Text under it starts with the words, ignoring case, so 'sort' matches a
                // button reading 'Sort by name'.
                var button = words.Length == 0 ? null : OpenWindows()
                    .Where(w => w.PanelForTest != null)
                    .SelectMany(w => w.PanelForTest.GetComponentsInChildren<Button>(false))
                    .FirstOrDefault(b =>
                    {
                        var t = b.GetComponentInChildren<Text>();
                        return t != null && t.text.StartsWith(words,
                            StringComparison.OrdinalIgnoreCase);
                    });
                // Without an EventSystem there is nothing to set the selection on, so that case is
                // refused like a missing button.
                if (button == null || EventSystem.current == null)
                {
                    Construction.BuildCommand.Print("vc_ui: no shown button '" + words + "' to select");
                    return;
                }
                // Selection alone fires no click, so the button is chosen as a controller would
                // choose it, but not pressed.
                EventSystem.current.SetSelectedGameObject(button.gameObject);
                // PadCommand.Selected reads back what is selected now, so the print shows whether
                // the choice held.
                Construction.BuildCommand.Print("vc_ui: selected '" + PadCommand.Selected() + "'");
            }
            // Which shown controls each open window's d-pad reaches from the chosen one.
            else if (what == "reach")
            {
                // One entry per open window, separated by semicolons.
                Construction.BuildCommand.Print("vc_ui: reach "
                    + string.Join("; ", OpenWindows().Select(w => w.GetType().Name + " " + w.ReachForTest())));
            }
            else if (what == "chosen")
            {
                // Each open window's chosen control, followed by what the Unity UI selection
                // itself holds, so the two can be compared.
                Construction.BuildCommand.Print("vc_ui: chosen "
                    + string.Join("; ", OpenWindows().Select(w => w.GetType().Name + " " + w.ChosenForTest()))
                    + "; selected '" + PadCommand.Selected() + "'");
            }
            else if (what == "close")
            {
                // Every window.
                foreach (var window in Gui.Windows.All) window.Close();
                // Turn the test controller off and release the Unity UI selection.
                PadCommand.Off();
                // A tooltip held open for a test: let go.
                Gui.UiKit.ReleaseTooltipForTest();
                // The game's inventory is hidden too, since 'vc_ui chest' opens it.
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                // A Hammer put in hand, as 'vc_ui place' does, is unequipped; it stays in the bag.
                var item = player.GetInventory().GetItem("$item_hammer", -1, false);
                if (item != null && player.IsItemEquiped(item)) player.UnequipItem(item, true);
                Construction.BuildCommand.Print("vc_ui: closed");
            }
            else
            {
                // Any word that matches no branch, including an empty one, ends here.
                Construction.BuildCommand.Print("vc_ui: say window, text, replant, chest, hover or close");
            }
        }

        /// <summary>
        /// Put an amount of a named item in, or take it from, the colony chest of the nearest
        /// building of the named type.
        /// </summary>
        private static void GiveOrTake(Player p, bool give, string[] args)
        {
            // The item word is a prefab name looked up in ZNetScene, and the building word is the
            // fourth argument. So 'vc_ui give Wood 20 lumberjack' puts 20 into the nearest
            // Lumberjack's Hut's chest within 12 m, and the amount defaults to 1.
            string item = args.Length > 1 ? args[1] : "";
            int amount = args.Length > 2 && int.TryParse(args[2], out var a) ? a : 1;
            var hut = Nearest(p, args.Length > 3 ? args[3] : null, 12f);
            var chest = hut != null ? hut.GetComponent<Container>() : null;
            var prefab = ZNetScene.instance.GetPrefab(item);
            if (chest == null || prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                Construction.BuildCommand.Print("vc_ui: no colony chest within 12 m, or no item called '" + item + "'");
                return;
            }
            var inventory = chest.GetInventory();
            // The shared name is what RemoveItem and CountItems match by, so the printed count
            // covers every stack of that item in the chest.
            string itemName = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            if (give) inventory.AddItem(prefab, amount);
            else inventory.RemoveItem(itemName, amount);
            // The count is read after the change, so a chest too full to take all of them, or
            // holding fewer than asked to take, shows in the printed number.
            Construction.BuildCommand.Print("vc_ui: the " + hut.TypeId + "'s chest now holds "
                + inventory.CountItems(itemName) + " " + item);
        }

        /// <summary>
        /// Everything pickable within 12 m, and the forager who marked that ground when there is one.
        /// </summary>
        private static void LogForage(Player p)
        {
            // The ground under the player is reported first; then every loaded pickable within 12
            // m gets one line.
            var here = p.transform.position;
            // The nearest Forager's Hut and all marked work areas are found once and shared by
            // every line below.
            var forager = AreaTools.NearestHut("forager", here);
            var marks = Colony.AreaPost.Areas();
            var cultivated = Heightmap.FindHeightmap(here);
            Construction.BuildCommand.Print("vc_ui: the ground where you stand is "
                + (cultivated != null && cultivated.IsCultivated(here) ? "cultivated" : "not cultivated"));
            foreach (var pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pickable == null || Vector3.Distance(pickable.transform.position, here) > 12f)
                    continue;
                var at = pickable.transform.position;
                var height = Heightmap.FindHeightmap(at);
                var placed = pickable.GetComponent<Piece>();
                // IsHis gets an empty set, the nearest hut and the areas, and its answer is
                // printed as it comes. 'Grows back' means a respawn time above zero, and 'placed
                // by a player' means the piece has a non-zero creator.
                Construction.BuildCommand.Print("vc_ui: " + Utils.GetPrefabName(pickable.gameObject)
                    + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + "): the forager's "
                    + Jobs.ForagerJob.IsHis(pickable, new HashSet<string>(), forager, marks) + " (on the list, ticked or not; "
                    + (forager != null ? forager.Id + "'s, " + Utils.DistanceXZ(at,
                        forager.transform.position).ToString("0") + " m away" : "no Forager's Hut")
                    + ", its ground " + Core.AreaGround.Whose(Construction.CoreVectors.V(at), marks, null, null) + ") "
                    + "(grows back " + (pickable.m_respawnTimeMinutes > 0f)
                    + ", ready " + pickable.CanBePicked()
                    + ", on cultivated ground " + (height != null && height.IsCultivated(at))
                    + ", placed by a player " + (placed != null && placed.GetCreator() != 0L) + ")");
            }
        }

        /// <summary>
        /// Prints the health of each colony building within the range, then how many pieces in the
        /// range are damaged.
        /// </summary>
        private static void LogHealth(Player p, float range)
        {
            var here = p.transform.position;
            foreach (var hut in ColonyBuilding.All.Where(b => b != null && b.IsValid && Vector3.Distance(b.transform.position, here) <= range))
            {
                var wear = hut.GetComponent<WearNTear>();
                // A building without WearNTear prints -1, so it stands out from a real 0 %.
                Construction.BuildCommand.Print("vc_ui: " + hut.TypeId + " chest health "
                    + (wear != null ? wear.GetHealthPercentage() * 100f : -1f).ToString("0") + " %");
            }
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(here, range, pieces);
            // A piece counts as damaged below 99.9 % health, which keeps full pieces out whose
            // ratio sits a hair under 1. At most 12 damaged pieces are named.
            var damaged = pieces.Select(x => x != null ? x.GetComponent<WearNTear>() : null)
                .Where(w => w != null && w.GetHealthPercentage() < 0.999f).ToList();
            Construction.BuildCommand.Print("vc_ui: " + damaged.Count + " of " + pieces.Count + " pieces within " + range.ToString("0")
                + " m are damaged" + (damaged.Count > 0 ? ": " + string.Join(", ",
                    damaged.Take(12).Select(w => Utils.GetPrefabName(w.gameObject) + " "
                        + (w.GetHealthPercentage() * 100f).ToString("0") + " %")) : ""));
        }

        /// <summary>
        /// A woodwall placed a little way beside the nearest tree of the named prefab.
        /// </summary>
        private static void WallBy(Player p, string treePrefab)
        {
            var here = p.transform.position;
            var trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None);
            // An empty prefab name takes any tree; otherwise the prefab name must match exactly.
            var tree = trees.Where(t => t != null && (treePrefab.Length == 0
                || Utils.GetPrefabName(t.gameObject) == treePrefab))
                .OrderBy(t => Vector3.Distance(t.transform.position, here)).Select(t => t.gameObject).FirstOrDefault();
            var wall = ZNetScene.instance.GetPrefab("woodwall");
            if (tree == null || wall == null) { Construction.BuildCommand.Print("vc_ui: no such tree loaded"); return; }
            // a little way out from its trunk, toward the player and on the ground
            var outward = here - tree.transform.position;
            // Flattened, so the wall stands upright beside the trunk rather than tilting toward
            // the player's height.
            outward.y = 0f;
            // Standing within 0.1 m of the trunk (a squared length of 0.01) gives no usable
            // direction, so world forward is used instead.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            // For example, a player 5 m east of the trunk puts the wall 1.3 m east of it.
            var spot = tree.transform.position + outward * 1.3f;
            // The wall's origin goes 1 m above the ground at that spot.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 1f;
            // LookRotation faces the wall along the line from the trunk toward the player. The
            // object is instantiated directly, with no placement checks.
            UnityEngine.Object.Instantiate(wall, spot, Quaternion.LookRotation(outward));
            Construction.BuildCommand.Print("vc_ui: a woodwall stands 1.3 m from the " + Utils.GetPrefabName(tree)
                + " at (" + tree.transform.position.x.ToString("0.0") + ", "
                + tree.transform.position.z.ToString("0.0") + ")");
        }

        /// <summary>
        /// 'vc_ui spawn <prefab> [x z [yaw [yoffset]]]': a prefab stands at the given spot,
        /// else where the player stands, on the terrain.
        /// </summary>
        private static void SpawnAt(Player p, string[] args)
        {
            // The prefab word is looked up in ZNetScene; nothing is made when it names no prefab.
            var prefab = args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
            var inFront = p.transform.position;
            float x = inFront.x, z = inFront.z;
            // Coordinates are used only when both x and z are given; with a lone x, the player's
            // own spot is used.
            if (args.Length > 3)
            {
                x = Coord(args[2], inFront.x);
                z = Coord(args[3], inFront.z);
            }
            if (prefab == null) { Construction.BuildCommand.Print("vc_ui: no prefab called '" + (args.Length > 1 ? args[1] : "") + "'"); return; }
            // Yaw is degrees about the vertical axis, and the height offset is metres above the
            // ground. Both are parsed with the invariant culture.
            float yaw = args.Length > 4 ? float.Parse(args[4], CultureInfo.InvariantCulture) : 0f;
            float above = args.Length > 5 ? float.Parse(args[5], CultureInfo.InvariantCulture) : 0f;
            var spot = new Vector3(x, 0f, z);
            // At a player standing at (100, 50), 'vc_ui spawn <prefab> ~2 ~0 90 0.5' stands the
            // prefab at (102, 50), turned 90°, half a metre above the terrain.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + above;
            var made = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, yaw, 0f));
            // The new object goes to DevHelpers.Planted right after it is made.
            DevHelpers.Planted(made);
            Construction.BuildCommand.Print($"vc_ui: a {args[1]} stands at ({spot.x:0.0}, {spot.y:0.0}, {spot.z:0.0})");
        }

        /// <summary>
        /// A coordinate word: a number, or '~' for the player's own value plus the number after
        /// it. Culture-invariant.
        /// </summary>
        private static float Coord(string word, float mine) =>
            word.StartsWith("~") ? mine + (word.Length > 1
                ? float.Parse(word.Substring(1), CultureInfo.InvariantCulture) : 0f) :
            float.Parse(word, CultureInfo.InvariantCulture);

        /// <summary>
        /// The trees, logs and stumps within the range, with the prefab names.
        /// </summary>
        private static void LogTrees(Player p, float range)
        {
            var pos = p.transform.position;
            var found = new List<string>();
            // Standing trees, fallen logs and every Destructible are searched separately, each
            // within the range, and every line carries the minimum tool tier.
            foreach (var tree in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                if (tree != null && Vector3.Distance(tree.transform.position, pos) <= range)
                    found.Add($"{Utils.GetPrefabName(tree.gameObject)} ({tree.transform.position.x:0.0}, "
                        + $"{tree.transform.position.z:0.0}) tier {tree.m_minToolTier}");
            }
            foreach (var log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            {
                if (log != null && Vector3.Distance(log.transform.position, pos) <= range)
                    found.Add($"{Utils.GetPrefabName(log.gameObject)} (log) ({log.transform.position.x:0.0}, "
                        + $"{log.transform.position.z:0.0}) tier {log.m_minToolTier}");
            }
            // Destructible covers every breakable object in range, so stumps are listed along with
            // anything else of that kind, each with its destructible type.
            foreach (var stump in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (stump != null && Vector3.Distance(stump.transform.position, pos) <= range)
                    found.Add($"{Utils.GetPrefabName(stump.gameObject)} ({stump.GetDestructibleType()}) "
                        + $"({stump.transform.position.x:0.0}, {stump.transform.position.z:0.0}) tier "
                        + $"{stump.m_minToolTier}");
            }
            Construction.BuildCommand.Print($"vc_ui: {found.Count} trees, logs and stumps "
                + $"within {range:0} m: {string.Join(", ", found)}");
        }

        /// <summary>
        /// A delegate into the Minimap's private m_pins list, made once with the class and called
        /// on each read.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// The named pins on the minimap, with where they stand.
        /// </summary>
        private static void LogPins()
        {
            if (Minimap.instance == null) return;
            // Only pins with a name are listed. Positions are rounded to whole metres, and height
            // is left out.
            var pins = s_pins(Minimap.instance)
                .Where(pin => !string.IsNullOrEmpty(pin.m_name))
                .Select(pin => string.Format("{0} ({1:0}, {2:0})", pin.m_name, pin.m_pos.x, pin.m_pos.z))
                .ToList();
            Construction.BuildCommand.Print(string.Format("vc_ui: {0} named map pins: {1}",
                pins.Count, string.Join(", ", pins)));
        }

        /// <summary>
        /// A named building piece's inputs, crafting station and size.
        /// </summary>
        private static void LogRecipe(string prefabName)
        {
            var go = ZNetScene.instance.GetPrefab(prefabName);
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null) { Construction.BuildCommand.Print("vc_ui: no building piece called '" + prefabName + "'"); return; }
            // Each input prints as its amount and item prefab name, or '?' when the resource has
            // no item.
            string inputs = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {(r.m_resItem != null ? r.m_resItem.name : "?")}"));
            // The size is taken from PieceShape's extents: x by y by z, plus the centre's height.
            var bounds = Construction.PieceShape.Of(go).Extents;
            Construction.BuildCommand.Print("vc_ui: " + prefabName + " ('" + Localization.instance.Localize(piece.m_name) + "'): "
                + inputs + "; made at " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "nothing") + "; "
                + $"size {bounds.size.x:0.00} x {bounds.size.y:0.00} x {bounds.size.z:0.00}, centre {bounds.center.y:0.00} up");
        }

        /// <summary>
        /// Each plant the Cultivator places: its seed, what it grows into, how long it takes
        /// and where it grows, written to the log.
        /// </summary>
        private static void LogCrops()
        {
            // The Cultivator's own piece table lists what it plants, so its pieces are the crops.
            var hoe = ObjectDB.instance.GetItemPrefab("Cultivator");
            var table = hoe != null ? hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { Construction.BuildCommand.Print("vc_ui: no Cultivator"); return; }
            int written = 0;
            foreach (var go in table.m_pieces)
            {
                if (go == null) continue;
                var plant = go.GetComponent<Plant>();
                var piece = go.GetComponent<Piece>();
                // Only entries that are both a Piece and a Plant are written; anything else in the
                // table is skipped.
                if (plant == null || piece == null) continue;
                string inputs = string.Join("+", piece.m_resources.Where(r => r.m_resItem != null)
                    .Select(r => $"{r.m_amount} {r.m_resItem.name}"));
                // A null grown-prefab array counts as empty. Each grown form prints its yield when
                // it is a Pickable, 'a tree' when it is a TreeBase, or else just its name.
                string grows = string.Join("/", (plant.m_grownPrefabs ?? new GameObject[0]).Where(g => g != null).Select(g =>
                {
                    var pickable = g.GetComponent<Pickable>();
                    if (pickable != null)
                        return $"{g.name} gives {pickable.m_amount} "
                            + $"{(pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "-")} "
                            + $"(grows back {pickable.m_respawnTimeMinutes:0} min)";
                    return g.GetComponent<TreeBase>() != null ? g.name + " (a tree)" : g.name;
                }));
                // Formatted with the invariant culture so the numbers read the same on any system;
                // the biome goes out as its number.
                Log.Event(string.Format(CultureInfo.InvariantCulture,
                    "vc_ui crop {0} ({1}): seed {2}; grows into {3}; {4:0}-{5:0} s; room {6:0.0} m; "
                    + "cultivated ground {7}; biomes {8}; heat {9}, cold {10}",
                    go.name, Localization.instance.Localize(piece.m_name), inputs, grows,
                    plant.m_growTime, plant.m_growTimeMax, plant.m_growRadius, plant.m_needCultivatedGround,
                    (int)plant.m_biome, plant.m_tolerateHeat, plant.m_tolerateCold));
                written++;
            }
            Construction.BuildCommand.Print($"vc_ui: {written} plants written to the log");
        }

        /// <summary>
        /// Every pickable in the game's prefabs: what it gives, whether it grows back, and the
        /// biomes where it grows wild, written to the log.
        /// </summary>
        private static void LogPickables()
        {
            var lines = new List<string>();
            // Every prefab in the scene's list is checked, not only those loaded in the world.
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                var p = go != null ? go.GetComponent<Pickable>() : null;
                if (p == null) continue;
                var item = p.m_itemPrefab != null ? p.m_itemPrefab.GetComponent<ItemDrop>() : null;
                int biomes = 0, wild = 0;
                // Each enabled vegetation entry that places this prefab adds its biome bits and
                // counts once. Two entries in two different biomes give both biomes' bits and 2
                // entries.
                foreach (var veg in ZoneSystem.instance.m_vegetation)
                {
                    if (veg == null || !veg.m_enable || veg.m_prefab != go) continue;
                    biomes |= (int)veg.m_biome;
                    wild++;
                }
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} x{2}, grows back {3:0} min, {4}, food {5:0}, wild in biomes {6} ({7} entries), piece {8}",
                    go.name, p.m_itemPrefab != null ? p.m_itemPrefab.name : "-", p.m_amount, p.m_respawnTimeMinutes,
                    item != null ? item.m_itemData.m_shared.m_itemType.ToString() : "-",
                    item != null ? item.m_itemData.m_shared.m_food : 0f, biomes, wild,
                    go.GetComponent<Piece>() != null));
            }
            // Lines begin with the prefab name, so sorting them orders the log by prefab.
            foreach (var l in lines.OrderBy(l => l)) Log.Info("vc_ui pickable " + l);
            Construction.BuildCommand.Print($"vc_ui: {lines.Count} pickables written to the log");
        }

        /// <summary>
        /// Each piece in the radius (all, or those of the named prefab) with where it stands,
        /// what it is and its components.
        /// </summary>
        private static void LogPieces(Player p, string prefab, float range)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, range, pieces);
            // '' and 'all' both mean every piece; otherwise the prefab name must match exactly.
            var lines = pieces.Where(x => x != null && (prefab == "" || prefab == "all"
                || Utils.GetPrefabName(x.gameObject) == prefab))
                .Select(x => $"{Utils.GetPrefabName(x.gameObject)} ({x.transform.position.x:0.0}, "
                    + $"{x.transform.position.y:0.0}, {x.transform.position.z:0.0}) "
                    + $"turned {x.transform.rotation.eulerAngles.y:0}, "
                    + $"site '{Construction.PiecePlacer.SiteOf(x.gameObject)}'"
                    + (x.GetComponent<WearNTear>() != null ? ", wears" : "")
                    + (Construction.PiecePlacer.IsWildVegetation(x) ? ", wild vegetation" : "")
                    + (x.GetComponent<ItemDrop>() != null ? ", an item" : "")
                    + (x.GetComponent<ItemDrop>()?.IsPiece() ?? false ? " placed as a piece" : "")
                    + (Construction.PiecePlacer.IsLooseItem(x) ? ", loose" : "")
                    + (x.IsPlacedByPlayer() ? ", placed by a player" : "")
                    + ", parts: " + string.Join("/", x.GetComponents<Component>().Select(c => c.GetType().Name)))
                .ToList();
            Construction.BuildCommand.Print("vc_ui: " + lines.Count + " pieces within " + range.ToString("0")
                + " m: " + string.Join("; ", lines));
        }

        /// <summary>
        /// The settlers with a job within the range, with their status.
        /// </summary>
        private static void LogWorkers(Player p, float range)
        {
            var pos = p.transform.position;
            // Settlers with no job are left out; a null status prints as empty.
            foreach (var c in Citizens.Citizen.All.Where(c => c != null && !string.IsNullOrEmpty(c.Record.Job)
                && Vector3.Distance(c.transform.position, pos) <= range))
                Construction.BuildCommand.Print("vc_ui: worker " + c.CitizenName + " "
                    + c.Record.Job + " " + Localization.instance.Localize(c.Status ?? ""));
        }

        /// <summary>
        /// Every settler within the range whose status is the night or the shelter, where each is:
        /// whether it is inside its refuge's footprint and whether a wall stands between it and the
        /// chest.
        /// </summary>
        private static void LogSleepers(Player p, float range)
        {
            var pos = p.transform.position;
            int count = 0, outside = 0;
            foreach (var c in Citizens.Citizen.All.Where(c => c != null
                && Vector3.Distance(c.transform.position, pos) <= range))
            {
                // Only settlers whose status is a night status or sheltering are looked at; the
                // rest are skipped without a line.
                if (!Core.IndoorRules.IsNightStatus(c.Status) && c.Status != "$vc_status_sheltering") continue;
                var ai = c.GetComponent<AI.CitizenAI>();
                // The refuge is the colony building whose id the settler's AI holds; without an
                // AI, there is no refuge.
                var refuge = ai != null ? (Buildings.ColonyBuilding.FindById(ai.RefugeIdForTest)) : null;
                var site = refuge != null ? refuge.GetComponent<Construction.ConstructionModule>() : null;
                // Within means the settler's position lies inside the refuge's construction
                // footprint.
                bool within = site != null && site.SiteFootprint.Contains(
                    Construction.CoreVectors.V(c.transform.position));
                bool walled = ai != null && refuge != null && ai.WallBetweenForTest(ai.RefugeChestForTest);
                // Inside needs both conditions. A settler within the footprint but with a wall
                // between it and the refuge's chest counts as NOT inside, as does one outside the
                // footprint.
                bool indoors = within && !walled;
                if (!indoors) outside++;
                count++;
                // The refuge is named by its type and the first eight characters of its id. The
                // distance to the chest is -1 with no refuge.
                Construction.BuildCommand.Print("vc_ui: " + c.CitizenName + " " + Localization.instance.Localize(c.Status) + " in the "
                    + (refuge != null ? refuge.TypeId + " " + refuge.Id.Substring(0, 8) : "(no hut)")
                    + ": " + (indoors ? "inside" : "NOT inside") + " (within its walls " + within + ", a wall between them and the chest " + walled
                    + ", " + (refuge != null ? Utils.DistanceXZ(c.transform.position,
                        ai.RefugeChestForTest) : -1f).ToString("0.0") + " m from the chest"
                    + "), in bed " + (ai != null && ai.LyingForTest));
            }
            // The total counts every night or sheltering settler in range, and 'not inside' counts
            // those that failed either condition.
            Construction.BuildCommand.Print("vc_ui: " + count + " settlers indoors within " + range.ToString("0")
                + " m, " + outside + " of them not inside");
        }

        /// <summary>
        /// Who is not at work the moment "vc_ui idle" is read, why, and for how long.
        /// </summary>
        private static void LogIdle()
        {
            // IdleWatch.Look is called before anything is read from it below.
            Gui.IdleWatch.Look();
            var lines = new List<string>();
            // Every camp's roster.
            foreach (var hallB in Buildings.ColonyBuilding.TownHalls())
            {
                var hall = hallB.GetComponent<Buildings.TownHallModule>();
                if (hall == null) continue;
                foreach (var entry in hall.Roster.Entries)
                {
                    var held = Gui.IdleWatch.Listed(entry.CitizenId);
                    // A roster entry marked missing counts as Stuck whatever its status; otherwise
                    // the reason comes from the status IdleWatch holds for it.
                    var now = entry.IsMissing ? Core.IdleReason.Stuck
                        : Core.IdleReasons.Of(Gui.IdleWatch.StatusOf(entry.CitizenId));
                    // A settler idle now but not yet listed prints as 'holding', with the seconds
                    // so far. A listed one prints its held reason, the seconds, and the localized
                    // status line. The two conditions exclude each other, so each settler gives at
                    // most one line.
                    if (held == Core.IdleReason.None && now != Core.IdleReason.None)
                        lines.Add(entry.Name + ": " + now + " holding "
                            + Mathf.RoundToInt((float)Gui.IdleWatch.HeldFor(entry.CitizenId)) + " s");
                    if (held != Core.IdleReason.None)
                        lines.Add(entry.Name + ": " + held + " "
                            + Mathf.RoundToInt((float)Gui.IdleWatch.HeldFor(entry.CitizenId)) + " s"
                            + " (" + Localization.instance.Localize(Core.IdleReasons.Line(Gui.IdleWatch.StatusOf(entry.CitizenId))) + ")");
                }
            }
            Construction.BuildCommand.Print("vc_ui: not working: " + (lines.Count > 0 ? string.Join("; ", lines) : "none"));
        }

        /// <summary>
        /// Put a Hammer in hand (adding one when the bag has none) and choose the named
        /// building's piece on it.
        /// </summary>
        private static void PlaceMode(Player p, string word)
        {
            var type = DevHelpers.TypeByWord(word);
            var prefab = type != null ? ZNetScene.instance.GetPrefab(type.PrefabName) : null;
            var hammer = ZNetScene.instance.GetPrefab("Hammer");
            if (prefab == null || hammer == null)
            {
                Construction.BuildCommand.Print("vc_ui: no building called '" + word + "'");
                return;
            }
            var inventory = p.GetInventory();
            var item = inventory.GetItem("$item_hammer", -1, false);
            // A Hammer is added only when the bag has none, and is then looked up again by its
            // shared name, because AddItem returns only whether it fit.
            if (item == null && inventory.AddItem(hammer, 1)) item = inventory.GetItem("$item_hammer", -1, false);
            if (item == null) { Construction.BuildCommand.Print("vc_ui: no room for a hammer"); return; }
            // Equipped only if not already in hand, since equipping again could toggle it off.
            if (!p.IsItemEquiped(item)) p.EquipItem(item);
            // SetSelectedPiece reports whether the piece could be chosen from the hammer's list.
            bool chosen = p.SetSelectedPiece(prefab.GetComponent<Piece>());
            Construction.BuildCommand.Print("vc_ui: hammer in hand, " + type.Id + " "
                + (chosen ? "chosen" : "not in the hammer's list (no Town Hall near, or not known yet)"));
        }

        /// <summary>
        /// The nearest valid colony building of the named type (any type when none is named)
        /// within the range.
        /// </summary>
        private static VikingColonies.Buildings.ColonyBuilding Nearest
            (Player p, string word, float range)
        {
            // An empty word searches all building types.
            var type = string.IsNullOrEmpty(word) ? null : DevHelpers.TypeByWord(word);
            // A word that names no type finds nothing.
            if (!string.IsNullOrEmpty(word) && type == null) return null;
            var here = p.transform.position;
            // Filtered to valid buildings of the type within range, then sorted by distance, so
            // the first is the nearest; null when none qualify.
            return VikingColonies.Buildings.ColonyBuilding.All
                .Where(b => b != null && b.IsValid && (type == null || b.TypeId == type.Id)
                    && Vector3.Distance(b.transform.position, here) <= range)
                .OrderBy(b => Vector3.Distance(b.transform.position, here)).FirstOrDefault();
        }

        // 'vc_ui feedback': the Town Hall's Feedback button; 'discord|github': that button in
        // the open Feedback window; 'arm|due': arm the feedback ask; 'state': log it.
        private static void Feedback(string what)
        {
            // The button presses break out to the last line, which reports whether the Feedback
            // window is open after the press. The other words print their own line and return.
            switch (what)
            {
                case "":
                    if (!Gui.Windows.TownHall.IsOpen)
                    {
                        Construction.BuildCommand.Print("vc_ui: open the Town Hall window first (vc_ui window townhall)");
                        return;
                    }
                    Gui.Windows.TownHall.PressFeedback();
                    Plugin.Instance.StartCoroutine(LogSoon());
                    return;
                case "discord":
                case "github":
                    if (!Gui.Windows.Feedback.IsOpen)
                    {
                        Construction.BuildCommand.Print("vc_ui: no Feedback window is open (vc_ui feedback, or vc_ui feedback due)");
                        return;
                    }
                    // true for Discord and false for GitHub, with a second argument of true.
                    Gui.Windows.Feedback.Press(what == "discord", true);
                    break;
                // arm the ask; 'due' also makes it due now
                case "arm":
                case "due":
                    // 'due' passes true, so the ask is both armed and made due now; 'arm' only
                    // arms it.
                    Gui.FeedbackAsker.ArmForTest(what == "due");
                    Construction.BuildCommand.Print("vc_ui: feedback " + what +
                        ": " + Gui.FeedbackAsker.StateForTest());
                    return;
                // the ask's state and whether its window is open
                case "state":
                    Construction.BuildCommand.Print("vc_ui: feedback " + Gui.FeedbackAsker.StateForTest()
                        + "; window " + (!Gui.Windows.Feedback.IsOpen ? "closed"
                            : Gui.Windows.Feedback.Asking ? "open as the ask" : "open"));
                    return;
                default:
                    Construction.BuildCommand.Print("vc_ui: feedback [discord|github|arm|due|state]");
                    return;
            }
            Construction.BuildCommand.Print("vc_ui: pressed " + what + "; the window is "
                + (Gui.Windows.Feedback.IsOpen ? "open" : "closed"));
        }

        /// <summary>
        /// Walks the player to the building when needed, then opens the matching window, then logs
        /// the windows one real second later.
        /// </summary>
        private static IEnumerator OpenWithin(Player p, VikingColonies.Buildings.ColonyBuilding building)
        {
            // Walk next to the building first.
            var middle = building.transform.position;
            var from = p.transform.position - middle;
            from.y = 0f;
            // Only a flat distance over 7 m sends the player walking, to a spot 6 m from the
            // middle on the player's own side. A player standing 20 m east walks to 6 m east,
            // facing the middle.
            if (from.magnitude > 7f)
            {
                GotoCommand.Go(p, middle + from.normalized * 6f, middle);
                // The loop checks every quarter second of real time until the player is within 7.5
                // m or 10 s have passed. The slack over the 6 m goal lets an inexact stop still
                // count, and the time limit ends a walk that never arrives.
                for (float t = 0f; p != null && Vector3.Distance(p.transform.position, middle) > 7.5f && t < 10f; t += 0.25f)
                    yield return new WaitForSecondsRealtime(0.25f);
            }
            // The player or the building may be gone after the walk; then nothing opens.
            if (p == null || building == null) yield break;
            if (building.IsTownHall) Gui.Windows.TownHall.Open(building);
            else Gui.Windows.Hut.Open(building);
            // LogSoon runs inside this same coroutine, so the log comes one second after the
            // window opens.
            yield return LogSoon();
        }

        /// <summary>
        /// Three frames after 'vc_ui outline', log where the work area outline was drawn:
        /// what it outlines, how many marks, and its corners.
        /// </summary>
        private static IEnumerator OutlineSoon()
        {
            // Waits three frames so the outline has been drawn with the new target before its last
            // drawn values are read.
            for (int f = 0; f < 3; f++) yield return null;
            Log.Event("vc_ui: outline: " + VikingColonies.Visuals.FieldOutline.LastAreaWhat + ", "
                + VikingColonies.Visuals.FieldOutline.LastAreaMarks + " marks, corners "
                + string.Join(" ", VikingColonies.Visuals.FieldOutline.LastAreaCorners.Select(
                    c => $"({c.x:0.0}, {c.z:0.0})")));
        }

        /// <summary>
        /// Two frames after the work area window opens, log its text.
        /// </summary>
        private static IEnumerator AreaWindowSoon()
        {
            // Two frames let the area window build its contents before its text is read.
            yield return null;
            yield return null;
            Log.Event("vc_ui: area window: " + VikingColonies.Gui.Windows.Area.TextForTest());
        }

        private static IEnumerator LogSoon()
        {
            // Real time, so the wait still ends if the game's time scale is zero.
            yield return new WaitForSecondsRealtime(1f);
            LogWindows();
        }

        /// <summary>
        /// Open windows in Gui.Windows.All's order. The query is lazy, so each use reads IsOpen
        /// afresh.
        /// </summary>
        private static IEnumerable<WindowBase> OpenWindows() => Gui.Windows.All.Where(w => w.IsOpen);

        private static void LogWindows()
        {
            int open = 0;
            foreach (var window in OpenWindows())
            {
                open++;
                Construction.BuildCommand.Print("vc_ui: " + window.GetType().Name + " shows: " + window.TextForTest());
            }
            // Printed only when no window was open to log.
            if (open == 0) Construction.BuildCommand.Print("vc_ui: no colony window is open");
        }

        /// <summary>
        /// What the hover says about each colony thing within the range: a settler,
        /// or a cairn.
        /// </summary>
        private static void LogHovers(Player p, float range)
        {
            var here = p.transform.position;
            int logged = 0;
            foreach (var citizen in Citizens.Citizen.All.Where(c => c != null
                && Vector3.Distance(c.transform.position, here) <= range))
            {
                // A settler without a Character prints an empty hover.
                string hover = citizen.GetComponent<Character>()?.GetHoverText() ?? "";
                Construction.BuildCommand.Print("vc_ui: hover " + citizen.CitizenName + ": " + hover.Replace("\n", " / "));
                logged++;
            }
            foreach (var cairn in UnityEngine.Object.FindObjectsByType<Citizens.SettlerCairn>(
                FindObjectsSortMode.None).Where(k => k != null
                && Vector3.Distance(k.transform.position, here) <= range))
            {
                var hoverable = cairn.GetComponent<Hoverable>();
                // A cairn without a Hoverable prints '?'.
                Construction.BuildCommand.Print("vc_ui: hover cairn: " + (hoverable?.GetHoverText().Replace("\n", " / ") ?? "?"));
                logged++;
            }
            // When nothing was logged at all, one line says nobody and no cairn were in range.
            if (logged == 0)
                Construction.BuildCommand.Print("vc_ui: nobody and no cairn within "
                    + range.ToString("0") + " m");
        }

        private static IEnumerator BubbleBehindWall()
        {
            // Wait up to 45 s for a line of talk shown whole: the last speaker's, else the
            // nearest one.
            Citizens.Citizen who = null;
            Camera camera = null;
            // Checks every 0.25 s of game time for up to 45 s. The last speaker is preferred when
            // its line shows whole; otherwise the nearest whole line is used, and a camera is
            // needed as well.
            for (float waited = 0f; waited <= 45f; waited += 0.25f)
            {
                camera = Utils.GetMainCamera();
                var last = Gui.SettlerWords.LastSpeaker;
                who = last != null && Gui.SpeechBubbles.TalkShownWhole(last) ? last : Gui.SpeechBubbles.NearestTalkShownWhole();
                if (who != null && camera != null) break;
                yield return new WaitForSeconds(0.25f);
            }
            // On giving up, prints what the last speaker's bubble was doing and why, plus what is
            // drawn, to show why no whole line was found.
            if (who == null || camera == null)
            {
                var said = Gui.SettlerWords.LastSpeaker;
                Construction.BuildCommand.Print("vc_ui: bubblewall: no line of talk showing whole now ("
                    + (said != null ? said.CitizenName + " " + Gui.SpeechBubbles.StateOf(said)
                        + ", the words: '" + Gui.SettlerWords.WhyFor(said) + "'" : "nobody spoke")
                    + "; drawn: " + Gui.SpeechBubbles.DescribeNow + ")");
                yield break;
            }
            // The head is taken as 1.7 m above the settler's position.
            var head = who.transform.position + Vector3.up * 1.7f;
            var towardCamera = (camera.transform.position - head).normalized;
            // A board, square to the line between the head and the camera.
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            board.name = "vc_bubblewall_board";
            // Put on the game's 'piece' layer, the same layer as built pieces.
            board.layer = LayerMask.NameToLayer("piece");
            // The 3 m by 3 m board stands 1.2 m from the head toward the camera, facing along that
            // line.
            board.transform.position = head + towardCamera * 1.2f;
            board.transform.rotation = Quaternion.LookRotation(towardCamera);
            board.transform.localScale = new Vector3(3f, 3f, 0.2f);
            float put = Time.time;
            // The first reading comes 0.5 s after the board is put up.
            yield return new WaitForSeconds(0.5f);
            bool blocked = Gui.SpeechBubbles.BehindWall(Utils.GetMainCamera(), who);
            string early = Gui.SpeechBubbles.StateOf(who);
            yield return new WaitForSeconds(1.5f);
            // BehindWall is checked again at 2 s; blocked stays true only if both readings found
            // the board between the head and the camera.
            blocked &= Gui.SpeechBubbles.BehindWall(Utils.GetMainCamera(), who);
            string late = Gui.SpeechBubbles.StateOf(who);
            // The elapsed game time is printed with the late state, so a slow frame shows in the
            // result.
            float after = Time.time - put;
            // The board is destroyed before the verdict, so it never outlives the test.
            UnityEngine.Object.Destroy(board);
            bool wasThere = early == "whole" || early == "sign";
            bool gone = late == "behind a wall";
            // When the board was not found between at both readings, the verdict is UNSURE. A line
            // gone to 'none' by the late read is also UNSURE. A line that was 'whole' or 'sign' at
            // 0.5 s and 'behind a wall' at 2 s is PASS; anything else, such as still 'whole' at 2
            // s, is FAIL.
            string verdict = !blocked ? "UNSURE (the board wasn't between all along)"
                : late == "none" ? "UNSURE (the line ended first)"
                : wasThere && gone ? "PASS" : "FAIL";
            Construction.BuildCommand.Print($"vc_ui: bubblewall {verdict}: {who.CitizenName}'s line behind a board: at 0.5 s "
                + $"{early}, at {after:0.0} s {late}");
        }
    }
}
