/*
 * Builds the tree catalogue once, on first read, from the game's registered prefabs. Every
 * TreeBase prefab is added with its stump, its chain of logs and all of their drops. Every
 * Cultivator placement that grows a tree is added as a sapling when its recipe names a seed.
 * Later, LoadedChoppables and Learn add trees the catalogue did not yet know. s_knownTrees mirrors
 * each added tree as a stable name hash. Catalog must not be read before ZNetScene and ObjectDB
 * exist, since Build uses both instances directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// Builds the catalogue of the game's trees, their stumps, logs, drops and the saplings that grow them.
    /// </summary>
    internal static class TreeCatalogBuilder
    {
        private static TreeCatalog s_catalog;

        /// <summary>The prefab hashes of every tree added to the catalogue.</summary>
        private static readonly HashSet<int> s_knownTrees = new HashSet<int>();

        /// <summary>Whether the tree with this prefab hash is in the catalogue.</summary>
        public static bool KnowsTree(int prefabHash)
        {
            return s_knownTrees.Contains(prefabHash);
        }

        /// <summary>The tree catalogue, built the first time it is asked for.</summary>
        public static TreeCatalog Catalog => s_catalog ?? (s_catalog = Build());

        /// <summary>
        /// Every loaded tree, log and tree-type destructible. A loaded tree the catalogue does not know
        /// yet is added to it.
        /// </summary>
        public static IEnumerable<GameObject> LoadedChoppables()
        {
            TreeCatalog catalog = Catalog;
            // This is an iterator, so the scene scans and any learning happen only as the caller
            // enumerates. Each enumeration searches the whole scene again.
            foreach (TreeBase tree in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                string seen = Utils.GetPrefabName(tree.gameObject);
                // KindOf returning None marks a tree prefab the catalogue has not seen, so it is
                // added before it is yielded.
                if (catalog.KindOf(seen) == ChopKind.None) { AddTree(catalog, seen, tree); }
                yield return tree.gameObject;
            }
            foreach (TreeLog log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            {
                yield return log.gameObject;
            }
            foreach (Destructible tree in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                // Only destructibles of the Tree type count. Rocks and other destructibles are
                // left out.
                if (tree.GetDestructibleType() == DestructibleType.Tree)
                {
                    yield return tree.gameObject;
                }
            }
        }

        /// <summary>Teaches the catalogue a tree it hadn't seen.</summary>
        public static void Learn(TreeCatalog catalog, GameObject go, TreeBase tree)
        {
            string prefab = Utils.GetPrefabName(go);
            if (catalog.KindOf(prefab) == ChopKind.None) { AddTree(catalog, prefab, tree); }
        }

        private static TreeCatalog Build()
        {
            long start = Perf.Start();
            // The finally block makes sure the timing is logged even when the build throws.
            try { return BuildTimed(); }
            finally { Perf.Stop("building the tree list (once)", start); }
        }

        private static TreeCatalog BuildTimed()
        {
            var catalog = new TreeCatalog();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                var tree = prefab != null ? prefab.GetComponent<TreeBase>() : null;
                if (tree != null)
                {
                    AddTree(catalog, prefab.name, tree);
                }
            }

            // A sapling is a plant on the Cultivator's placement list.
            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            // Once the Cultivator prefab is found, it is expected to carry an ItemDrop, which is
            // then read without a null check.
            PieceTable placements = cultivator != null
                ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                : null;
            if (placements != null)
            {
                foreach (GameObject piece in placements.m_pieces)
                {
                    var plant = piece != null ? piece.GetComponent<Plant>() : null;
                    var cost = piece != null ? piece.GetComponent<Piece>() : null;
                    if (plant == null || cost == null || plant.m_grownPrefabs == null)
                    {
                        continue;
                    }
                    // Only grown prefabs that are trees count. A plant that grows nothing but
                    // non-trees is skipped.
                    List<string> grown = plant.m_grownPrefabs
                        .Where(g => g != null && g.GetComponent<TreeBase>() != null)
                        .Select(g => g.name)
                        .ToList();
                    if (grown.Count == 0)
                    {
                        continue;
                    }
                    // SeedOnly is given parallel lists of resource names (null where an item is
                    // missing) and their amounts. It reports the seed through seedOf and whether
                    // the seed is the whole cost. A placement without a seed is not catalogued.
                    bool seedOnly = SaplingRecipe.SeedOnly(
                        cost.m_resources.Select(r => r.m_resItem != null ? r.m_resItem.name : null).ToList(),
                        cost.m_resources.Select(r => r.m_amount).ToList(),
                        out string seedOf);
                    if (seedOf != null)
                    {
                        catalog.AddSapling(piece.name, seedOf, grown, (int)plant.m_biome, cost.m_name, seedOnly);
                    }
                }
            }
            Log.Info($"Tree catalog: {catalog.TreeCount} trees, {catalog.SaplingCount} saplings, {catalog.CollectibleCount} collectible items " +
                     $"(trees: {string.Join(", ", catalog.Trees.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray())})");
            Log.Info($"Tree catalog saplings: {string.Join("; ", catalog.Saplings.Select(s => $"{s.Sapling} ({s.Seed}{(s.SeedOnly ? "" : " and more")}, biomes {s.Biomes}, axe tier {s.TreeTier})").ToArray())}");
            return catalog;
        }

        private static void AddTree(TreeCatalog catalog, string name, TreeBase tree)
        {
            // The name's stable hash is recorded so that KnowsTree can be asked with a prefab
            // hash.
            s_knownTrees.Add(name.GetStableHashCode());
            GameObject stump = tree.m_stubPrefab;
            catalog.AddTree(name, tree.m_minToolTier, stump != null ? stump.name : null);
            AddDrops(catalog, tree.m_dropWhenDestroyed);

            if (stump != null)
            {
                var destructible = stump.GetComponent<Destructible>();
                // A stump without a Destructible is recorded with tool tier 0.
                catalog.AddStump(stump.name, destructible != null ? destructible.m_minToolTier : 0);
                var drop = stump.GetComponent<DropOnDestroyed>();
                if (drop != null)
                {
                    AddDrops(catalog, drop.m_dropWhenDestroyed);
                }
            }
            AddLogs(catalog, tree.m_logPrefab, 0);
        }

        private static void AddLogs(TreeCatalog catalog, GameObject logPrefab, int depth)
        {
            // The first log is depth 0, so the depth cap allows at most six levels of sub-logs
            // (depths 0 to 5). It also ends the recursion if a chain of sub-logs leads back to
            // itself.
            if (logPrefab == null || depth > 5)
            {
                return;
            }
            var log = logPrefab.GetComponent<TreeLog>();
            if (log == null)
            {
                return;
            }
            catalog.AddLog(logPrefab.name, log.m_minToolTier);
            AddDrops(catalog, log.m_dropWhenDestroyed);
            AddLogs(catalog, log.m_subLogPrefab, depth + 1);
        }

        private static void AddDrops(TreeCatalog catalog, DropTable table)
        {
            // A null table, or a table with no drop list, adds nothing.
            if (table?.m_drops == null)
            {
                return;
            }
            foreach (DropTable.DropData drop in table.m_drops)
            {
                if (drop.m_item != null)
                {
                    catalog.AddCollectible(drop.m_item.name);
                }
            }
        }
    }
}
