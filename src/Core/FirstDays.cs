/*
 * EndsNow ends the first days by time or once a built longhouse is seen. KnocksOut applies
 * knocking out only to bodies with a colony while those days last.
 */
namespace VikingColonies.Core
{
    /// <summary>The first days of a colony: when they end, and whether bodies may be knocked out in them.</summary>
    public static class FirstDays
    {
        /// <summary>True once they are over, or a built longhouse has been seen.</summary>
        public static bool EndsNow(bool over, bool builtLonghouseSeen)
        {
            return over || builtLonghouseSeen;
        }

        /// <summary>True when a colony's bodies are knocked out rather than killed.</summary>
        public static bool KnocksOut(bool over, bool hasColony)
        {
            return hasColony && !over;
        }
    }
}
