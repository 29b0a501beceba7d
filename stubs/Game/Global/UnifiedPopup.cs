// Stand-in for the game's UnifiedPopup: the pop-up dialog (never shown here).
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static bool IsVisible() => false;
}
