/*
 * Totals a guard's armour. Every worn slot counts, and a piece of today's outfit counts only for a
 * slot with no worn armour.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class GuardProtection
    {
        public static readonly IReadOnlyDictionary<string, string> TodaysClothes = new Dictionary<string, string>
        {
            ["Chest"] = "ArmorLeatherChest",
            ["Legs"] = "ArmorLeatherLegs",
            ["Shoulder"] = "CapeDeerHide"
        };

        public static float Total(IReadOnlyDictionary<string, float> armourBySlot,
                                  IReadOnlyDictionary<string, float> todaysOutfitBySlot)
        {
            float total = 0f;
            if (armourBySlot != null) total += armourBySlot.Values.Sum();
            if (todaysOutfitBySlot != null)
                foreach (var piece in todaysOutfitBySlot)
                    if (armourBySlot == null || !armourBySlot.ContainsKey(piece.Key)) total += piece.Value;
            return total;
        }
    }
}
