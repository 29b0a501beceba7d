/*
 * Builds and updates the town hall's panel for a host window: the hall level and its perks, what
 * the next level needs and gives, the placed trophies, the building-camp line, and the raise and
 * start-camp buttons. The building comes from a delegate read on each Refresh and each click, so
 * the tab follows whatever building the host shows now. Build must run before Refresh, since
 * Refresh writes into the labels Build creates; Reset and ShowMessage work on an unbuilt tab.
 * Raising and starting a camp only send requests to the hall or construction module, and the next
 * Refresh shows the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>The hall's panel, shared by the building panel and
    /// the map's hall dialog: the level, what the hall gives, the
    /// trophies and the raising. The host decides when it shows.</summary>
    internal sealed class HallTab
    {
        /// <summary>
        /// Called anew each time and never cached, so a host can switch buildings without building
        /// the tab again.
        /// </summary>
        private readonly Func<ColonyBuilding> _building;
        private Text _header;
        private Text _perks;
        private Text _needs;
        private Text _gives;
        private Text _trophies;
        private Text _camp;
        private Text _message;
        private Button _raise;
        private Button _startCamp;
        private readonly List<GameObject> _controls =
            new List<GameObject>();

        public HallTab(Func<ColonyBuilding> building)
        {
            _building = building;
        }

        /// <summary>Everything this tab drew, for the host to level.</summary>
        public IReadOnlyList<GameObject> Controls =>
            _controls;

        /// <summary>Draws the tab into <paramref name="root"/>. The
        /// coordinates are for a panel whose middle is at zero,
        /// going up; <paramref name="top"/> moves a whole panel up.</summary>
        public void Build(Transform root, float width, float top = 0f)
        {
            // Clearing first keeps Controls to the objects made by the latest Build.
            _controls.Clear();
            // Every y is shifted by top. The text rows run down from -105 to -512, and the buttons
            // sit at positive y.
            _header = UiKit.Label(root, "", -105f + top,
                width - 60f, 28f, 20);
            _perks = UiKit.Label(root, "", -137f + top,
                width - 60f, 28f);
            _needs = UiKit.Label(root, "", -180f + top,
                width - 60f, 170f);
            // The need list can run long, so it shrinks from 16 to 12 points to fit its 170-unit
            // box.
            _needs.supportRichText = true;
            _needs.resizeTextForBestFit = true;
            _needs.resizeTextMinSize = 12;
            _needs.resizeTextMaxSize = 16;
            _gives = UiKit.Label(root, "", -360f + top,
                width - 60f, 50f);
            _trophies = UiKit.Label(root, "", -420f + top,
                width - 60f, 50f, 15);
            _message = UiKit.Fitted(UiKit.Label(root,
                "", -480f + top, width - 60f, 28f, 16, false,
                TextAnchor.MiddleCenter));
            _camp = UiKit.Label(root, "", -512f + top,
                width - 60f, 44f, 15);
            _camp.resizeTextForBestFit = true;
            _camp.resizeTextMinSize = 12;
            _camp.resizeTextMaxSize = 15;
            _raise = UiKit.Button(root, "",
                0f, 75f, 240f, 36f, Raise);
            _startCamp = UiKit.Button(root, L("$vc_camp_start"),
                0f, 118f, 240f, 36f, StartCamp);
            // Controls holds these nine objects for the host to show or hide.
            _controls.AddRange(new GameObject[]
            {
                _header.gameObject, _perks.gameObject,
                _needs.gameObject, _gives.gameObject,
                _trophies.gameObject, _camp.gameObject,
                _message.gameObject, _raise.gameObject,
                _startCamp.gameObject
            });
        }

        /// <summary>Clears the last message (on open).</summary>
        public void Reset()
        {
            if (_message != null)
                _message.text = "";
        }

        /// <summary>Shows a message under the raising button.</summary>
        public void ShowMessage(string text)
        {
            if (_message != null)
                _message.text = text;
        }

        private void StartCamp()
        {
            ColonyBuilding building = _building();
            ConstructionModule module = building != null
                ? building.GetComponent<ConstructionModule>() : null;
            // Permission is checked again on click, not only when Refresh shows the button.
            if (module == null ||
                !Buildings.ColonyPermissions.LocalMayManage(building))
                return;
            module.RequestStartCamp();
        }

        public void Refresh()
        {
            ColonyBuilding building = _building();
            TownHallModule hall = building != null
                ? building.GetComponent<TownHallModule>() : null;
            if (hall == null)
                return;
            // The header always reads against a top level of 5, the same bound that hides the
            // raise button below.
            int level = TownHallLevels.Clamp(building.Level);
            // With hall levels off in the config, the perks line says so, and no needs, gives or
            // raise button are shown.
            bool wearsPerks = ColonyConfig.HallLevels.Value;
            _header.text = string.Format(L("$vc_hall_header"), level,
                5);
            _perks.text = wearsPerks
                ? Perks(HallRules.PerksAt(level))
                : L("$vc_hall_off");

            Dictionary<string, TrophyPlace> places =
                hall.TrophyPlaces();
            _trophies.text = TrophiesText(places);
            ConstructionModule construction =
                building.GetComponent<ConstructionModule>();
            string camp = construction != null
                ? construction.CampLine() : null;
            _camp.text = camp ?? "";
            // The start-camp button shows only when the construction module allows a camp and the
            // local player may manage.
            bool buildingAtCamp = construction != null &&
                construction.MayStartCamp &&
                Buildings.ColonyPermissions.LocalMayManage(building);
            _startCamp.gameObject.SetActive(buildingAtCamp);

            if (!wearsPerks || level >= 5)
            {
                // At level 5 the needs line shows the top-level text, but only while perks are on.
                _needs.text = wearsPerks
                    ? L("$vc_hall_top") : "";
                _gives.text = "";
                _raise.gameObject.SetActive(false);
                return;
            }
            // Example: a level-2 hall lists what level 3 needs and gives, and its button is
            // labelled for level 3.
            int target = level + 1;
            _needs.text = string.Format(L("$vc_hall_needs"), target) +
                "\n" + NeedLines(hall, places, target);
            _gives.text = string.Format(L("$vc_hall_gives"), target,
                Perks(HallRules.PerksAt(target)));
            _raise.gameObject.SetActive(true);
            UiKit.SetLabel(_raise,
                string.Format(L("$vc_hall_raise"), target));
            // RaiseCheck must report no lock. A missing trophy or item leaves the button shown but
            // off.
            _raise.interactable =
                Buildings.ColonyPermissions.LocalMayManage(building) &&
                hall.RaiseCheck(places, -1) == RaiseLock.None;
        }

        private void Raise()
        {
            ColonyBuilding building = _building();
            TownHallModule hall = building != null
                ? building.GetComponent<TownHallModule>() : null;
            if (hall == null ||
                !Buildings.ColonyPermissions.LocalMayManage(building))
                return;
            _message.text = L("$vc_hall_raising");
            // The button stays off until the next Refresh works it out again.
            _raise.interactable = false;
            hall.RequestRaise();
        }

        internal static string Perks(HallPerks perks)
        {
            // The radius is rounded to a whole number for the text.
            return string.Format(L("$vc_hall_perks"),
                Mathf.RoundToInt(perks.Radius), perks.Settlers,
                perks.HutCap);
        }

        /// <summary>What the next level asks for: the trophies (item,
        /// stand or chest) and the crafted things with how far the
        /// chest has them.</summary>
        private static string NeedLines(TownHallModule hall,
            Dictionary<string, TrophyPlace> places, int level)
        {
            // Trophy lines come first, then unreadable cost parts, then one line per cost item.
            StringBuilder lines = new StringBuilder();
            foreach (string boss in
                TownHallLevels.TrophiesFor(level))
            {
                string name = L(TownHallLevels.BossToken(boss));
                TrophyPlace where = TownHallModule.Where(places, boss);
                // Only trophy lines are joined this way; the later sections always start with a
                // newline.
                if (lines.Length > 0)
                    lines.Append('\n');
                // A trophy found nowhere is orange. Otherwise the text says whether it is on a
                // stand, in the chest, or, for any other place, beaten.
                lines.Append(where == TrophyPlace.None
                    ? "<color=orange>" + string.Format(
                        L("$vc_hall_need_trophy_missing"), name) +
                        "</color>"
                    : string.Format(L(where == TrophyPlace.Stand
                        ? "$vc_hall_need_trophy_stand"
                        : where == TrophyPlace.Chest
                            ? "$vc_hall_need_trophy_chest"
                            : "$vc_hall_need_trophy_beaten"), name));
            }
            Dictionary<string, int> chest = hall.ChestContents();
            // Cost parts from the config that TownHallLevels can't read show as orange warnings
            // naming the part and the level.
            foreach (string part in TownHallLevels.UnreadableParts(
                ColonyConfig.HallLevelCost(level)))
                lines.Append('\n').Append("<color=orange>" +
                    string.Format(L("$vc_hall_need_unreadable"),
                        part, level) + "</color>");
            foreach (KeyValuePair<string, int> line in
                HallRules.Cost(level))
            {
                lines.Append('\n');
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(line.Key) : null;
                // A cost item with no prefab in ObjectDB gets an orange unknown line and no count.
                if (prefab == null)
                {
                    lines.Append("<color=orange>" +
                        string.Format(L("$vc_hall_need_unknown"),
                            line.Key, level) + "</color>");
                    continue;
                }
                // An item missing from the chest leaves have at 0. The count shown is capped at
                // the need: 14 of 10 passes 10 and 10 in plain text, and 4 of 10 passes 4 and 10
                // in orange.
                chest.TryGetValue(line.Key, out int have);
                string text = string.Format(
                    L("$vc_hall_need_item"),
                    L(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name),
                    Math.Min(have, line.Value), line.Value);
                lines.Append(have >= line.Value
                    ? text : "<color=orange>" + text + "</color>");
            }
            return lines.ToString();
        }

        private static string TrophiesText(
            Dictionary<string, TrophyPlace> places)
        {
            // Only trophies on a stand or in the chest are listed; a beaten boss alone is not.
            List<string> shown = TownHallLevels.Trophies
                .Where(t => TownHallModule.Where(places, t) ==
                    TrophyPlace.Stand ||
                    TownHallModule.Where(places, t) ==
                    TrophyPlace.Chest)
                .Select(t => L(TownHallLevels.BossToken(t)))
                .ToList();
            return string.Format(L("$vc_hall_trophies"),
                shown.Count > 0
                    ? string.Join(", ", shown)
                    : L("$vc_hall_trophies_none"));
        }

        private static string L(string token)
        {
            // Resolves a $ token through the game's localization.
            return Localization.instance.Localize(token);
        }
    }
}
