/*
 * Turns a Unity key name into the label a player sees.
 */
using System;

namespace VikingColonies.Core
{
    public static class KeyNames
    {
        // Shown the way a keyboard is printed — "Num 2", not "Keypad2".
        public static string Plain(string unityName)
        {
            if (string.IsNullOrEmpty(unityName)) return "";
            // Example: "Alpha1" becomes "1", "Keypad2" becomes "Num 2" and "Mouse0" becomes "Mouse
            // 0". A bare "Mouse" and other names come back as they are.
            if (unityName.StartsWith("Alpha")  && unityName.Length == 6) return unityName.Substring(5);
            if (unityName.StartsWith("Keypad")) return "Num " + unityName.Substring(6);
            if (unityName.StartsWith("Mouse")  && unityName.Length  > 5) return "Mouse " + unityName.Substring(5);
            return unityName;
        }
    }
}
