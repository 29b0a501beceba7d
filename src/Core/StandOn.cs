/*
 * Three choices of what to stand on; an unset value reads as GroundOrFloor.
 */
namespace VikingColonies.Core
{
    public enum StandOn { GroundOrFloor, Terrain, AsGiven }
}
