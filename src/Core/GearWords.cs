using System;

namespace VikingColonies.Core
{
    /// <summary>The words of a settler's gear needs.</summary>
    public static class GearWords
    {
        /// <summary>The gear tips Hugin may say again, once a day for each colony, unlike the one-off tips.</summary>
        private static readonly string[] s_repeating = { "vc_hugin_gear_broken", "vc_hugin_gear_level", "vc_hugin_gear_missing" };

        public static bool Repeats(string tip) => Array.IndexOf(s_repeating, tip) >= 0;
    }
}
