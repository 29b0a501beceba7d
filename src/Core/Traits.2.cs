using System;
using System.Linq;

namespace VikingColonies.Core
{
    // What kind of person a settler is.
    public enum Trait { Brave, Lazy, Hardworking, Chatty, Timid, Quiet }

    /// <summary>
    /// All trait choices come from the enum order, so reordering Trait changes the trait every
    /// existing id carries.
    /// </summary>
    public static class Traits
    {
        static readonly Trait[] s_all = (Trait[])System.Enum.GetValues(typeof(Trait));

        // Which trait a settler id carries. The salt keeps one id's calling and
        // trait from being picked by the same hash.
        public static Trait FromId(string id)
        {
            // The modulus is taken over the enum's length, so adding a trait reshuffles the traits
            // of existing settlers.
            return s_all[Callings.Hash("trait:" + id) % (uint)s_all.Length];
        }

        public static float WorkFactor(Trait trait)
        {
            switch (trait)
            {
                // Together with WorkPace, a Lazy settler who is hungry and in a low mood can reach
                // the 0.1 floor.
                case Trait.Lazy: return 0.9f;
                case Trait.Hardworking: return 1.1f;
                default: return 1f;
            }
        }
        
        // The range at which a settler flees. Timid flees from farther off.
        public static float FleeRange(Trait trait, float normal)
        {
            // With no strong foe known, Brave gets the short 9 range.
            return FleeRange(trait, normal, float.PositiveInfinity);
        }

        // Brave keeps the normal range only when the nearest strong foe is
        // already within it; otherwise it flees only from close by.
        // nearestStrong is infinite when none is known.
        public static float FleeRange(Trait trait, float normal, float nearestStrong)
        {
            switch (trait)
            {
                // Timid returns a fixed 20 whatever the normal range is, so when normal is above
                // 20, Timid flees from closer in.
                case Trait.Timid: return 20f;
                case Trait.Brave:
                    // With a normal range of 15, a foe at 12 keeps 15 and a foe at 30 gives 9.
                    return nearestStrong <= normal ? normal : 9f;
                default: return normal;
            }
        }

        // The weight a trait gives a leisure step.
        public static int LeisureWeight(Trait trait, Leisure leisure, int weight)
        {
            switch (trait)
            {
                case Trait.Chatty:
                    return leisure == Leisure.Chat ? weight * 2 : weight;
                case Trait.Quiet:
                    // Quiet never chats and prefers a seat or the fire.
                    // Ceil so a small weight still grows: weight 4 -> 6.
                    if (leisure == Leisure.Chat) return 0;
                    return leisure == Leisure.Seat || leisure == Leisure.Fire
                        ? (int)System.Math.Ceiling(weight * 1.5) : weight;
                case Trait.Lazy:
                    // Lazy tends the fire and carries stock half as often, and
                    // never strolls or chats.
                    if (leisure == Leisure.TendFire
                        || leisure == Leisure.CarryStock)
                        return weight / 2;
                    return leisure == Leisure.Stroll || leisure == Leisure.Chat ? 0 : weight;
                default: return weight;
            }
        }

        // A factor on the pause between a settler's remarks: Quiet waits twice
        // as long, Chatty half as long.
        public static float TalkEvery(Trait trait)
        {
            switch (trait)
            {
                case Trait.Quiet: return 2f;
                case Trait.Chatty: return 0.5f;
                default: return 1f;
            }
        }

        // The lower-case name of a trait.
        public static string Name(Trait trait)
        {
            return trait.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The match is exact and case-sensitive against the lower-case names, so "Brave" falls
        /// back to otherwise.
        /// </summary>
        public static Trait Parse(string name, Trait otherwise)
        {
            foreach (Trait trait in s_all)
                if (Name(trait) == name)
                    return trait;
            return otherwise;
        }

        // The localization token for a trait, so it reads in whatever language
        // is being played.
        public static string Token(Trait trait)
        {
            return "$vc_trait_" + Name(trait);
        }
    }
}
