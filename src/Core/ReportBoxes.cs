/*
 * Groups the interface boxes of the bug report window, along with its height.
 */
namespace VikingColonies.Core
{
    public struct ReportBoxes
    {
        public UiBox Subtitle, Report, Folder, ReportBody, Send, GitHub, Discord, SendBody, Reply;
        public float Height;
    }
}
