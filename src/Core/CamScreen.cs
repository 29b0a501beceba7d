/*
 * Lists the camera screen modes; Hidden is the default value.
 */
namespace VikingColonies.Core
{
    public enum CamScreen
    {
        Hidden,
        Whole,
        Names
    }
}
