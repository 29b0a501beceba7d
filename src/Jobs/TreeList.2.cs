/*
 * Assembles a hut's tree-felling choices from the catalog trees, that hut's replant lines, the
 * saplings-per-tree lookup, the hut level (1 without a hut) and the worker's unfelled set (empty
 * without a worker).
 */
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    internal static class TreeList
    {
        public static List<TreeLine> For(ColonyBuilding hut)
        {
            TreeCatalog catalog = TreeCatalogBuilder.Catalog;
            WorkerModule worker = hut != null ? hut.GetComponent<WorkerModule>() : null;

            return TreeChoice.Lines(catalog.Trees,
                ReplantList.For(hut),
                catalog.SaplingsOfTree,
                hut != null ? hut.Level : 1,
                worker != null ? worker.Unfelled : (ICollection<string>)new HashSet<string>());
        }
    }
}
