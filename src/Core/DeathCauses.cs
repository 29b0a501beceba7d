/*
 * Maps a settler's last hit, as the game reports it, to a localization key carried in a
 * DeathCause, adding the attacker's name when there is one. From tries three things in turn: the
 * attacker, then the hit type, then the main damage type. The damage type is read only when the
 * hit type is non-empty and matches no case. All gathers every key constant.
 */
namespace VikingColonies.Core
{
    // Why a colonist lies dead, as a localization key.
    //
    // HitType is what the game reports about the last thing that hurt them:
    // EnemyHit, PlayerHit, Tree, Fall, Drowning, Burning, Structural,
    // AshlandsLava, Poisoned and so on. A named attacker wins over the kind of
    // damage, and the main damage type decides when the hit type says nothing.
    public static class DeathCauses
    {
        public const string KilledBy = "$vc_death_killed_by";
        public const string Attacked = "$vc_death_attacked";
        public const string Tree = "$vc_death_tree";
        public const string Crushed = "$vc_death_crushed";
        public const string Fall = "$vc_death_fall";
        public const string Drowned = "$vc_death_drowned";
        public const string Burned = "$vc_death_burned";
        public const string Froze = "$vc_death_froze";
        public const string Poisoned = "$vc_death_poisoned";
        public const string Smoke = "$vc_death_smoke";
        public const string Shot = "$vc_death_shot";
        public const string Edge = "$vc_death_edge";
        public const string Lightning = "$vc_death_lightning";
        public const string Unknown = "$vc_death_unknown";
        public const string Defending = "$vc_death_defending";

        public static DeathCause From(string hitType, string attackerName, string mainDamageType)
        {
            // A named attacker overrides every hit type: attacker "Troll" with hit type "Fall"
            // gives KilledBy carrying "Troll".
            if (!string.IsNullOrEmpty(attackerName))
                return new DeathCause(KilledBy, attackerName);

            // A null hit type counts as empty, so null and "" both give Unknown. The damage type
            // is never read for them. Matching is case-sensitive, so "fall" goes to the default
            // branch.
            switch (hitType ?? "")
            {
                case "": return new DeathCause(Unknown);
                case "EnemyHit":
                case "PlayerHit": return new DeathCause(Attacked);
                case "Tree": return new DeathCause(Tree);
                case "Cart":
                case "Boat":
                case "Impact":
                case "Structural":
                case "Stalagtite":
                case "DrawBridge": return new DeathCause(Crushed);
                case "Fall": return new DeathCause(Fall);
                case "Drowning": return new DeathCause(Drowned);
                case "CinderFire":
                case "Burning":
                case "AshlandsLava":
                case "Incinerator": return new DeathCause(Burned);
                case "Freezing": return new DeathCause(Froze);
                case "Poisoned": return new DeathCause(Poisoned);
                case "Smoke": return new DeathCause(Smoke);
                case "Catapult":
                case "Turret": return new DeathCause(Shot);
                case "EdgeOfWorld": return new DeathCause(Edge);
                default:
                    // An unmatched hit type with damage type "Frost" gives Froze. A null or
                    // unlisted damage type gives Unknown.
                    switch (mainDamageType ?? "")
                    {
                        case "Fire": return new DeathCause(Burned);
                        case "Frost": return new DeathCause(Froze);
                        case "Poison": return new DeathCause(Poisoned);
                        case "Lightning": return new DeathCause(Lightning);
                        default: return new DeathCause(Unknown);
                    }
            }
        }

        /// <summary>
        /// Holds all fifteen key constants in the order they are declared, including Defending,
        /// which From never returns.
        /// </summary>
        public static readonly string[] All =
        {
            KilledBy, Attacked, Tree, Crushed, Fall, Drowned, Burned, Froze,
            Poisoned, Smoke, Shot, Edge, Lightning, Unknown, Defending,
        };
    }
}
