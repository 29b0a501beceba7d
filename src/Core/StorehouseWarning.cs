/*
 * Storehouse warning levels; None is zero, so an unset warning reads as None.
 */
namespace VikingColonies.Core
{
    public enum StorehouseWarning { None, Full, Holding, HoldingUnseen }
}
