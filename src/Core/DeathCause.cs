/*
 * Works out and reports a settler's death. DeathCauses.From reduces the last hit to a cause token
 * with an optional argument. DeathFacts gathers what is known, and DeathLine turns it into one log
 * line. DeathNotice decides which players are told and whether the message also shows in the
 * centre of the screen.
 */
using System;
using System.Linq;
using System.Globalization;

namespace VikingColonies.Core
{
    // What killed a settler, as a token a player can be shown, with an optional argument.
    public readonly struct DeathCause
    {
        public DeathCause(string token, string arg = "")
        {
            Token = token;
            // A null argument is stored as "", so Arg is never null; Token is kept as given.
            Arg = arg ?? "";
        }

        public string Token { get; }
        public string Arg { get; }
    }

    // The death cause tokens.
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

        // All the tokens.
        public static readonly string[] All = new[]
        {
            KilledBy, Attacked, Tree, Crushed, Fall, Drowned, Burned, Froze, Poisoned, Smoke, Shot, Edge, Lightning,
            Unknown, Defending,
        };

        // The cause from the last hit: a named attacker first, then the hit type, then
        // the main damage type.
        public static DeathCause From(string hitType, string attackerName, string mainDamageType)
        {
            // A named attacker wins over everything else and becomes the argument, so a Fall hit
            // with a named attacker still gives KilledBy.
            if (!string.IsNullOrEmpty(attackerName))
            {
                return new DeathCause(KilledBy, attackerName);
            }
            switch (hitType ?? "")
            {
                // Hit types are matched exactly and case-sensitively. A missing hit type gives
                // Unknown at once; the main damage type is consulted only for a hit type not
                // listed here.
                case "":
                    return new DeathCause(Unknown);
                case "EnemyHit":
                case "PlayerHit":
                    return new DeathCause(Attacked);
                case "Tree":
                    return new DeathCause(Tree);
                case "Cart":
                case "Boat":
                case "Impact":
                case "Structural":
                case "Stalagtite":
                case "DrawBridge":
                    return new DeathCause(Crushed);
                case "Fall":
                    return new DeathCause(Fall);
                case "Drowning":
                    return new DeathCause(Drowned);
                case "CinderFire":
                case "Burning":
                case "AshlandsLava":
                case "Incinerator":
                    return new DeathCause(Burned);
                case "Freezing":
                    return new DeathCause(Froze);
                case "Poisoned":
                    return new DeathCause(Poisoned);
                case "Smoke":
                    return new DeathCause(Smoke);
                case "Catapult":
                case "Turret":
                    return new DeathCause(Shot);
                case "EdgeOfWorld":
                    return new DeathCause(Edge);
                default:
                    // Example: an unlisted hit type with main damage Fire gives Burned. Lightning
                    // is reachable only this way.
                    switch (mainDamageType ?? "")
                    {
                        case "Fire":
                            return new DeathCause(Burned);
                        case "Frost":
                            return new DeathCause(Froze);
                        case "Poison":
                            return new DeathCause(Poisoned);
                        case "Lightning":
                            return new DeathCause(Lightning);
                        default:
                            return new DeathCause(Unknown);
                    }
            }
        }
    }

    // The facts of a settler's death, for the log.
    public sealed class DeathFacts
    {
        public Vec3 Position;

        public string Name = "";

        // His job and hut; Job is "" where he had none.
        public string Job = "";
        public string Hut = "";

        // The colony he was on - "" where he was not on any.
        public string Colony = "";

        // The cause token the player is shown.
        public string Cause = "";

        // The last hit: its type, attacker, damage, main damage type, and how long ago it
        // was (negative when unknown).
        public string HitType = "";
        public string Attacker = "";
        public float Damage;
        public string DamageType = "";
        public double SecondsSinceHit = -1;
    }

    public static class DeathLine
    {
        // Numbers are written with the invariant culture, whatever the machine's setting.
        static readonly CultureInfo Dots = CultureInfo.InvariantCulture;

        // The log line for a settler's death.
        public static string Format(DeathFacts f)
        {
            // Without a job the hut is dropped too, so the settler reads as jobless whatever Hut
            // holds.
            string who = string.IsNullOrEmpty(f.Job)
                ? f.Name + ", jobless"
                : f.Name + ", " + f.Job + (string.IsNullOrEmpty(f.Hut) ? "" : " at " + f.Hut);
            string colony = string.IsNullOrEmpty(f.Colony) ? "no colony" : "colony " + f.Colony;
            // Each coordinate gets one decimal. A whole line reads like: Settler died: NAME,
            // farmer at HUT, colony C, at (12.3, 4.0, -7.5): $vc_death_burned [last hit 2.5 s
            // before: Burning, no attacker, 40 damage, mostly fire].
            string where = System.String.Format(Dots, "({0:0.0}, {1:0.0}, {2:0.0})", f.Position.X, f.Position.Y, f.Position.Z);
            return "Settler died: " + who + ", " + colony + ", at " + where + ": " + f.Cause
                + " [" + LastHit(f) + "]";
        }

        private static string LastHit(DeathFacts f)
        {
            // Without a hit type, the other last-hit facts are ignored.
            if (string.IsNullOrEmpty(f.HitType))
            {
                return "no last hit";
            }
            // A time of exactly zero is still shown; only negative values drop it.
            string when = f.SecondsSinceHit >= 0
                ? System.String.Format(Dots, "last hit {0:0.0} s before", f.SecondsSinceHit)
                : "last hit";
            string attacker = string.IsNullOrEmpty(f.Attacker) ? "no attacker" : "by " + f.Attacker;
            // Damage rounds to a whole number, so 39.6 prints as 40, and the damage type is
            // lowercased.
            string damage = System.String.Format(Dots, "{0:0} damage", f.Damage);
            string kind = string.IsNullOrEmpty(f.DamageType) ? "" : ", mostly " + f.DamageType.ToLowerInvariant();
            return when + ": " + f.HitType + ", " + attacker + ", " + damage + kind;
        }

        // The log line for a settler hit by a falling tree or log who survived or was
        // protected.
        public static string CloseCall(string name, float damage, bool blocked, float healthLeft)
        {
            string what = System.String.Format(Dots, "{0} was hit by a falling tree or log: {1:0} damage", name, damage);
            // A blocked hit names the SettlersSafeFromTrees setting in place of the health left.
            return blocked
                ? what + " (blocked: SettlersSafeFromTrees)"
                : what + System.String.Format(Dots, ", {0:0} health left", healthLeft);
        }
    }

    public static class DeathNotice
    {
        // Within this distance of a death a player is told of it.
        public const float NearDeathMeters = 50f;

        // Whether a player is told of a settler's death: near the death, or within the
        // colony around the settler's hall.
        public static bool ShouldTell(GroundPoint player, GroundPoint death,
                                      bool hallKnown, GroundPoint hall, float colonyRadius)
        {
            // Either test suffices, and both limits are inclusive. A player 40 m from the death is
            // told even outside the colony. A player within the colony radius around a known hall
            // is told however far away the death was.
            return ColonyRules.Distance(player, death) <= NearDeathMeters
                || (hallKnown && ColonyRules.Distance(player, hall) <= colonyRadius);
        }

        // Whether the message also shows in the centre of the screen.
        public static bool ShowsCentre(DeathMessageStyle style)
        {
            return style == DeathMessageStyle.CentreAndChat;
        }
    }
}
