namespace VikingColonies.Core
{
    /// <summary>The people page's boxes: the table, the pager with its sort button, and the card with its message and buttons.</summary>
    public struct PeopleBoxes
    {
        public UiTable Table;
        public UiBox Pager, PagerText, Prev, Next, Sort;
        public UiBox Card, CardBody, Message, ShowMe, SendAway, Recall;
    }
}
