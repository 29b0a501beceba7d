/*
 * Keeps a settler's own tools in step between the gear list in their saved record and the items in
 * their body's bag whose "vc_gear" tag matches an entry there. Take scans the colony's stores,
 * tags the chosen item with a fresh id, adds a record entry and saves. PutBack and HandBackAll
 * store an untagged copy, then drop the item from bag and record. Wear changes durability in both
 * places but leaves the save to SaveIfDue, while every other change saves at once and clears that
 * pending flag. Nearly every method does nothing unless Ready holds, so only the instance that
 * owns the NPC changes gear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    internal sealed class SettlerGear
    {
        /// <summary>
        /// Delay in game seconds between the first unsaved wear and the save SaveIfDue makes.
        /// </summary>
        private const float SaveSeconds = 30f;

        private readonly Citizen _citizen;
        /// <summary>
        /// Set by Wear and cleared by every save made here, because each save writes the record
        /// that Wear already changed.
        /// </summary>
        private bool _unsaved;
        /// <summary>
        /// Game time of the first wear since the last save; later wears leave it alone, so the save
        /// comes 30 seconds after the first of them.
        /// </summary>
        private float _wornAt;
        /// <summary>
        /// Per kind, the last BrokenMendable result and the game time it was read; null results are
        /// cached as well.
        /// </summary>
        private readonly Dictionary<GearKind, KeyValuePair<float, ItemDrop.ItemData>> _brokenSeen
            = new Dictionary<GearKind, KeyValuePair<float, ItemDrop.ItemData>>();
        /// <summary>
        /// Per-kind status text written by SetStop and read by StopStatus.
        /// </summary>
        private readonly Dictionary<GearKind, string> _stops = new Dictionary<GearKind, string>();
        /// <summary>
        /// Earliest game time ReturnUnneededIfDue may run again; JobLost sets it to 0 so the next
        /// call runs at once.
        /// </summary>
        private float _returnAt;
        /// <summary>
        /// Makes the "keeps tools" log line appear once per job loss, until JobLost resets it.
        /// </summary>
        private bool _saidKept;
        /// <summary>
        /// Workplace id that ReturnHut prefers over the current workplace; cleared once every
        /// unneeded tool has gone back.
        /// </summary>
        private string _returnTo = "";
        /// <summary>
        /// Tag id of the tool being mended, which ReturnUnneeded never sends back; empty means
        /// none.
        /// </summary>
        internal string MendingId = "";

        public SettlerGear(Citizen citizen) { _citizen = citizen; }

        private bool Ready
        {
            get
            {
                // The casts to UnityEngine.Object use Unity's equality, so a destroyed citizen or
                // body counts as null here.
                return _citizen != null && _citizen.IsOwner
                    && _citizen.Body != null
                    && _citizen.Body.GetInventory() != null;
            }
        }

        private System.Collections.Generic.List<GearItem> Own
        {
            // The record's own list, not a copy: adding or removing here changes what the next
            // _citizen.Save writes.
            get { return _citizen.Record.Gear; }
        }

        // The tools in this settler's bag tagged as their own, when this instance holds the NPC's state.
        private System.Collections.Generic.List<ItemDrop.ItemData> Tagged()
        {
            if (!Ready)
            {
                return new System.Collections.Generic.List<ItemDrop.ItemData>();
            }
            // Only tags found in the record count, so a tagged item the record no longer lists is
            // not returned here.
            System.Collections.Generic.HashSet<string> ids = new System.Collections.Generic.HashSet<string>(
                System.Linq.Enumerable.Select(Own, (GearItem g) => g.Id));
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                _citizen.Body.GetInventory().GetAllItems(), (ItemDrop.ItemData i) => ids.Contains(GearItems.TagOf(i))));
        }

        // The working one of a kind, first in keeping order. Broken gear is never the working one.
        public ItemDrop.ItemData Held(GearKind kind)
        {
            // Broken items are filtered out before sorting, and the result is null when no working
            // one of the kind is carried.
            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(Tagged(), i => GearItems.KindOf(i) == kind && !GearItems.IsBroken(i)),
                i => i, KeepOrder));
        }

        // A settler's own tools in keeping order.
        private System.Collections.Generic.IComparer<ItemDrop.ItemData> KeepOrder
        {
            get
            {
                // Builds a comparer on each read; two items are ranked by GearRules.CompareOwn on
                // snapshots taken by RankOf.
                return System.Collections.Generic.Comparer<ItemDrop.ItemData>.Create(
                    (ItemDrop.ItemData x, ItemDrop.ItemData y) => GearRules.CompareOwn(RankOf(x), RankOf(y)));
            }
        }

        /// <summary>
        /// InHand is false whenever the body is gone, so a missing body never throws while ranking.
        /// </summary>
        private OwnTool RankOf(ItemDrop.ItemData item)
        {
            return new OwnTool {
                Broken = GearItems.IsBroken(item),
                Tier = GearItems.TierOf(item),
                Quality = item.m_quality,
                InHand = _citizen.Body != null && _citizen.Body.IsItemEquiped(item),
                Durability = item.m_durability
            };
        }

        public bool Owns(GearKind kind)
        {
            // Unlike Held, broken tools count here too.
            return System.Linq.Enumerable.Any(Tagged(), i => GearItems.KindOf(i) == kind);
        }

        // Every one of a kind they carry, broken ones included.
        public System.Collections.Generic.List<ItemDrop.ItemData> Owned(GearKind kind)
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Tagged(), i => GearItems.KindOf(i) == kind));
        }

        // Take the colony's best tool of the kind from its stores as their own; busy says whether
        // a store was busy.
        public ItemDrop.ItemData Take(GearKind kind, int minTier, int maxTier, ColonyBuilding hut, out bool busy)
        {
            // Passes broken as false, so only working store items become candidates.
            return Take(kind, hut,
                s => GearRules.Choose(s, kind, minTier, maxTier), false, null, out busy);
        }

        public ItemDrop.ItemData TakeBetter(ItemDrop.ItemData than, int maxTier, ColonyBuilding hut, out bool busy)
        {
            // busy must be assigned before any return, including the null case.
            busy = false;
            if (than == null)
            {
                return null;
            }
            int tier = GearItems.TierOf(than);
            int quality = than.m_quality;
            GearKind kind = GearItems.KindOf(than);
            // Keeps only candidates Better than the given tool's tier and quality, then lets
            // Choose pick among them between that tier and maxTier.
            return Take(kind, hut, s => GearRules.Choose(s.Where(c => GearRules.Better(c, tier, quality)), kind, tier, maxTier),
                false, null, out busy);
        }

        // A broken tool of the kind from the colony's stores, to be mended in place of `than`.
        public ItemDrop.ItemData TakeToMend(ItemDrop.ItemData than, int maxTier, ColonyBuilding hut,
            Func<ItemDrop.ItemData, bool> mendable, out bool busy)
        {
            busy = false;
            if (than == null)
            {
                return null;
            }
            int tier = GearItems.TierOf(than);
            int quality = than.m_quality;
            GearKind kind = GearItems.KindOf(than);
            // broken as true makes the scan list only broken store items that pass Mendable and
            // the caller's mendable test.
            return Take(kind, hut, s => GearRules.ToMend(s, kind, maxTier, tier, quality), true, mendable, out busy);
        }

        // A broken, mendable tool of their own that is better than `than`.
        public ItemDrop.ItemData OwnToMend(ItemDrop.ItemData than, Func<ItemDrop.ItemData, bool> mendable)
        {
            if (than == null)
            {
                return null;
            }
            int tier = GearItems.TierOf(than);
            int quality = than.m_quality;
            // Tries the highest tier first, then the highest quality, and returns the first one
            // that passes mendable. With broken own tools of tier 3 and tier 2, both better than a
            // tier 1 tool, tier 3 is returned unless mendable rejects it, and then tier 2.
            return Owned(GearItems.KindOf(than))
                .Where(i => GearItems.IsBroken(i) && GearItems.Mendable(i)
                    && GearRules.Better(new GearCandidate { Tier = GearItems.TierOf(i), Quality = i.m_quality }, tier, quality))
                .OrderByDescending(GearItems.TierOf).ThenByDescending(i => i.m_quality)
                .FirstOrDefault(i => mendable == null || mendable(i));
        }

        private ItemDrop.ItemData Take(GearKind kind, ColonyBuilding hut,
            Func<IEnumerable<GearCandidate>, GearCandidate> choose, bool broken,
            Func<ItemDrop.ItemData, bool> mendable, out bool busy)
        {
            // busy stays false on every early return below; only TakeGear sets it.
            busy = false;
            if (!Ready || kind == GearKind.None)
            {
                return null;
            }
            string colonyId = _citizen.ColonyId;
            if (string.IsNullOrEmpty(colonyId))
            {
                return null;
            }
            // Each candidate's Store is an index into this list, which is used again after
            // choosing, so the list must not change in between.
            List<StorageModule> stores = BuilderTools.ColonyStores(colonyId, hut, _citizen.transform.position);
            List<GearCandidate> all = new List<GearCandidate>();
            for (int s = 0; s < stores.Count; s++)
            {
                StorageModule store = stores[s];
                Container container = store != null ? store.GetComponent<Container>() : null;
                if (container == null || container.GetInventory() == null)
                {
                    continue;
                }
                ColonyBuilding building = store.GetComponent<ColonyBuilding>();
                // A watchtower's chest is skipped unless it belongs to the hut itself.
                if (building != null && building != hut
                    && building.TypeId == "watchtower")
                {
                    continue;
                }
                bool servesHut = hut != null
                    && store.GetComponent<ColonyBuilding>() == hut;
                // Spare count per prefab in this store, asked once per prefab. It isn't lowered as
                // items are listed, so every matching item of a prefab with a positive count
                // becomes a candidate.
                Dictionary<string, int> spare = new Dictionary<string, int>();
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                {
                    // An item needs a drop prefab, because its name keys spare counts and the
                    // later prefab lookup. It must also be of the wanted kind, match the wanted
                    // broken state and not be an outfit piece.
                    if (item.m_dropPrefab == null
                        || GearItems.KindOf(item) != kind || GearItems.IsBroken(item) != broken
                        || GearLoss.IsOutfitPiece(item.m_customData))
                    {
                        continue;
                    }
                    if (broken && (!GearItems.Mendable(item) || (mendable != null && !mendable(item))))
                    {
                        continue;
                    }
                    string prefab = item.m_dropPrefab.name;
                    int count;
                    if (!spare.TryGetValue(prefab, out count))
                    {
                        spare[prefab] = count = store.Spare(prefab, servesHut);
                    }
                    if (count <= 0)
                    {
                        continue;
                    }
                    float maxDurability = item.GetMaxDurability();
                    // DurabilityShare is current over maximum durability, e.g. 50 of 200 gives
                    // 0.25. Items without a maximum count as 1.
                    all.Add(new GearCandidate {
                        Prefab = prefab,
                        Kind = kind,
                        Tier = GearItems.TierOf(item),
                        Quality = item.m_quality,
                        DurabilityShare = maxDurability > 0f ? item.m_durability / maxDurability : 1f,
                        Store = s
                    });
                }
            }

            // choose gets every candidate from every store and returns one of them or null.
            GearCandidate chosen = choose(all);
            if (chosen == null)
            {
                return null;
            }

            StorageModule source = stores[chosen.Store];
            Inventory bag = _citizen.Body.GetInventory();
            // Room in the bag is checked before anything leaves the store, so a full bag never
            // empties a chest.
            GameObject prefabObject = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(chosen.Prefab) : null;
            if (prefabObject == null || !bag.CanAddItem(prefabObject, 1))
            {
                Log.Info(_citizen.CitizenName + " can't take the colony's " + chosen.Prefab + ": their bag is full");
                return null;
            }

            bool servesMajor = hut != null
                && source.GetComponent<ColonyBuilding>() == hut;
            // The mendable test goes to TakeGear as well, so for broken gear the store hands over
            // only an item passing the same rule.
            ItemDrop.ItemData taken = source.TakeGear(chosen.Prefab, servesMajor, out busy, broken,
                broken ? (i => GearItems.Mendable(i) && (mendable == null || mendable(i))) : (Func<ItemDrop.ItemData, bool>)null);
            if (taken == null)
            {
                return null;
            }

            // The id is unique within the record. The tag is written before AddItem, so on failure
            // it is removed again before the item goes back to the store, and the item is dropped
            // above the settler's feet if the store refuses it. Either way null is returned.
            string id = NewIdNotOwned();
            if (taken.m_customData == null)
            {
                taken.m_customData = new Dictionary<string, string>();
            }
            taken.m_customData["vc_gear"] = id;
            if (!bag.AddItem(taken))
            {
                taken.m_customData.Remove("vc_gear");
                bool full;
                if (!source.PutGear(taken, out full))
                {
                    Log.Warn(_citizen.CitizenName + " couldn't take the colony's " + chosen.Prefab
                        + " nor put it back: it lies at their feet");
                    ItemDrop.DropItem(taken, 1, _citizen.transform.position + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
                }
                return null;
            }

            // The record entry is built from the taken item and saved at once, which also writes
            // any wear still pending, so the flag is cleared.
            Own.Add(GearItems.From(taken, id));
            _citizen.Save();
            _unsaved = false;
            float max = taken.GetMaxDurability();
            // Durability is logged as a percentage, e.g. 150 of 200 shows as 75%; an item with no
            // maximum shows 100%.
            Log.Info(string.Format("{0} takes the colony's {1} (quality {2}, ", _citizen.CitizenName,
                    chosen.Prefab, taken.m_quality)
                + string.Format("{0:0}%) as their own{1}", max > 0f ? taken.m_durability / max * 100f : 100f,
                    broken ? ", broken, to mend it" : ""));
            return taken;
        }

        // A tool they use gets worn by the given number of uses.
        public void Wear(ItemDrop.ItemData item, float uses)
        {
            // Items that don't use durability and non-positive use counts leave everything
            // unchanged.
            if (!Ready || item == null || item.m_shared == null || !item.m_shared.m_useDurability || uses <= 0f)
            {
                return;
            }
            // Only items whose tag matches a record entry wear here.
            GearItem gear = OwnEntry(item);
            if (gear == null)
            {
                return;
            }
            float before = GearItems.DurabilityOf(gear, item);
            // The new value comes from GearWear.After using the item's drain per use, the uses,
            // the colony's gear wear percent and the game's durability rate.
            float after = GearWear.After(before, item.m_shared.m_useDurabilityDrain, uses,
                Colony.Creative.GearWearPercent(_citizen.ColonyId), Game.m_durabilityRate);
            // When neither value would change, nothing is written and no pending save starts.
            if (UnityEngine.Mathf.Approximately(after, before) && UnityEngine.Mathf.Approximately(item.m_durability, before))
            {
                return;
            }
            gear.Durability = after;
            item.m_durability = after;
            // _wornAt moves only on the step from saved to unsaved.
            if (!_unsaved)
            {
                _wornAt = UnityEngine.Time.time;
            }
            _unsaved = true;
        }

        // Their own tool fixed: raised to full, and the record keeps that durability.
        public void Repaired(ItemDrop.ItemData item)
        {
            if (!Ready || item == null)
            {
                return;
            }
            GearItem gear = OwnEntry(item);
            if (gear == null)
            {
                return;
            }
            // Sets full durability on both item and record and saves at once rather than waiting
            // for SaveIfDue.
            item.m_durability = item.GetMaxDurability();
            gear.Durability = item.m_durability;
            _citizen.Save();
            _unsaved = false;
        }

        // Their own goes back where their job keeps tools: `preferred` first (the job's workplace), then their TownHall, then every other storage they may use.
        public bool PutBack(ItemDrop.ItemData item, ColonyBuilding preferred, out bool busy, bool passOverBusy = false)
        {
            // Outfit pieces and untagged items are never put back here.
            busy = false;
            if (!Ready || item == null || GearLoss.IsOutfitPiece(item.m_customData))
            {
                return false;
            }
            GearItem gear = OwnEntry(item);
            if (gear == null)
            {
                return false;
            }
            string cid = _citizen.ColonyId;
            // The try order is preferred, then the town hall, then the colony's other stores. Each
            // chest is listed once, so a hall that is also the workplace is tried only once.
            List<ColonyBuilding> wanted = new List<ColonyBuilding>();
            if (preferred != null)
            {
                wanted.Add(preferred);
            }
            ColonyBuilding hall = ColonyBuilding.FindTownHall(cid);
            if (hall != null && !wanted.Contains(hall))
            {
                wanted.Add(hall);
            }
            List<StorageModule> tried = new List<StorageModule>();
            foreach (ColonyBuilding b in wanted)
            {
                if (b != null && b.Storage != null
                    && !tried.Contains(b.Storage))
                {
                    tried.Add(b.Storage);
                }
            }
            if (!string.IsNullOrEmpty(cid))
            {
                foreach (StorageModule s in BuilderTools.ColonyStores(cid, preferred, _citizen.transform.position))
                {
                    if (s != null && !tried.Contains(s))
                    {
                        tried.Add(s);
                    }
                }
            }

            // The copy gets its own customData dictionary, so removing the tag from the copy
            // leaves the bag item's tag in place if no store takes it.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_customData = item.m_customData != null ? new Dictionary<string, string>(item.m_customData) : new Dictionary<string, string>();
            copy.m_customData.Remove("vc_gear");
            copy.m_equipped = false;
            bool someBusy = false;
            foreach (StorageModule s in tried)
            {
                // Without passOverBusy the first busy store ends the attempt with busy true.
                // Otherwise that store, like a refusing one, is skipped for the next.
                if (!s.PutGear(copy, out busy))
                {
                    if (busy && !passOverBusy)
                    {
                        return false;
                    }
                    someBusy |= busy;
                    continue;
                }
                // The original leaves the bag and the record only after a store has accepted the
                // copy.
                Humanoid body = _citizen.Body;
                if (body.IsItemEquiped(item))
                {
                    body.UnequipItem(item, false);
                }
                body.GetInventory().RemoveItem(item);
                Own.Remove(gear);
                _citizen.Save();
                _unsaved = false;
                ColonyBuilding building = s.GetComponent<ColonyBuilding>();
                Log.Info(_citizen.CitizenName + " puts their " + gear.Prefab + " back in the "
                    + (building != null ? building.TypeId : s.name) + "'s chest");
                return true;
            }
            // When no store took it, busy reports whether any store was busy.
            busy = someBusy;
            return false;
        }

        // The going-away step: everything of their own goes back to the colony's chests. What no
        // chest took goes with them, named in the returned string.
        public string HandBackAll()
        {
            if (!Ready || string.IsNullOrEmpty(_citizen.ColonyId))
            {
                return "";
            }
            // Tools of no kind and outfit pieces are not handed back.
            List<ItemDrop.ItemData> possessions = Tagged().Where(
                i => GearItems.KindOf(i) != GearKind.None && !GearLoss.IsOutfitPiece(i.m_customData)).ToList();
            ColonyBuilding preferred = ReturnHut();
            // PutBack runs for every tool inside Count, skipping busy chests, and returned counts
            // the successes for the log.
            int returned = possessions.Count(t => { bool b; return PutBack(t, preferred, out b, true); });
            // _returnTo is cleared whatever was returned, since the settler is leaving.
            _returnTo = "";
            // Own still holds what no chest took, and any record entry with no item in the bag.
            if (Own.Count == 0)
            {
                return "";
            }
            // TakeAllForCairn empties bag and record, and the remaining tools are turned into the
            // returned string.
            string bag = SendAwayRules.ToolsGoing(TakeAllForCairn());
            if (bag.Length > 0)
            {
                Log.Info(string.Format("{0} hands {1} tool(s) of their own to the camp as they go: no chest here took them ({2} did)",
                    _citizen.CitizenName, GearKit.Decode(bag).Count, returned));
            }
            return bag;
        }

        // Update day: the tools the colony would have lent for their job are given to them as their
        // own, once, on a record that kept no gear of its own yet.
        public void RunUpdateDay(ColonyBuilding hut)
        {
            // Due decides from OwnGear, employment and the flag passed in. Because OwnGear is set
            // true below, a record gets this only once.
            CitizenRecord record = _citizen != null ? _citizen.Record : null;
            if (!Ready || record == null || hut == null
                || !GearUpdateDay.Due(record.OwnGear, record.IsEmployed, true))
            {
                return;
            }
            string job = record.Job;
            // Returns without setting OwnGear, so a later call can still give the tools for this
            // job.
            if (GearUpdateDay.WaitsForPart2(job))
            {
                return;
            }
            // What the colony would have lent, per kind their job needs.
            Dictionary<GearKind, string> verdicts = new Dictionary<GearKind, string>();
            // Only kinds for which the colony would lend something get a verdict.
            foreach (GearKind need in GearRules.Needs(job))
            {
                string lent = WouldHaveLent(need, job, hut);
                if (lent.Length > 0)
                {
                    verdicts[need] = lent;
                }
            }
            // Gifts also gets the AxeFlint floor and the kinds already carried. A null result
            // leaves OwnGear unset, so the record is checked again later.
            List<string> given = GearUpdateDay.Gifts(job, verdicts, "AxeFlint",
                Tagged().Select(GearItems.KindOf));
            if (given == null)
            {
                return;
            }
            List<string> kept = new List<string>();
            foreach (string prefab in given)
            {
                // New gear starts at quality 1 and the current world level.
                GearItem gear = new GearItem { Id = NewIdNotOwned(), Prefab = prefab, Quality = 1,
                    Durability = -1f, WorldLevel = Game.m_worldLevel };
                // An unknown prefab is logged and skipped, so the record never gains an entry the
                // game can't make.
                if (GearItems.ToItemData(gear, false) == null)
                {
                    Log.Warn("Update day: " + _citizen.CitizenName + "'s " + prefab + " is no item the game knows: not given");
                    continue;
                }
                Own.Add(gear);
                kept.Add(prefab);
            }
            // ApplyToBody puts the new entries into the bag. OwnGear is set and saved even when
            // nothing was kept.
            ApplyToBody();
            record.OwnGear = true;
            _citizen.Save();
            _unsaved = false;
            if (kept.Count > 0)
            {
                Log.Info(GearUpdateDay.LogLine(_citizen.CitizenName, job, kept));
            }
        }

        // The prefab of the kind the colony would have lent, or "": the best tool in the colony's
        // stores within the hut's tier cap; for the lumberjack's axe, measured against AxeFlint.
        private string WouldHaveLent(GearKind kind, string job, ColonyBuilding hut)
        {
            // A cultivator is lent only if one is found in the colony; tier plays no part.
            if (kind == GearKind.Cultivator)
            {
                return BuilderTools.InColony(hut, "Cultivator") ? "Cultivator" : "";
            }
            // Kinds other than axe, pickaxe, hoe and cultivator, or a settler with no colony, get
            // nothing.
            if ((kind != GearKind.Axe && kind != GearKind.Pickaxe && kind != GearKind.Hoe) || string.IsNullOrEmpty(_citizen.ColonyId))
            {
                return "";
            }
            ToolKind tool = kind == GearKind.Pickaxe ? ToolKind.Pickaxe
                : kind == GearKind.Axe ? ToolKind.Axe : ToolKind.Hoe;
            // The hut's level caps the tier of the tool that is searched for.
            int cap = HutLevels.ToolTierCap(tool, hut.Level);
            ToolInfo best = BuilderTools.FindIn(
                BuilderTools.ColonyStores(_citizen.ColonyId, hut, _citizen.transform.position), tool, 0, cap);
            if (best == null)
            {
                return "";
            }
            // Only a lumberjack's axe goes through AxeLent, compared with AxeFlint's tool tier, or
            // 0 when that prefab is missing.
            if (kind != GearKind.Axe || job != "lumberjack")
            {
                return best.Prefab;
            }
            GameObject floor = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("AxeFlint") : null;
            ItemDrop fc = floor != null ? floor.GetComponent<ItemDrop>() : null;
            return GearUpdateDay.AxeLent(best.Prefab, best.Tier, fc != null ? fc.m_itemData.m_shared.m_toolTier : 0);
        }

        // Puts the body's bag in line with the record: tagged items the record doesn't know (or
        // doubles) are removed, the rest carry the record's durability, and missing ones are added.
        public void ApplyToBody()
        {
            if (!Ready)
            {
                return;
            }
            Humanoid body = _citizen.Body;
            Inventory bag = body.GetInventory();
            // For each id the first record entry wins; null entries and empty ids are ignored.
            Dictionary<string, GearItem> owned = new Dictionary<string, GearItem>();
            foreach (GearItem g in Own)
            {
                if (g != null && !string.IsNullOrEmpty(g.Id) && !owned.ContainsKey(g.Id))
                {
                    owned[g.Id] = g;
                }
            }
            HashSet<string> carried = new HashSet<string>();
            // ToList takes a snapshot because items are removed from the bag inside the loop.
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToList())
            {
                string id = GearItems.TagOf(item);
                if (id.Length == 0)
                {
                    continue;
                }
                GearItem gear;
                // An item goes when its tag is unknown to the record or a second item carries the
                // same id, so each id stays in the bag at most once.
                if (!owned.TryGetValue(id, out gear) || !carried.Add(id))
                {
                    if (body.IsItemEquiped(item))
                    {
                        body.UnequipItem(item, false);
                    }
                    bag.RemoveItem(item);
                    continue;
                }
                float durability = GearItems.DurabilityOf(gear, item);
                if (!UnityEngine.Mathf.Approximately(item.m_durability, durability))
                {
                    item.m_durability = durability;
                }
            }
            // Record entries with no item in the bag are rebuilt. If one can't be made or doesn't
            // fit, it stays in the record only.
            foreach (GearItem gear in owned.Values)
            {
                if (carried.Contains(gear.Id))
                {
                    continue;
                }
                ItemDrop.ItemData item = GearItems.ToItemData(gear, true);
                if (item == null)
                {
                    Log.Warn(_citizen.CitizenName + "'s own " + gear.Prefab + " is no item the game knows now (a mod removed?): kept in their record");
                    continue;
                }
                if (!bag.AddItem(item))
                {
                    Log.Warn(_citizen.CitizenName + "'s own " + gear.Prefab + " doesn't fit in their bag: kept in their record");
                }
            }
        }

        // Their job is lost: the old workplace is remembered as the place their tools go back to,
        // and the next return is due at once.
        public void JobLost(string oldWorkplaceId)
        {
            // An empty id keeps any workplace remembered earlier.
            if (!string.IsNullOrEmpty(oldWorkplaceId))
            {
                _returnTo = oldWorkplaceId;
            }
            _returnAt = 0f;
            _saidKept = false;
        }

        // Returns unneeded tools at most once every ten seconds.
        public void ReturnUnneededIfDue()
        {
            if (UnityEngine.Time.time < _returnAt)
            {
                return;
            }
            // The next time is set before the attempt, so even a run that returns nothing waits 10
            // seconds.
            _returnAt = UnityEngine.Time.time + 10f;
            ReturnUnneeded();
        }

        public int ReturnUnneeded()
        {
            if (!Ready || string.IsNullOrEmpty(_citizen.ColonyId) || _citizen.Body.InAttack())
            {
                return 0;
            }
            // Nothing goes back mid-swing, and the tool MendingId names stays with them while it is mended.
            List<ItemDrop.ItemData> own = Tagged().OrderBy(i => i, KeepOrder)
                .Where(i => GearItems.KindOf(i) != GearKind.None && !GearLoss.IsOutfitPiece(i.m_customData)
                    && (MendingId.Length == 0 || GearItems.TagOf(i) != MendingId)).ToList();
            List<int> back = GearRules.Unneeded(_citizen.Record.Job,
                own.Select(GearItems.KindOf).ToList(), own.Select(i => GearItems.IsBroken(i) ? -1 : GearItems.TierOf(i)).ToList(), own.Select(i => i.m_quality).ToList());
            if (back.Count == 0)
            {
                _returnTo = "";
                return 0;
            }
            ColonyBuilding preferred = ReturnHut();
            int returned = 0;
            // A failed put back caused by a busy store stops the loop, and the rest wait for the
            // next run. Any other failure moves on to the next tool.
            foreach (int n in back)
            {
                bool busy;
                if (PutBack(own[n], preferred, out busy))
                {
                    returned++;
                }
                else if (busy)
                {
                    break;
                }
            }
            // _returnTo stays set until every unneeded tool has gone back, so later runs still aim
            // at the old workplace.
            if (returned == back.Count)
            {
                _returnTo = "";
            }
            else if (!_saidKept)
            {
                _saidKept = true;
                Log.Info(string.Format("{0} keeps {1} tool(s) their job doesn't use for now: no chest of the colony took them",
                    _citizen.CitizenName, back.Count - returned));
            }
            return returned;
        }

        // The remembered or current workplace, if it is a valid building of their colony with a chest.
        private ColonyBuilding ReturnHut()
        {
            // A remembered workplace takes precedence over the current one.
            ColonyBuilding hut = ColonyBuilding.FindById(_returnTo.Length > 0 ? _returnTo : _citizen.Record.Workplace);
            return hut != null && hut.IsValid && hut.ColonyId == _citizen.ColonyId
                && hut.Storage != null ? hut : null;
        }

        // Everything they own leaves the bag and the record and is returned as copies with their
        // current durability.
        public List<GearItem> TakeAllForCairn()
        {
            List<GearItem> baggage = new List<GearItem>();
            if (!Ready)
            {
                return baggage;
            }
            Humanoid body = _citizen.Body;
            // Each record entry first takes the item's durability, so the copies carry the current
            // value. Entries with no item in the bag keep their recorded durability.
            foreach (ItemDrop.ItemData item in Tagged())
            {
                GearItem gear = OwnEntry(item);
                if (gear != null)
                {
                    gear.Durability = item.m_durability;
                }
                if (body.IsItemEquiped(item))
                {
                    body.UnequipItem(item, false);
                }
                body.GetInventory().RemoveItem(item);
            }
            // Copies are taken before the list is cleared, because clearing changes the record
            // itself.
            baggage.AddRange(Own.Select(g => g.Copy()));
            Own.Clear();
            _citizen.Save();
            _unsaved = false;
            return baggage;
        }

        // BrokenMendable, read at most once a second per kind.
        public ItemDrop.ItemData BrokenMendableNow(GearKind kind)
        {
            KeyValuePair<float, ItemDrop.ItemData> seen;
            // A result younger than one second is reused, even when it is null.
            if (_brokenSeen.TryGetValue(kind, out seen) && UnityEngine.Time.time - seen.Key < 1f)
            {
                return seen.Value;
            }
            ItemDrop.ItemData fresh = BrokenMendable(kind);
            _brokenSeen[kind] = new KeyValuePair<float, ItemDrop.ItemData>(UnityEngine.Time.time, fresh);
            return fresh;
        }

        public ItemDrop.ItemData BrokenMendable(GearKind kind)
        {
            // A broken tool counts only when no working one of the kind is held; the first broken,
            // mendable one in bag order is returned.
            if (Held(kind) != null)
            {
                return null;
            }
            return Owned(kind).FirstOrDefault(i => GearItems.IsBroken(i) && GearItems.Mendable(i));
        }

        // The status their job line takes while a broken tool waits for repair: a status set for
        // the kind, else the repairing line naming the broken tool.
        public string StopStatus(GearKind kind, ItemDrop.ItemData broken)
        {
            string note;
            // A status set for the kind wins. Otherwise the repairing line is built, with an empty
            // name when broken is null.
            return _stops.TryGetValue(kind, out note) && note.Length > 0
                ? note : GearWords.RepairingStatus(broken != null ? broken.m_shared.m_name : "");
        }

        internal void SetStop(GearKind kind, string status)
        {
            // A null or empty status clears the kind's entry, so StopStatus falls back to the
            // repairing line.
            if (string.IsNullOrEmpty(status))
            {
                _stops.Remove(kind);
                return;
            }
            _stops[kind] = status;
        }

        // The gear note the body's owner shares through the ZDO.
        internal void SetNote(string note)
        {
            // Only the owner writes, and only when the value differs, so an unchanged note never
            // touches the ZDO.
            ZNetView view = _citizen != null ? _citizen.GetComponent<ZNetView>() : null;
            if (_citizen == null || !_citizen.IsOwner || view == null || !view.IsValid())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetString("vc_gear_note", "") != (note ?? ""))
            {
                zdo.Set("vc_gear_note", note ?? "");
            }
        }

        public static string NoteOf(Citizen citizen)
        {
            ZNetView view = citizen != null ? citizen.GetComponent<ZNetView>() : null;
            // Any peer may read the note; it is empty when the citizen has no valid view.
            return view != null && view.IsValid() ? view.GetZDO().GetString("vc_gear_note", "") : "";
        }

        // Wear changed their own gear's durability with no save of its own: the record is written
        // back 30 seconds after the first unsaved wear.
        public void SaveIfDue()
        {
            // Nothing is written until 30 seconds after the first unsaved wear, and only when this
            // instance is Ready.
            if (!_unsaved || !Ready || UnityEngine.Time.time - _wornAt < SaveSeconds)
            {
                return;
            }
            _citizen.Save();
            _unsaved = false;
        }

        private GearItem OwnEntry(ItemDrop.ItemData item)
        {
            string id = GearItems.TagOf(item);
            // An untagged item has no entry; otherwise the first entry with the same id is
            // returned.
            return id.Length > 0 ? Own.FirstOrDefault(g => g.Id == id) : null;
        }

        private string NewIdNotOwned()
        {
            // New ids are drawn until one matches no entry in the record.
            string id = GearItems.NewId();
            while (Own.Any(g => g.Id == id))
            {
                id = GearItems.NewId();
            }
            return id;
        }
    }
}
