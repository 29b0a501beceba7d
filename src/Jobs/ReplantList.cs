/*
 * Gathers the inputs for a lumberjack hut's replant lines and hands them to ReplantChoice.Lines.
 * These are the catalogue's saplings, the hut's work level, the biome the hut stands in, and the
 * saplings its worker module has unticked. Without a hut it uses level 1, biome 0 and an empty
 * unticked set.
 */
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The saplings a lumberjack's hut's replanting list is drawn from. The choosing is
    /// <see cref="ReplantChoice.Lines"/>.
    /// </summary>
    internal static class ReplantList
    {
        /// <summary>The replant lines of a lumberjack's hut.</summary>
        public static List<ReplantLine> For(ColonyBuilding hut)
        {
            WorkerModule w = hut != null ? hut.GetComponent<WorkerModule>() : null;
            return ReplantChoice.Lines(
                TreeCatalogBuilder.Catalog.Saplings,
                hut != null ? hut.WorkLevel : 1,
                HutBiome(hut),
                w != null ? w.Unticked : new HashSet<string>());
        }

        /// <summary>The biome the hut stands in, or 0 when there is no hut.</summary>
        public static int HutBiome(ColonyBuilding hut)
        {
            return hut != null ? BiomeAt(hut.transform.position) : 0;
        }

        /// <summary>The biome at a point on the ground, or 0 when the world is not up.</summary>
        public static int BiomeAt(Vector3 at)
        {
            // The biome enum is cast to int so it can be compared with the sapling biomes, which
            // the catalogue also stores as int. Biome 0 stands for a world that has not started.
            return WorldGenerator.instance != null
                ? (int) WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false)
                : 0;
        }
    }
}
