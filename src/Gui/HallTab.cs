/*
 * Builds and refreshes the town hall's level tab and adds a tended-fire note to fire hover text.
 * Build must run first, since it creates the texts and buttons that Refresh, Reset and ShowMessage
 * then fill in. Refresh re-reads the building through the supplied function each time and rebuilds
 * the whole body text from the hall, construction jobs and config. Button replies and the pending
 * raise's wait share one red line; ShowMessage stamps the time, and ShowRaiseWait uses that stamp
 * to decide which of the two the line shows. A Harmony postfix appends FireLine's result to a
 * fire's hover text whenever it is not empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Config.Words;

namespace VikingColonies.Gui;

/// The town hall screen's level tab: the hall's level, what it gives here, what the next one needs, and the raise
/// button. Everyone reads it; only those who may manage the colony start the raise.
internal sealed class HallTab
{
    /// <summary>
    /// Height of the header strip; the body starts this plus a 4-unit gap below the column's top.
    /// </summary>
    private const float BigHeight = 34;
    /// <summary>
    /// Called again on every Refresh and on every button press, so the tab always acts on whichever
    /// building it returns at that moment, or on none.
    /// </summary>
    private readonly Func<ColonyBuilding> _building;
    /// What is in the red box below the buttons: the pending raise's wait (kept then), or the last reply, which has a
    /// time limit.
    private string _waitShown = "";
    /// When the last reply to a button appeared: the pending wait comes back once it has been on screen this long.
    private float _replyAt = float.NegativeInfinity;
    private Text _header;
    private Text _body;
    private Text _message;
    private Button _raise;
    private Button _startCamp;
    private readonly RaiseAllControl _raiseAll;
    private const float ReplySeconds = 8;
    private readonly List<GameObject> _controls = new();

    public HallTab(Func<ColonyBuilding> building)
    {
        _building = building;
        // The raise-all control gets ShowMessage, so its replies land in the same red line and
        // start the same timer.
        _raiseAll = new RaiseAllControl(building, ShowMessage);
    }

    /// Just here so a test can read the raise-all line without scraping texts.
    internal RaiseAllControl RaiseAllForTest => _raiseAll;
    internal string MessageForTest => _message != null ? _message.text : "";
    internal Text MessageTextForTest => _message;
    public IReadOnlyList<GameObject> Controls => _controls;

    public void Build(Transform root, CampBoxes camp)
    {
        // Cleared first, so a second Build does not keep the previous build's objects in the list.
        _controls.Clear();
        var cols = camp.LevelsBody;
        _header = UiKit.Lines(root, new UiBox(cols.X, cols.Top, cols.Width, BigHeight), 26, 16, TextAnchor.MiddleLeft);
        // The body's top and height both lose 38, so Top − 38 − (Height − 38) equals Top − Height
        // and the body ends where the column ends.
        _body = UiKit.Lines(root, new UiBox(cols.X, cols.Top - BigHeight - 4, cols.Width, cols.Height - BigHeight - 4), 15, 11, TextAnchor.UpperLeft);
        _message = UiKit.Lines(root, camp.LevelsMessage, 15, 11, TextAnchor.MiddleCenter);
        _raise = UiKit.BoxButton(root, "", camp.Raise, Raise);
        _startCamp = UiKit.BoxButton(root, L("$vc_camp_start"), camp.StartCamp, StartCamp);
        _controls.AddRange(new[] { _header.gameObject, _body.gameObject, _message.gameObject,
            _raise.gameObject, _startCamp.gameObject, _raiseAll.Build(root, camp.RaiseAll) });
    }

    public void Reset()
    {
        // Clears the red line and the remembered wait, so the next Refresh shows only the current
        // wait.
        if (_message != null) _message.text = "";
        _waitShown = "";
        _raiseAll.Reset();
    }

    /// Any button's reply: a time limit on it.
    public void ShowMessage(string text)
    {
        if (_message != null) _message.text = text;
        // Even an empty reply resets the timer.
        _replyAt = Time.time;
    }

    public void Refresh()
    {
        var building = _building();
        var hall = building != null ? building.GetComponent<TownHallModule>() : null;
        // Without a town hall nothing is touched, and all texts keep whatever they last showed.
        if (hall == null) return;
        int level = TownHallLevels.Clamp(building.Level);
        bool levels = ColonyConfig.HallLevels.Value;
        // The top level is written in as 5 here and in the raise check below.
        _header.text = Format("$vc_hall_header", level, 5);
        var places = hall.TrophyPlaces();
        var job = building.GetComponent<ConstructionModule>();
        string campText = job != null ? job.CampLine() : null;
        // Without permission the start-camp button is hidden, not just greyed out.
        bool canStartCamp = job != null && job.MayStartCamp && ColonyPermissions.LocalMayManage(building);
        _startCamp.gameObject.SetActive(canStartCamp);
        var blocks = new List<string> { UiKit.Colored("#cbb791",
            levels ? Perks(HallRules.PerksAt(level)) : L("$vc_hall_off")) };
        string ready = ReadyToGoUp(building.ColonyId);
        if (ready.Length > 0) blocks.Add(ready);
        // At level 5 the needs and next-perks blocks are skipped, and the top-level line is shown
        // in their place.
        bool canRaise = levels && level < 5;
        if (levels && !canRaise) blocks.Add(L("$vc_hall_top"));
        if (canRaise)
        {
            blocks.Add(Format("$vc_hall_needs", level + 1) + "\n" + NeedLines(hall, places, level + 1));
            blocks.Add(UiKit.Colored("#cbb791", Format("$vc_hall_gives", level + 1, Perks(HallRules.PerksAt(level + 1)))));
        }
        blocks.Add(TrophiesText(places));
        if (!string.IsNullOrEmpty(campText)) blocks.Add(campText);
        // Blocks are separated by a blank line, and empty blocks (no ready builds, no camp line)
        // are never added.
        _body.text = string.Join("\n\n", blocks);
        _raiseAll.Refresh();
        ShowRaiseWait(hall);
        _raise.gameObject.SetActive(canRaise);
        if (!canRaise) return;
        UiKit.SetLabel(_raise, Format("$vc_hall_raise", level + 1));
        // Rechecked on every Refresh, so the greying set by Raise lasts only until the next
        // Refresh, which takes it from permission and the hall's RaiseCheck.
        _raise.interactable = ColonyPermissions.LocalMayManage(building) && hall.RaiseCheck(places) == RaiseLock.None;
    }

    /// The pending raise's wait reason, in the red line. A reply already there wins, but only for its time limit.
    private void ShowRaiseWait(TownHallModule hall)
    {
        string waitToken = hall.RaiseListNow != null ? hall.RaiseWaitReason : "";
        string waitText = waitToken.Length > 0 ? Format("$vc_raiseall_waits", L(waitToken)) : "";
        // A reply is any text that differs from the last wait shown. It stays up for good while
        // there is no wait; once a wait exists, it stays only 8 seconds. For example, a reply at
        // time 10 with a wait pending is still shown at 17, but at 18.5 it gives way to the wait.
        bool fresh = _message.text.Length > 0 && _message.text != _waitShown &&
            (waitText.Length == 0 || Time.time - _replyAt < ReplySeconds);
        if (fresh) return;
        // Also clears the line when there is no wait, as long as no fresh reply is showing.
        _message.text = waitText;
        _waitShown = waitText;
    }

    private void StartCamp()
    {
        var building = _building();
        var job = building != null ? building.GetComponent<ConstructionModule>() : null;
        // The permission check is repeated here because the button's visibility was set at the
        // last Refresh.
        if (job == null || !ColonyPermissions.LocalMayManage(building)) return;
        job.RequestStartCamp();
    }

    private void Raise()
    {
        var building = _building();
        var hall = building != null ? building.GetComponent<TownHallModule>() : null;
        if (hall == null || !ColonyPermissions.LocalMayManage(building)) return;
        // The reply goes up first, so the red line shows "raising" while the request is out.
        ShowMessage(L("$vc_hall_raising"));
        _raise.interactable = false;
        hall.RequestRaise();
    }

    /// The colony's builds that may go up a tier now, by name.
    private static string ReadyToGoUp(string colony)
    {
        // Camps, invalid jobs and jobs of other colonies are left out. Names that localize to
        // nothing are dropped, and the rest are sorted case-insensitively in the current culture.
        var names = ConstructionModule.All
            .Where(s => s != null && s.IsValid && !s.IsCamp && s.Building != null
                && s.Building.ColonyId == colony && s.UpgradeCheck() == UpgradeLock.None)
            .Select(s => L(s.Building.Type?.NameToken ?? "")).Where(n => n.Length > 0).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (names.Count == 0) return "";
        // Grouped names are cut to the first 4; the count of those left over comes back in more
        // and is added as an "and more" phrase.
        var shown = CampOverview.FirstNames(CampOverview.Grouped(names, L("$vc_hall_can_go_up_count")).ToList(), 4, out int more);
        return Format("$vc_hall_can_go_up", Join(shown) + (more > 0 ? " " + Format("$vc_overview_and_more", more) : ""));
    }

    /// The perks a level gives (the hall's own bonus plus the settler counts), in words.
    internal static string Perks(HallPerks perks) =>
        Pick("$vc_hall_perks", perks.Settlers, Mathf.RoundToInt(perks.Radius), perks.Settlers, perks.HutCap);

    /// The next level's needs, one line each: trophies by name, items as you have of how many.
    private static string NeedLines(TownHallModule hall, Dictionary<string, TrophyPlace> places, int level)
    {
        var lines = new System.Text.StringBuilder();
        // One line per trophy the level needs; a missing trophy is orange, and any place other
        // than none, stand or chest reads as beaten.
        foreach (string prefab in TownHallLevels.TrophiesFor(level))
        {
            string name = L(TownHallLevels.BossToken(prefab));
            var place = TownHallModule.Where(places, prefab);
            if (lines.Length > 0) lines.Append('\n');
            lines.Append(place switch
            {
                TrophyPlace.None => "<color=orange>" + Format("$vc_hall_need_trophy_missing", name) + "</color>",
                TrophyPlace.Stand => Format("$vc_hall_need_trophy_stand", name),
                TrophyPlace.Chest => Format("$vc_hall_need_trophy_chest", name),
                _ => Format("$vc_hall_need_trophy_beaten", name),
            });
        }
        var chest = hall.ChestContents();
        // Each unreadable part of the configured cost for this level gets its own orange line.
        foreach (string id in TownHallLevels.UnreadableParts(ColonyConfig.HallLevelCost(level)))
            lines.Append('\n').Append("<color=orange>" + Format("$vc_hall_need_unreadable", id, level) + "</color>");
        foreach (var need in HallRules.Cost(level))
        {
            lines.Append('\n');
            // An item with no prefab, which includes the case where ObjectDB is not loaded yet,
            // gets an orange unknown line and no count.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(need.Key) : null;
            if (prefab == null)
            {
                lines.Append("<color=orange>" + Format("$vc_hall_need_unknown", need.Key, level) + "</color>");
                continue;
            }
            // An item that is absent from the chest counts as 0.
            chest.TryGetValue(need.Key, out int have);
            string name = L(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // The count shown is capped at the need: 15 of a 10 shows "10 of 10" in normal colour,
            // and 3 of 10 shows "3 of 10" in orange.
            string line = Format("$vc_hall_need_item", name, Math.Min(have, need.Value), need.Value);
            lines.Append(have >= need.Value ? line : "<color=orange>" + line + "</color>");
        }
        return lines.ToString();
    }

    private static string TrophiesText(Dictionary<string, TrophyPlace> places)
    {
        // Only trophies on a stand or in the chest are counted here; trophies that are only beaten
        // are not.
        var taken = TownHallLevels.Trophies
            .Where(t => TownHallModule.Where(places, t) is TrophyPlace.Stand or TrophyPlace.Chest)
            .Select(t => L(TownHallLevels.BossToken(t))).ToList();
        return Format("$vc_hall_trophies", taken.Count > 0 ? Join(taken) : L("$vc_hall_trophies_none"));
    }

    private static string L(string token) => Localization.instance.Localize(token);
}

/// Hover-text notes for colony fires that settlers keep fed.
internal static class HiddenRules
{
    /// The extra line for a fire's hover text, or nothing.
    internal static string FireLine(Fireplace fire)
    {
        // No line unless both config switches are on and the fire actually burns a fuel item.
        if (fire == null || !ColonyConfig.TendFires.Value || !ColonyConfig.FreeTime.Value ||
            fire.m_infiniteFuel || fire.m_fuelItem == null) return "";
        string colony = ColonyAreas.ColonyAt(fire.transform.position);
        // Standing inside a colony's area is not enough; the fire must also be one of that
        // colony's listed fires.
        if (string.IsNullOrEmpty(colony) || !ColonyPlaces.Fires(colony).Any(f => f.Fire == fire)) return "";
        var pos = fire.transform.position;
        // Flat (XZ) distance to the nearest valid building of this colony that is the town hall or
        // has a job. With no such building it is float.MaxValue.
        float nearest = ColonyBuilding.All
            .Where(b => b != null && b.IsValid && b.ColonyId == colony && (b.IsTownHall || !string.IsNullOrEmpty(b.Type?.JobId)))
            .Select(b => Utils.DistanceXZ(b.transform.position, pos)).DefaultIfEmpty(float.MaxValue).Min();
        if (!FreeTimeRules.Tends(true, true, false, nearest)) return "";
        string item = Localization.instance.Localize(fire.m_fuelItem.m_itemData.m_shared.m_name);
        // The 10 is passed to the format as it stands.
        return Format("$vc_fire_tended", item, 10);
    }

    /// The fire's hover text gains the tended line, in a smaller size.
    [HarmonyPatch]
    private static class FireHoverHook
    {
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        [HarmonyPostfix]
        private static void AddLine(Fireplace __instance, ref string __result)
        {
            string line = HiddenRules.FireLine(__instance);
            // Runs on every hover-text request, after the game builds its own text; it adds the
            // note on a new line at 80% size, and leaves the text unchanged when the note is
            // empty.
            if (line.Length > 0) __result += "\n<size=80%>" + line + "</size>";
        }
    }
}
