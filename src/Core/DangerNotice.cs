/*
 * Turns monster sightings and settler states into the danger summary a colony's window shows.
 * DangerBox decides which creatures count, by behaviour and by distance. Summarize sorts the
 * sightings by distance, groups them by kind, and reads the nearest one's distance and compass
 * way. Settler lists and the camp site line are added only when at least one monster was seen.
 */
using System.Linq;

namespace VikingColonies.Core
{
    // A monster seen near a colony.
    public sealed class DangerSighting
    {
        public DangerSighting(string kind, float dx, float dz)
        {
            Kind = kind ?? "";
            Dx = dx;
            Dz = dz;
        }

        // The monster's name.
        public string Kind { get; }

        // How far from the colony's centre it was, along each axis.
        public float Dx { get; }
        public float Dz { get; }
        public float Distance
        {
            // Straight-line distance from the two offsets; for example, 3 and 4 give 5.
            get { return (float)System.Math.Sqrt(Dx * Dx + Dz * Dz); }
        }
    }

    // A colony's danger, in the words the menu shows.
    public sealed class DangerSummary
    {
        // Whether there is anything to show.
        public bool Shows;

        // Whether the first-days rule applies.
        public bool Rule;

        // The monster kinds with their counts, nearest kind first.
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> Kinds =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();

        // What the camp site is nearest to, how far and which way; null when not said.
        public string[] SiteLine;

        // The nearest monster, and which way - "" when there is none.
        public string NearestMetres = "";
        public string NearestWay = "";

        // The settlers fleeing and those knocked down, by name.
        public string[] Fleeing = new string[0];
        public string[] Knocked = new string[0];
    }

    // What counts as danger to a colony, and how it is summarised.
    public static class DangerBox
    {
        // How far past the colony's radius a monster still counts.
        public const float Beyond = 20f;

        // Whether a monster counts, by its distance from the camp's centre.
        public static bool Counts(float fromCamp, float colonyRadius)
        {
            // Inclusive: with a 30 m radius, a monster 50 m from the centre counts and one at 50.1
            // m does not.
            return fromCamp <= colonyRadius + Beyond;
        }

        // Whether a creature is a threat: an untamed, awake monster that, with passive
        // enemies on, is alerted or has a target - and, if weak, has a target.
        public static bool IsDanger(bool monster, bool tamed, bool sleeping, bool alerted, bool hasTarget,
                                    bool passiveEnemies, bool weak = false)
        {
            // Example: with passive enemies on, an untamed awake monster that is neither alerted
            // nor targeting is no threat. A weak monster needs a target even with passive enemies
            // off.
            return monster && !tamed && !sleeping
                && (!passiveEnemies || alerted || hasTarget)
                && (!weak || hasTarget);
        }

        // Summarises the monsters seen and the settlers' states into what a colony's
        // window says.
        public static DangerSummary Summarize(
            System.Collections.Generic.IEnumerable<DangerSighting> monsters,
            System.Collections.Generic.IEnumerable<string> fleeing,
            System.Collections.Generic.IEnumerable<string> knocked,
            bool firstDays, CampSiteFacts site)
        {
            System.Collections.Generic.List<DangerSighting> seen =
                (monsters ?? System.Linq.Enumerable.Empty<DangerSighting>())
                    .Where(m => m != null).OrderBy(m => m.Distance).ToList();

            var s = new DangerSummary { Shows = seen.Count > 0 };
            if (!s.Shows)
            {
                // With no monster, the empty summary returns before the fleeing, knocked and rule
                // inputs are read. Those stay empty, and Rule stays false.
                return s;
            }
            // GroupBy keeps groups in order of each key's first appearance, so on the sorted list
            // the kinds come out ordered by their nearest member.
            s.Kinds = seen.GroupBy(m => m.Kind).Select(g => new System.Collections.Generic.KeyValuePair<string, int>(g.Key, g.Count())).ToList();
            s.NearestMetres = CampWarning.Metres(seen[0].Distance);
            s.NearestWay = Compass.WayToken(seen[0].Dx, seen[0].Dz);

            s.Fleeing = (fleeing ?? System.Linq.Enumerable.Empty<string>()).ToArray();
            s.Knocked = (knocked ?? System.Linq.Enumerable.Empty<string>()).ToArray();
            s.Rule = firstDays;
            // The site line is given only under the first-days rule.
            if (firstDays && site != null && site.Any)
            {
                // The nearest danger to the camp site.
                var nearest = CampWarning.Kinds.Where(k => !float.IsPositiveInfinity(site.Distance(k)))
                    .OrderBy(site.Distance).First();
                // SiteLine holds three strings: the token for forest, water or otherwise nest; the
                // distance in metres; and the compass way.
                s.SiteLine = new[] { "$vc_danger_site_" +
                    (nearest == CampDanger.Forest ? "forest" : nearest == CampDanger.Water ? "water" : "nest"),
                    CampWarning.Metres(site.Distance(nearest)), Compass.WayToken(site.Dx(nearest), site.Dz(nearest)) };
            }

            return s;
        }
    }
}
