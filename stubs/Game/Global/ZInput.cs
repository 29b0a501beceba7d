// Stand-in for the game's ZInput: buttons and pointer; nothing is pressed unless the host sets a button.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly HashSet<string> s_down = new HashSet<string>();

    public static Vector3 pointerPosition { get; set; }

    /// <summary>The host's part: presses a button for the next reads (until <see cref="ReleaseButton"/>).</summary>
    public static void PressButton(string name) => s_down.Add(name);

    public static void ReleaseButton(string name) => s_down.Remove(name);

    public static bool GetButtonDown(string name) => s_down.Contains(name);

    public static bool GetButton(string name) => s_down.Contains(name);

    public static bool GetButtonUp(string name) => false;

    public static bool IsExclusiveGamepadActive() => false;

    public static bool IsGamepadActive() => false;

    public static bool IsMouseActive() => true;

    public static bool IsTouchActive() => false;
}
