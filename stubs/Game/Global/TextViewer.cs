// Stand-in for the game's TextViewer: the window that shows a rune's or a book's text (printed to standard output).
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public enum Style
    {
        Rune,
        Intro,
        Raven
    }

    public static TextViewer instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_visible = true;
        System.Console.WriteLine(topic);
        System.Console.WriteLine(text);
    }

    public void Hide() => m_visible = false;

    public bool IsVisible() => m_visible;
}
