using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    /// <summary>
    /// The words shown for an order: the token for its kind, and whether its needs
    /// read as a list of materials.
    /// </summary>
    public static class OrderWords
    {
        /// <summary>
        /// Any kind not listed reads as a new order.
        /// </summary>
        public static string KindToken(OrderKind kind)
        {
            switch (kind)
            {
                case OrderKind.Upgrade:
                    return "$vc_order_level";
                case OrderKind.Repair:
                    return "$vc_order_repair";
                case OrderKind.Remove:
                    return "$vc_order_take_down";
                default:
                    return "$vc_order_new";
            }
        }

        /// <summary>
        /// Matches counts and names like "3 Wood, 2 Stone"; one space after each comma and no
        /// spaces inside a name.
        /// </summary>
        private static readonly Regex s_materials = new Regex(@"^\d+ [^,\s]+(, \d+ [^,\s]+)*$");

        public static bool IsMaterials(string needs)
        {
            return !string.IsNullOrEmpty(needs) && s_materials.IsMatch(needs);
        }
    }
}
