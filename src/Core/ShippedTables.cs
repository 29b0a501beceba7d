/*
 * Biome table shipped as pipe-separated text under a # header: name, opening world key or always,
 * camp level, danger.
 */
namespace VikingColonies.Core
{
    public static class ShippedTables
    {
        /// <summary>
        /// Equals the field count in each row.
        /// </summary>
        public const int BiomesColumns = 4;

        public const string Biomes =
@"# Biome | Opened by (a world key, or always) | Camp level its kinds join | Danger
Meadows | always | 1 | 1
BlackForest | defeated_eikthyr | 2 | 2
Swamp | defeated_gdking | 2 | 3
Mountain | defeated_bonemass | 3 | 4
Plains | defeated_dragon | 3 | 5
Mistlands | defeated_goblinking | 4 | 6
AshLands | defeated_queen | 5 | 7
DeepNorth | defeated_fader | 5 | 8
";
    }
}
