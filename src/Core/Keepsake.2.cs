using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// What of a citizen is kept when their body goes: their record with status, carry, experience,
    /// hunger, mood, meals, evening company, the last hit, arrival and joblessness cleared.
    /// </summary>
    public static class Keepsake
    {
        public static string Of(CitizenRecord record)
        {
            // The record is taken through its encoding so the original is never changed.
            var decoded = CitizenRecord.Decode(record.Encode());
            // A record that does not decode leaves an empty keepsake.
            if (decoded == null) return "";
            decoded.Status = "";
            decoded.Carry = "";
            decoded.WoodcuttingXp = 0f;
            decoded.FarmingXp = 0f;
            decoded.CraftingXp = 0f;
            decoded.FightingXp = 0f;
            decoded.Hungry = false;
            decoded.LastMealDay = -1;
            decoded.HallLostAt = -1.0;
            decoded.Mood = -1;
            decoded.WhyMood = "";
            decoded.LastMeals = new List<string>();
            decoded.EveningDay = -1;
            decoded.EveningCompany = false;
            decoded.HitDay = -1;
            decoded.Arriving = false;
            decoded.JoblessSince = -1;
            return decoded.Encode();
        }

        /// <summary>
        /// Whether a keepsake is from a later life than the body's.
        /// </summary>
        public static bool Outdated(int bodyLife, int keptLife) => keptLife > bodyLife;
    }
}
