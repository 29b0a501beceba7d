/*
 * Groups the camp screen's UI boxes with its keep-list and settings layouts, passed together as
 * one struct value.
 */
namespace VikingColonies.Core
{
    public struct CampBoxes
    {
        public UiBox Levels;
        public UiBox LevelsBody;
        public UiBox LevelsMessage;
        public UiBox StartCamp;
        public UiBox Raise;
        public UiBox RaiseAll;
        public UiBox Stock;
        public KeepListLayout Keep;
        public UiBox Settings;
        public YourSettingsLayout Yours;
    }
}
