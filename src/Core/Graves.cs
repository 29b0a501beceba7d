using System;

namespace VikingColonies.Core
{
    /// The cairn a dead settler is remembered by.
    public static class Graves
    {
        public const int Columns = 5;
        public const int Rows = 4;

        /// Only a settler who carried something gets a cairn.
        public static bool HasGrave(CarryLoad carry) => carry != null && carry.Total > 0;

        public static string PinName(string settlerName) => settlerName + "'s cairn";
    }
}
