using System.Globalization;

namespace VikingColonies.Core
{
    // Everything a death message says about the dead settler.
    public sealed class DeathFacts
    {
        public string Name = "";
        public string Job = "";
        public string Hut = "";
        public string Colony = "";
        public Vec3 Position;
        public string Cause = "";
        public string HitType = "";
        public string Attacker = "";
        public string DamageType = "";
        public float Damage;
        /// <summary>
        /// Negative means the time since the last hit is not known, and the line then leaves it
        /// out.
        /// </summary>
        public double SecondsSinceHit = -1;
    }

    public static class DeathLine
    {
        // One line for the log: who died, where, the cause, and the last hit in
        // brackets.
        public static string Format(DeathFacts f)
        {
            // With no job the hut is never shown, even when one is set.
            var body = string.IsNullOrEmpty(f.Job) ? f.Name + ", jobless"
                : f.Name + ", " + f.Job + (string.IsNullOrEmpty(f.Hut) ? "" : " at " + f.Hut);
            var where = string.IsNullOrEmpty(f.Colony) ? "no colony" : "colony " + f.Colony;
            // Invariant culture keeps the decimal point a dot whatever the player's locale, so
            // lines read alike on every machine.
            var at = string.Format(Dots, "({0:0.0}, {1:0.0}, {2:0.0})", f.Position.X, f.Position.Y, f.Position.Z);
            return "Settler died: " + body + ", " + where + ", at " + at + ": " + f.Cause + " [" + LastHit(f) + "]";
        }

        private static string LastHit(DeathFacts f)
        {
            if (string.IsNullOrEmpty(f.HitType))
                return "no last hit";

            var when = f.SecondsSinceHit >= 0
                ? string.Format(Dots, "last hit {0:0.0} s before", f.SecondsSinceHit) : "last hit";
            var by = string.IsNullOrEmpty(f.Attacker) ? "no attacker" : "by " + f.Attacker;
            // Damage is rounded to a whole number, so 12.6 shows as "13 damage".
            var damage = string.Format(Dots, "{0:0} damage", f.Damage);
            var mostly = string.IsNullOrEmpty(f.DamageType) ? "" : ", mostly " + f.DamageType.ToLowerInvariant();
            return when + ": " + f.HitType + ", " + by + ", " + damage + mostly;
        }

        // A falling tree or log hits a settler without killing them: how much
        // damage it did, and either that it was blocked or what health is left.
        public static string CloseCall(string name, float damage, bool blocked, float healthLeft)
        {
            // Unlike the death line, the name here is not checked for empty.
            var what = string.Format(Dots, "{0} was hit by a falling tree or log: {1:0} damage", name, damage);
            return blocked
                ? what + " (blocked: SettlersSafeFromTrees)"
                : what + string.Format(Dots, ", {0:0} health left", healthLeft);
        }

        private static readonly CultureInfo Dots = CultureInfo.InvariantCulture;
    }
}
