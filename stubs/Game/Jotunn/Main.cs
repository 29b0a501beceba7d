// Stand-in for Jotunn.Main: the Jotunn library's own plug-in id, which other plug-ins name as their dependency.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
    }
}
