/*
 * Groups the interface boxes of a tower page's report, along with its height.
 */
namespace VikingColonies.Core
{
    public struct GuardPostBoxes
    {
        public UiBox Subtitle, Tower, Next, TowerBody, Reply;
        public float Height;
    }
}
