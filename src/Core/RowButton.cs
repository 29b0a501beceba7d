namespace VikingColonies.Core
{
    /// <summary>
    /// A button in a row, by its centre and its width.
    /// </summary>
    public struct RowButton
    {
        public readonly float X;
        public readonly float Width;

        public RowButton(float x, float width)
        {
            X = x;
            Width = width;
        }

        public float Left
        {
            // A button at X 0 and width 140 runs from -70 to 70.
            get { return X - Width / 2f; }
        }

        public float Right
        {
            get { return X + Width / 2f; }
        }
    }
}
