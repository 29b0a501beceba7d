/*
 * Lists what an area is used for; None is the default value.
 */
namespace VikingColonies.Core
{
    public enum AreaUse
    {
        None,
        Field,
        Kept,
        Garden,
        Wood
    }
}
