namespace VikingColonies.Core
{
    /// <summary>A store items are put into by name: whether it takes an item at all, whether an
    /// amount still fits, adding, and how many it holds.</summary>
    public interface IItemStore
    {
        bool Accepts(string item);
        bool CanAdd(string item, int amount);
        void Add(string item, int amount);
        int Count(string item);
    }
}
