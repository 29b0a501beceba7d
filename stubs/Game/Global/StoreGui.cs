// Stand-in for the game's StoreGui: the trader's shop window (never shown here).
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public static bool IsVisible() => false;
}
