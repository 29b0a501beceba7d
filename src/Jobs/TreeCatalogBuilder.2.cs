/*
 * Builds, once and on demand, the catalog of choppable trees, their stumps, log chains and drops,
 * and the cultivator saplings that grow into them. It also extends the catalog with trees first
 * met in the world. The build reads ZNetScene prefabs and the Cultivator's piece table, so first
 * access needs those game singletons loaded. AddTree is the single path for registering a tree,
 * and it also records the name's stable hash so scans can test a prefab hash directly.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Jobs
{
    internal static class TreeCatalogBuilder
    {
        private static TreeCatalog s_catalog;
        /// <summary>
        /// Stable hashes of every tree name passed to AddTree, matched against ZDO prefab hashes
        /// during world scans.
        /// </summary>
        private static readonly HashSet<int> s_knownTrees = new HashSet<int>();

        public static bool KnowsTree(int prefabHash) => s_knownTrees.Contains(prefabHash);

        /// <summary>
        /// Built on first read; if Build throws, the field stays null and the next read tries
        /// again.
        /// </summary>
        public static TreeCatalog Catalog => s_catalog ?? (s_catalog = Build());

        /// <summary>
        /// Fallback scan over loaded scene objects. Because this is an iterator, unknown trees are
        /// learned only while the caller enumerates it.
        /// </summary>
        public static IEnumerable<GameObject> LoadedChoppables()
        {
            TreeCatalog catalog = Catalog;

            foreach (TreeBase tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                string name = Utils.GetPrefabName(tree.gameObject);

                if (catalog.KindOf(name) == TreeKind.Unknown)
                {
                    AddTree(catalog, name, tree);
                }

                yield return tree.gameObject;
            }

            foreach (TreeLog log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            {
                yield return log.gameObject;
            }

            // Only destructibles of the Tree type count as choppable stumps.
            foreach (Destructible stump in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (stump.GetDestructibleType() == DestructibleType.Tree)
                {
                    yield return stump.gameObject;
                }
            }
        }

        public static void Learn(TreeCatalog catalog, GameObject go, TreeBase tree)
        {
            string name = Utils.GetPrefabName(go);

            // The check is by name, so a tree is added once to the catalog even when it is learned
            // from several places.
            if (catalog.KindOf(name) == TreeKind.Unknown)
            {
                AddTree(catalog, name, tree);
            }
        }

        private static TreeCatalog Build()
        {
            long started = Perf.Start();

            try
            {
                return BuildTimed();
            }
            finally
            {
                Perf.Stop("building the tree list (once)", started);
            }
        }

        private static TreeCatalog BuildTimed()
        {
            TreeCatalog catalog = new TreeCatalog();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                TreeBase tree = prefab != null ? prefab.GetComponent<TreeBase>() : null;

                if (tree != null)
                {
                    AddTree(catalog, prefab.name, tree);
                }
            }

            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            PieceTable pieces = cultivator != null ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;

            if (pieces != null)
            {
                foreach (GameObject piece in pieces.m_pieces)
                {
                    Plant plant = piece != null ? piece.GetComponent<Plant>() : null;
                    Piece pickPiece = piece != null ? piece.GetComponent<Piece>() : null;

                    if (plant == null || pickPiece == null || plant.m_grownPrefabs == null)
                    {
                        continue;
                    }

                    // A sapling is kept only if at least one of its grown forms is a tree; other
                    // plants are skipped.
                    List<string> trees = plant.m_grownPrefabs
                        .Where(g => g != null && g.GetComponent<TreeBase>() != null)
                        .Select(g => g.name)
                        .ToList();

                    if (trees.Count == 0 || pickPiece.m_resources.Length == 0 ||
                        pickPiece.m_resources[0].m_resItem == null)
                    {
                        continue;
                    }

                    // The first resource the piece costs is taken as the sapling item, and the
                    // biome is the plant's biome mask as an int.
                    catalog.AddSapling(prefab: piece.name,
                                       item: pickPiece.m_resources[0].m_resItem.name,
                                       trees: trees,
                                       biome: (int)plant.m_biome,
                                       label: pickPiece.m_name);
                }
            }

            Log.Info($"Tree catalog: {catalog.TreeCount} trees, {catalog.SaplingCount} saplings, {catalog.CollectibleCount} collectible items " +
                $"(trees: {string.Join(", ", catalog.Trees.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray())})");
            return catalog;
        }

        private static void AddTree(TreeCatalog catalog, string name, TreeBase tree)
        {
            // Hashing the name here keeps KnowsTree in step with every registered tree, whether it
            // was added at build time or learned later.
            s_knownTrees.Add(name.GetStableHashCode());

            GameObject stump = tree.m_stubPrefab;
            catalog.AddTree(name, tree.m_minToolTier, stump != null ? stump.name : null);

            AddDrops(catalog, tree.m_dropWhenDestroyed);

            if (stump != null)
            {
                Destructible kaboom = stump.GetComponent<Destructible>();
                // A stump without a Destructible is registered with tier 0.
                catalog.AddStump(stump.name, kaboom != null ? kaboom.m_minToolTier : 0);

                DropOnDestroyed afterTheBlast = stump.GetComponent<DropOnDestroyed>();

                if (afterTheBlast != null)
                {
                    AddDrops(catalog, afterTheBlast.m_dropWhenDestroyed);
                }
            }

            AddLogs(catalog, tree.m_logPrefab, 0);
        }

        private static void AddLogs(TreeCatalog catalog, GameObject logPrefab, int depth)
        {
            // The depth cap allows six levels, depth 0 to 5, and also ends any sub-log chain that
            // loops back on itself. Example: a trunk log at depth 0 with five nested sub-logs
            // registers all six; a seventh would arrive at depth 6 and be ignored.
            if (logPrefab == null || depth > 5)
            {
                return;
            }

            TreeLog log = logPrefab.GetComponent<TreeLog>();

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
            if (table?.m_drops == null)
            {
                return;
            }

            foreach (DropTable.DropData drop in table.m_drops)
            {
                // Drops with no item are skipped; a repeated item is handed to AddCollectible
                // again each time.
                if (drop.m_item != null)
                {
                    catalog.AddCollectible(drop.m_item.name);
                }
            }
        }
    }
}
