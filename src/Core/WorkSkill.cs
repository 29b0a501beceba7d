/*
 * Work skills; None is zero, so an unset skill reads as None.
 */
namespace VikingColonies.Core
{
    public enum WorkSkill { None, Woodcutting, Farming, Crafting, Fighting, Hauling, Cooking }
}
