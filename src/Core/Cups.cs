/*
 * Maps a day fraction to the moment of a feast's drinking, for an ordinary evening and for Yule.
 * At places every share onto one short stretch of the day, so cups and standing are compared on
 * the same scale. Moment and YuleMoment return the single moment at a point, and YuleLineAt
 * returns the latest Yule cup already reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The timing of a feast's drinking - the cups and the standing around them - read as
    // shares of the day's fraction.
    public static class Cups
    {
        // The shares at which the standing begins, the cups fall and the standing ends.
        public const float StandFromShare = 0.24f;
        public const float FirstShare = 0.30f;
        public const float SecondShare = 0.50f;
        public const float CheerShare = 0.60f;
        public const float StandUntilShare = 0.7f;

        // How long each cup's moment lasts, as a fraction of the day.
        public const float MomentLength = 0.004f;

        // How much of the day one evening's shares are spread over.
        private const float EveningLength = 0.05f;

        // Yule's first cup, the step between its cups, and the end of its standing.
        public const float YuleFirstShare = 0.30f;
        public const float YuleStepShare = 0.08f;
        public const float YuleStandUntilShare = 0.9f;

        // Where in the day a share of the evening falls.
        public static float At(float share)
        {
            // The evening starts at the day fraction 0.7. So At(0.24) = 0.712, At(0.30) = 0.715,
            // At(0.5) = 0.725, At(0.6) = 0.73 and At(0.7) = 0.735.
            return StandUntilShare + share * EveningLength;
        }

        // Which moment of an evening's drinking a point of the day is.
        public static CupMoment Moment(double fraction)
        {
            // Each cup owns the window [At(share), At(share) + 0.004), and cups are checked before
            // standing. The cups therefore win inside the standing, which runs from 0.712 to
            // 0.735. For example, 0.716 is FirstCup and 0.72 is Stand.
            if (In(fraction, FirstShare)) { return CupMoment.FirstCup; }
            if (In(fraction, SecondShare)) { return CupMoment.SecondCup; }
            if (In(fraction, CheerShare)) { return CupMoment.Cheer; }
            if (fraction >= At(StandFromShare) && fraction < At(StandUntilShare)) { return CupMoment.Stand; }
            return CupMoment.None;
        }

        private static bool In(double fraction, float share)
        {
            return fraction >= At(share) && fraction < At(share) + MomentLength;
        }

        // The cups of Yule.
        public enum YuleCup
        {
            None, Stand, Odin, Year, Minni1, Minni2, Minni3, Skal,
        }

        // Yule's order of cups: one to three minni cups, depending on the lines given.
        private static YuleCup[] YuleOrder(int minniLines)
        {
            // Lines are clamped to 1..3, so 0 or a negative number still gives one minni cup, and
            // 5 gives three.
            int lines = Math.Max(1, Math.Min(3, minniLines));
            var order = new List<YuleCup> { YuleCup.Odin, YuleCup.Year, YuleCup.Minni1 };
            if (lines >= 2) { order.Add(YuleCup.Minni2); }
            if (lines >= 3) { order.Add(YuleCup.Minni3); }
            order.Add(YuleCup.Skal);
            return order.ToArray();
        }

        private static float YuleShare(int index)
        {
            // With three minni lines the cups sit at shares 0.30 to 0.70 in steps of 0.08. That is
            // day fractions 0.715, 0.719, 0.723, 0.727, 0.731, and 0.735 for Skal.
            return YuleFirstShare + index * YuleStepShare;
        }

        // Which Yule cup's moment a point of the day is, or the standing around them.
        public static YuleCup YuleMoment(double fraction, int minniLines)
        {
            YuleCup[] order = YuleOrder(minniLines);
            for (int i = 0; i < order.Length; i++)
            {
                if (fraction >= At(YuleShare(i)) && fraction < At(YuleShare(i)) + MomentLength) { return order[i]; }
            }
            // Yule's standing runs from 0.712 to At(0.9) = 0.745, longer than an ordinary
            // evening's.
            if (fraction >= At(StandFromShare) && fraction < At(YuleStandUntilShare)) { return YuleCup.Stand; }
            return YuleCup.None;
        }

        // The latest Yule cup already reached, or None before the first and after the
        // standing ends.
        public static YuleCup YuleLineAt(double fraction, int minniLines)
        {
            // After the standing, no cup is reached. Before it, the search runs from the last cup
            // backwards so the latest cup at or before the fraction wins; with three lines, 0.725
            // gives Minni1.
            if (fraction >= At(YuleStandUntilShare)) { return YuleCup.None; }
            YuleCup[] order = YuleOrder(minniLines);
            for (int i = order.Length - 1; i >= 0; i--)
            {
                if (fraction >= At(YuleShare(i))) { return order[i]; }
            }
            return YuleCup.None;
        }

        // Whether to stand for the cups: the raiser always does, others only when not seated.
        public static bool StandsForCups(bool isRaiser, bool onSeat) { return isRaiser || !onSeat; }
    }
}
