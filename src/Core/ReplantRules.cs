/*
 * Combines the replant setting with the cultivator requirement to give a single replant state.
 */
namespace VikingColonies.Core
{
    /// <summary>Whether replanting is on, and whether the hut has what it needs to do it.</summary>
    public static class ReplantRules
    {
        public const string CultivatorPrefab = "Cultivator";

        public static ReplantState State(bool replantOn, bool needsCultivator, bool hutHasCultivator)
        {
            if (!replantOn)
            {
                return ReplantState.Off;
            }

            // Off wins over everything. A hut lacking a cultivator matters only when one is
            // required.
            return !needsCultivator || hutHasCultivator ? ReplantState.On : ReplantState.NeedsCultivator;
        }
    }
}
