// Stand-in for TMPro.TextAlignmentOptions: where rich text sits in its box.
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0,
        Top = 1,
        TopRight = 2,
        Left = 3,
        Center = 4,
        Right = 5,
        BottomLeft = 6,
        Bottom = 7,
        BottomRight = 8
    }
}
