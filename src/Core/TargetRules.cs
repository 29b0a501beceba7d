/*
 * Chooses whom a citizen turns to face from a list of nearby candidates, and works out how fresh a
 * bite stamp is. SinceBitten turns raw stamps into the seconds that Pick compares, so each
 * TargetNear.SinceBitten is expected to hold its result. Pick then returns a source and an index
 * into that same list, with -1 meaning no entry.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>Which neighbour a citizen turns to face.</summary>
    public static class TargetRules
    {
        /// <summary>How far off a neighbour can stand and still be worth facing.</summary>
        public const float GuessReach = 30f;

        /// <summary>How far a bite stamp may lie ahead of the clock before it is distrusted.</summary>
        public const double ClockSkew = 1d;

        /// <summary>
        /// When the brain runs here, it decides. Otherwise whoever bit him most
        /// recently, then the nearest neighbour within reach — but never an outsider.
        /// </summary>
        public static TargetPick Pick(
            bool runsHere, bool hasTarget, IList<TargetNear> near)
        {
            // The fallback answer for when nobody qualifies; its Index of -1 points at no entry.
            TargetPick first = new TargetPick
                { From = TargetFrom.Nobody, Index = -1 };
            if (runsHere)
                return new TargetPick { From = TargetFrom.Brain, Index = -1 };
            if (!hasTarget || near == null) return first;

            int bitten = -1, closest = -1;
            for (int index = 0; index < near.Count; index++)
            {
                TargetNear one = near[index];
                // The most recent bite wins, meaning the smallest seconds-since, and a tie goes to
                // the nearer one. Unlike the nearest pick, a bite has no reach limit.
                if (!one.Outsider && TameRules.HurtRecently(one.SinceBitten)
                    && (bitten < 0 || one.SinceBitten < near[bitten].SinceBitten
                        || (one.SinceBitten == near[bitten].SinceBitten
                            && one.Distance < near[bitten].Distance)))
                    bitten = index;
                if (one.Distance <= GuessReach
                    && (closest < 0 || one.Distance < near[closest].Distance))
                    closest = index;
            }
            if (bitten >= 0)
                return new TargetPick { From = TargetFrom.Bite, Index = bitten };
            // The nearest is found among everyone within reach, outsiders included. So when an
            // outsider stands nearest, nobody is faced; the next one in line is not taken instead.
            if (closest >= 0 && !near[closest].Outsider)
                return new TargetPick { From = TargetFrom.Nearest, Index = closest };
            return first;
        }

        /// <summary>
        /// Seconds since the bite stamped by this one, clamped at zero; infinite when
        /// there is none or the stamp lies ahead of the clock by more than the skew.
        /// </summary>
        public static double SinceBitten(bool byThisOne, double at, double now)
        {
            // The negated comparisons also send a NaN stamp or clock to infinity. With the
            // one-second skew, a stamp at 100 read at 99.5 gives 0, while read at 98 it gives
            // infinity.
            if (!byThisOne || !(at > 0d) || !(now >= at - ClockSkew))
                return double.PositiveInfinity;
            return Math.Max(0d, now - at);
        }
    }
}
