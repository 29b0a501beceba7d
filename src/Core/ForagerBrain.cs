using System;
using System.Linq;

namespace VikingColonies.Core
{
    // The forager's small brain, pure so the reasoning can be exercised from the
    // command line.
    public static class ForagerBrain
    {
        public static ForagerAction Decide(ForagerSituation s)
        {
            // A negative carry count is read as nothing carried.
            int carried = Math.Max(0, s.CarryTotal);
            if (!s.HasHut) return ForagerAction.Unemployed;
            // Full storage with nothing in hand falls through, so he may still forage.
            if (s.StorageFull && carried > 0) return ForagerAction.WaitStorageFull;
            if (s.IsNight)
                // At night he rests, after putting down what he carries.
                return carried > 0 ? ForagerAction.Deposit : ForagerAction.Rest;
            // A capacity of 0 or less is treated as 1, so any carried item sends him to deposit.
            if (carried >= Math.Max(1, s.CarryCapacity)) return ForagerAction.Deposit;
            // Lying drops are gathered before a new plant is picked.
            if (s.DropsNearby || s.JustPicked) return ForagerAction.Gather;
            if (s.HasPickTarget) return ForagerAction.Pick;
            // With nothing to pick he empties his hands before waiting.
            return carried > 0 ? ForagerAction.Deposit : ForagerAction.WaitNothingToPick;
        }
    }

    // Pure constants for foraging.
    public static class Foraging
    {
        public const float Reach = 1.5f;
        // How close the drops of one plant lie together. The game drops them at random
        // angles out of the plant's own collider, which is under a metre wide, so a
        // couple of metres holds one plant's cluster and nothing else.
        public const float GatherRadius = 3f;
        // How long a man works his plant before setting it down as done, win or lose.
        public const float GatherSeconds = 20f;
        // How long a man and his plant wait on the drops before they are set down for good.
        public const float DropWaitSeconds = 5f;

        // A plant is his to pick when it grows back, was not planted, is ticked and is
        // ready.
        public static bool IsHis(bool growsBack, bool wanted, bool ready, bool planted)
        {
            return growsBack && !planted && wanted && ready;
        }

        /// <summary>
        /// Whether a pickable may be taken: it grows back, is wanted, is ready, and is
        /// not a crop planted on a field.
        /// </summary>
        public static bool IsHis(bool growsBack, bool wanted, bool ready, bool planted, bool onField)
            => growsBack && wanted && ready && !(planted && onField);
    }

    // What a man could do with a free evening.
    public struct LeisureChoices
    {
        public LeisureChoices(bool seat, bool fire, bool partner, bool wet,
                              bool tend = false, bool carry = false)
        {
            Seat = seat; Fire = fire; Partner = partner; Wet = wet; Tend = tend; Carry = carry;
        }

        public bool Seat { get; }
        public bool Fire { get; }
        public bool Partner { get; }
        public bool Wet { get; }
        public bool Tend { get; }
        public bool Carry { get; }
    }
}
