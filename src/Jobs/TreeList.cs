/*
 * Assembles a lumberjack hut's chopping lines for TreeChoice.Lines to choose from. It passes the
 * catalogue's trees, the hut's replant lines, the catalogue's SaplingsOfTree, the hut's work
 * level, and the trees its worker module marks as unfelled. With no hut it uses level 1 and an
 * empty unfelled set, and the replant lines fall back the same way.
 */
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The trees a lumberjack's hut's chopping list is drawn from - the game's trees, named the way
    /// the game names them. The choosing is <see cref="TreeChoice.Lines"/>.
    /// </summary>
    internal static class TreeList
    {
        public static List<TreeLine> For(ColonyBuilding hut)
        {
            TreeCatalog catalog = TreeCatalogBuilder.Catalog;
            WorkerModule w = hut != null ? hut.GetComponent<WorkerModule>() : null;
            return TreeChoice.Lines(
                catalog.Trees,
                ReplantList.For(hut),
                catalog.SaplingsOfTree,
                hut != null ? hut.WorkLevel : 1,
                w != null ? w.Unfelled : new HashSet<string>());
        }
    }
}
