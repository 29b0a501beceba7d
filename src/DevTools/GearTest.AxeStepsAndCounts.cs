/*
 * Coroutine test steps each set up a colony situation, wait in half-second polls with a timeout,
 * then pass a verdict and a detailed message to Check under the step's number. The steps share the
 * hut, the colony id and the caller's made list, which receives objects created during a step.
 * WithAnAxe must finish before a step that needs an armed worker, and it hands the worker back
 * through a callback because an iterator cannot return a value. The helpers count axes in chests,
 * in settlers' gear records and lying near the hall, plant marked items, and read or set
 * durability shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

internal static partial class GearTest
{
    // step 15: a lumberjack sent away while nobody is near them - the watch
    // collects them after the five minutes, and what they carry is the
    // colony's again: back to the camp first, then into a chest
    private static IEnumerator SentAwayFar(ColonyBuilding hall, ColonyBuilding hut, string colony, Vector3 forward, List<GameObject> made)
    {
        Citizen lumberjack = null;
        // The coroutine is yielded so this step waits until WithAnAxe finishes, and the lambda is
        // the only way its result reaches this local.
        yield return WithAnAxe(hut, colony, c => lumberjack = c);
        var camp = hall != null ? hall.GetComponent<TownHallModule>() : null;
        // If either prerequisite is missing, step 15 fails at once, and the message says which one
        // was missing.
        if (lumberjack == null || camp == null) { Check(15, $"A lumberjack sent away while nobody is near them still hands their axe back: none lost (lumberjack with an axe {lumberjack != null}, camp {camp != null})", false); yield break; }
        // Auto-hire is turned off so the hut does not take on anyone else while the counts below
        // are compared.
        hut.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        // Duplicates are kept on purpose: two flint axes give AxeFlint twice, so the expected rise
        // is two.
        var owned = lumberjack.Record.Gear.Where(g => IsAxe(g.Prefab)).Select(g => g.Prefab).ToList();
        // The baseline for each distinct axe prefab is the colony's chest count plus stacks on the
        // ground within 6 units of the hall's drop spot.
        var before = owned.Distinct().ToDictionary(p => p, p => CountIn(colony, p) + DroppedNear(hall, p));
        var name = lumberjack.CitizenName;
        var id = lumberjack.Id;
        // far from the colony, and set on the ground there - never below
        // the water line
        var far = hall.transform.position + forward * 700f;
        // The height is the terrain or the water level, whichever is higher, plus 1. For example,
        // terrain at 25 and water at 30 give y = 31.
        if (WorldGenerator.instance != null) far.y = Mathf.Max(WorldGenerator.instance.GetHeight(far.x, far.z), ZoneSystem.instance.m_waterLevel) + 1f;
        lumberjack.transform.position = far;
        var rb = lumberjack.GetComponent<Rigidbody>();
        // The rigidbody is moved as well and its velocity cleared, so physics does not carry the
        // old motion to the new spot.
        if (rb != null) { rb.position = far; rb.linearVelocity = Vector3.zero; }
        // waiting for the settler to really be streamed away: only once
        // their own elements are the colony's is the five minutes the
        // watch's, not their being seen
        ZDO zdo = null;
        // The loop polls up to 60 times (30 s) and stops early once no live citizen has this id,
        // the ZDO exists and RunBySomeone is false.
        for (var t = 0f; t < 30f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            zdo = Colony.LeftBehindWatch.SettlerZdo(id);
            if (!Citizen.All.Any(c => c != null && c.Id == id) && zdo != null && !Colony.LeftBehindWatch.RunBySomeone(zdo)) break;
        }
        // The condition is tested again because the loop may have ended by timing out, and in that
        // case the step fails.
        var unloaded = !Citizen.All.Any(c => c != null && c.Id == id) && zdo != null && !Colony.LeftBehindWatch.RunBySomeone(zdo);
        camp.RequestSendAway(id);
        // The loop polls for up to 10 s for the settler's ZDO to disappear after the send-away
        // request.
        for (var t = 0f; Colony.LeftBehindWatch.SettlerZdo(id) != null && t < 10f; t += 0.5f) yield return new WaitForSeconds(0.5f);
        var gone = Colony.LeftBehindWatch.SettlerZdo(id) == null;
        // This grace period gives returned items time to land in chests or on the ground before
        // the recount.
        yield return new WaitForSeconds(3f);
        var after = before.Keys.ToDictionary(p => p, p => CountIn(colony, p) + DroppedNear(hall, p));
        // Each prefab must rise by exactly its count in owned. For example, AxeFlint owned twice
        // with 3 before needs 5 after. An empty owned list always fails.
        var ok = owned.Count > 0 && before.Keys.All(p => after[p] == before[p] + owned.Count(o => o == p));
        Check(15, $"A lumberjack sent away while nobody is near them still hands their axe back: none lost ({name}, unloaded {unloaded}, gone {gone}: owned {(owned.Count > 0 ? string.Join(", ", owned) : "no axe")}; in the colony's " +
            $"chests and beside the camp's {string.Join(", ", before.Keys.Select(p => $"{p} {before[p]} before, {after[p]} after"))})", unloaded && gone && ok);
    }

    // a guard from before 1.8 fired and hired as a lumberjack has no axe:
    // without someone of the role there is nothing to give, and the colony's
    // count of axes must stay as it was
    private static IEnumerator NoUpdateDayForANewJob(ColonyBuilding hut, string colony)
    {
        // Only the first valid watchtower of this colony is used, and its worker is the guard.
        var watchtower = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.ColonyId == colony && b.TypeId == "watchtower");
        var guard = WorkerOf(watchtower);
        if (guard == null || hut == null) { Check(18, $"A guard from before 1.8 fired and hired as a lumberjack gets no axe from nothing (guard {guard != null}, hut {hut != null})", false); yield break; }
        // Auto-hire is off on both buildings so neither refills behind the test.
        watchtower.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        hut.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        // the colony without the tool has nothing to give, so whatever the
        // new job plans must come to nothing
        var waited = !guard.Record.OwnGear;
        // The baseline counts axes in chests and in every colony settler's gear record.
        var before = AxesInColony(colony);
        guard.Unemploy();
        yield return new WaitForSeconds(1f);
        guard.SetWorkForTest(hut.Id, hut.transform.position, "lumberjack");
        // The guard has 15 s in the new job, which is long enough for any attempt to fetch or
        // create an axe to show in the count.
        yield return new WaitForSeconds(15f);
        var after = AxesInColony(colony);
        // The step passes only if waited holds and the colony total is unchanged.
        Check(18, $"A guard from before 1.8 fired and hired as a lumberjack gets no axe from nothing ({guard.CitizenName}: update day waited {waited}; the colony's axes, chests and settlers, {before} before, {after} after; " +
            $"theirs now {string.Join(", ", guard.Record.Gear.Select(g => g.Prefab))})", waited && after == before);
    }

    // a lumberjack who stops work puts their axe away: still theirs, out of
    // their hand (step 20)
    private static IEnumerator StoppedPutsAxeAway(ColonyBuilding hut, string colony, List<GameObject> made)
    {
        Citizen lumberjack = null;
        yield return WithAnAxe(hut, colony, c => lumberjack = c);
        // at the stump, axe in hand - until then there is nothing for a stop
        // to put away, and that is not this test's subject
        for (var t = 0f; lumberjack != null && InHand(lumberjack) == null && t < 15f; t += 0.5f) yield return new WaitForSeconds(0.5f);
        var heldAtWork = lumberjack != null ? InHand(lumberjack) : null;
        if (lumberjack == null || heldAtWork == null) { Check(20, $"A lumberjack who stops work puts their axe away: still theirs, out of their hand (a lumberjack with an axe in hand: {lumberjack != null}, holds {heldAtWork ?? "nothing"})", false); yield break; }
        // the colony's chests filled with stone before the stop, so there is
        // no room left to put the axe into
        var stone = ObjectDB.instance.GetItemPrefab("Stone");
        var filled = new List<Inventory>();
        // Every valid building of the colony that has a Container inventory is treated as a chest.
        foreach (var chest in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony).Select(b => b.GetComponent<Container>()?.GetInventory()).Where(i => i != null))
        {
            // Stacks of 50 are added while an empty slot remains, capped at 200 tries. If the
            // Stone prefab is missing, nothing is added, but the chest is still listed.
            for (var n = 0; stone != null && chest.HaveEmptySlot() && n < 200; n++) chest.AddItem(stone, 50);
            filled.Add(chest);
        }
        hut.GetComponent<WorkerModule>()?.RequestFire();
        yield return new WaitForSeconds(15f);
        // The hidden right-hand item is read so that an axe the body only hid still counts as
        // held.
        var hidden = lumberjack != null ? s_hiddenRight(lumberjack.Body) : null;
        // The result is the first owned axe that is equipped or equals the hidden item, falling
        // back to whatever InHand reports. Null means nothing is held.
        var putAway = lumberjack != null ? lumberjack.Gear.Owned(GearKind.Axe).Where(i => lumberjack.Body.IsItemEquiped(i) || i == hidden).Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "?").FirstOrDefault() ?? InHand(lumberjack) : null;
        var owned = lumberjack != null ? lumberjack.Record.Gear.Count(g => IsAxe(g.Prefab)) : 0;
        var job = lumberjack != null ? lumberjack.Record.Job : "";
        // emptying the chests before the check, so what is left is theirs
        foreach (var chest in filled) foreach (var stored in chest.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone").ToList()) chest.RemoveItem(stored);
        // The step passes when the job is cleared, at least one axe is still in the record, and
        // nothing is held.
        Check(20, $"A lumberjack who stops work puts their axe away: still theirs, out of their hand ({lumberjack?.CitizenName}: at work in hand {heldAtWork}; fired with {filled.Count} chests full: job '{job}', " +
            $"theirs {owned}, in hand {putAway ?? "nothing"})", job.Length == 0 && owned > 0 && putAway == null);
        // The fired lumberjack is added to made only after the check.
        if (lumberjack != null) made.Add(lumberjack.gameObject);
    }

    // a wooden wall at a spot, made sturdy enough not to come down
    private static void SpawnWall(Vector3 at, Quaternion facing, List<GameObject> made)
    {
        var prefab = ZNetScene.instance.GetPrefab("woodwall");
        var wall = prefab != null ? UnityEngine.Object.Instantiate(prefab, at, facing) : null;
        if (wall == null) return;
        made.Add(wall);
        var damage = wall.GetComponent<WearNTear>();
        // The very high health keeps the wall from breaking during a test.
        if (damage != null) damage.m_health = 100000f;
    }

    /// <summary>
    /// Chest stacks and gear record entries are added together. For example, a chest stack of 2
    /// flint axes plus one settler owning 1 gives 3.
    /// </summary>
    private static int AxesInColony(string colony) =>
        ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony)
            .Select(b => b.GetComponent<Container>()?.GetInventory()).Where(i => i != null)
            .Sum(i => i.GetAllItems().Where(x => x.m_dropPrefab != null && IsAxe(x.m_dropPrefab.name)).Sum(x => x.m_stack))
        + Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Sum(c => c.Record.Gear.Count(g => IsAxe(g.Prefab)));

    // somebody of the work with their own axe: the hut's worker if there is
    // one, else a settler added for the test, and given a flint axe if the
    // hire came without
    private static IEnumerator WithAnAxe(ColonyBuilding hut, string colony, Action<Citizen> found)
    {
        // Auto-hire is switched on so the hut fills its post. It is switched off again on the way
        // out.
        hut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(true);
        var worker = WorkerOf(hut);
        // The loop waits up to 15 s for an existing settler to be hired.
        for (var t = 0f; worker == null && t < 15f; t += 0.5f) { yield return new WaitForSeconds(0.5f); worker = WorkerOf(hut); }
        if (worker == null && hut != null)
        {
            // With no hire, one settler is added at the colony's town hall, and the loop waits up
            // to 40 s for them to take the job.
            AddSettlers(ColonyBuilding.FindTownHall(colony), 1);
            for (var t = 0f; worker == null && t < 40f; t += 0.5f) { yield return new WaitForSeconds(0.5f); worker = WorkerOf(hut); }
        }
        if (worker != null && worker.Gear.Owned(GearKind.Axe).Count == 0)
        {
            // RemoveAxes runs before PutIn places an AxeFlint at the hut, and then the worker has
            // up to 30 s to own an axe.
            RemoveAxes(colony);
            PutIn(hut, "AxeFlint");
            for (var t = 0f; worker != null && worker.Gear.Owned(GearKind.Axe).Count == 0 && t < 30f; t += 0.5f) yield return new WaitForSeconds(0.5f);
        }
        hut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        // The callback receives null unless the worker ends up owning at least one axe.
        found(worker != null && worker.Gear.Owned(GearKind.Axe).Count > 0 ? worker : null);
    }

    // what is on the floor where dropped items land: beside the hall's
    // storage, or the hall itself when it has none
    private static int DroppedNear(ColonyBuilding hall, string prefab)
    {
        // The origin is used when there is no hall.
        var at = hall != null ? hall.Storage != null ? hall.Storage.transform.position : hall.transform.position : UnityEngine.Vector3.zero;
        // Every ItemDrop in the scene is scanned. Stack sizes are summed for matching prefab names
        // within 6 units.
        return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && Utils.GetPrefabName(d.gameObject) == prefab && UnityEngine.Vector3.Distance(d.transform.position, at) <= 6f)
            .Sum(d => d.m_itemData.m_stack);
    }

    // a settler with no gear: cleared in their record, and the body laid
    // out again as the record says
    private static void AsBefore18(Citizen c)
    {
        c.Record.Gear.Clear();
        c.Record.OwnGear = false;
        // The record is saved before ApplyToBody, so the body is rebuilt from the stored, cleared
        // gear.
        c.Save();
        c.Gear.ApplyToBody();
    }

    private static float Share(GearItem g)
    {
        var data = GearItems.ToItemData(g, false);
        var max = data != null ? data.GetMaxDurability() : 0f;
        // The result is -1 when no item data can be made, and 1 when durability is unset or the
        // max is zero. Otherwise it is the ratio, for example 50 / 200 = 0.25.
        return data == null ? -1f : g.Durability >= 0f && max > 0f ? g.Durability / max : 1f;
    }

    // every colony tool lying in colony chests right now - what a settler's
    // change of mind would be hunting
    private static Dictionary<string, int> ToolsInChests(string colony)
    {
        var counts = new Dictionary<string, int>();
        foreach (var b in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony))
        {
            var inv = b.GetComponent<Container>()?.GetInventory();
            if (inv == null) continue;
            // Only items whose GearKind is not None count, and stacks are summed per prefab name
            // across all chests.
            foreach (var i in inv.GetAllItems().Where(i => i.m_dropPrefab != null && GearItems.KindOf(i) != GearKind.None))
                counts[i.m_dropPrefab.name] = (counts.TryGetValue(i.m_dropPrefab.name, out var n) ? n : 0) + i.m_stack;
        }
        return counts;
    }

    private static string SaidTools(Dictionary<string, int> counts) =>
        counts.Count == 0 ? "none" : string.Join(", ", counts.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key} {p.Value}"));

    // marked look pieces in a settler's body inventory
    private static void PlantOutfitPieces(Citizen c)
    {
        var body = c?.Body != null ? c.Body.GetInventory() : null;
        if (body == null) return;
        // a look piece they had no record of: no tag
        var hat = MakeItem("HelmetHat5");
        // The hat carries only the outfit mark "1" and is never added to the record.
        var hatPlanted = hat != null && body.AddItem(Mark(hat, "1"));
        // a second piece, this one tagged and in their record
        var chest = MakeItem("ArmorTrollLeatherChest");
        var tag = GearItems.NewId();
        var chestPlanted = false;
        if (chest != null)
        {
            // Mark returns the same item, so the gear tag lands on the chest piece's custom data.
            Mark(chest, "copy").m_customData["vc_gear"] = tag;
            chestPlanted = body.AddItem(chest);
            // The record entry is added and saved only when the body accepted the item.
            if (chestPlanted) { c.Record.Gear.Add(GearItems.From(chest, tag)); c.Save(); }
        }
        Log.Event($"vc_geartest: {c.CitizenName} given a marked look piece ({hatPlanted}) and a marked piece among their gear ({chestPlanted})");
    }

    private static ItemDrop.ItemData Mark(ItemDrop.ItemData item, string mark)
    {
        // a dictionary only where the item has none yet
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        item.m_customData["vc_outfit"] = mark;
        return item;
    }

    private static ItemDrop.ItemData MakeItem(string prefab)
    {
        var go = ObjectDB.instance.GetItemPrefab(prefab);
        if (go == null) return null;
        // The copy is set to stack 1, quality 1 and full durability with its drop prefab attached.
        var data = go.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = go;
        data.m_stack = 1;
        data.m_quality = 1;
        data.m_durability = data.GetMaxDurability();
        return data;
    }

    private static bool Marked(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey("vc_outfit");

    private static string Said(ItemDrop.ItemData item) => $"{(item.m_dropPrefab != null ? item.m_dropPrefab.name : "?")} x{item.m_stack}";

    private static bool IsAxe(string prefab)
    {
        var go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var item = go != null ? go.GetComponent<ItemDrop>() : null;
        // An item counts as an axe by its skill type. A null or empty name, or a missing ObjectDB,
        // returns false.
        return item != null && item.m_itemData.m_shared.m_skillType == Skills.SkillType.Axes;
    }

    // axes in a settler's body inventory, or -1 while there is no inventory
    // to ask (gone, never made, not local)
    private static int AxesInBody(Citizen c)
    {
        // -1 keeps the no-inventory case apart from a real count of zero.
        if (c?.Body == null || c.Body.GetInventory() == null) return -1;
        return c.Body.GetInventory().GetAllItems().Count(i => GearItems.KindOf(i) == GearKind.Axe);
    }

    private static int CountAxes(Inventory chest)
    {
        if (chest == null) return 0;
        // Inventory entries are counted, not stack sizes, unlike AxesInColony.
        return chest.GetAllItems().Count(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
    }

    private static void SetShare(Citizen c, ItemDrop.ItemData item, float share)
    {
        if (c == null || item == null) return;
        // For example, max 200 and share 0.5 set durability to 100. The record follows only if an
        // entry has the item's tag.
        item.m_durability = item.GetMaxDurability() * share;
        var tag = GearItems.TagOf(item);
        var record = c.Record.Gear.FirstOrDefault(g => g.Id == tag);
        if (record != null) record.Durability = item.m_durability;
        c.Save();
    }

    private static float DurabilityOf(Citizen c, string id, ItemDrop.ItemData item)
    {
        var record = c != null ? c.Record.Gear.FirstOrDefault(g => g.Id == id) : null;
        // The result is -1 when the record entry or the item is missing. A negative recorded
        // durability reads as the item's maximum.
        return record == null || item == null ? -1f : record.Durability < 0f ? item.GetMaxDurability() : record.Durability;
    }

    /// <summary>
    /// Newlines become " / " so the hover text fits on one log line.
    /// </summary>
    private static string Hover(Citizen c) => c != null && c.Body != null ? DevHelpers.Plain(c.Body.GetHoverText()).Replace("\n", " / ") : "";
}
