// Stand-in for the game's PlatformPrefs: the player's saved settings (kept for the run).
using System.Collections.Generic;

/// <summary>
/// Values sit in a static dictionary; Save does nothing, unlike the game's, which stores them.
/// </summary>
public static class PlatformPrefs
{
    private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

    public static bool HasKey(string key) => s_values.ContainsKey(key);

    public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;

    public static void SetFloat(string key, float value) => s_values[key] = value;

    public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

    public static void SetInt(string key, int value) => s_values[key] = value;

    public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

    public static void SetString(string key, string value) => s_values[key] = value;

    public static void Save() { }
}
