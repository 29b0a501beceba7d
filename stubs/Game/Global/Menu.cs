// Stand-in for the game's Menu: the in-game menu (never shown here).
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public static bool IsVisible() => false;
}
