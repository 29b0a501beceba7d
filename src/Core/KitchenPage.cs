namespace VikingColonies.Core
{
    /// <summary>A kitchen page's boxes: the list with its table and pager, the card under it with two buttons, and the foot with its button.</summary>
    public struct KitchenPage
    {
        public UiBox List;
        public UiTable Table;
        public UiBox Pager, PagerText, Prev, Next;
        public UiBox Card, CardBody, CardMessage, CardLeft, CardRight;
        public UiBox Foot, FootBody, FootButton;
    }
}
