/*
 * Runs in-game gear checks as Unity coroutines. Each one founds a camp, places the huts or farms
 * it needs with DevHelpers and puts tools into chests. It then polls in short waits until the
 * citizens take those tools or a time limit runs out, and logs the result with Log.Event or Check.
 * Settings a test changes are saved before its try block and restored in finally. Everything
 * placed is collected in a made list so it can be removed afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// In-game tests of colony gear. They found a camp, place the huts and farms a test
    /// needs, put tools into the chests and check what the citizens do with them.
    /// </summary>
    internal static partial class GearTest
    {
        /// <summary>
        /// Prefab name of the bronze axe; MeasureDays requires the lumberjack's held axe to drop
        /// exactly this prefab.
        /// </summary>
        private const string Axe = "AxeBronze";
        private const string NeedsAxe = "$vc_status_needs $vc_tool_axe";
        private static int s_pass;
        private static int s_fail;
        private const string Beech = "Beech1";
        private const string StopStatus = "$vc_status_tool_broken";
        private const string TestKey = "vc_test";
        private const string TestValue = "a|b=c,d;e\nf";
        private const string TestCrafter = "Odev";
        private const long TestCrafterId = 4242L;

        /// <summary>
        /// Measures how hard a lumberjack wears the colony's bronze axe over the given number of
        /// game days. A camp and one finished Lumberjack Hut are placed and the bronze axe is put in;
        /// the log then gives the hits landed, the durability worn, the repairs seen and how many game
        /// days would take the axe from full down to a quarter. Everything placed is removed and the
        /// settings are put back afterwards.
        /// </summary>
        public static IEnumerator MeasureDays(Player player, float days)
        {
            Log.Event($"vc_gearmeasure: starting ({days:0.##} game days)");
            if (!player.InGodMode()) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = false;
            Vector3 around = player.transform.position;
            Vector3 forward = player.transform.forward;
            // Flattening forward before normalizing keeps placements level and LookRotation
            // upright even when the player is looking up or down.
            forward.y = 0f;
            forward.Normalize();
            Quaternion facing = Quaternion.LookRotation(forward);

            var made = new List<GameObject>();
            // The old values are read before the try so the finally block can restore them on
            // every exit, including the early yield breaks.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            int wearWas = ColonyConfig.GearWear.Value;
            // Stays empty until a camp is founded; the finally block uses the empty value to skip
            // removing citizens when no camp came to be.
            string colony = "";
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                // Wear is set to 100 for the measurement and set back to wearWas in finally.
                DevHelpers.SetUnsaved(ColonyConfig.GearWear, 100);
                DevHelpers.ClearMonsters(around, 90f, true);
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, around + forward * 8f, facing, player.GetPlayerID(), 0f);
                if (hall != null) made.Add(hall.gameObject);
                DevHelpers.KeepNothing(hall);
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float foundWaited = 0f;
                // Waits up to 20 seconds, in half-second steps, for the hall to report Founded. A
                // null hall skips the wait and takes the no-camp exit.
                while (townHall != null && !townHall.Founded && foundWaited < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    foundWaited += 0.5f;
                }
                if (townHall == null || !townHall.Founded)
                {
                    Log.Event("vc_gearmeasure: done — no camp");
                    yield break;
                }
                colony = hall.ColonyId;

                // The hut goes 16 units behind the hall along the flattened facing, snapped to the
                // ground by OnGround.
                var hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(hall.transform.position - forward * 16f), facing, player.GetPlayerID(), 0f, true);
                if (hut != null) made.Add(hut.gameObject);
                yield return Finish(hut);
                hut?.SetLevel(2);

                // Axes are removed before the bronze one goes in, so the axe checked below is the
                // one this test supplied.
                RemoveAxes(colony);
                PutIn(hut, "AxeBronze");

                Citizen lumberjack = null;
                float waited = 0f;
                // Polls for up to 60 seconds. WorkerOf(hut) is read again on each step because the
                // hut may hire after the first poll. The loop ends once that worker owns an axe
                // according to OwnAxe.
                while ((lumberjack == null || OwnAxe(lumberjack) == null) && waited < 60f)
                {
                    yield return new WaitForSeconds(0.5f);
                    lumberjack = WorkerOf(hut);
                    waited += 0.5f;
                }
                var axie = lumberjack?.Gear.Held(GearKind.Axe);
                // Exits unless the held axe's drop prefab is exactly AxeBronze, so the figures
                // below always describe that axe.
                if (axie == null || axie.m_dropPrefab == null || axie.m_dropPrefab.name != $"{Axe}")
                {
                    Log.Event($"vc_gearmeasure: done — no lumberjack with the bronze axe ({lumberjack?.CitizenName ?? "none"}, {axie?.m_dropPrefab?.name ?? "no axe"})");
                    yield break;
                }

                float max = axie.GetMaxDurability();
                // Wear per landed hit is the item's drain times 0.1 times the world's durability
                // rate; for example, drain 1 at rate 1 gives 0.1. The same 0.1 is printed as the
                // Rate in the log.
                float perHit = axie.m_shared.m_useDurabilityDrain * 0.1f * Game.m_durabilityRate;
                double length = EnvMan.instance.m_dayLengthSec;
                double start = ZNet.instance.GetTimeSeconds();
                // The run is measured in ZNet seconds; for example, 2 days with a 1800-second day
                // ends 3600 seconds after start.
                double end = start + days * length;
                float worn = 0f;
                float last = axie.m_durability;
                int repairs = 0;
                // The tag lets each poll find the same axe among the lumberjack's owned axes.
                string id = GearItems.TagOf(axie);
                // Every 2 seconds the tagged axe's durability is compared with the previous
                // reading. A drop adds to worn, and a rise of more than 0.5 counts as one repair.
                // Either way last moves to the new value, so wear after a repair is counted from
                // the repaired level; for example, 200, 195, 200, 190 gives worn 15 and one
                // repair. A poll that does not find the axe leaves last unchanged.
                while (ZNet.instance.GetTimeSeconds() < end && lumberjack != null)
                {
                    yield return new WaitForSeconds(2f);
                    var now = lumberjack != null
                        ? lumberjack.Gear.Owned(GearKind.Axe).FirstOrDefault(i => GearItems.TagOf(i) == id)
                        : null;
                    if (now != null)
                    {
                        if (now.m_durability < last) worn += last - now.m_durability;
                        else if (now.m_durability > last + 0.5f) repairs++;
                        last = now.m_durability;
                    }
                }
                // Uses the time that actually passed, which can run past end by up to one poll.
                double fordays = (ZNet.instance.GetTimeSeconds() - start) / length;
                // For example, worn 30 at 0.1 a hit gives 300 hits; a zero perHit gives 0 instead
                // of dividing.
                float hits = perHit > 0f ? worn / perHit : 0f;
                float hitsADay = fordays > 0 ? (float)(hits / fordays) : 0f;
                // from full down to a quarter left
                float lowUntil = max * 0.75f;
                // Divides three quarters of max by the wear per game day; for example, max 200 and
                // worn 30 over 2 days give 150 / 15 = 10 days. The value is -1 when nothing wore.
                float lowDays = worn > 0f ? (float)(lowUntil / (worn / fordays)) : -1f;
                Log.Event(string.Format(CultureInfo.InvariantCulture,
                    "vc_gearmeasure: {0} landed {1:0} hits in {2:0.00} game days ({3:0} a game day); the bronze axe " +
                    "({4:0} durability, {5:0.###} a hit at Rate {6} and the world's {7}) wore {8:0.0}, {9} repair(s); " +
                    "full to a quarter in {10:0.0} game days",
                    lumberjack != null ? lumberjack.CitizenName : "?", hits, fordays, hitsADay,
                    max, perHit, 0.1f, Game.m_durabilityRate, worn, repairs, lowDays));
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                DevHelpers.SetUnsaved(ColonyConfig.GearWear, wearWas);
                // Only a founded camp's citizens are added, so they are removed with the
                // buildings. Distinct keeps an object from being removed twice, and entries
                // already destroyed are skipped.
                if (colony.Length > 0)
                    made.AddRange(Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Select(c => c.gameObject));
                foreach (var made1 in made.Where(g => g != null).Distinct()) Remove(made1);
                Log.Event("vc_gearmeasure: done");
            }
        }

        /// <summary>
        /// Prepares the level comparison. hutA is set to level 1 and gets a flint axe; hutB is set
        /// to level 3 and gets the axe whose tier is level 3's cap. Both citizens first put back
        /// every axe they own and the colony's axes are removed, so each can only take the axe put
        /// in its own hut. Waits up to 30 seconds for both to hold the expected axe, and returns
        /// without logging when any input is missing.
        /// </summary>
        private static IEnumerator AxesAsLevelsLeaveThem(ColonyBuilding hutA, ColonyBuilding hutB, Citizen a, Citizen b, string colony)
        {
            var best = BuilderTools.OfTier(ToolKind.Axe,
                HutLevels.ToolTierCap(ToolKind.Axe, 3));
            string bestAxe = best?.Prefab ?? "";
            if (hutA == null || hutB == null || a == null || b == null || bestAxe.Length == 0) yield break;
            hutA.SetLevel(1);
            hutB.SetLevel(3);
            foreach (var citizen in new[] { a, b })
                foreach (var owned in citizen.Gear.Owned(GearKind.Axe))
                    citizen.Gear.PutBack(owned, null, out _);
            RemoveAxes(colony);
            PutIn(hutB, bestAxe);
            PutIn(hutA, "AxeFlint");
            for (float t = 0; (InHand(a) != "AxeFlint" || InHand(b) != bestAxe) && t < 30f; t += .5f)
                yield return new WaitForSeconds(.5f);
        }

        /// <summary>
        /// Check 12 counts landed hits to fell a beech for a level-1 lumberjack with a flint axe
        /// against a level-3 one with the best capped axe.
        /// </summary>
        private static IEnumerator EveryLevelWorthIt(ColonyBuilding hutA, ColonyBuilding hutB, Citizen a, Citizen b,
            string colony, Vector3 hallAt, Vector3 forward, Vector3 right, List<GameObject> made)
        {
            int top = HutLevels.ToolTierCap(ToolKind.Axe, 3);
            var best = BuilderTools.OfTier(ToolKind.Axe, top);
            string bestAxe = best?.Prefab ?? "";
            if (hutA == null || hutB == null || a == null || b == null || bestAxe.Length == 0)
            {
                Check(12, $"A level-3 lumberjack's best axe fells a beech in fewer landed hits than a level-1 one's flint axe (no huts, lumberjacks or a tier-{top} axe: '{bestAxe}')", false);
                yield break;
            }
            yield return AxesAsLevelsLeaveThem(hutA, hutB, a, b, colony);

            // same skill and work speed for both, so only the axe differs
            float skill = Mathf.Min(a.Record.Woodcutting, b.Record.Woodcutting);
            // Taking the lower skill for both means neither lumberjack's skill is raised; for
            // example, 20 and 35 both become 20.
            b.Record.Woodcutting = a.Record.Woodcutting = skill;
            // Reset to 0 once the check is logged.
            b.WorkSpeedForTest = a.WorkSpeedForTest = 1f;
            yield return NoLeftovers(new[] { a, b });

            // two beeches beside each hut
            var spots = new List<Vector3>();
            foreach (var hut in new[] { hutA, hutB })
                for (int i = 1; i <= 2; i++)
                    spots.Add(OnGround(hut.transform.position - forward * 18f + right * ((hut == hutA ? -1f : 1f) * 9f * i)));
            // A 6-unit radius is cleared at each spot before the beeches are spawned there.
            foreach (var spot in spots) ClearAround(spot, 6f);
            var trees = new List<GameObject>();
            foreach (var spot in spots)
            {
                var tree = DevHelpers.Spawn(Beech, spot);
                if (tree != null) trees.Add(tree);
            }
            SwingLog.AllInFullForTest = true;
            var watches = new[] { new FellWatch(a), new FellWatch(b) };
            // Polls every quarter second for up to 300 seconds. A watch whose Hits is still
            // negative counts as not yet measured, so the loop waits for both.
            for (float t = 0; watches.Any(w => w.Hits < 0) && t < 300f; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                foreach (var w in watches) w.Look(t);
            }
            // The flag is on only for the watch window.
            SwingLog.AllInFullForTest = false;
            // watches[0] follows a, the level-1 lumberjack with the flint axe; watches[1] follows
            // b, the level-3 one with the best axe.
            var axeOwner = watches[0];
            var knight = watches[1];

            // Passes only if both still hold the expected axes, both landed some hits and b needed
            // fewer; for example, 8 against 14 passes, while equal counts fail.
            Check(12, "A level-3 lumberjack's best axe fells a beech in fewer landed hits than a level-1 one's flint axe " +
                $"({b.CitizenName}, level {hutB.Level}, in hand {InHand(b) ?? "no axe"}: {knight.Said}; " +
                $"{a.CitizenName}, level {hutA.Level}, in hand {InHand(a) ?? "no axe"}: {axeOwner.Said}; " +
                $"both at skill {skill:0.0}, work speeds {b.WorkSpeed:0.00} and {a.WorkSpeed:0.00})",
                InHand(a) == "AxeFlint" && InHand(b) == bestAxe &&
                axeOwner.Hits > 0 && knight.Hits > 0 && knight.Hits < axeOwner.Hits);
            b.WorkSpeedForTest = a.WorkSpeedForTest = 0f;
            // Tidies the area behind the hall and then each beech spot.
            Tidy(hallAt - forward * 34f, 24f, trees);
            foreach (var spot in spots) Tidy(spot, 12f);
        }

        /// <summary>
        /// Reads the minimum tool tier from MineRock5, then MineRock, then Destructible, so a
        /// prefab that has more than one reports the first found. A Destructible gives a tier only
        /// if it is not a tree, a pickaxe hurts it and chopping does not. Everything else returns
        /// -1.
        /// </summary>
        private static int RockTier(GameObject prefab)
        {
            var mineRock5 = prefab.GetComponent<MineRock5>();
            if (mineRock5 != null) return mineRock5.m_minToolTier;
            var mineRock = prefab.GetComponent<MineRock>();
            if (mineRock != null) return mineRock.m_minToolTier;
            var destructible = prefab.GetComponent<Destructible>();
            if (destructible == null || destructible.m_destructibleType == DestructibleType.Tree ||
                !Hurts(destructible.m_damages.m_pickaxe) || Hurts(destructible.m_damages.m_chop))
                return -1;
            return destructible.m_minToolTier;
        }

        private static bool Hurts(HitData.DamageModifier modifier)
        {
            // Any modifier other than Immune or Ignore counts as taking damage, so resistant
            // targets still count.
            return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
        }

        /// <summary>
        /// Returns the larger of the horizontal width and depth of the combined bounds of the
        /// thing's enabled, active, non-trigger colliders; for example, bounds of 3 by 5 give 5.
        /// Returns 0 when no collider qualifies.
        /// </summary>
        private static float AcrossOf(GameObject thing)
        {
            // Syncs transforms so the collider bounds match objects moved this frame.
            Physics.SyncTransforms();
            Bounds? bounds = null;
            foreach (var collider in thing.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if (!bounds.HasValue)
                {
                    bounds = collider.bounds;
                }
                else
                {
                    // Bounds is a struct, so the value is copied, grown and stored back; calling
                    // Encapsulate on bounds.Value would change only a temporary copy.
                    var grown = bounds.Value;
                    grown.Encapsulate(collider.bounds);
                    bounds = grown;
                }
            }
            return bounds.HasValue ? Mathf.Max(bounds.Value.size.x, bounds.Value.size.z) : 0f;
        }

        /// <summary>
        /// Three Check 4 steps with replanting requiring a Cultivator. Two farmers share one
        /// Cultivator. One farmer must own it while the other reports needing one. A lumberjack
        /// must still replant. The waiting farmer must take free time while its status stays the
        /// same.
        /// </summary>
        private static IEnumerator OneCultivatorForTwoFarms(ColonyBuilding hall, string colony, Vector3 hallAt, Vector3 forward,
            Vector3 right, Quaternion facing, Player player, Citizen lumberjack, List<GameObject> made)
        {
            bool needsWas = ColonyConfig.ReplantNeedsCultivator.Value;
            try
            {
                DevHelpers.SetUnsaved(ColonyConfig.ReplantNeedsCultivator, true);
                // Cultivators are removed before the farms are placed and again after the farmers
                // are hired, so the one put into the camp's chest is the only one.
                RemoveItems(colony, "Cultivator");
                var farms = new List<ColonyBuilding>();
                yield return TwoFarms(hallAt, forward, right, facing, player, made, farms);
                var farmers = farms.Select(f => WorkerOf(f)).Where(c => c != null).ToList();
                if (farmers.Count < 2)
                {
                    Check(4, $"Two Farms each hire a farmer ({farmers.Count} of {farms.Count} farms)", false);
                    Check(4, "With the colony's only Cultivator a farmer's own, its lumberjacks still replant (no two farmers)", false);
                    yield break;
                }
                RemoveItems(colony, "Cultivator");
                yield return new WaitForSeconds(3f);
                var chest = hall.GetComponent<Container>()?.GetInventory();
                Log.Event($"vc_geartest: a Cultivator put in the camp's chest: {Put(chest, "Cultivator", 1f)}");

                Citizen owner = null;
                float t = 0f;
                // Waits up to 30 seconds for a farmer whose record lists a Cultivator among its
                // gear.
                while (owner == null && t < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    owner = farmers.FirstOrDefault(c => c.Record.Gear.Any(g => g.Prefab == "Cultivator"));
                    t += 0.5f;
                }
                // There are at least two farmers here, so First always finds one; when nobody owns
                // the Cultivator, it picks the first farmer.
                var other = farmers.First(c => c != owner);
                t = 0f;
                while (other.Status != "$vc_status_needs_cultivator_farm" && t < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                int inChest = CountIn(colony, "Cultivator");
                Check(4, "One Cultivator and two Farms: one farmer owns it and the other says they need one (" +
                    $"{owner?.CitizenName ?? "nobody"} owns it; " +
                    $"{other.CitizenName}: {Localization.instance.Localize(other.Status ?? "")}; in the chests {inChest})",
                    owner != null && inChest == 0 && other.Status == "$vc_status_needs_cultivator_farm");

                yield return new WaitForSeconds(7f);
                // Read after 7 seconds; a missing lumberjack or a job of another kind gives false.
                bool replanting = (lumberjack?.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob)?.ReplantingForTest ?? false;
                Check(4, "With the colony's only Cultivator a farmer's own, its lumberjacks still replant (" +
                    $"{lumberjack?.CitizenName ?? "no lumberjack"}: " +
                    $"replanting {replanting}, the Cultivator {(owner != null ? owner.CitizenName + "'s" : "nobody's")})",
                    owner != null && inChest == 0 && replanting);

                var otherAi = other.GetComponent<CitizenAI>();
                t = 0f;
                // Waits up to 70 seconds for the farmer without a Cultivator to reach free time.
                while (otherAi != null && !otherAi.InFreeTime && t < 70f)
                {
                    yield return new WaitForSeconds(0.5f);
                    t += 0.5f;
                }
                Check(4, $"A farmer waiting for a Cultivator takes free time, and the hover still says what's needed ({other.CitizenName}: free time {otherAi?.InFreeTime}, " +
                    Localization.instance.Localize(other.Status ?? "") + ")",
                    otherAi != null && otherAi.InFreeTime && other.Status == "$vc_status_needs_cultivator_farm");
            }
            finally
            {
                DevHelpers.SetUnsaved(ColonyConfig.ReplantNeedsCultivator, needsWas);
            }
        }

        /// <summary>
        /// Places a farm 22 units to each side of the hall, 18 units forward on the left and 22 on
        /// the right. Failed placements are skipped, so farms may end up with fewer than two. Each
        /// farm is finished, gets a field 9 units in front of it, and then the method waits up to
        /// 40 seconds for both farms to have a worker.
        /// </summary>
        private static IEnumerator TwoFarms(Vector3 hallAt, Vector3 forward, Vector3 right, Quaternion facing, Player player,
            List<GameObject> made, List<ColonyBuilding> farms)
        {
            foreach (float side in new[] { -22f, 22f })
            {
                var farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName, OnGround(hallAt + forward * (side < 0f ? 18f : 22f) + right * side), facing, player.GetPlayerID(), 0f);
                if (farm == null) continue;
                made.Add(farm.gameObject);
                farms.Add(farm);
            }
            foreach (var farm in farms)
                yield return Finish(farm);
            foreach (var farm in farms)
            {
                var field = DevHelpers.PlaceField(farm, farm.transform.position + farm.transform.forward * 9f, 5, "");
                if (field != null) made.Add(field.gameObject);
            }
            for (float t = 0f; farms.Count(f => WorkerOf(f) != null) < 2 && t < 40f; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        private static void HiringOff(string colony)
        {
            // Turns auto-hire off on every valid building of the colony; buildings without a
            // WorkerModule are skipped.
            foreach (var building in ColonyBuilding.All.Where(h => h != null && h.IsValid && h.ColonyId == colony))
                building.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        }
    }
}
