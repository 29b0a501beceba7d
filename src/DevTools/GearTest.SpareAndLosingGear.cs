/*
 * Two coroutines drive live settlers through tool scenarios, and each reports its outcome through
 * Check with a descriptive message and a pass flag. EqualSpare makes sure the lumberjack owns an
 * axe named Axe. It then removes every crafting station in the colony, restocks the hut with one
 * such axe, sets the held axe's share to zero and polls until an axe is held. LosingGear fires one
 * lumberjack and kills the other, inspecting the hut chest and the cairn. It then fills the first
 * one's bag before rehiring, and finally applies gear twice and reloads that settler. Every wait
 * is a half-second poll with a time cap, so each check is always reported, as false when nothing
 * happened in time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal static partial class GearTest
    {
        /// <summary>
        /// The held axe is the first owned axe whose drop prefab is named Axe; any other axe the
        /// lumberjack owns does not count.
        /// </summary>
        private static IEnumerator EqualSpare(ColonyBuilding hut, Citizen lumberjack, string colony, List<GameObject> made)
        {
            // No Forge in the colony and the axe worn out: an equal axe from the chests
            // takes its place, and no broken one is left on them.
            ItemDrop.ItemData held = lumberjack == null ? null : lumberjack.Gear.Owned(GearKind.Axe).FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Axe);
            // When the lumberjack lacks that axe, their gear is stripped and the hut is given one
            // Axe, and the loop polls for up to 30 s (60 half-second steps) until they own it.
            if (lumberjack != null && held == null)
            {
                // The record is cleared and saved before ApplyToBody, so the body is rebuilt from
                // an empty record.
                lumberjack.Record.Gear.Clear();
                lumberjack.Save();
                lumberjack.Gear.ApplyToBody();

                RemoveAxes(colony);
                PutIn(hut, Axe);
                float waited = 0;
                while (lumberjack != null && held == null && waited < 30)
                {
                    yield return new WaitForSeconds(0.5f);
                    held = lumberjack == null ? null : lumberjack.Gear.Owned(GearKind.Axe).FirstOrDefault(i =>
                        i.m_dropPrefab != null && i.m_dropPrefab.name == Axe);
                    waited += 0.5f;
                }
            }

            // Still no matching axe after the wait, or no lumberjack: the check is reported failed
            // and the routine ends without touching the colony.
            if (held == null)
            {
                Check(17, "A broken axe with no Forge in the colony: an equal spare from the " +
                    "chests instead (a lumberjack with a bronze axe: " + (lumberjack != null) + ")", false);
                yield break;
            }
            // A station counts as the colony's when ColonyAreas.ColonyAt returns this colony's id
            // by ordinal comparison; all such stations go, of any kind.
            ColonyBuilding townHall = ColonyBuilding.FindTownHall(colony);
            float radius = HallRules.RadiusOf(colony);
            foreach (CraftingStation stand in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                .Where(s => string.Equals(ColonyAreas.ColonyAt(s.transform.position), colony, StringComparison.Ordinal)).ToList())
                Remove(stand.gameObject);
            yield return new WaitForSeconds(1f);
            // After a one-second pause, the colony's axes are cleared again and a single Axe is
            // put in the hut, so the only replacement on offer is equal to the held one.
            RemoveAxes(colony);
            PutIn(hut, Axe);
            SetShare(lumberjack, held, 0f);
            // Waits up to 45 s (90 steps) for Held to return an axe.
            float handover = 0;
            while (lumberjack != null && lumberjack.Gear.Held(GearKind.Axe) == null && handover < 45)
            {
                yield return new WaitForSeconds(0.5f);
                handover += 0.5f;
            }
            ItemDrop.ItemData axeNow = lumberjack != null ? lumberjack.Gear.Held(GearKind.Axe) : null;
            // Counts owned axes that GearItems.IsBroken flags; -1 marks a missing lumberjack so it
            // can never pass as zero.
            int spares = lumberjack != null ? lumberjack.Gear.Owned(GearKind.Axe).Count(GearItems.IsBroken) : -1;
            // Passes only when the held axe is named Axe and no broken axe is still owned; the
            // durability is printed for the log only.
            Check(17, "A broken axe with no Forge in the colony: an equal spare from the chests " +
                "instead (" + (lumberjack?.CitizenName) + ": holds " + (axeNow?.m_dropPrefab != null
                ? axeNow.m_dropPrefab.name + " at " + axeNow.m_durability.ToString("0")
                : "no working axe") + "; " + ("broken ones still theirs " + spares + "; status '" +
                lumberjack?.Status) + "')", axeNow != null && axeNow.m_dropPrefab != null
                && axeNow.m_dropPrefab.name == Axe && spares == 0);
    
        }
        /// <summary>
        /// Runs three stages in order on the same colony: A is fired, B is killed, then A is reused
        /// for the full-bag rehire and the reload, so each stage depends on the state the previous
        /// one leaves.
        /// </summary>
        private static IEnumerator LosingGear(ColonyBuilding hutA, ColonyBuilding hutB, Citizen a, Citizen b, string colony, List<GameObject> made)
        {
            // Fired, then dead. Fired, their axe with another mod's data goes back to their
            // hut's chest whole and untagged; dead, they leave a cairn holding their axe at
            // its durability. No outfit piece goes into a chest or a cairn. Then a full bag
            // leaves the axe in the chest until there's room, and making their items twice or
            // loading the settler again leaves one axe in the body and one in the record.
            ItemDrop.ItemData axe = a != null ? a.Gear.Held(GearKind.Axe) ?? a.Gear.Owned(GearKind.Axe).FirstOrDefault() : null;
            // The record entry is the saved gear entry with the same prefab name as the held axe,
            // and it is tagged alongside the body item.
            GearItem record = axe != null ? a.Record.Gear.FirstOrDefault(g => axe.m_dropPrefab != null
                && g.Prefab == axe.m_dropPrefab.name) : null;
            Inventory hutChest = hutA?.Storage?.GetComponent<Container>()?.GetInventory();
            // If any participant, A's axe record or A's hut chest is missing, all five checks are
            // reported false with a summary of what was found.
            if (hutA == null || hutB == null || a == null || b == null || record == null || hutChest == null)
            {
                string cond = "(huts " + (hutA != null) + " " + (hutB != null) + ", lumberjacks "
                    + (a != null) + " " + (b != null) + ", A's axe " + (record != null)
                    + ", A's chest " + (hutChest != null) + ")";
                Check(7, "A fired lumberjack's axe with another mod's data goes back to their " +
                    "hut's chest whole and untagged " + cond, false);
                Check(7, "A lumberjack who dies with an axe leaves a cairn holding it with " +
                    "its durability " + cond, false);
                Check(7, "No outfit piece goes into a chest or a cairn " + cond, false);
                Check(8, "A lumberjack whose bag is full leaves the axe in the chest, and takes " +
                    "it once there's room " + cond, false);
                Check(9, "Their own items made twice, and after the settler is unloaded and loaded " +
                    "again: one axe in the body and one in the record " + cond, false);
                yield break;
            }
            HiringOff(colony);
            // The body item and the record both get the same custom data, crafter name and crafter
            // id, so whichever copy reaches the chest can be found by tag and compared.
            axe.m_customData[TestKey] = TestValue;
            record.CustomData[TestKey] = TestValue;
            axe.m_crafterName = record.CrafterName = TestCrafter;
            axe.m_crafterID = record.CrafterId = TestCrafterId;
            SetShare(a, axe, 0.9f);
            string prefab = record.Prefab;
            int quality = record.Quality;
            float durabilityAt = axe.m_durability;
            // Wear per swing is drain × 0.1 × wear percent / 100 × durability rate; for example
            // drain 1, wear 50 and rate 1 give 0.05, a tolerance of 3 × 0.05 + 0.01 = 0.16.
            float usePerSwing = axe.m_shared.m_useDurabilityDrain * 0.1f
                * Creative.GearWearPercent(colony) / 100f * Game.m_durabilityRate;
            // Outfit pieces are put on both settlers so the later count of Marked items has
            // something to find.
            PlantOutfitPieces(a);
            PlantOutfitPieces(b);
            // The AIs returned by Calm are kept so Release can be called on them once the returned
            // axe has been looked for.
            List<CitizenAI> ais = Calm(colony, a, 25f);
            hutA.GetComponent<WorkerModule>()?.RequestFire();
            ItemDrop.ItemData returned = null;
            float waited = 0;
            // Polls A's hut chest for up to 20 s for an item carrying the test key with the test
            // value.
            while (returned == null && waited < 20)
            {
                yield return new WaitForSeconds(0.5f);
                returned = hutChest.GetAllItems().FirstOrDefault(i => i.m_customData != null
                    && i.m_customData.TryGetValue(TestKey, out string value) && value == TestValue);
                waited += 0.5f;
            }
            string where = returned == null ? "not in the hut's chest"
                : "in the hut's chest: " + (returned.m_dropPrefab != null ? returned.m_dropPrefab.name : "?")
                  + ", quality " + returned.m_quality + " (was " + quality + "), durability "
                  + returned.m_durability.ToString("0.00") + " (was " + durabilityAt.ToString("0.00")
                  + "), crafter " + returned.m_crafterName + " " + returned.m_crafterID
                  + ", tagged " + returned.m_customData.ContainsKey("vc_gear");
            // Whole means same prefab, quality and crafter, no vc_gear key, and durability within
            // three swings of wear of the value read before firing.
            bool whole = returned != null && returned.m_dropPrefab != null && returned.m_dropPrefab.name == prefab
                && returned.m_quality == quality && returned.m_crafterName == TestCrafter
                && returned.m_crafterID == TestCrafterId && !returned.m_customData.ContainsKey("vc_gear")
                && Mathf.Abs(returned.m_durability - durabilityAt) <= 3f * usePerSwing + 0.01f;
            yield return new WaitForSeconds(1f);
            Release(ais);
            // Any record entry with the axe's prefab, or any owned axe, fails the check even when
            // the chest copy is whole.
            bool many = a.Record.Gear.Any(g => g.Prefab == prefab) || a.Gear.Owned(GearKind.Axe).Count > 0;
            Check(7, "A fired lumberjack's axe with another mod's data goes back to their hut's chest " +
                "whole and untagged (" + a.CitizenName + ", " + prefab + ": " + where + "; still theirs "
                + many + "; job '" + a.Record.Job + "')", whole && !many);
            ItemDrop.ItemData held = b.Gear.Owned(GearKind.Axe).FirstOrDefault();
            SetShare(b, held, 0.4f);
            yield return new WaitForSeconds(1f);
            // The axe is read again after the one-second wait, and its prefab and durability at
            // that moment are what the cairn must hold.
            held = b.Gear.Owned(GearKind.Axe).FirstOrDefault();
            string name = b.CitizenName;
            string bronzePrefab = held?.m_dropPrefab != null ? held.m_dropPrefab.name : "";
            float bronzeAt = held?.m_durability ?? -1f;
            Vector3 fell = b.transform.position;
            HitData fatal = new HitData();
            fatal.m_damage.m_slash = 10000;
            fatal.m_hitType = HitData.HitType.EnemyHit;
            fatal.m_point = fell;
            // EndFirstDays is called for B's colony before the 10000 slash enemy hit is applied at
            // B's position.
            DevHelpers.EndFirstDays(b.ColonyId); b.Body.Damage(fatal);
            SettlerCairn cairn = null;
            waited = 0;
            // Waits up to 5 s for a cairn in the colony; a found cairn is added to made with the
            // other objects the test created.
            while (cairn == null && waited < 5)
            {
                yield return new WaitForSeconds(0.5f);
                cairn = SettlerCairn.All.FirstOrDefault(c => string.Equals(ColonyAreas.ColonyAt(c.transform.position),
                    colony, StringComparison.Ordinal));
                waited += 0.5f;
            }
            if (cairn != null)
                made.Add(cairn.gameObject);
            // The map pin near the fall point under B's name is removed.
            Minimap.PinData hullPin = SettlerCairn.PinNear(fell, name);
            if (hullPin != null)
                Minimap.instance.RemovePin(hullPin);
            List<ItemDrop.ItemData> inCairn = cairn != null
                ? cairn.Container.GetInventory().GetAllItems().ToList() : new List<ItemDrop.ItemData>();
            // The grave item is matched by prefab name; with no axe the name is empty and nothing
            // matches.
            ItemDrop.ItemData grave = inCairn.FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == bronzePrefab);
            string said = grave != null
                ? "in the cairn at " + grave.m_durability.ToString("0.00") + ", tagged " + grave.m_customData.ContainsKey("vc_gear")
                : (cairn == null ? "no cairn" : "a cairn without it (" + string.Join(", ", inCairn.Select(Said)) + ")");
            Check(7, "A lumberjack who dies with an axe leaves a cairn holding it with its " +
                "durability (" + name + ", " + (bronzePrefab.Length > 0 ? bronzePrefab : "no axe")
                + " at " + bronzeAt.ToString("0.00") + ": " + said + ")", held != null && grave != null
                && Mathf.Abs(grave.m_durability - bronzeAt) <= 0.01f && !grave.m_customData.ContainsKey("vc_gear"));
            // Sums Marked items over the inventories of every colony building the colony manages;
            // the check also needs none in the cairn and a cairn to exist.
            int found = ColonyBuilding.All.Where(h => string.Equals(ColonyAreas.ColonyAt(
                h.transform.position), colony, StringComparison.Ordinal))
                .Select(h => h.GetComponent<Container>()?.GetInventory()).Where(i => i != null)
                .Sum(i => i.GetAllItems().Count(Marked));
            int inCairnOurs = inCairn.Count(Marked);
            Check(7, "No outfit piece goes into a chest or a cairn (a look piece and a marked " +
                "piece among their gear on " + a.CitizenName + " and " + name + ": " + found
                + " in the colony's chests, " + inCairnOurs + " in the cairn" + (cairn == null
                ? " (no cairn)" : "") + ")", cairn != null && found == 0 && inCairnOurs == 0);
            // Any axe A still owns is put back into hut A, and an AxeFlint is added if the chest
            // has none, so there is an axe to hold back.
            foreach (ItemDrop.ItemData spare in a.Gear.Owned(GearKind.Axe))
                a.Gear.PutBack(spare, hutA, out bool torn, false);
            if (CountAxes(hutChest) == 0)
                PutIn(hutA, "AxeFlint");
            int before = CountAxes(hutChest);
            Inventory bag = a.Body.GetInventory();
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            int stuffed = 0;
            // Every empty bag slot gets 50 Stone, with at most 200 additions.
            while (stone != null && bag.HaveEmptySlot() && stuffed < 200) { bag.AddItem(stone, 50); stuffed++; }
            a.RequestEmploy(hutA, "lumberjack");
            float hiring = 0;
            // Waits up to 40 s for A to be hut A's worker, then 25 s more with the bag full.
            while (WorkerOf(hutA) != a && hiring < 40) { yield return new WaitForSeconds(0.5f); hiring += 0.5f; }
            bool hired = WorkerOf(hutA) == a;
            yield return new WaitForSeconds(25f);
            // While the bag is full, A must own no axe in body or record, and the chest count must
            // equal the count before.
            bool still = a.Gear.Owned(GearKind.Axe).Count > 0 || a.Record.Gear.Any(g => IsAxe(g.Prefab));
            int while_ = CountAxes(hutChest);
            // Once the Stone is removed, polls for up to 30 s until both the record and the body
            // hold an axe.
            foreach (ItemDrop.ItemData piece in bag.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone").ToList())
                bag.RemoveItem(piece);
            bool reacted = false;
            hiring = 0;
            while (!reacted && hiring < 30)
            {
                yield return new WaitForSeconds(0.5f);
                reacted = a.Record.Gear.Any(g => IsAxe(g.Prefab)) && a.Gear.Owned(GearKind.Axe).Count > 0;
                hiring += 0.5f;
            }
            Check(8, "A lumberjack whose bag is full leaves the axe in the chest, and takes it " +
                "once there's room (" + a.CitizenName + ", hired " + hired + ", " + stuffed + " stacks of " +
                "stone: axes in the hut's chest " + before + " before, " + while_ + " while full, " +
                "theirs while full " + still + "; theirs once there's room " + reacted + ", left in the "
                + "chest " + CountAxes(hutChest) + ")", hired && stuffed > 0 && before > 0
                && while_ == before && !still && reacted);
            // Applying gear twice in a row must still leave exactly one axe in the body and one in
            // the record.
            a.Gear.ApplyToBody();
            a.Gear.ApplyToBody();
            int afterAdopt = AxesInBody(a);
            int recordAfter = a.Record.Gear.Count(g => IsAxe(g.Prefab));
            // Id and name are copied first, and after the reload the settler is looked up again in
            // Citizen.All by Id for up to 15 s, then given 5 s more.
            string id = a.Id;
            string settlerName = a.CitizenName;
            DevHelpers.UnloadAndReload(a.GetComponent<ZNetView>()); // the settler itself is unloaded and loaded again
            Citizen back = null;
            waited = 0;
            while (back == null && waited < 15)
            {
                yield return new WaitForSeconds(0.5f);
                back = Citizen.All.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
                waited += 0.5f;
            }
            yield return new WaitForSeconds(5f);
            // Missing after reload gives -1 for both counts, so the check fails.
            int afterLoad = back != null ? AxesInBody(back) : -1;
            int recordLoad = back != null ? back.Record.Gear.Count(g => IsAxe(g.Prefab)) : -1;
            Check(9, "Their own items made twice, and after the settler is unloaded and loaded " +
                "again: one axe in the body and one in the record (" + settlerName + ": made twice "
                + afterAdopt + " and " + recordAfter + "; " + (back != null ? "loaded again "
                + afterLoad + " and " + recordLoad : "not loaded again in 15 s") + ")",
                afterAdopt == 1 && recordAfter == 1 && back != null && afterLoad == 1 && recordLoad == 1);
 
 
        }
    }
}
