// Stand-in for Jotunn.Configs.CraftingStations: the prefab names of the game's crafting stations.
namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}
