/*
 * Watch responses; None is zero, and Help and DriveOff follow Watch.
 */
namespace VikingColonies.Core
{
    public enum WatchTake { None, Watch, Help, DriveOff }
}
