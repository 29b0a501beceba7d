namespace VikingColonies.Core
{
    /// <summary>The hut's fields page: the count line, the auto tick box and its label, the table with an assign button a row, the message and the paging buttons.</summary>
    public struct HutFieldsBoxes
    {
        public UiBox Box, Count, AutoTick, AutoLabel, Message, Prev, Next, Page;
        public UiTable Table;
        public UiBox[] Assign;
    }
}
