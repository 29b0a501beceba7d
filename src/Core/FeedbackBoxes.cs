/*
 * Groups the interface boxes of the idea box window, along with its height.
 */
namespace VikingColonies.Core
{
    public struct FeedbackBoxes
    {
        public UiBox Subtitle, Tell, Discord, GitHub, TellBody;
        public float Height;
    }
}
