// Stand-in for TMPro.TextMeshProUGUI: a rich text label on a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
