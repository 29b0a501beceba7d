// Stand-in for the game's UnifiedPopup: the pop-up dialog (never shown here).
using TMPro;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public TMP_Text headerText;
    public TMP_Text bodyText;

    public static bool IsVisible() => false;
}
