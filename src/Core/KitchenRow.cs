/*
 * One table row: a wanted dish, its amount, a count and whether it is makeable.
 */
namespace VikingColonies.Core
{
    public sealed class KitchenRow
    {
        public string Dish = "";
        public int Amount;
        public int Count;
        public bool Makeable;
    }
}
