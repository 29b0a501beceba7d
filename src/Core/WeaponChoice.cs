/*
 * Describes gear a guard might be armed with and sorts raw item data into the WeaponKind the
 * choosing code works with. Of classifies by item type and skill first, then turns melee weapons
 * whose attack fires a projectile into Other, which the melee choice never takes.
 */
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>What a piece of gear counts as when a guard is armed.</summary>
    public enum WeaponKind { OneHanded, TwoHanded, Shield, Ammo, Bow, Tool, Other }

    /// <summary>One piece of gear a guard could be armed with: what it is, how hard it hits, and how much it blocks.</summary>
    public struct WeaponOption
    {
        public WeaponOption(string prefab, WeaponKind kind, float damage, float block, string ammoType = "", int quality = 1)
        {
            // Null prefab and ammo type become empty strings and quality is floored at 1; a bow
            // whose AmmoType is empty is never chosen as an archer's bow.
            Prefab = prefab ?? "";
            Kind = kind;
            Damage = damage;
            Block = block;
            AmmoType = ammoType ?? "";
            Quality = System.Math.Max(1, quality);
        }

        public string Prefab { get; }
        public WeaponKind Kind { get; }
        public float Damage { get; }
        public float Block { get; }
        public string AmmoType { get; }
        public int Quality { get; }
    }

    /// <summary>Sorts a piece of gear into its kind by item type and skill.</summary>
    public static class WeaponKinds
    {
        /// <summary>The kind of a piece of gear; a one- or two-handed weapon whose attack is
        /// a projectile counts as Other.</summary>
        public static WeaponKind Of(string itemType, string skill, string attackType = "")
        {
            WeaponKind kind = OfType(itemType, skill);
            if ((kind == WeaponKind.OneHanded || kind == WeaponKind.TwoHanded) && attackType == "Projectile")
            {
                return WeaponKind.Other;
            }
            return kind;
        }

        static WeaponKind OfType(string itemType, string skill)
        {
            switch (itemType)
            {
                case "Ammo":   return WeaponKind.Ammo;
                case "Shield": return WeaponKind.Shield;
                case "Bow":    return WeaponKind.Bow;
                case "Tool":   return WeaponKind.Tool;
            }
            // Any other item type, null included, is Other.
            if (itemType != "OneHandedWeapon" && itemType != "TwoHandedWeapon"
                && itemType != "TwoHandedWeaponLeft") { return WeaponKind.Other; }
            // Pickaxe and crossbow skills override the weapon item type, so such items count as a
            // tool and a bow.
            switch (skill)
            {
                case "Pickaxes":  return WeaponKind.Tool;
                case "Crossbows": return WeaponKind.Bow;
                case "Polearms":
                case "Swords":
                case "Knives":
                case "Spears":
                case "Clubs":
                case "Axes":
                case "Unarmed":
                    // Only 'OneHandedWeapon' gives OneHanded, and both two-handed types give
                    // TwoHanded. Example: ('TwoHandedWeaponLeft', 'Axes') is TwoHanded, while
                    // ('OneHandedWeapon', 'Spears', 'Projectile') becomes Other in Of.
                    return itemType == "OneHandedWeapon" ? WeaponKind.OneHanded : WeaponKind.TwoHanded;
                default:          return WeaponKind.Other;
            }
        }
    }
}
