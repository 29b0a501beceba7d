/*
 * Run is a coroutine that builds a test colony in front of the player, lets it run, and logs what
 * happens. It places a Town Hall and waits for it to be founded. PlaceNear then finds a spot for
 * each of five buildings on rings around the hall, and each one's construction is forced to
 * finish. Give stocks their chests, a fueled fire pit and an unbuilt Longhouse are added, and the
 * hall's citizens are sampled on a fixed interval. The list of used positions is shared between
 * Run and PlaceNear so that plots stay apart, and StatusKind folds statuses into tallies for the
 * final summary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_observe: build a whole colony, let it run, and leave a record we can read.
    /// Every 30 seconds there is one line per citizen: where they are, what state they are in, what they are
    /// on about, what they are carrying, and their mood. At the end there is a summary of how each citizen
    /// spent their time, and then one line per chest.
    /// </summary>
    internal static class Observe
    {
        /// <summary>
        /// Must be started as a coroutine. The reading loop includes both ends, so minutes=10 gives
        /// realLimit=600 and readings at 0, 30, …, 600, which is 21 in all.
        /// </summary>
        public static IEnumerator Run(Player player, float minutes)
        {
            Log.Event($"vc_observe: setting up a colony for {minutes:0} game minutes");
            if (!player.InGodMode()) player.SetGodMode(true);

            Vector3 spot = player.transform.position;
            // The height is dropped and the vector renormalised so that every offset built from it
            // stays horizontal.
            Vector3 ahead = player.transform.forward; ahead.y = 0f; ahead.Normalize();
            ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, spot + ahead * 8f, Quaternion.identity, player.GetPlayerID(), 0f);
            TownHallModule founding = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Polls every half second for up to 20 seconds. A missing TownHallModule ends the wait
            // at once, and the next line then aborts the run.
            for (float waited = 0f; founding != null && !founding.Founded && waited < 20f; waited += 0.5f) yield return new WaitForSeconds(0.5f);
            if (founding == null || !founding.Founded) { Log.Event("vc_observe: done — the Town Hall wasn't founded"); yield break; }

            Vector3 hallPos = hall.transform.position;
            List<ColonyBuilding> huts = new List<ColonyBuilding>();

            // A ring of plots around the Town Hall, facing it; any spot judged unsuitable is skipped.
            BuildingType[] wanted = { BuildingTypes.BuilderHut, BuildingTypes.LumberjackHut, BuildingTypes.ForagerHut, BuildingTypes.Farm, BuildingTypes.Longhouse };
            // The flattened facing as an angle in the XZ plane, measured from +x toward +z. Facing
            // +z gives 90°, so the first candidate spot lies straight ahead of the hall.
            float facingTowardPlayer = Mathf.Atan2(ahead.z, ahead.x) * Mathf.Rad2Deg;
            // The player's own spot is included so that no plot lands within 14 units of where
            // they stand.
            List<Vector3> used = new List<Vector3> { hallPos, spot };
            foreach (BuildingType type in wanted)
            {
                ColonyBuilding building = PlaceNear(type, hallPos, facingTowardPlayer, used, player);
                if (building == null) { Log.Event($"vc_observe: no room for a {type.Id}"); continue; }
                used.Add(building.transform.position);
                huts.Add(building);
                ConstructionModule dig = building.GetComponent<ConstructionModule>();
                // The building waits up to 15 seconds for its construction order to appear and
                // completes it instantly. It then waits up to 40 seconds for IsBuilt. With no
                // ConstructionModule, every wait is skipped and the log reports built False.
                for (float waited = 0f; dig != null && dig.Order == null && waited < 15f; waited += 0.5f) yield return new WaitForSeconds(0.5f);
                if (dig?.Order != null) dig.FinishNow();
                for (float waited = 0f; dig != null && !dig.IsBuilt && waited < 40f; waited += 0.5f) yield return new WaitForSeconds(0.5f);
                Log.Event($"vc_observe: {type.Id} at {Fmt(building.transform.position)}, built {dig != null && dig.IsBuilt}");
            }

            // What each hut needs: the tools, the seeds, the fire.
            Give(hall, "Raspberry", 20); Give(hall, "Mushroom", 10); Give(hall, "Blueberries", 10); Give(hall, "Wood", 30);
            foreach (ColonyBuilding hut in huts)
            {
                if (hut.Type == BuildingTypes.BuilderHut) { Give(hut, "Wood", 80); Give(hut, "Stone", 30); Give(hut, "AxeFlint", 1); Give(hut, "PickaxeAntler", 1); Give(hut, "Hoe", 1); }
                else if (hut.Type == BuildingTypes.LumberjackHut) { Give(hut, "Cultivator", 1); }
                else if (hut.Type == BuildingTypes.Farm)
                {
                    Give(hut, "Cultivator", 1); Give(hut, "CarrotSeeds", 12); Give(hut, "TurnipSeeds", 8);
                    DevHelpers.PlaceField(hut, hut.transform.position + hut.transform.forward * 9f, 5, "");
                }
            }
            // The fire pit goes 6 units from the hall, along the facing turned 90° about the
            // vertical axis.
            GameObject fire = DevHelpers.Spawn("fire_pit", hallPos + Quaternion.Euler(0f, 90f, 0f) * ahead * 6f);
            if (fire != null)
            {
                Fireplace pit = fire.GetComponent<Fireplace>();
                ZNetView view = fire.GetComponent<ZNetView>();
                // Writing the maximum fuel straight into the networked ZDO means the pit starts
                // out full.
                if (pit != null && view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_fuel, pit.m_maxFuel);
            }
            // An offset of 36° is not a multiple of 30, so this search tries spokes that lie
            // between the ones used for the huts. FinishNow is never called on it, which leaves
            // the work to the builder.
            ColonyBuilding half = PlaceNear(BuildingTypes.Longhouse, hallPos, facingTowardPlayer + 36f, used, player);
            Log.Event($"vc_observe: an unfinished Longhouse for the builder: {(half != null ? Fmt(half.transform.position) : "no room")}");

            // Let it run, and take a reading every 30 game seconds.
            const float RealSecondsPerReading = 30f;
            float realLimit = minutes * 60f;
            var totals = new Dictionary<string, Dictionary<string, int>>();   // citizen -> status kind -> number of readings
            var jobs = new Dictionary<string, string>();

            for (float elapsed = 0f; elapsed <= realLimit; elapsed += RealSecondsPerReading)
            {
                // The citizen list is re-read at every reading, so citizens who join the colony
                // later are picked up.
                foreach (Citizen citizen in Citizen.All.Where(c => c != null && c.Record.ColonyId == hall.ColonyId))
                {
                    string status = DevHelpers.Plain(Localization.instance.Localize(citizen.Status ?? ""));
                    string doing = citizen.Doing;
                    string job = citizen.Record.Job.Length > 0 ? citizen.Record.Job : "jobless";
                    Log.Event($"vc_observe: t={elapsed / 60f:0.0} {citizen.CitizenName} {job} '{status}'{(doing.Length > 0 ? " (" + doing + ")" : "")} "
                            + $"carry {citizen.Carry.Total} at {Fmt(citizen.transform.position)} mood {citizen.Record.Mood} tod {EnvMan.instance.GetDayFraction():0.00}");
                    // Lump the readings together: a status that differs only in its numbers is still the same
                    // status — and that is the number we want for the summary.
                    if (!totals.TryGetValue(citizen.CitizenName, out Dictionary<string, int> tally)) totals[citizen.CitizenName] = tally = new Dictionary<string, int>();
                    // Tallies are keyed by citizen name, so citizens who share a name share one
                    // tally.
                    string kind = StatusKind(status);
                    tally[kind] = tally.TryGetValue(kind, out int n) ? n + 1 : 1;
                    jobs[citizen.CitizenName] = job;
                }
                yield return new WaitForSeconds(RealSecondsPerReading);
            }

            // Groups the summary lines by job. The jobs dictionary is filled under the same keys
            // as totals, so the lookup always finds an entry.
            foreach (var kv in totals.OrderBy(v => jobs[v.Key]))
            {
                int total = kv.Value.Values.Sum();
                // The integer division truncates, so the percentages can add up to less than 100.
                // For example, 7 of 21 readings gives 33%.
                Log.Event($"vc_observe: summary {kv.Key} ({jobs[kv.Key]}): "
                        + string.Join(", ", kv.Value.OrderByDescending(v => v.Value).Select(v => $"{v.Key} {(100 * v.Value) / Mathf.Max(1, total)}%")));
            }
            // Only the huts and the hall are listed. The unfinished Longhouse is not.
            foreach (ColonyBuilding building in huts.Concat(new[] { hall }))
            {
                Log.Event($"vc_observe: chest {building.Type.Id}: {string.Join(", ", building.Storage.Contents().Select(kv => $"{kv.Value} {kv.Key}"))}");
            }
            Log.Event("vc_observe: done");
        }

        /// <summary>
        /// The first alternative removes a number together with the word after it, so "Carrying 12
        /// Wood home" becomes "Carrying home". The second removes bare or bracketed counts, so
        /// "Chopping (3/5)" becomes "Chopping".
        /// </summary>
        private static string StatusKind(string status) => Regex.Replace(status ?? "", @"\s+\d+\s+\w+|\s*\(?\d+(/\d+)?\)?", "").Trim();

        private static ColonyBuilding PlaceNear(BuildingType type, Vector3 centre, float startAngle, List<Vector3> used, Player player)
        {
            // Three radii of 12 spokes each, 30° apart, give 36 candidate spots. The first
            // acceptable one is returned.
            foreach (float ring in new[] { 20f, 27f, 34f })
            {
                for (int direction = 0; direction < 12; direction++)
                {
                    float heading = (startAngle + direction * 30f) * Mathf.Deg2Rad;
                    Vector3 at = centre + new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * ring;
                    // Snaps the candidate to the terrain before the spacing and site checks.
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    if (used.Any(u => Utils.DistanceXZ(u, at) < 14f)) continue;
                    Quaternion toCentre = Quaternion.LookRotation(centre - at);
                    SiteVerdict verdict = DevHelpers.Judge(type, at, toCentre);
                    // Any verdict other than Red is accepted. A missing verdict is treated as
                    // unsuitable.
                    if (verdict == null || verdict.Colour == SiteColour.Red) continue;
                    // If Place fails, null is returned straight away without trying the remaining
                    // candidates.
                    return DevHelpers.Place(type.PrefabName, at, toCentre, player.GetPlayerID(), 0f);
                }
            }
            return null;
        }

        private static void Give(ColonyBuilding hut, string item, int amount)
        {
            // Does nothing if the item name is unknown or the building has no Container.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            Container chest = hut != null ? hut.GetComponent<Container>() : null;
            if (prefab == null || chest == null) return;
            chest.GetInventory().AddItem(prefab, amount);
        }

        /// <summary>
        /// Rounds x and z to whole units. The height is left out.
        /// </summary>
        private static string Fmt(Vector3 v) => $"({v.x:0},{v.z:0})";
    }
}
