/*
 * Makes the saved copy of a dead citizen: it decodes a fresh copy of his record, resets the
 * passing state and encodes it again, while the live record is left untouched.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A keepsake is a citizen's record with everything passing cleared: what he has become stays,
    // and he comes back fresh in the rest — status, load, experience, hunger, mood, meals,
    // evenings, deeds and gear wear.
    public static class Keepsake
    {
        public static string Of(CitizenRecord record)
        {
            // An encode and decode round trip gives a separate copy; if the copy will not decode,
            // the keepsake is empty.
            var kept = CitizenRecord.Decode(record.Encode());
            if (kept == null) return "";
            kept.Status = "";
            kept.Carry = "";
            kept.WoodcuttingXp = 0f;
            kept.FarmingXp = 0f;
            kept.CraftingXp = 0f;
            kept.FightingXp = 0f;
            kept.Hungry = false;
            kept.LastMealDay = -1;
            kept.HallLostAt = -1;
            kept.Mood = -1;
            kept.WhyMood = "";
            kept.LastMeals = new List<string>();
            kept.LastPastimes = new List<string>();
            kept.EveningDay = -1;
            kept.EveningCompany = false;
            kept.HitDay = -1;
            kept.Arriving = false;
            kept.JoblessSince = -1;
            kept.Arrives = -1;
            kept.Leaving = false;
            kept.FromOldCamp = false;
            kept.Deeds.Clear();
            kept.BynameNew = "";
            // Each gear piece is copied with Durability set to -1, the same marker the other
            // fields use for unset.
            kept.Gear = kept.Gear.Select(g =>
            {
                var copy = g.Copy();
                copy.Durability = -1f;
                return copy;
            }).ToList();
            return kept.Encode();
        }

        // A kept copy from a later life than the body's is newer.
        public static bool Outdated(int bodyLife, int keptLife)
        {
            return keptLife > bodyLife;
        }
    }
}
