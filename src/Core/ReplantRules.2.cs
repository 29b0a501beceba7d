namespace VikingColonies.Core
{
    /// <summary>
    /// Replanting a felled tree.
    /// </summary>
    public static class ReplantRules
    {
        public const string CultivatorPrefab = "Cultivator";

        /// <summary>The state of the replant setting, given whether a cultivator is needed and at hand.</summary>
        public static ReplantState State(bool replantOn, bool needsCultivator, bool hutHasCultivator)
        {
            // Needing a cultivator only matters when replanting is on; without one the state says
            // so rather than Off.
            if (replantOn && (!needsCultivator || hutHasCultivator))
            {
                return ReplantState.On;
            }
            return replantOn ? ReplantState.NeedsCultivator : ReplantState.Off;
        }
    }
}
