/*
 * Three-way choice among CarryOn, Fight and Flee; an unset value reads as CarryOn.
 */
namespace VikingColonies.Core
{
    public enum StandUpChoice { CarryOn, Fight, Flee }
}
