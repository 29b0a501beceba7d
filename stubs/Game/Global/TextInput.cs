// Stand-in for the game's TextInput: the text entry box (no box is shown: a request is kept until answered).
using System.Runtime.CompilerServices;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_visible = true;
    }

    /// <summary>The host's part: answers the open request with that text.</summary>
    public void SetText(string text)
    {
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
        m_visible = false;
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_visible = false;
    }
}
