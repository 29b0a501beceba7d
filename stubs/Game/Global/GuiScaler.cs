// Stand-in for the game's GuiScaler: the scale of the game's windows, kept in the "GuiScale" setting; nothing is drawn.
public static class GuiScaler
{
    public static float m_largeGuiScale = 1f;

    private static float s_scale = 1f;

    public static float GetScale()
    {
        return s_scale;
    }

    // Sets the scale the windows are drawn at and keeps it in the settings.
    public static void SetScale(float scale)
    {
        s_scale = scale;
        PlatformPrefs.SetFloat("GuiScale", scale);
    }

    // Takes the scale back from the settings (1 when none is kept).
    public static void LoadGuiScale()
    {
        s_scale = PlatformPrefs.GetFloat("GuiScale", 1f);
    }
}
