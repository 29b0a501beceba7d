/*
 * Gathers the inputs for a hut's replanting choices: the catalog saplings, the hut level, the
 * biome under the hut and the worker's unticked set.
 */
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Jobs
{
    internal static class ReplantList
    {
        public static List<ReplantLine> For(ColonyBuilding hut)
        {
            WorkerModule worker = hut != null ? hut.GetComponent<WorkerModule>() : null;

            // With no hut this uses level 1, biome 0 and an empty unticked set.
            return ReplantChoice.Lines(TreeCatalogBuilder.Catalog.Saplings,
                hut != null ? hut.Level : 1,
                HutBiome(hut),
                worker != null ? worker.Unticked : (ICollection<string>)new HashSet<string>());
        }

        public static int HutBiome(ColonyBuilding hut)
        {
            return hut != null ? BiomeAt(hut.transform.position) : 0;
        }

        public static int BiomeAt(Vector3 at)
        {
            // Returns 0 when no world generator exists yet.
            return WorldGenerator.instance == null
                ? 0
                : (int)WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false);
        }
    }
}
