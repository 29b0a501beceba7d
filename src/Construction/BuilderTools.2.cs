/*
 * Builds a catalogue of axes, pickaxes and hoes from the game's item database and answers
 * questions about which of them a colony holds. Known builds the catalogue lazily through
 * Catalogue. AtHand matches the catalogue against store contents by prefab name, and FindIn passes
 * that list to ToolChoice.Best. ColonyStores puts a colony's storage modules in order,
 * StoresForBuilders pools their counts and InColony searches them. Describe turns a tier range
 * into localized requirement text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // The tools the game knows, read from ObjectDB - axes, pickaxes and hoes,
    // including those added by other mods.
    internal static class BuilderTools
    {
        private static List<ToolInfo> s_known;

        public static IReadOnlyList<ToolInfo> Known
        {
            get
            {
                // Cached only once the database is actually populated, so a
                // call that happens too early does not freeze an empty list.
                if (s_known == null && ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
                {
                    s_known = Catalogue();
                }
                // Until the catalogue exists, each call gets a new empty array, never null.
                return (IReadOnlyList<ToolInfo>)s_known ?? new ToolInfo[0];
            }
        }

        /// <summary>Strongest tool of a kind in those stores, between the two bounds.</summary>
        public static ToolInfo FindIn(IEnumerable<StorageModule> stores, ToolKind kind, int minTier, int maxTier = int.MaxValue)
        {
            return ToolChoice.Best(AtHand(stores), kind, minTier, maxTier);
        }

        /// <summary>The known tools present in those stores.</summary>
        public static List<ToolInfo> AtHand(IEnumerable<StorageModule> stores)
        {
            // Only item names matter here, so counts are ignored and a name held in several stores
            // is kept once.
            var held = new HashSet<string>();
            foreach (var store in stores)
            {
                if (store != null)
                {
                    held.UnionWith(store.Contents().Keys);
                }
            }
            // The result follows catalogue order, and each tool appears at most once however many
            // stores hold it.
            return Known.Where(t => held.Contains(t.Prefab)).ToList();
        }

        /// <summary>
        /// The colony's stores pooled together: a builder hut's store counts
        /// whole, any other only with its spare contents.
        /// </summary>
        public static Dictionary<string, int> StoresForBuilders(string colonyId, Vector3 near, ColonyBuilding forSite = null)
        {
            var pooled = new Dictionary<string, int>();
            // No hut is passed, so every building ranks with the hut flag false.
            foreach (var store in ColonyStores(colonyId, null, near))
            {
                var owner = store.GetComponent<ColonyBuilding>();
                // A store owned by a builder_hut counts in full. Any other store counts only its
                // spare contents, and anyVillage is true when no site was given or when that
                // store's owner is the site.
                bool inAVillage = owner != null && owner.TypeId == "builder_hut";
                bool anyVillage = forSite == null || owner == forSite;
                // Each store's counts are merged into pooled through NeedsTally.Add.
                NeedsTally.Add(pooled, inAVillage ? store.Contents() : store.SpareContents(false, anyVillage));
            }
            return pooled;
        }

        /// <summary>
        /// Whether the item is in this hut's store or in any store of its colony.
        /// </summary>
        public static bool InColony(ColonyBuilding hut, string item)
        {
            if (hut == null)
            {
                return false;
            }
            // The hut's own store is checked first, before the colony-wide scan.
            if (hut.Storage != null && hut.Storage.HasItem(item))
            {
                return true;
            }
            // A hut with no colony id only ever sees its own store.
            return !string.IsNullOrEmpty(hut.ColonyId) && ColonyStores(hut.ColonyId, hut, hut.transform.position).Any(s => s.HasItem(item));
        }

        /// <summary>
        /// The colony's stores, their buildings ordered by StorehouseRules.Rank
        /// and then by distance from the given point.
        /// </summary>
        public static List<StorageModule> ColonyStores(string colonyId, ColonyBuilding hut, Vector3 near, ColonyBuilding site = null)
        {
            var owners = new List<ColonyBuilding>();
            if (hut != null)
            {
                // The owners are listed in this order: the hut, then the town hall unless it is
                // the hut, then every other valid colony building. The hut and the town hall are
                // excluded from the last group so neither is listed twice.
                owners.Add(hut);
            }
            var town = ColonyBuilding.FindTownHall(colonyId);
            if (town != null && town != hut)
            {
                owners.Add(town);
            }
            owners.AddRange(ColonyBuilding.All.Where(b =>
                b != null && b.IsValid && b.ColonyId == colonyId && b != hut && !b.IsTownHall));

            var stores = new List<StorageModule>();
            // OrderBy is stable and sorts by Rank, then by distance to near. The site flag is true
            // only for the given site, and only when it is neither a town hall nor a storehouse.
            foreach (var owner in owners
                .OrderBy(b => StorehouseRules.Rank(b == hut, b.IsStorehouse, b.IsTownHall, site != null && b == site && !b.IsTownHall && !b.IsStorehouse))
                .ThenBy(b => Vector3.Distance(b.transform.position, near)))
            {
                foreach (var store in owner.Stores)
                {
                    // A store reached through two owners is kept once, at its first and
                    // highest-ranked position.
                    if (!stores.Contains(store))
                    {
                        stores.Add(store);
                    }
                }
            }
            return stores;
        }

        /// <summary>The tool a citizen is told he needs, shown like a range.</summary>
        public static string Describe(ToolKind kind, int minTier, int maxTier)
        {
            // An open upper bound falls back to the two-argument overload.
            if (maxTier == int.MaxValue)
            {
                return Describe(kind, minTier);
            }
            // The upper name comes from the weakest tool of this kind among tools exactly at
            // maxTier, giving text such as "$vc_tool_axe (A $vc_or_better, $vc_up_to B)".
            var top = ToolChoice.Weakest(Known.Where(t => t.Tier == maxTier), kind, maxTier);
            // A minTier of 0 adds no lower bound to the text.
            var bottom = minTier > 0 ? ToolChoice.Weakest(Known, kind, minTier) : null;
            string range = bottom != null ? bottom.Name + " $vc_or_better" : "";
            if (top != null)
            {
                range += (range.Length > 0 ? ", " : "") + "$vc_up_to " + top.Name;
            }
            return range.Length > 0 ? ToolToken(kind) + " (" + range + ")" : ToolToken(kind);
        }

        public static string Describe(ToolKind kind, int minTier)
        {
            // A minTier of 0, or no matching tool, yields the bare token.
            var tool = minTier > 0 ? ToolChoice.Weakest(Known, kind, minTier) : null;
            return tool == null ? ToolToken(kind) : ToolToken(kind) + " (" + tool.Name + " $vc_or_better)";
        }

        /// <summary>The localization token for a kind of tool.</summary>
        public static string ToolToken(ToolKind kind)
        {
            switch (kind)
            {
                case ToolKind.Axe: return "$vc_tool_axe";
                case ToolKind.Pickaxe: return "$vc_tool_pickaxe";
                // Every kind other than Axe and Pickaxe, Hoe included, maps to the hoe token.
                default: return "$vc_tool_hoe";
            }
        }

        // --- Catalogue ---------------------------------------------------

        private static List<ToolInfo> Catalogue()
        {
            var result = new List<ToolInfo>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                // Prefabs without an ItemDrop are skipped.
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                var shared = drop.m_itemData.m_shared;
                ToolKind kind;
                // Checks run in order: Axes skill, then Pickaxes skill, then a build-piece table
                // that GroundShaper recognises. The first match decides the kind, and items
                // matching none are left out.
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
                // The prefab's object name is the key that AtHand matches against store contents;
                // the shared name becomes the display name and m_toolTier the tier.
                result.Add(new ToolInfo(go.name, shared.m_name, kind, shared.m_toolTier));
            }
            // Logged once per build of the catalogue, with a count for each kind.
            Log.Info(string.Format("Builder tools: {0} axes, {1} pickaxes, ",
                result.Count(t => t.Kind == ToolKind.Axe), result.Count(t => t.Kind == ToolKind.Pickaxe))
                + string.Format("{0} hoes", result.Count(t => t.Kind == ToolKind.Hoe)));
            return result;
        }
    }
}
