using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One step of a fetch: how much of an item to take from which store.</summary>
    public sealed class FetchStep
    {
        /// <summary>
        /// The store is an index, not a reference.
        /// </summary>
        public FetchStep(int store, string item, int amount)
        {
            Store = store;
            Item = item;
            Amount = amount;
        }

        public int Store { get; }
        public string Item { get; }
        public int Amount { get; }
    }
}
