/*
 * Decision helpers for colonies that take plain ids and points instead of game objects. Every
 * distance goes through Distance, which measures only across X and Z, so ChooseColony, IsAdoptable
 * and PickWorker agree on who is in range, and every radius test includes its boundary. Ties are
 * broken by ordinal id comparison, so the answer never depends on the order in which halls or
 * citizens are listed. FoundersFor counts distinct people and passes the count to CitizensToSpawn,
 * which applies the cap. The Can* checks only read a CitizenRecord and change nothing.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The decisions the mod makes about its own affairs, kept here so they can be checked without a
    /// running game: which town hall a building belongs to, how many founders a new colony gets, and
    /// where a hut may be built.
    /// </summary>
    public static class ColonyRules
    {
        /// <summary>Most people the colony may contain at founding: every job worker and every settler,
        /// counted together, never more than this.</summary>
        public const int MaxStartingCitizens = 10;

        // A person counts as gone only when they stay gone this long, so one lost frame or one game
        // that takes a second too long to start never makes a person vanish.
        public const float GoneConfirmSeconds = 30f;

        /// <summary>
        /// The town hall a building at that point belongs to: the nearest one within
        /// <paramref name="radius"/>, the one with the lower <see cref="HallInfo.ColonyId"/> when two
        /// sit the same distance away, so two sides see the same answer, or null when there is
        /// none. One rule, so a building and the hall raised over it are never told apart.
        /// <paramref name="building"/> is the building's own point and arrives as X, Y and Z numbers
        /// rather than a Unity position, so the decision can be tested without one; Y plays no part,
        /// since halls stand where buildings do.
        /// </summary>
        public static string ChooseColony(GroundPoint building, IEnumerable<HallInfo> halls, float radius)
        {
            HallInfo best = null;
            float bestDistance = float.MaxValue;
            // A single pass keeps the nearest hall in range; a hall exactly at the radius still
            // counts, because only d > radius is skipped. Example: with radius 5, halls "b" and
            // "a" both 4 away give "a" in either order, and with no hall within 5 the result is
            // null.
            foreach (var hall in halls)
            {
                var d = Distance(building, hall.Pos);
                if (d > radius) { continue; }
                if (best == null || d < bestDistance
                    || (d == bestDistance && string.CompareOrdinal(hall.ColonyId, best.ColonyId) < 0))
                {
                    best = hall;
                    bestDistance = d;
                }
            }
            return best == null ? null : best.ColonyId;
        }

        /// <summary>
        /// How many people a newly created colony is given: the distinct people already counted among
        /// the builder's settlers and those here, topped up to <paramref name="configured"/>.
        /// </summary>
        public static int FoundersFor(int configured, IEnumerable<string> buildersSettlers, IEnumerable<string> here)
        {
            // The ordinal set makes the same id in both lists, or twice in one, count once; null
            // lists read as empty and null or empty ids are ignored. Example: configured 5,
            // builder's settlers {a, b} and here {b, c} give 3 people, so 2 are spawned.
            var people = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in buildersSettlers ?? new string[0])
            {
                if (!string.IsNullOrEmpty(id)) { people.Add(id); }
            }
            foreach (var id in here ?? new string[0])
            {
                if (!string.IsNullOrEmpty(id)) { people.Add(id); }
            }
            return CitizensToSpawn(configured, people.Count);
        }

        /// <summary>The people a colony is founded with: the organiser and everyone already lodged under
        /// the town hall, topped up to <paramref name="configured"/> but never more than
        /// <see cref="MaxStartingCitizens"/> people in all. Never negative.</summary>
        public static int CitizensToSpawn(int configured, int members)
        {
            // Configured is clamped to 0..MaxStartingCitizens before subtracting, so configured 15
            // with 3 members gives 10 - 3 = 7, and 12 members give 0 rather than a negative count.
            if (configured < 0) { configured = 0; }
            if (configured > MaxStartingCitizens) { configured = MaxStartingCitizens; }
            if (members < 0) { members = 0; }
            var need = configured - members;
            return need > 0 ? need : 0;
        }

        /// <summary>
        /// A citizen with no home yet, standing within <paramref name="radius"/> of the hall, may be
        /// adopted by that colony.
        /// </summary>
        public static bool IsAdoptable(string colonyId, GroundPoint pos, GroundPoint hall, float radius)
        {
            // A null or empty colony id is what marks the citizen as homeless here, and the radius
            // bound is inclusive.
            return string.IsNullOrEmpty(colonyId) && Distance(pos, hall) <= radius;
        }

        /// <summary>
        /// The citizen to staff a workplace with: someone of the colony who has no job yet, preferring
        /// one whose calling fits the job (<see cref="Callings.Matches"/>) and, within that, the nearest
        /// to the workplace with the lowest id on a distance tie. Null when the colony has nobody free.
        /// </summary>
        public static string PickWorker(GroundPoint workplace, string colonyId, IEnumerable<CitizenInfo> citizens, string job = null)
        {
            if (string.IsNullOrEmpty(colonyId)) { return null; }
            CitizenInfo best = null;
            var bestDistance = float.MaxValue;
            var bestMatch = false;
            // Candidates must carry the exact colony id, have no workplace and have a non-empty
            // id, so the result is never an empty string.
            foreach (var c in citizens)
            {
                if (c.ColonyId != colonyId) { continue; }
                if (!string.IsNullOrEmpty(c.Workplace)) { continue; }
                if (string.IsNullOrEmpty(c.Id)) { continue; }
                var match = Callings.Matches(c.Calling, job);
                var d = Distance(workplace, c.Pos);
                // A fitting calling beats any unfitting one whatever the distance, then nearer
                // beats farther, then the lower ordinal id wins. Example: a fitting citizen 40
                // away wins over an unfitting one 2 away; once a fitting one is held, unfitting
                // ones fail both branches.
                if (best == null
                    || (match && !bestMatch)
                    || (match == bestMatch && (d < bestDistance
                        || (d == bestDistance && string.CompareOrdinal(c.Id, best.Id) < 0))))
                {
                    best = c;
                    bestDistance = d;
                    bestMatch = match;
                }
            }
            return best == null ? null : best.Id;
        }

        public static Presence PresenceOf(bool found, bool areaLoaded)
        {
            // Absence means Gone only when the area is loaded; an unloaded area cannot show the
            // person, so it yields Unknown.
            if (found) { return Presence.Present; }
            return areaLoaded ? Presence.Gone : Presence.Unknown;
        }

        public static int GoneChecksFor(float checkIntervalSeconds)
        {
            // This rounds up so the checks span at least GoneConfirmSeconds: an interval of 5
            // gives 6 checks, and 7 gives ceil(4.29) = 5 checks, or 35 seconds. An interval of
            // zero or below falls back to 30 checks.
            return !(checkIntervalSeconds <= 0f)
                ? (int)Math.Ceiling(GoneConfirmSeconds / checkIntervalSeconds)
                : 30;
        }

        public static float[] CheckPoint(float[] colonyPos, float[] ownPos)
        {
            // Only a colonyPos holding exactly three numbers is returned; a null or wrong-length
            // one gives ownPos instead.
            return colonyPos != null && colonyPos.Length == 3 ? colonyPos : ownPos;
        }

        /// <summary>
        /// The ring a hut may be raised in: the colony's radius pulled in by six metres, but never
        /// less than five metres.
        /// </summary>
        public static float HutBuildRange(float colonyRadius)
        {
            // Example: radius 20 gives 14, and radius 8 gives 2, which is raised to 5.
            return Math.Max(colonyRadius - 6f, 5f);
        }

        /// <summary>A raw settler may be hired only into the colony that owns them, and only if no one
        /// has hired them since — the reservation is what keeps two huts from claiming one person.</summary>
        public static bool CanEmploy(CitizenRecord citizen, string colonyId)
        {
            // The colony id is compared by ordinal equality, and a null or empty colonyId is
            // refused even when the citizen's own id is empty too.
            return !string.IsNullOrEmpty(colonyId)
                && citizen.ColonyId == colonyId
                && !citizen.IsEmployed;
        }

        /// <summary>Only the workplace that claimed a worker may release them.</summary>
        public static bool CanUnemploy(CitizenRecord citizen, string workplaceId)
        {
            // An empty workplaceId is refused, so a citizen with no workplace can never be
            // released by passing an empty one.
            return !string.IsNullOrEmpty(workplaceId) && citizen.Workplace == workplaceId;
        }

        /// <summary>A settler joins a colony only once — never switches between ordinary colonies.</summary>
        public static bool CanJoinColony(CitizenRecord citizen, string colonyId)
        {
            // The target colony is not compared with the citizen's; only whether the citizen
            // already has a colony decides.
            return !string.IsNullOrEmpty(colonyId) && !citizen.HasColony;
        }

        /// <summary>The distance between two points — one line for the colony's math, so every place
        /// that compares distances does it the same way.</summary>
        public static float Distance(GroundPoint a, GroundPoint b)
        {
            // Height is dropped: (0, y, 0) to (3, y', 4) is 5 whatever the Y values are.
            var dx = a.X - b.X;
            var dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
