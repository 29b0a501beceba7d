/*
 * Works out the management board's opening scale. The setting is clamped to 0.75–1.5, with
 * non-numbers giving 1. It is then lowered where the board's height at scale 1, times the scale,
 * would pass 95% of the screen's height.
 */
namespace VikingColonies.Core
{
    /// <summary>The management board's size, kept where the tests can see it.</summary>
    /// <remarks>
    /// Sized by the setting's scale, brought down where the board would not fit the screen.
    /// </remarks>
    public static class WindowScale
    {
        /// <summary>Used for whatever the settings file does not carry as a number.</summary>
        public const float Default = 1f;

        public const float Min = 0.75f;
        public const float Max = 1.5f;

        /// <summary>The most of the screen's height the board may take.</summary>
        public const float MostOfScreen = 0.95f;

        /// <summary>The setting kept within <see cref="Min"/> and <see cref="Max"/>; NaN and infinity give <see cref="Default"/>.</summary>
        public static float Clamp(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting))
            {
                return Default;
            }
            if (setting < Min)
            {
                return Min;
            }
            return setting > Max ? Max : setting;
        }

        /// <summary>The scale the board opens at: the setting's, brought down so the board takes no more than <see cref="MostOfScreen"/> of the screen's height.</summary>
        /// <param name="windowHeight">At scale 1.0; a non-positive one means the rows are not drawn yet and there is nothing to fit.</param>
        public static float Fit(float setting, float windowHeight, float screenHeight)
        {
            float scale = Clamp(setting);
            if (windowHeight <= 0 || screenHeight <= 0)
            {
                return scale;
            }
            // Example: a 1000 px screen and an 800 px board give a cap of 950 / 800 = 1.1875, so a
            // setting of 1.5 opens at 1.1875 and 1.0 stays 1.0. The cap is not clamped back to
            // Min.
            float cap = screenHeight * MostOfScreen / windowHeight;
            return scale > cap ? cap : scale;
        }
    }
}
