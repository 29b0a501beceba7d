// Stand-in for Jotunn.Configs.PieceCategories: the names of the build menu's tabs.
namespace Jotunn.Configs
{
    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}
