namespace VikingColonies.Core
{
    /// <summary>The overview page's boxes: three on top, the wide row under them, and the work box (steps or quick start) at the foot.</summary>
    public struct OverviewBoxes
    {
        public UiBox Settlers, Food, Mood;
        public UiBox Newcomer, Builders, Storehouse, Danger;
        public UiBox Steps, QuickStart;
    }
}
