/*
 * Collects the small rules for guards: whether one is on duty or needs a brain, how fast he heals,
 * how high his health ceiling goes, when he next patrols, and how the manifest lists the guards on
 * duty. Guarding filters roster entries through OnDutyStatus, and Names turns its result into the
 * capped text line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>Rules for a guard's duty, health and the manifest's 'Guarding' list.</summary>
    public static class GuardDuty
    {
        static readonly string[] s_onDuty =
        {
            "$vc_status_on_watch", "$vc_status_patrolling", "$vc_status_fighting",
            "$vc_status_resting_hurt", "$vc_status_loading"
        };

        /// <summary>Where a guard goes when the dark or the weather drives him in: a guard
        /// on duty stays where he is posted.</summary>
        public static IndoorReason Indoors(IndoorReason reason, bool onDuty)
        {
            return onDuty ? IndoorReason.None : reason;
        }

        /// <summary>The range PatrolDelay draws from, in seconds.</summary>
        public const float PatrolMinSeconds = 120f;
        public const float PatrolMaxSeconds = 240f;

        /// <summary>The manifest's 'Guarding' list is held to this many characters; past
        /// the cap it ends with the ellipsis sign.</summary>
        public const int MaxNamesLength = 64;

        /// <summary>Healing rate: this long to full from empty.</summary>
        public const float HealSeconds = 60f;

        /// <summary>Health added per unit of armour worn.</summary>
        public const float HealthPerArmour = 2f;

        /// <summary>A guard in place to guard: armed, enabled, and not retreating.</summary>
        public static bool OnDuty(bool armed, bool enabled, bool retreating) { return armed && enabled && !retreating; }

        /// <summary>An enabled guard with a tower here, not paused, who has no brain yet.</summary>
        public static bool NeedsBrain(bool hasBrain, bool isGuard, bool enabled, bool towerHere, bool paused)
        {
            return !hasBrain && isGuard && enabled && towerHere && !paused;
        }

        /// <summary>Health a second; never negative off a zero or negative maximum.</summary>
        public static float HealPerSecond(float maxHealth) { return Math.Max(0f, maxHealth) / HealSeconds; }

        /// <summary>A delay between PatrolMinSeconds and PatrolMaxSeconds, 'random01' clamped to 0..1.</summary>
        public static float PatrolDelay(float random01)
        {
            // Example: 0.5 gives 120 + 120 times 0.5 = 180 s; 1.7 is clamped to 1 and gives 240,
            // while -1 is clamped to 0 and gives 120.
            return PatrolMinSeconds + (PatrolMaxSeconds - PatrolMinSeconds) * Math.Max(0f, Math.Min(1f, random01));
        }

        /// <summary>What killed a guard, put the way it reads: 'killed by' becomes
        /// 'killed defending', with the same argument.</summary>
        public static DeathCause Cause(DeathCause cause)
        {
            // Only the exact 'killed by' code is swapped; every other cause comes back unchanged,
            // argument and all.
            return cause.Token == "$vc_death_killed_by"
                ? new DeathCause("$vc_death_defending", cause.Arg)
                : cause;
        }

        /// <summary>A guard's health after a change in his ceiling, the same fraction of him
        /// as before; with no old ceiling, 0.</summary>
        public static float HealthAfter(float health, float oldMax, float newMax)
        {
            // Example: 50 of 100 with a new ceiling of 150 gives 75. Health above the old ceiling
            // is capped at the full new one, and an old ceiling of 0 or less gives 0 instead of
            // dividing by it.
            return oldMax > 0f ? newMax * Math.Max(0f, Math.Min(1f, health / oldMax)) : 0f;
        }

        /// <summary>The armour a guard wears, summed; negative values count for none.</summary>
        public static float ArmourWorn(IEnumerable<ArmourOption> pieces)
        {
            // A null list gives 0, and negative armour values are raised to 0 before summing, so
            // they never reduce the total.
            return pieces == null ? 0f : pieces.Sum(p => Math.Max(0f, p.Armour));
        }

        /// <summary>A guard's health ceiling: his base health, raised by skill.</summary>
        /// <remarks>Skill adds up to half again at level 100.</remarks>
        public static float MaxHealth(float baseHealth, float fighting)
        {
            return MaxHealth(baseHealth, fighting, 0f);
        }

        /// <summary>...and by the armour he wears, HealthPerArmour a unit of it.</summary>
        public static float MaxHealth(float baseHealth, float fighting, float armourWorn)
        {
            // Skill is clamped to 0..100 before scaling, and armour below 0 counts as 0. Example:
            // base 100, skill 50, armour 20 gives 100 times 1.25 plus 2 times 20 = 165.
            return baseHealth * (1f + 0.5f * Math.Max(0f, Math.Min(100f, fighting) / 100f))
                 + HealthPerArmour * Math.Max(0f, armourWorn);
        }

        public static bool OnDutyStatus(string status)
        {
            // True when the status begins with one of the on-duty codes, compared ordinally, so a
            // status carrying text after the code still counts; null is never on duty.
            return status != null && s_onDuty.Any(s => status.StartsWith(s, StringComparison.Ordinal));
        }

        /// <summary>The names of the guards on duty: guards with a workplace, not missing,
        /// whose status is one of the on-duty ones - in entry order.</summary>
        public static List<string> Guarding(IEnumerable<RosterEntry> entries)
        {
            // A null list and null entries are tolerated, and the job must match 'guard' exactly,
            // case included.
            return (entries ?? Enumerable.Empty<RosterEntry>())
                .Where(e => e != null && e.Job == "guard" && !string.IsNullOrEmpty(e.Workplace)
                            && !e.IsMissing && OnDutyStatus(e.Status))
                .Select(e => e.Name).ToList();
        }

        /// <summary>The names as the manifest prints them: comma separated, and held to
        /// MaxNamesLength characters, ending with the ellipsis sign when cut.</summary>
        public static string Names(IEnumerable<string> names)
        {
            string all = string.Join(", ", (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).ToArray());
            // Null and empty names are dropped before joining. Past the cap the first 63
            // characters are kept and the ellipsis added, so the result is exactly 64 long; a
            // 70-character list is cut even inside a name.
            return all.Length <= MaxNamesLength ? all : all.Substring(0, MaxNamesLength - 1) + "…";
        }
    }
}
