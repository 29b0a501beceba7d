namespace VikingColonies.Core
{
    /// <summary>
    /// How the management panels size themselves: the player's multiple, held between its limits and to what
    /// fits on the screen's height.
    /// </summary>
    public static class WindowScale
    {
        public const float Min = 0.75f;
        public const float Max = 1.5f;
        public const float Default = 1f;
        public const float MostOfScreen = 0.95f;

        public static float Clamp(float setting)
        {
            // NaN or infinity in the setting falls back to the default, since Min and Max cannot
            // hold either one back.
            if (float.IsNaN(setting) || float.IsInfinity(setting)) return Default;
            return System.Math.Min(System.Math.Max(setting, Min), Max);
        }

        /// <summary>
        /// The Settings' multiple, held to what the panel can fill: the panel scales the same way in both axes,
        /// so whatever it asks for has to fit within the screen's height.
        /// </summary>
        public static float Fit(float setting, float windowHeight, float screenHeight)
        {
            float wanted = Clamp(setting);
            // Without a usable height the setting is only clamped, so there is no division by
            // zero.
            if (windowHeight <= 0f || screenHeight <= 0f) return wanted;
            // For example, a 1000-high screen and an 800-high panel give room = 950 / 800 ≈ 1.19,
            // so a setting of 1.5 comes down to 1.19. The result may fall below Min.
            float room = screenHeight * MostOfScreen / windowHeight;
            return System.Math.Min(wanted, room);
        }
    }
}
