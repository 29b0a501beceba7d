// Stand-in for the game's MessageHud: messages on screen, printed to standard output here.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The icon and showOnlyOnce are ignored here, unlike the game, which shows the icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnlyOnce = false)
    {
        Print(type, amount > 0 ? text + " x" + amount : text);
    }

    public void MessageAll(MessageType type, string text) => Print(type, text);

    internal static void Print(MessageType type, string text)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        System.Console.WriteLine("[" + type + "] " + text);
    }
}
