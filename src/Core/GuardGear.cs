/*
 * Chooses a guard's kit from his gear options and returns the prefab names and qualities. For an
 * archer, every bow with an ammo type is paired with its strongest matching ammunition, and the
 * pair with the highest summed damage wins. With no such pair, or any other role, Melee picks a
 * weapon and, for a one-hander, a shield. Ties resolve through GearOrder, so the same options give
 * the same kit.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>What a guard stands with: a weapon he fights with, a shield if he has one, and ammunition for the bow.</summary>
    /// <remarks>By name code, empty where there is none. WeaponQuality and ShieldQuality
    /// carry the chosen pieces' quality.</remarks>
    public sealed class GuardGear
    {
        public string Weapon = "";
        public string Shield = "";
        public string Ammo = "";
        public int WeaponQuality = 1;
        public int ShieldQuality = 1;

        public bool Armed { get { return Weapon.Length > 0; } }
        /// <summary>
        /// Ranged needs both a weapon and ammunition, and only the archer's path fills Ammo.
        /// </summary>
        public bool Ranged { get { return Weapon.Length > 0 && Ammo.Length > 0; } }
    }

    /// <summary>Picks what a guard takes: the strongest of each suitable kind of gear.</summary>
    /// <remarks>An archer takes the bow with matching ammunition whose summed damage is
    /// highest; without one he is armed as a melee guard. The melee guard takes the
    /// hardest-hitting one- or two-handed weapon, and the best-blocking shield only with
    /// a one-hander.</remarks>
    public static class WeaponChoice
    {
        public static GuardGear Best(IReadOnlyList<WeaponOption> options)
        {
            // Without a role the guard is armed as a Warrior, so only the melee path runs.
            return Best(options, GuardRole.Warrior);
        }

        public static GuardGear Best(IReadOnlyList<WeaponOption> options, GuardRole role)
        {
            if (role == GuardRole.Archer && options != null)
            {
                WeaponOption? bow = null;
                WeaponOption? ammo = null;
                float score = 0f;
                foreach (WeaponOption o in options.Where(o => o.Kind == WeaponKind.Bow && o.AmmoType.Length > 0))
                {
                    // Ammunition must carry exactly the bow's AmmoType; a bow with none that
                    // matches is skipped.
                    WeaponOption? a = Strongest(options.Where(x => x.Kind == WeaponKind.Ammo && x.AmmoType == o.AmmoType));
                    if (!a.HasValue) { continue; }
                    float sum = o.Damage + a.Value.Damage;
                    // The running score is read only once a bow is held, so its starting 0 never
                    // decides anything. Example: a 30 bow with 20 ammunition (50) beats a 40 bow
                    // whose best ammunition is 5 (45).
                    if (bow == null || GearOrder.Before(sum, o.Prefab, o.Quality, score, bow.Value.Prefab, bow.Value.Quality))
                    {
                        bow = o;
                        ammo = a;
                        score = sum;
                    }
                }
                if (bow.HasValue)
                {
                    // An archer's kit never carries a shield, and the ammunition's quality is not
                    // kept.
                    return new GuardGear { Weapon = bow.Value.Prefab, WeaponQuality = bow.Value.Quality,
                        Ammo = ammo.Value.Prefab };
                }
            }
            return Melee(options);
        }

        static WeaponOption? Strongest(IEnumerable<WeaponOption> options)
        {
            WeaponOption? best = null;
            foreach (WeaponOption o in options)
            {
                if (best == null || GearOrder.Before(o.Damage, o.Prefab, o.Quality, best.Value.Damage, best.Value.Prefab, best.Value.Quality))
                {
                    best = o;
                }
            }
            return best;
        }

        static GuardGear Melee(IReadOnlyList<WeaponOption> options)
        {
            var gear = new GuardGear();
            // No options gives an unarmed kit: empty names and quality 1.
            if (options == null) { return gear; }

            WeaponOption? weapon = null;
            foreach (WeaponOption o in options)
            {
                if (o.Kind != WeaponKind.OneHanded && o.Kind != WeaponKind.TwoHanded) { continue; }
                if (weapon == null || GearOrder.Before(o.Damage, o.Prefab, o.Quality, weapon.Value.Damage, weapon.Value.Prefab, weapon.Value.Quality))
                {
                    weapon = o;
                }
            }
            if (!weapon.HasValue) { return gear; }
            gear.Weapon = weapon.Value.Prefab;
            gear.WeaponQuality = weapon.Value.Quality;
            if (weapon.Value.Kind != WeaponKind.OneHanded) { return gear; }   // a two-hander leaves no hand for a shield

            WeaponOption? shield = null;
            foreach (WeaponOption o in options.Where(o => o.Kind == WeaponKind.Shield))
            {
                // Shields are ranked by Block, not Damage, with the same name and quality
                // tie-breaks.
                if (shield == null || GearOrder.Before(o.Block, o.Prefab, o.Quality, shield.Value.Block, shield.Value.Prefab, shield.Value.Quality))
                {
                    shield = o;
                }
            }
            if (shield.HasValue) { gear.Shield = shield.Value.Prefab; gear.ShieldQuality = shield.Value.Quality; }
            return gear;
        }
    }
}
