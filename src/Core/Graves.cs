using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// The cairn a dead settler is remembered by.
    public static class Graves
    {
        public const int Columns = 5;
        public const int Rows = 4;

        /// The pin name used when no translation gives a usable one.
        const string DefaultPin = "{0}'s cairn";

        /// Only a settler who carried something, or left gear for the cairn, gets one.
        public static bool HasGrave(CarryLoad carry, int gear = 0) => gear > 0 || (carry != null && carry.Total > 0);

        /// The death pin's name: the pin text with the settler's name in place of {0}; a text
        /// that is no pin pattern gives the plain one.
        public static string PinName(string settlerName, string pinText = DefaultPin)
            => (IsPinPattern(pinText) ? pinText : DefaultPin).Replace("{0}", settlerName ?? "");

        /// A pin text holds the name's place, {0}, exactly once.
        public static bool IsPinPattern(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int at = text.IndexOf("{0}", StringComparison.Ordinal);
            return at >= 0 && text.IndexOf("{0}", at + 3, StringComparison.Ordinal) < 0;
        }

        /// Whether a pin's name is this settler's under any of the pin patterns.
        public static bool IsPinFor(string pinName, string settlerName, IEnumerable<string> patterns)
            => pinName != null && patterns != null
               && patterns.Any(p => IsPinPattern(p) && PinName(settlerName, p) == pinName);
    }
}
