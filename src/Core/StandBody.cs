/*
 * Two body stances, Standing or AmongFurniture; unset values read as Standing.
 */
namespace VikingColonies.Core
{
    public enum StandBody { Standing, AmongFurniture }
}
