namespace VikingColonies.Core
{
    /// <summary>The saga page's boxes: the saga with its Newer and Older buttons, and the deeds box with its table.</summary>
    public struct SagaBoxes
    {
        public UiBox Saga, SagaBody, Newer, Older;
        public UiBox Deeds;
        public UiTable DeedsTable;
    }
}
