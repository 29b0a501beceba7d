/*
 * Helpers for a test class that checks settlers' gear. Crafting stations are counted or measured
 * only within the hall's workplace radius. Calm pauses a colony's other workers and returns the
 * list that Release needs to end those pauses. The chest helpers clone an item from its prefab,
 * set its stack, quality and durability, and add it to or remove it from every valid building of a
 * colony. Finish and NoLeftovers poll every half second until a timeout, and FellWatch is polled
 * with the current time to count the blows on one fresh beech until it falls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Drives the gear-and-tools checks one part at a time; each check logs
    /// a PASS or FAIL line.
    /// </summary>
    internal static partial class GearTest
    {
        /// <summary>
        /// The part names; each one selects a group of checks.
        /// </summary>
        internal static readonly string[] Parts = { "axes", "tools", "repair", "update" };

        /// <summary>
        /// Harmony by-reference accessor to the humanoid's private hidden right-hand item field, so
        /// the field can be read or written without reflection on each access.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        /// <summary>
        /// The nearest station of a prefab within a colony's workplace radius
        /// of its hall - the same reach a builder's supplies have, so the
        /// checks about the bench and the forge count the right one when
        /// there are two colonies in the world.
        /// </summary>
        private static float NearestStation(Vector3 from, string colony, string name)
        {
            // Without a hall there is no radius, so the result is float.MaxValue, the same value
            // as when no station is found.
            ColonyBuilding hall = ColonyBuilding.FindTownHall(colony);
            if (hall == null) return float.MaxValue;
            float radius = HallRules.RadiusOf(colony);
            // The filter uses horizontal distance to the hall, but the minimum is taken over
            // horizontal distance to from. DefaultIfEmpty stops Min from throwing on an empty set.
            // For example, a forge 10 m from the hall and 4 m from from gives 4 when the radius is
            // at least 10.
            return UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                .Where(s => s != null && s.m_name == name
                    && Utils.DistanceXZ(s.transform.position, hall.transform.position) <= radius)
                .Select(s => Utils.DistanceXZ(s.transform.position, from))
                .DefaultIfEmpty(float.MaxValue).Min();
        }

        /// <summary>Stations of a prefab within a colony's workplace radius of its hall.</summary>
        private static int Stations(string colony, string name)
        {
            ColonyBuilding hall = ColonyBuilding.FindTownHall(colony);
            // No hall gives zero rather than a count over the whole world.
            if (hall == null) return 0;
            float radius = HallRules.RadiusOf(colony);
            return UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                .Count(s => s != null && s.m_name == name
                    && Utils.DistanceXZ(s.transform.position, hall.transform.position) <= radius);
        }

        /// <summary>
        /// Holds every worker of a colony but one where they are for the
        /// given time. Returns who was held, to let go with.
        /// </summary>
        private static List<CitizenAI> Calm(string colony, Citizen keep, float seconds)
        {
            // The kept citizen and citizens without a CitizenAI are left out, so they are neither
            // paused nor returned.
            List<CitizenAI> calmed = Citizen.All
                .Where(c => c != null && c != keep && c.Record.ColonyId == colony)
                .Select(c => c.GetComponent<CitizenAI>()).Where(ai => ai != null).ToList();
            // Each pause lasts seconds unless Release ends it earlier.
            foreach (CitizenAI ai in calmed) ai.PauseForTest(seconds);
            return calmed;
        }

        /// <summary>
        /// Ends the pauses that Calm started by pausing each worker for zero seconds; workers
        /// destroyed since then are skipped.
        /// </summary>
        private static void Release(List<CitizenAI> calmed)
        {
            foreach (CitizenAI ai in calmed.Where(ai => ai != null)) ai.PauseForTest(0);
        }

        /// <summary>
        /// Clears the circle round each lumberjack's last felled tree - trees,
        /// logs, stumps and drops - then waits up to 20 s for none of them to
        /// be working on a leftover.
        /// </summary>
        private static IEnumerator NoLeftovers(Citizen[] lumberjacks)
        {
            // Lumberjacks with no recorded felled spot are skipped, and nothing is cleared for
            // them.
            foreach (Citizen c in lumberjacks.Where(c => c != null))
            {
                Vector3? felled = JobOf(c)?.FelledSpotForTest;
                if (!felled.HasValue) continue;
                Vector3 at = felled.Value;
                // ClearAround's return value is the tree count logged below; Tidy, given no tree
                // list, then removes logs, stumps and drops in the same 25 m circle.
                int trees = TestKit.ClearAround(at, 25f);
                Tidy(at, 25f, null);
                Log.Info($"vc_geartest: {c.CitizenName}'s last felled tree at ({at.x:0}, {at.z:0}): {trees} trees, logs, "
                    + $"stumps and rocks within {25:0} m cleared");
            }
            // Polls every 0.5 s, at most 40 times. If a lumberjack is still on a leftover at the
            // end, waiting stays true and the log line says so.
            bool waiting = true;
            for (float t = 0; waiting && t < 20; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                waiting = lumberjacks.Any(c => c != null && (JobOf(c)?.OnLeftoverForTest ?? false));
            }
            // Records each lumberjack's current target as the state check 12 starts from.
            Log.Info("vc_geartest: check 12's lumberjacks before its beeches: "
                + string.Join(", ", lumberjacks.Where(c => c != null)
                    .Select(c => $"{c.CitizenName} on {TargetName(c)}"))
                + (waiting ? " (one still on a leftover after 20 s)" : ""));
        }

        private static LumberjackJob JobOf(Citizen c)
        {
            // Null when the citizen has no CitizenAI or its job is not a LumberjackJob.
            return c != null ? c.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob : null;
        }

        private static string TargetName(Citizen c)
        {
            // No job or no target both read as "nothing".
            GameObject target = JobOf(c)?.TargetForTest;
            return target != null ? Utils.GetPrefabName(target) : "nothing";
        }

        /// <summary>
        /// Clears a circle: the given trees, the logs, the stumps in the
        /// ground and the item drops lying in it.
        /// </summary>
        private static void Tidy(Vector3 centre, float radius,
            IEnumerable<GameObject> trees = null)
        {
            // The trees are put into a list before any removal, so the caller's sequence is
            // enumerated only once.
            if (trees != null)
                foreach (GameObject t in trees.Where(t => t != null).ToList()) Remove(t);
            DevHelpers.ClearLogs(centre, radius);
            // Stumps are recognised only by a prefab name ending in _Stub within the horizontal
            // radius.
            foreach (Destructible s in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                .Where(d => d != null && Utils.GetPrefabName(d.gameObject).EndsWith("_Stub")
                    && Utils.DistanceXZ(d.transform.position, centre) <= radius).ToList())
                Remove(s.gameObject);
            // Only drops with a valid network view are removed, and the matches are fixed in a
            // list first.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && d.GetComponent<ZNetView>() != null && d.GetComponent<ZNetView>().IsValid()
                    && Utils.DistanceXZ(d.transform.position, centre) <= radius).ToList())
                Remove(d.gameObject);
        }

        /// <summary>
        /// Spreads count settlers evenly round the hall at 3, 4 or 5 m, chosen by i % 3. With count
        /// 6, settler 4 stands at 240 degrees and 4 m. Each is lifted 0.5 m above the ground. A
        /// count of zero runs no loop, so there is no division by zero.
        /// </summary>
        private static void AddSettlers(ColonyBuilding hall, int count)
        {
            System.Random rng = ColonyRandom.For("vc_geartest", "settlers");
            for (int i = 0; i < count; i++)
            {
                Citizen c = CitizenPrefab.Spawn(
                    OnGround(hall.transform.position + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * (3 + i % 3))
                        + Vector3.up * 0.5f, Quaternion.identity);
                // A failed spawn is skipped. The others are tied to the hall's colony and
                // position, and all of them share one rng.
                if (c != null) c.InitNew(hall.ColonyId, hall.transform.position, rng);
            }
        }

        /// <summary>Puts a tool, worn down to a share of its durability, into a chest.</summary>
        internal static bool Put(Inventory chest, string prefab, float share = 1f)
        {
            // A missing prefab or chest returns false without touching the chest.
            GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            if (prefabObject == null || chest == null) return false;
            // The quality is set before the maximum is read, because the maximum durability
            // depends on quality. For example, share 0.25 on a tool whose maximum is 200 gives 50.
            ItemDrop.ItemData item = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefabObject;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability() * share;
            // The result is AddItem's own, so a full chest gives false.
            return chest.AddItem(item);
        }

        /// <summary>The axe a worker is wielding; only a wielded axe counts.</summary>
        private static string InHand(Citizen c)
        {
            // A null worker or body, no weapon, a weapon without a drop prefab, or a weapon that
            // isn't an axe all give null.
            ItemDrop.ItemData weapon = c != null && c.Body != null ? c.Body.GetCurrentWeapon() : null;
            return weapon?.m_dropPrefab != null && GearItems.KindOf(weapon) == GearKind.Axe
                ? weapon.m_dropPrefab.name : null;
        }

        /// <summary>The axe a worker's gear holds, asked through the gear rather than the body's current weapon.</summary>
        private static string HeldPrefab(Citizen c)
        {
            // Reads the gear's axe slot, so the answer can differ from InHand when the body is
            // wielding something else.
            ItemDrop.ItemData held = c?.Gear.Held(GearKind.Axe);
            return held?.m_dropPrefab != null ? held.m_dropPrefab.name : null;
        }


        /// <summary>Puts a fresh tool into a hut's chest and logs whether it went in.</summary>
        private static void PutIn(ColonyBuilding hut, string prefab)
        {
            // Unlike Put, a missing prefab or chest is logged as false instead of returned, and
            // the tool goes in at full durability.
            GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData item = null;
            if (prefabObject != null)
            {
                item = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefabObject;
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
            }
            // The chest is reached through the hut's storage object; a break anywhere in that
            // chain gives null.
            Inventory chest = hut?.Storage?.GetComponent<Container>()?.GetInventory();
            bool added = chest != null && item != null && chest.AddItem(item);
            // A missing hut is logged as "missing hut" at level 0.
            Log.Event($"vc_geartest: a {prefab} put in the {hut?.TypeId ?? "missing hut"}'s chest (level {hut?.Level ?? 0}): {added}");
        }

        /// <summary>A hut's worker, if one is loaded.</summary>
        internal static Citizen WorkerOf(ColonyBuilding hut)
        {
            WorkerModule module = hut != null ? hut.GetComponent<WorkerModule>() : null;
            // Only a worker in the Loaded state is returned; any other state gives null.
            return module != null && module.FindWorker(out Citizen worker, out _)
                   == WorkerModule.WorkerState.Loaded
                ? worker : null;
        }

        /// <summary>
        /// The axe the citizen took out of the camp's chest, if they took one -
        /// found by its prefab in their gear.
        /// </summary>
        private static GearItem OwnAxe(Citizen citizen)
        {
            // Reads the citizen's gear record, not the body, and returns the first entry whose
            // prefab is Axe.
            return citizen?.Record.Gear.FirstOrDefault(g => g.Prefab == Axe);
        }

        /// <summary>An axe of a given quality and condition, as forged or as worn down in someone's hands.</summary>
        private static ItemDrop.ItemData MakeAxe(int quality, float durability)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Axe);
            if (prefab == null) return null;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = quality;
            // A negative durability means full. Any other value is capped at the maximum for that
            // quality, so 9999 gives exactly that maximum.
            item.m_durability = durability < 0f ? item.GetMaxDurability() : Mathf.Min(durability, item.GetMaxDurability());
            return item;
        }

        private static void PutAxe(Inventory chest, int quality, float durability)
        {
            ItemDrop.ItemData item = MakeAxe(quality, durability);
            bool added = chest != null && item != null && chest.AddItem(item);
            // Logs the durability actually set, or 0 when no axe could be made.
            Log.Event($"vc_geartest: a {Axe} of quality {quality} ({(item != null ? item.m_durability : 0f):0}) "
                      + $"put in the camp's chest: {added}");
        }

        /// <summary>
        /// Matches by skill type, so every tool that uses the axe skill goes, not only Axe itself.
        /// </summary>
        internal static void RemoveAxes(string colony) { RemoveTools(colony, Skills.SkillType.Axes); }

        /// <summary>Takes every tool of a skill out of a colony's chests.</summary>
        private static void RemoveTools(string colony, Skills.SkillType skill) => RemoveWhere(colony, i => i.m_shared.m_skillType == skill);

        /// <summary>
        /// Matches by drop-prefab name; items without a drop prefab are kept.
        /// </summary>
        private static void RemoveItems(string colony, string prefab) => RemoveWhere(colony,
            i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>
        /// Visits every valid building of the colony that has a Container; the rest are skipped.
        /// </summary>
        private static void RemoveWhere(string colony, Func<ItemDrop.ItemData, bool> which)
        {
            foreach (ColonyBuilding b in ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.ColonyId == colony))
            {
                Inventory inv = b.GetComponent<Container>()?.GetInventory();
                if (inv == null) continue;
                // The matches are put into a list first, so the inventory is not changed while it
                // is being enumerated; each match is removed whole.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(which).ToList()) inv.RemoveItem(it);
            }
        }

        internal static int CountIn(string colony, string prefab)
        {
            // Sums stack sizes, not slots: stacks of 3 and 5 count as 8. Buildings without a
            // container add nothing.
            return ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.ColonyId == colony)
                .Select(b => b.GetComponent<Container>()?.GetInventory())
                .Where(i => i != null)
                .Sum(i => i.GetAllItems().Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name == prefab)
                    .Sum(x => x.m_stack));
        }

        /// <summary>
        /// Waits up to 15 s for the site to have its order, finishes it at
        /// once, then waits up to 40 s for the building to stand.
        /// </summary>
        internal static IEnumerator Finish(ColonyBuilding building)
        {
            // A null building, or one without a ConstructionModule, returns with no waiting.
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            for (float t = 0; site != null && site.Order == null && t < 15; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // FinishNow is called only if an order arrived within the 15 s.
            if (site != null && site.Order != null) site.FinishNow();
            // Gives up after 40 s; nothing is returned, so the caller learns the outcome only from
            // the building's state.
            for (float t = 0; site != null && !site.IsBuilt && t < 40; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        internal static Vector3 OnGround(Vector3 at)
        {
            // Keeps x and z and sets y to the terrain height there.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        internal static void ClearAround(Vector3 centre, float radius, GameObject keep = null)
            => TestKit.ClearAround(centre, radius, keep);

        private static void Remove(GameObject go) => TestKit.Remove(go);

        private static void Check(int n, string what, bool ok)
        {
            // Every check adds to exactly one of the pass and fail tallies.
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_geartest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }

        private sealed class WearMeasure
        {
            public int Hits;
            public float Before, After;
            public bool Repairing;
            /// <summary>
            /// Starts at float.MaxValue, the same value NearestStation returns when no bench is
            /// found.
            /// </summary>
            public float NearestBench = float.MaxValue;
        }

        /// <summary>
        /// Counts the blows a lumberjack lands on one untouched beech until it
        /// falls; a fall the count doesn't add up on is dropped and the next
        /// beech is watched instead.
        /// </summary>
        private sealed class FellWatch
        {
            private readonly Citizen _who;
            private GameObject _tree, _hurt;
            private bool _on, _onTree;
            private int _blows, _lastBlows;
            private float _chop, _lastChop, _health, _startedAt;
            /// <summary>
            /// Hits stays -1 until a beech's fall is accepted; after that, Look does nothing.
            /// </summary>
            public int Hits = -1;
            public float ChopPerBlow, Seconds;
            public FellWatch(Citizen who) { _who = who; }

            /// <summary>
            /// Called repeatedly with a rising time. It adds the blows and chop landed since the
            /// last call, counting them only while the target is the watched beech, then handles
            /// the beech's fall, and finally decides whether to start watching a new beech.
            /// </summary>
            public void Look(float now)
            {
                if (Hits >= 0 || _who == null) return;
                GameObject at = (_who.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob)?.TargetForTest;
                SwingLog.Landed last = SwingLog.LandedFor(_who);
                if (_on)
                {
                    if (_onTree)
                    {
                        // SwingLog's totals are cumulative, so the difference from the last call
                        // gives this call's share: totals of 7 then 10 add 3 blows.
                        _blows += last.Blows - _lastBlows;
                        _chop += last.Chop - _lastChop;
                    }
                    if (last.Blows != _lastBlows)
                        Log.Info($"vc_geartest: {_who.CitizenName} +{last.Blows - _lastBlows} blows of {last.Chop - _lastChop:0.0} chop"
                            + (_onTree ? "" : " (not counted)") + ", "
                            + $"in hand {InHand(_who) ?? "no axe"}, target "
                            + $"{(at != null ? Utils.GetPrefabName(at) : "none")}");
                    // The baselines advance even when the target is elsewhere, so blows on other
                    // targets are never counted later.
                    _lastBlows = last.Blows; _lastChop = last.Chop;
                    if (_tree == null)
                    {
                        // A fall with no blows, or with counted chop more than 0.5 under the
                        // starting health, is rejected. For example, 250 chop against 300 health
                        // fails, and watching resumes on the next fresh beech.
                        if (_blows == 0 || _chop < _health - 0.5f)
                        {
                            Log.Event($"vc_geartest: {_who.CitizenName}'s beech fell on a count that doesn't add up "
                                + $"({_blows} blows of {_chop:0.0} chop against its health {_health:0}); the next one");
                            _on = false;
                            return;
                        }
                        Hits = _blows;
                        // For example, 320 chop over 8 hits gives 40.0 per blow.
                        ChopPerBlow = Hits > 0 ? _chop / Hits : 0f;
                        Seconds = now - _startedAt;
                        Log.Event($"vc_geartest: {_who.CitizenName} felled a beech in {Said}");
                        return;
                    }
                    // Logs only when the target switches onto or off the beech.
                    if ((at == _tree) != _onTree)
                        Log.Info($"vc_geartest: {_who.CitizenName}'s target "
                            + (at == _tree ? "back on their beech" : $"now {(at != null ? Utils.GetPrefabName(at) : "none")}"));
                    _onTree = at == _tree;
                }
                // Only a beech that is neither the current one nor the last hurt one can start a
                // watch. A new fresh beech also replaces a watch that is running, and resets its
                // counts.
                if (at == null || at == _tree || at == _hurt || Utils.GetPrefabName(at) != Beech) return;
                ZNetView view = at.GetComponent<ZNetView>();
                TreeBase tb = at.GetComponent<TreeBase>();
                float health = view != null && view.GetZDO() != null && tb != null
                    ? view.GetZDO().GetFloat(ZDOVars.s_health, tb.m_health) : -1f;
                // A beech below its full stored health has been hit already. It is remembered in
                // _hurt and skipped. A missing TreeBase or network data counts the same way, since
                // the health then reads as -1.
                if (tb == null || health < tb.m_health - 0.01f) { _hurt = at; return; }
                _health = health; _tree = at;
                // Clears 8 m round the beech but keeps the beech itself.
                GearTest.ClearAround(at.transform.position, 8f, keep: at);
                _on = _onTree = true;
                _blows = 0; _chop = 0f;
                // Sets the baselines to the totals at this moment, so blows landed before the
                // watch are excluded.
                _lastBlows = last.Blows; _lastChop = last.Chop; _startedAt = now;
            }

            /// <summary>
            /// A watch with no accepted fall reports a fixed no-beech message.
            /// </summary>
            public string Said => Hits < 0 ? "no beech felled in 300 s"
                : $"{Hits} landed hits of {ChopPerBlow:0.0} chop, {Seconds:0} s (its health at the start {_health:0})";
        }
    }
}
