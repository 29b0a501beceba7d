/*
 * Turns a trait into the numbers the day's routines scale by: work speed, flee range, how much
 * each leisure is weighted, and a talk interval factor. FromId fixes a trait from an id by hashing
 * it with a "trait:" prefix, so the same id hashes differently here than for its calling.
 */
using System;
namespace VikingColonies.Core
{
    // What one of them is naturally given to, and how that shows while they go
    // about their day.
    public static class Traits
    {
        static readonly Trait[] s_all = (Trait[])Enum.GetValues(typeof(Trait));
        public static Trait FromId(string id) { return s_all[Callings.Hash("trait:" + id) % (uint)s_all.Length]; }

        public static float WorkFactor(Trait trait)
        {
            return trait == Trait.Lazy ? 0.9f : trait == Trait.Hardworking ? 1.1f : 1f;
        }

        public static float FleeRange(Trait trait, float normal) { return FleeRange(trait, normal, float.PositiveInfinity); }

        // A timid one flees from farther off; a brave one keeps a short range
        // unless something dangerous is within the normal range.
        public static float FleeRange(Trait trait, float normal, float nearestStrong)
        {
            if (trait == Trait.Timid) { return 20f; }
            // Brave keeps 9 while the nearest strong one is beyond the normal range: with normal
            // 15 it gives 9 when that one is at 30 and 15 when it is at 12. A NaN distance also
            // gives 9, as does the overload without a distance.
            return trait == Trait.Brave && !(nearestStrong <= normal) ? 9f : normal;
        }

        public static int LeisureWeight(Trait trait, Leisure leisure, int weight)
        {
            switch (trait)
            {
                case Trait.Chatty: return leisure == Leisure.Chat ? weight * 2 : weight;
                case Trait.Quiet:
                    if (leisure == Leisure.Chat) { return 0; }
                    // Rounded up: weight 3 becomes 5.
                    return leisure == Leisure.Seat || leisure == Leisure.Fire ? (int)Math.Ceiling(weight * 1.5) : weight;
                case Trait.Lazy:
                    // Integer halving: weight 5 becomes 2 and weight 1 becomes 0.
                    if (leisure == Leisure.TendFire || leisure == Leisure.CarryStock) { return weight / 2; }
                    return leisure == Leisure.Stroll || leisure == Leisure.Chat ? 0 : weight;
                default: return weight;
            }
        }

        public static float TalkEvery(Trait trait)
        {
            return trait == Trait.Quiet ? 2f : trait == Trait.Chatty ? 0.5f : 1f;
        }

        public static string Name(Trait trait) { return trait.ToString().ToLowerInvariant(); }
        public static Trait Parse(string name, Trait otherwise)
        {
            // Names are compared exactly, so only the lowercase form from Name is recognised;
            // "Brave" gives otherwise.
            foreach (Trait trait in s_all) { if (Name(trait) == name) { return trait; } }
            return otherwise;
        }
        public static string Token(Trait trait) { return "$vc_trait_" + Name(trait); }
    }
}
