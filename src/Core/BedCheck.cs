/*
 * Lists the results of a bed check; Stay is the default value.
 */
namespace VikingColonies.Core
{
    public enum BedCheck
    {
        Stay,
        Refused,
        Gone,
        LetGo
    }
}
