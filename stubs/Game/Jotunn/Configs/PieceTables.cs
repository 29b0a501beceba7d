// Stand-in for Jotunn.Configs.PieceTables: the names of the game's build tools' piece tables.
namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }
}
