/*
 * One listener: a player as a long id, plus their distance.
 */
namespace VikingColonies.Core
{
    public struct TellListener { public long Player; public float Distance; }
}
