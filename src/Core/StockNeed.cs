/*
 * Two parallel records: one building's shortfall of an item, and another building's spare count of
 * that item.
 */
namespace VikingColonies.Core
{
    public struct StockNeed
    {
        public string BuildingId;
        public GroundPoint At;
        public string Item;
        public int Missing;
    }
    public struct StockSource
    {
        public string BuildingId;
        public GroundPoint At;
        public string Item;
        public int Spare;
    }
}
