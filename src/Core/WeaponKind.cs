/*
 * Weapon kinds by grip and use; OneHanded is the zero default.
 */
using UnityEngine;

namespace VikingColonies.Core
{
    public enum WeaponKind { OneHanded, TwoHanded, Shield, Bow, Tool, Other, Ammo }
}
