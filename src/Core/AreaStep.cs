/*
 * Lists what an area step leads to; Keep is the default value.
 */
namespace VikingColonies.Core
{
    public enum AreaStep
    {
        Keep,
        Wait,
        HutGone,
        Dropped
    }
}
