namespace VikingColonies.Core
{
    /// <summary>
    /// The camp window's size and where its bottom-row buttons sit, each by its centre X and width.
    /// </summary>
    public static class CampWindowLayout
    {
        public const float Width = 760f;
        public const float Height = 740f;
        public const float CloseWidth = 140f;

        // The bottom row, left to right.
        public static readonly RowButton Alarm = new RowButton(-270f, 170f);
        public static readonly RowButton Close = new RowButton(0f, CloseWidth);
        public static readonly RowButton Report = new RowButton(205f, 130f);
        public static readonly RowButton Feedback = new RowButton(325f, 90f);

        public static RowButton[] BottomRow
        {
            // A new array on each read, so callers cannot change the shared row.
            get { return new[] { Alarm, Close, Report, Feedback }; }
        }
    }
}
