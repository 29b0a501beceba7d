/*
 * Finds and describes the axes, pickaxes and hoes that builders need. The game's item table is
 * scanned once into a cached catalogue. Every lookup filters that catalogue by the item prefab
 * names found in colony stores or in settlers' gear. ColonyStores fixes the order in which stores
 * are searched, and ToolChoice picks by tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.Construction
{
    /// <summary>
    /// The tools a builder works with: axes, pickaxes and hoes from the game's item table, found in the colony's
    /// stores or carried by its settlers, and described for chat.
    /// </summary>
    internal static class BuilderTools
    {
        /// <summary>
        /// Stays null until the item table has items. Once built it is never rebuilt, so items
        /// added to the table later are not seen.
        /// </summary>
        private static List<ToolInfo> s_known;

        /// <summary>
        /// The known tools, worked out once from the game's item table as soon as it holds items, and then kept.
        /// </summary>
        public static IReadOnlyList<ToolInfo> Known
        {
            get
            {
                // An empty item table would otherwise fix an empty catalogue for good. Until the
                // table fills, an empty array is returned and the next access tries again.
                if (s_known == null && ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
                {
                    s_known = Catalogue();
                }
                return s_known ?? (IReadOnlyList<ToolInfo>)new ToolInfo[0];
            }
        }

        /// <summary>The weakest known tool of a kind at exactly the given tier, or nothing if none is known.</summary>
        public static ToolInfo OfTier(ToolKind kind, int tier)
        {
            return ToolChoice.Weakest(Known.Where(t => t.Tier == tier), kind, tier);
        }

        /// <summary>
        /// The best tool of a kind among what the given stores hold, between <paramref name="minTier"/> and
        /// <paramref name="maxTier"/>, or nothing if none qualifies.
        /// </summary>
        public static ToolInfo FindIn(IEnumerable<StorageModule> stores, ToolKind kind, int minTier, int maxTier = int.MaxValue)
        {
            return ToolChoice.Best(AtHand(stores), kind, minTier, maxTier);
        }

        /// <summary>The known tools held in the given stores, in the catalogue's order.</summary>
        public static List<ToolInfo> AtHand(IEnumerable<StorageModule> stores)
        {
            // The set holds prefab names only, so counts are ignored: one stored axe or twenty
            // gives the same single entry.
            HashSet<string> held = new HashSet<string>();
            foreach (StorageModule store in stores)
            {
                if (store != null)
                {
                    held.UnionWith(store.Contents().Keys);
                }
            }
            return Known.Where(tool => held.Contains(tool.Prefab)).ToList();
        }

        /// <summary>
        /// The colony's tools in its stores, followed by the known tools the colony's builders carry as gear.
        /// </summary>
        public static List<ToolInfo> AtHandInColony(string colonyId, Vector3 near)
        {
            List<ToolInfo> tools = AtHand(ColonyStores(colonyId, null, near));
            HashSet<string> owned = new HashSet<string>();
            foreach (Citizen citizen in Citizen.All)
            {
                if (citizen == null)
                {
                    continue;
                }
                CitizenRecord record = citizen.Record;
                // Only builders of this colony count here, unlike InColonyOrOwned, which takes any
                // settler of the colony.
                if (record.ColonyId != colonyId || record.Job != "builder")
                {
                    continue;
                }
                foreach (GearItem item in record.Gear)
                {
                    owned.Add(item.Prefab);
                }
            }
            if (owned.Count > 0)
            {
                // Carried tools are appended after stored ones in catalogue order, and a tool that
                // is both stored and carried shows up in both parts.
                tools.AddRange(Known.Where(t => owned.Contains(t.Prefab)));
            }
            return tools;
        }

        /// <summary>
        /// What the colony's stores hold for builders, summed: a builder hut's store counts whole, any other store
        /// only its spare contents.
        /// </summary>
        public static Dictionary<string, int> StoresForBuilders(string colonyId, Vector3 near, ColonyBuilding forSite = null)
        {
            var want = new Dictionary<string, int>();
            // Neither hut nor site goes into the ordering; forSite only shapes what each store
            // offers.
            foreach (StorageModule store in ColonyStores(colonyId, null, near, null))
            {
                ColonyBuilding held = store.GetComponent<ColonyBuilding>();
                // Example: a builder hut holding 5 wood adds all 5, while a storehouse holding 5
                // adds only what SpareContents returns. floorMatchesSite is true when no site is
                // given or when the store belongs to that very site building.
                bool holdsJobKit = held != null && held.TypeId == "builder_hut";
                bool floorMatchesSite = forSite == null || held == forSite;
                // Each store's counts are folded into the running totals, so the same item held
                // across several stores is summed.
                NeedsTally.Add(want, holdsJobKit
                    ? store.Contents()
                    : store.SpareContents(false, floorMatchesSite));
            }
            return want;
        }

        /// <summary>Whether the hut's own store, or any store of its colony, holds the item.</summary>
        public static bool InColony(ColonyBuilding hut, string item)
        {
            if (hut == null)
            {
                return false;
            }

            // The hut's own store is tried first, so a hit there skips building the colony-wide
            // list.
            if (hut.Storage != null && hut.Storage.HasItem(item))
            {
                return true;
            }
            if (string.IsNullOrEmpty(hut.ColonyId))
            {
                return false;
            }
            // The list includes the hut's stores again, and Any stops at the first store that
            // holds the item.
            return ColonyStores(hut.ColonyId, hut, hut.transform.position).Any(s => s.HasItem(item));
        }

        /// <summary>
        /// Whether the colony's stores hold the item, or a settler of the hut's colony carries it as gear.
        /// </summary>
        public static bool InColonyOrOwned(ColonyBuilding hut, string item)
        {
            if (InColony(hut, item))
            {
                return true;
            }
            if (hut == null || string.IsNullOrEmpty(hut.ColonyId))
            {
                return false;
            }
            foreach (Citizen citizen in Citizen.All)
            {
                if (citizen == null)
                {
                    continue;
                }
                CitizenRecord record = citizen.Record;
                // Any settler of the colony counts here, whatever its job.
                if (record.ColonyId != hut.ColonyId)
                {
                    continue;
                }
                if (record.Gear.Any(g => g.Prefab == item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The colony's stores in working order: the hut, the town hall and every other valid building of the
        /// colony, ranked by the storehouse rules and then by distance, each store listed once.
        /// </summary>
        public static List<StorageModule> ColonyStores(string colonyId, ColonyBuilding hut, Vector3 near, ColonyBuilding site = null)
        {
            // The candidates are the hut, then the colony's town hall if it is a different
            // building, then every other valid colony building that is neither the hut nor a town
            // hall.
            var working = new List<ColonyBuilding>();
            if (hut != null)
            {
                working.Add(hut);
            }
            ColonyBuilding hall = ColonyBuilding.FindTownHall(colonyId);
            if (hall != null && hall != hut)
            {
                working.Add(hall);
            }
            working.AddRange(ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colonyId
                && b != hut && !b.IsTownHall));

            var list = new List<StorageModule>();
            // OrderBy is stable, so Rank decides first and distance only breaks ties. The site
            // flag is set just for the given site, when that site is neither a town hall nor a
            // storehouse. Example: two storehouses of equal rank at 10 m and 30 m come out nearest
            // first.
            foreach (ColonyBuilding confined in working
                .OrderBy(b => StorehouseRules.Rank(b == hut, b.IsStorehouse, b.IsTownHall,
                    site != null && b == site && !b.IsTownHall && !b.IsStorehouse))
                .ThenBy(b => Vector3.Distance(b.transform.position, near)))
            {
                foreach (StorageModule store in confined.Stores)
                {
                    // A store reached from two buildings keeps the place of its first,
                    // better-ranked building.
                    if (!list.Contains(store))
                    {
                        list.Add(store);
                    }
                }
            }
            return list;
        }

        /// <summary>Describes a tool need for chat: the kind, with the weakest tools known at the lower and upper tier.</summary>
        public static string Describe(ToolKind kind, int minTier, int maxTier)
        {
            // int.MaxValue means no upper bound, so the single-tier form is used.
            if (maxTier == int.MaxValue)
            {
                return Describe(kind, minTier);
            }
            // Example: with minTier 2 and maxTier 3, and weakest tools A and B at those tiers, the
            // result is the kind token followed by (A $vc_or_better, $vc_up_to B). Either part
            // drops out when no tool is found, and with neither the bare token is returned.
            ToolInfo above = ToolChoice.Weakest(Known.Where(t => t.Tier == maxTier), kind, maxTier);
            ToolInfo below = minTier > 0 ? ToolChoice.Weakest(Known, kind, minTier) : null;
            string lo = below != null ? below.Name + " $vc_or_better" : "";
            if (above != null)
            {
                lo = lo + (lo.Length > 0 ? ", " : "") + "$vc_up_to " + above.Name;
            }
            return lo.Length > 0 ? ToolToken(kind) + " (" + lo + ")" : ToolToken(kind);
        }

        /// <summary>Describes a tool need for chat: the weakest known tool of the kind at a minimum tier, or just the kind when none is known.</summary>
        public static string Describe(ToolKind kind, int minTier)
        {
            // A minTier of zero or less skips the lookup and gives the bare kind token.
            ToolInfo best = minTier > 0 ? ToolChoice.Weakest(Known, kind, minTier) : null;
            if (best == null)
            {
                return ToolToken(kind);
            }
            return ToolToken(kind) + " (" + best.Name + " $vc_or_better)";
        }

        /// <summary>The loc token of a tool kind, for chat lines.</summary>
        public static string ToolToken(ToolKind kind)
        {
            // Every kind other than axe and pickaxe maps to the hoe token.
            switch (kind)
            {
                case ToolKind.Axe:
                    return "$vc_tool_axe";
                case ToolKind.Pickaxe:
                    return "$vc_tool_pickaxe";
                default:
                    return "$vc_tool_hoe";
            }
        }

        private static List<ToolInfo> Catalogue()
        {
            var tools = new List<ToolInfo>();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                ToolKind kind;
                // Skill type decides axes and pickaxes first, so an item that uses the axe skill
                // is an axe even if it also carries a ground-shaping build table. Other items
                // count as hoes only through that table.
                if (shared.m_skillType == Skills.SkillType.Axes)
                {
                    kind = ToolKind.Axe;
                }
                else if (shared.m_skillType == Skills.SkillType.Pickaxes)
                {
                    kind = ToolKind.Pickaxe;
                }
                else if (GroundShaper.IsGroundTable(shared.m_buildPieces))
                {
                    kind = ToolKind.Hoe;
                }
                else
                {
                    continue;
                }
                // The prefab's object name is kept for matching against stores and gear, and the
                // item's shared name is kept for display.
                tools.Add(new ToolInfo(item.name, shared.m_name, kind, shared.m_toolTier));
            }
            Log.Info($"Builder tools: {tools.Count(t => t.Kind == ToolKind.Axe)} axes, {tools.Count(t => t.Kind == ToolKind.Pickaxe)} pickaxes, "
                + $"{tools.Count(t => t.Kind == ToolKind.Hoe)} hoes");
            return tools;
        }
    }
}
