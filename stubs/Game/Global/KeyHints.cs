// Stand-in for the game's KeyHints: the panel of key hints on screen; nothing is drawn.
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
