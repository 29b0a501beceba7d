/*
 * Names a lumberjack's next step; Unemployed is the default, and the last three are kinds of
 * waiting.
 */
namespace VikingColonies.Core
{
    /// <summary>What a lumberjack does next.</summary>
    public enum LumberjackAction
    {
        Unemployed,
        Rest,
        Chop,
        Collect,
        Deposit,
        Plant,
        WaitEnoughWood,
        WaitNoTrees,
        WaitStorageFull
    }
}
