/*
 * Groups an area screen's UI boxes with its table, give buttons and height; in a default value the
 * button array is null.
 */
namespace VikingColonies.Core
{
    public struct AreaBoxes
    {
        public UiBox Subtitle;
        public UiBox Area;
        public UiBox AreaBody;
        public UiBox TakeBack;
        public UiBox Keep;
        public UiBox Give;
        public UiBox Note;
        public UiBox Prev;
        public UiBox Next;
        public UiBox Page;
        public UiTable Table;
        public UiBox[] GiveButtons;
        public UiBox Reply;
        public float Height;
    }
}
