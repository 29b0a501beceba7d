/*
 * Answers a guard's fighting questions from numbers and flags: whether he hears a raid call or
 * hunts inside the colony, whether a creature is a target, can be reached and is worth keeping,
 * which of several he takes, and when he gives up or lets go. The distance rules build on each
 * other. WatchRadius widens the patrol in a raid, InWatch and Answers test against it, and LetGo
 * adds a chase allowance and the ground covered in StopSeconds before releasing. Nothing is
 * stored; timers arrive as seconds since events.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The rules for a guard's fighting: what he hears, what he takes on,
    /// how far he goes after it, and when he lets go.
    /// </summary>
    public static class GuardRules
    {
        public const float RaidCallReach = 30f; // beyond the colony's radius

        /// <summary>How long before a failed load is tried again.</summary>
        public const double LoadBackRetrySeconds = 120d;
        public const float NearColony = 30f; // of something of the colony, for the watch
        public const float RaidWiden = 1.5f; // the watch radius in a raid
        public const float ResumeHealth = 0.8f;
        public const float AttackGraceSeconds = 3f;
        /// <summary>how high above the ground a target can be reached without a ranged weapon</summary>
        public const float MaxReachUp = 2.5f;

        public const float GiveUpSeconds = 15f;

        // Added to the give-up time while the target is still in the watch.
        public const float IgnoreSeconds = 60f;

        public const float ApproachSpeed = 4f;
        public const float WayEndedSeconds = 3f;

        public const float StraightSteps = 3f;
        public const float MaxShootUp = 15f;
        public const float StopSeconds = 0.4f;

        public const float StaleHoldSeconds = 60f;

        /// <summary>Close enough to the post to be at it.</summary>
        public const float ArriveWithin = 2f;

        public const float StayOnWatchWithin = 2.5f;

        /// <summary>
        /// How near the post still counts as at it when the walk stopped short.
        /// </summary>
        public const float StoppedShortWithin = 3f;

        /// <summary>Whether a guard hears the raid call: within the colony's radius and RaidCallReach beyond.</summary>
        public static bool HearsRaidCall(float fromHall, float colonyRadius)
        {
            // Example: with a 40 m colony radius the call is heard up to 70 m from the hall.
            return fromHall <= colonyRadius + RaidCallReach;
        }

        /// <summary>
        /// Whether a guard hunts something inside the colony: no animal, one the
        /// colony is weak against, alerted or hunting, and within his reach and
        /// RaidCallReach beyond.
        /// </summary>
        public static bool HuntsInColony(bool weakForColony, bool isAnimal, bool insideColonyArea,
                                         bool alertedOrHunting, float fromTower, float reach)
        {
            // All four flags must hold, and the tower distance may equal reach + 30 m.
            return weakForColony && !isAnimal && insideColonyArea && alertedOrHunting
                && fromTower <= reach + RaidCallReach;
        }

        /// <summary>Whether to try taking the load back again after a failed try.</summary>
        public static bool TakesLoadBack(bool onRounds, int carried, double sinceFailed)
        {
            // Needs all three: on rounds, carrying something, and at least 120 s since the last
            // failed try.
            return onRounds && carried > 0 && sinceFailed >= LoadBackRetrySeconds;
        }

        /// <summary>
        /// Whether a creature is one to fight: never a player, a settler, a tamed
        /// or dead one, nor one being tamed that has not hurt the colony. Passive
        /// and tameable ones only while they attack or hurt the colony; the rest
        /// when hostile.
        /// </summary>
        public static bool IsTarget(TargetFacts f)
        {
            // Players, settlers, tamed and dead creatures are ruled out first. A tameable one
            // being tamed escapes only while it has not hurt the colony.
            if (f.IsPlayer || f.IsSettler || f.Tamed || f.Dead) return false;
            if (f.Tameable && f.BeingTamed && !f.HurtColony) return false;
            // Passive animals and tameable kinds must be attacking or have hurt the colony; every
            // other creature is a target just by being hostile.
            return OnlyWhileAttacking(f) ? f.AttackingColony || f.HurtColony : f.Hostile;
        }

        /// <summary>A target stays one for AttackGraceSeconds after it stopped attacking.</summary>
        public static bool StillTarget(TargetFacts f, float sinceAttacking)
        {
            if (IsTarget(f)) return true;
            // Written as a negation so that a NaN time, which fails every comparison, gets no
            // grace.
            if (!(sinceAttacking <= AttackGraceSeconds)) return false;
            // The facts are rerun as if the creature still attacked the colony, which changes the
            // answer only for passive or tameable kinds.
            f.AttackingColony = true;
            return IsTarget(f);
        }

        public static bool OnlyWhileAttacking(TargetFacts f)
        {
            return f.PassiveAnimal || f.Tameable;
        }

        /// <summary>
        /// How long a target may go untouched before he gives up on it, longer
        /// the farther off it was.
        /// </summary>
        public static float GiveUpAfter(float distance)
        {
            // 15 s plus a quarter second per metre: at 20 m, 15 + 5 = 20 s. A negative distance
            // gives 15.
            return GiveUpSeconds + Math.Max(0f, distance) / 4f;
        }

        /// <summary>
        /// Out of the weapon's reach, with the way ended for a few seconds -
        /// where walking in cannot help him.
        /// </summary>
        public static bool OutOfBowReach(bool wayEnded, float gap, float shootRange, float endedFor)
        {
            // The way must have been ended for AttackGraceSeconds, 3 s, and the gap must exceed
            // the shooting range.
            return wayEnded && gap > shootRange && endedFor >= AttackGraceSeconds;
        }

        /// <summary>
        /// Whether to step straight at the target: within a few steps of his
        /// reach and no wall between.
        /// </summary>
        public static bool StepStraight(float gap, float reach, bool wallBetween)
        {
            // Inclusive: within reach + 3 m, provided no wall stands between.
            return gap <= reach + StraightSteps && !wallBetween;
        }

        /// <summary>
        /// Whether the target can be reached: with a ranged weapon up to
        /// MaxShootUp above the ground; without one, not swimming, not flying
        /// unless it is a flyer after the colony, and up to MaxReachUp.
        /// </summary>
        public static bool Reachable(float heightAboveGround, bool swimming, bool flying, bool ranged = false,
                                     bool flyerAfterColony = false)
        {
            if (!ranged)
            {
                // Melee rules out swimmers, flyers other than one after the colony, and anything
                // above 2.5 m. Ranged ignores swimming and flying and only caps the height at 15
                // m.
                return !swimming && !(flying && !flyerAfterColony) &&
                       heightAboveGround <= MaxReachUp;
            }
            return heightAboveGround <= MaxShootUp;
        }

        public static bool KeepsAfter(float heightAboveGround, bool swimming, bool flying, bool ranged,
                                      bool flyerAfterColony)
        {
            if (Reachable(heightAboveGround, swimming, flying, ranged, flyerAfterColony))
                return true;
            // A flyer after the colony is kept after in melee however high it is.
            return !ranged && !swimming && flying && flyerAfterColony;
        }

        public static string WhyOutOfReach(float heightAboveGround, bool swimming,
            bool flying, bool ranged = false, bool flyerAfterColony = false)
        {
            // The reasons follow Reachable's order, and null means reachable. Ranged only ever
            // names height; melee names swimming, then flying, then height. The invariant culture
            // keeps the decimal point, so 3.24 reads "it is 3.2 m above the ground".
            if (ranged)
                return heightAboveGround <= MaxShootUp ? null
                    : "it is " + heightAboveGround.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                      + " m above the ground";
            if (swimming)
                return "it is swimming";
            if (flying && !flyerAfterColony)
                return "it is flying";
            if (heightAboveGround <= MaxReachUp)
                return null;
            return "it is " + heightAboveGround.ToString("0.#",
                System.Globalization.CultureInfo.InvariantCulture) + " m above the ground";
        }

        /// <summary>whether the brain is one that attacks</summary>
        public static bool Attacks(string brain)
        {
            // An exact, case-sensitive match on the brain name.
            return brain == "MonsterAI";
        }

        /// <summary>
        /// The watch radius: the patrol, widened by RaidWiden in a raid.
        /// </summary>
        public static float WatchRadius(float patrol, bool raid)
        {
            // Example: a 20 m patrol becomes 30 m in a raid.
            return raid ? patrol * RaidWiden : patrol;
        }

        /// <summary>how far an answer to a call for help may go: twice the patrol,
        /// or the help radius the colony asked for, whichever is further</summary>
        public static float HelpRadius(float patrol, float setting)
        {
            // The setting can only widen the radius; it never drops below twice the patrol.
            return Math.Max(setting, 2f * patrol);
        }

        /// <summary>in the watch, or attacking the colony inside its area and within the help radius</summary>
        public static bool Answers(float fromTower, float patrol, float nearestColonyThing, bool raid,
                                   bool attackingColony, bool insideArea, float helpRadius)
        {
            // && binds tighter than ||. Either being in the watch is enough, or all three of
            // attacking, inside the area and within the help radius, inclusive.
            return InWatch(fromTower, patrol, nearestColonyThing, raid) || attackingColony && insideArea && fromTower <= helpRadius;
        }

        /// <summary>whether to let go: beyond the radius and the chase allowed past it</summary>
        /// <param name="speed">
        ///   outward, metres per second, 0 for holding still; the distance it
        ///   covers in StopSeconds is added.
        /// </param>
        public static bool LetGoFrom(float fromCentre, float radius, float chaseBeyond, float speed = 0f)
        {
            // A negative speed or chase counts as 0. Example: radius 30, chase 5, target at 33 m
            // moving out at 5 m/s: 33 + 2 = 35 is not beyond 35, so he holds on; at 33.1 m he lets
            // go.
            return fromCentre + Math.Max(0f, speed) * StopSeconds > radius + Math.Max(0f, chaseBeyond);
        }

        /// <summary>
        /// How fast something is moving away from a point - zero for holding
        /// still or coming in.
        /// </summary>
        public static float OutwardSpeed(float dx, float dz, float vx, float vz)
        {
            // (dx, dz) is the offset from the point to the mover, and the velocity is projected
            // onto that direction. Offset (3, 4) with velocity (6, 0) gives 18 / 5 = 3.6 m/s.
            // Within a millimetre the direction is undefined and 0 is returned.
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.001f) return 0f;
            return Math.Max(0f, (dx * vx + dz * vz) / d);
        }

        /// <summary>
        /// Within the watch radius and near something of the colony.
        /// </summary>
        public static bool InWatch(float fromTower, float patrol, float nearestColonyThing, bool raid)
        {
            // Both limits are inclusive, and the 30 m to colony things is not widened in a raid.
            return fromTower <= WatchRadius(patrol, raid) && nearestColonyThing <= NearColony;
        }

        /// <param name="speed">see LetGoFrom</param>
        public static bool LetGo(float fromTower, float patrol, float chaseBeyond, bool raid, float speed = 0f)
        {
            return LetGoFrom(fromTower, WatchRadius(patrol, raid), chaseBeyond, speed);
        }

        /// <summary>
        /// Which candidate a guard goes for: a fresh one before a stale one,
        /// then one attacking the colony, then the nearest. -1 when there is
        /// nothing at all.
        /// </summary>
        public static int ChooseTarget(IReadOnlyList<TargetCandidate> candidates)
        {
            // colonist holds the best index so far. The first candidate seeds it, and a later one
            // replaces it only if strictly better, so ties keep the earlier. A fresh one 20 m off
            // beats a stale attacker 5 m off; among fresh ones an attacker at 20 m beats a
            // non-attacker at 5 m. Null or empty gives -1.
            int colonist = -1;
            int i = 0;
            while (i < (candidates?.Count ?? 0))
            {
                if (colonist < 0) colonist = i;
                else
                {
                    var a = candidates[i];
                    var b = candidates[colonist];
                    bool better = a.Stale != b.Stale
                        ? !a.Stale
                        : a.AttackingColony != b.AttackingColony
                            ? a.AttackingColony
                            : a.Distance < b.Distance;
                    if (better) colonist = i;
                }
                i++;
            }
            return colonist;
        }

        public static bool Stale(double sinceLanded, double sinceHurtColony, float giveUpAfter)
        {
            // Stale only once both the last landed hit and the last harm to the colony are older
            // than the give-up time.
            return Math.Min(sinceLanded, sinceHurtColony) > giveUpAfter;
        }

        /// <summary>
        /// Whether the target held is kept against a newcomer: never when
        /// stale; otherwise unless the newcomer attacks and the own one does not.
        /// </summary>
        public static bool KeepsOwn(bool newAttacking, bool ownAttacking, bool ownStale)
        {
            if (ownStale) return false;
            return !newAttacking || ownAttacking;
        }

        public static bool GivesUp(double sinceLanded, double sinceHurtColony,
                                    float giveUpAfter, bool stillInWatch)
        {
            // Out of the watch only the last landed hit counts, against the plain time. In it,
            // both timers must pass that time plus 60 s. With a 20 s give-up: out of the watch
            // after 20 s without a hit; in it after 80 s with neither a hit nor harm.
            if (!stillInWatch) return sinceLanded > giveUpAfter;
            // Still in the watch, it gets IgnoreSeconds more.
            return Math.Min(sinceLanded, sinceHurtColony) > giveUpAfter + IgnoreSeconds;
        }

        /// <summary>
        /// Whether a target given up on is taken again: it hurt the colony
        /// since he gave up.
        /// </summary>
        public static bool TakeAgain(double sinceHurtColony, double sinceGivenUp)
        {
            // Strictly less: harm at the very moment of giving up does not bring the target back.
            return sinceHurtColony < sinceGivenUp;
        }

        /// <summary>
        /// Whether he has made it to the post: within ArriveWithin, or within
        /// StoppedShortWithin when the walk stopped short; half a metre more
        /// when already on watch.
        /// </summary>
        public static bool AtPost(bool onWatch, float toPost, bool stoppedShort)
        {
            // Example: off watch, 2.3 m counts only when the walk stopped short; on watch, 2.3 m
            // is within 2.5 m either way.
            float bonus = onWatch ? 0.5f : 0f;
            return toPost <= ArriveWithin + bonus ||
                   (stoppedShort && toPost <= StoppedShortWithin + bonus);
        }

        /// <summary>
        /// Once he has given way he keeps retreating until his health is back
        /// to resumeAt.
        /// </summary>
        public static bool Retreating(bool wasRetreating, float health, float retreatBelow,
                                       float resumeAt = ResumeHealth)
        {
            // Two thresholds keep him from flipping back and forth. With retreatBelow 0.3 he
            // starts under 0.3 and keeps going until health reaches 0.8.
            return wasRetreating ? health < resumeAt : health < retreatBelow;
        }

        /// <summary>
        /// Which creatures count as wildlife.
        /// </summary>
        public static bool IsAnimal(string faction, string brain, bool passiveAggressive = false)
        {
            // Any one of the three is enough; the passiveAggressive flag alone makes a creature
            // wildlife.
            return faction == "AnimalsVeg" || brain == "AnimalAI" || passiveAggressive;
        }

        /// <summary>
        /// A monster: the attacking brain, in none of the factions that are
        /// not monsters.
        /// </summary>
        public static bool IsMonster(string faction, string brain)
        {
            // The brain must match exactly, and the four excluded factions are matched by exact
            // name.
            return brain == "MonsterAI" && faction != "TrainingDummy" && faction != "PlayerSpawned"
                && faction != "Dverger" && faction != "Players";
        }
    }
}
