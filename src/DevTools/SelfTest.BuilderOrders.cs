/*
 * Runs the builder-orders part of the in-game self-test as a coroutine and provides small helpers
 * used by other parts of the partial class. BuilderOrders first orders a hut on a birch and polls
 * until the builder claims it and reports the level it needs. It then orders a second hut and
 * checks that the builder switches to it. Next it drives Do first, Not first and Set aside through
 * the Town Hall's orders tab, reads each tab's text, rebuilds the panels and reopens them, resumes
 * the set-aside order and removes the birch pieces. It fills the shared fields builder, hut,
 * worker, site, hutSiteId and hutSpot, and sets _stopped when it cannot go on; it changes the
 * static BuilderJob.WaitOnPlayerSeconds and sets it back to 60 on every exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;
using Console = System.Console;
using Random = UnityEngine.Random;

namespace VikingColonies.DevTools
{
    internal sealed partial class SelfTest
    {
        private static bool s_walkInWas = true;

        /// <summary>
        /// Harmony field reference to Player's non-public m_shownTutorials set, giving direct ref
        /// access to it on any Player instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> s_shownTutorials =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_shownTutorials");

        /// <summary>A hut ordered on a birch waits for Builder's Hut level 2; a second order takes
        /// the builder away, Do first and Set aside move him between the two, and the Town Hall's
        /// tabs show what they should, also after their panels were built again.</summary>
        private IEnumerator BuilderOrders()
        {
            // Shortened for the test; both the early exit and the cleanup at the end set it back
            // to 60, so any new exit path must do the same.
            BuilderJob.WaitOnPlayerSeconds = 10f;
            // Fills the builder field from the Builder's Hut's worker module and discards the
            // roster entry; builder may stay null, which the diagnostics and the middle block
            // below guard against.
            builderHut.GetComponent<WorkerModule>().FindWorker(out builder, out RosterEntry _);

            // Usable picks the spot from four candidate offsets; the second hut later passes this
            // birchSpot as its first argument.
            Vector3 birchSpot = Usable((Vector3?)null, new Vector3[] { Around(-6f, 10f), Around(-6f, -10f), Around(-14f, 4f), Around(-14f, -4f) });
            // The birch is spawned at the centre the Lumberjack's Hut would have on this spot, so
            // it stands inside the footprint the next line judges.
            GameObject birch = DevHelpers.Spawn("Birch1", DevHelpers.SiteCentre(BuildingTypes.LumberjackHut, birchSpot, Quaternion.identity));
            SiteVerdict birchVerdict = DevHelpers.Judge(BuildingTypes.LumberjackHut, birchSpot, Quaternion.identity);
            // Passes only for a yellow verdict that asks for level 2 and names a tree among what
            // lies above the current level; the message falls back to "no site check" when Judge
            // returned null.
            Check("A birch on a new hut's site is named: " + (birchVerdict != null ? DevHelpers.Plain(SiteText.AboveLevel(birchVerdict)) : "no site check"),
                birch != null && birchVerdict != null && birchVerdict.Colour == SiteColour.Yellow && birchVerdict.NeedsLevel == 2
                && birchVerdict.AboveLevel.Any(c => c.Key == ClearKind.Tree));

            // Ordered despite the yellow verdict; if placing fails birchSite stays null and the
            // polls below simply run to their limits.
            ColonyBuilding birchHut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, birchSpot, Quaternion.identity, 0L, 0f, false, null);
            ConstructionModule birchSite = birchHut != null ? birchHut.GetComponent<ConstructionModule>() : null;

            // Polls every half second for up to 45 s; claimWaited ends as the seconds spent, for
            // example 7 rounds give 3.5 s.
            float claimWaited = 0f;
            while (!ClaimedBy(birchSite, builder) && claimWaited < 45f)
            {
                yield return new WaitForSeconds(0.5f);
                claimWaited += 0.5f;
            }
            // This wait starts only after the claim loop ends, so sayWaited measures
            // claim-to-report time; together the two loops can take up to 90 s.
            float sayWaited = 0f;
            while (!WaitsForLevel2(birchSite, builder) && sayWaited < 45f)
            {
                yield return new WaitForSeconds(0.5f);
                sayWaited += 0.5f;
            }
            Log.Info(string.Format("vc_selftest: the birch site: the builder took it after {0:0.0} s, said what it needs {1:0.0} s later", claimWaited, sayWaited));

            // Extra state is logged only when the builder has not reported the need, so a failing
            // check below comes with where he stood and how his walk looked.
            if (!WaitsForLevel2(birchSite, builder) && builder != null)
            {
                CitizenAI ai = builder.GetComponent<CitizenAI>();
                Vector3 at = builder.transform.position;
                // An empty way is used when there is no AI, so the corner count reads 0 and no end
                // point is printed.
                List<Vector3> way = ai != null ? ai.WayForTest() : new List<Vector3>();
                string aiPart = "";
                if (ai != null)
                {
                    aiPart = string.Format(", at a door {0}, last walk step {1:0.0} s ago, held for a test {2}, way {3} corners",
                                 ai.UsingDoor, Time.time - ai.LastWalkAt, ai.HeldForTest, way.Count)
                             + (way.Count > 0 ? string.Format(" ending at ({0:0.0}, {1:0.0})", way[way.Count - 1].x, way[way.Count - 1].z) : "");
                }
                Log.Info(string.Format("vc_selftest: the birch site's builder {0}: status '{1}', at ({2:0.0}, {3:0.0}, {4:0.0}), ",
                             builder.CitizenName, builder.Status, at.x, at.y, at.z)
                         + string.Format("{0:0.0} m from the birch site, its order {1}",
                             birchSite != null ? Utils.DistanceXZ(at, birchSite.transform.position) : -1f, birchSite?.Order != null)
                         + aiPart);
            }
            Check("The builder takes the birch site and says it needs Builder's Hut level 2 ("
                  + (birchSite?.Order != null ? Localization.instance.Localize(birchSite.Order.Needs) : "no order") + ")",
                WaitsForLevel2(birchSite, builder));

            hutSpot = Usable(birchSpot, new Vector3[] { Around(8f, 10f), Around(8f, -10f), Around(16f, 8f), Around(16f, -8f), Around(2f, 18f), Around(2f, -18f) });
            SiteVerdict hutVerdict = DevHelpers.Judge(BuildingTypes.LumberjackHut, hutSpot, Quaternion.identity);
            // The red reason is added to the message only when the verdict is red.
            Check(string.Format("The Lumberjack's Hut spot can be used ({0} {1})", hutVerdict?.Colour,
                    hutVerdict != null && hutVerdict.Colour == SiteColour.Red ? hutVerdict.Red.ToString() : ""),
                hutVerdict != null && hutVerdict.Colour != SiteColour.Red);

            hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, hutSpot, Quaternion.identity, 0L, 0f, false, null);
            Check("Lumberjack's Hut placed", hut != null);
            // Without the hut nothing below can run, so the wait is restored and _stopped is set
            // before the coroutine ends.
            if (hut == null)
            {
                BuilderJob.WaitOnPlayerSeconds = 60f;
                _stopped = true;
                yield break;
            }
            worker = hut.GetComponent<WorkerModule>();
            site = hut.GetComponent<ConstructionModule>();
            hutSiteId = hut.Id;

            float waited = 0f;
            // Allows up to 40 s; the check also demands that the builder no longer holds the birch
            // site, not merely that he holds the new one.
            while (!ClaimedBy(site, builder) && waited < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            Check("Once another hut is ordered, the builder leaves the birch site and takes that one",
                ClaimedBy(site, builder) && !ClaimedBy(birchSite, builder));

            // Everything from Do first to Resume needs both sites and the builder; otherwise
            // control skips straight to the cleanup.
            if (birchSite != null && site != null && builder != null)
            {
                // From here the normal 60 s wait is back; the cleanup sets the same value again.
                BuilderJob.WaitOnPlayerSeconds = 60f;
                birchSite.RequestFirst();
                waited = 0f;
                // Up to 15 s for the builder to move onto the marked order; the message also shows
                // whether First became positive.
                while (!ClaimedBy(birchSite, builder) && waited < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                Check(string.Format("Do first takes the builder to that order at once, even one he had set aside (marked: {0}, his: {1})",
                        birchSite.Order != null && birchSite.Order.First > 0d, ClaimedBy(birchSite, builder)),
                    ClaimedBy(birchSite, builder));

                TownHall.Open(hall);
                TownHall.ShowTabForTest("orders");
                // The returned words are the button's label on the birch order's row; since that
                // order is already first, the check expects Not first.
                string firstWords = TownHall.PressFirstForTest(birchSite.Building.Id);
                TownHall.Close();
                waited = 0f;
                // Waits up to 5 s for the first press to clear the mark, that is, for First to
                // fall to 0 or below.
                while (birchSite.Order != null && birchSite.Order.First > 0d && waited < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                bool markOff = birchSite.Order != null && birchSite.Order.First <= 0d;

                TownHall.Open(hall);
                TownHall.ShowTabForTest("orders");
                string againWords = TownHall.PressFirstForTest(birchSite.Building.Id);
                TownHall.Close();
                waited = 0f;
                // The reverse wait: up to 5 s for the second press to set First above 0 again.
                while (birchSite.Order != null && birchSite.Order.First <= 0d && waited < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                string notFirst = Loc("$vc_order_not_first");
                string doFirst = Loc("$vc_order_do_first");
                Check(string.Format("On the order that is first, the button reads Not first and takes the mark off; then Do first marks it again ('{0}', mark off {1}, '{2}', marked again {3})",
                        firstWords, markOff, againWords, birchSite.Order != null && birchSite.Order.First > 0d),
                    firstWords == notFirst && markOff && againWords == doFirst && birchSite.Order != null && birchSite.Order.First > 0d);

                // Setting aside should release the birch order; the loop runs until he is off it
                // and back on the other hut, or 8 s have passed.
                birchSite.RequestPause(true);
                waited = 0f;
                while ((ClaimedBy(birchSite, builder) || !ClaimedBy(site, builder)) && waited < 8f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                Check(string.Format("Set aside, the order is left and he goes back to the other hut (set aside: {0}, on it: {1}, on the other: {2})",
                        birchSite.Order?.Paused, ClaimedBy(birchSite, builder), ClaimedBy(site, builder)),
                    birchSite.Order != null && birchSite.Order.Paused && !ClaimedBy(birchSite, builder) && ClaimedBy(site, builder));

                TownHall.Open(hall);
                TownHall.ShowTabForTest("orders");
                string ordersText = DevHelpers.Plain(TownHall.TextForTest());
                // Rebuilds the needs line the orders tab should show: builder stores, passed
                // through HandOver.Available with what the builder carries for site.
                Dictionary<string, int> stores = BuilderTools.StoresForBuilders(hall.ColonyId, hall.transform.position, null);
                stores = HandOver.Available(stores, HandOverFromBag.BuilderCarries(site));
                ConstructionModule camp = hall.GetComponent<ConstructionModule>();
                // The camp's own order counts only when it is a valid camp whose order is neither
                // done nor paused; it then adds one to the expected order count.
                bool campOpen = camp != null && camp.IsValid && camp.IsCamp && camp.Order != null
                                && camp.Order.State != BuildState.Done && !camp.Order.Paused;
                Dictionary<string, int> needs = site.RemainingNeeds();
                if (campOpen)
                {
                    // Camp needs are summed into the hut's, for example Wood 10 on the hut and 4
                    // on the camp gives 14.
                    foreach (KeyValuePair<string, int> need in camp.RemainingNeeds())
                    {
                        int had;
                        needs[need.Key] = (needs.TryGetValue(need.Key, out had) ? had : 0) + need.Value;
                    }
                }
                // An empty shortfall makes the tab show the "needs none" line instead of a list of
                // items.
                Dictionary<string, int> shortfall = NeedsTally.Shortfall(needs, stores);
                string needsLine = shortfall.Count == 0
                    ? Loc("$vc_orders_needs_none")
                    : string.Format(Loc("$vc_orders_needs"), Loc(PiecePlacer.DescribeItems(shortfall)));
                Check("The Work orders tab lists both orders, the set-aside one marked, and what the other still needs (" + ordersText + "; expected '" + needsLine + "')",
                    ordersText.Contains(string.Format(Loc("$vc_orders_count"), campOpen ? 3 : 2, 1))
                    && ordersText.Contains("| " + Loc("$vc_order_status_aside") + " |")
                    && ordersText.Contains(needsLine));
                TownHall.Close();

                TownHall.Open(hall);
                // Opened without choosing a tab, the window is expected to show the Overview.
                string overview = DevHelpers.Plain(TownHall.TextForTest());
                Check("The camp's window opens on the Overview: settlers, food, the next newcomer (" + overview + ")",
                    overview.Contains(Loc("$vc_overview_settlers")) && overview.Contains(Loc("$vc_overview_food")) && overview.Contains(Loc("$vc_overview_newcomer")));

                TownHall.ShowTabForTest("people");
                // Selects the builder's page by name; the check also needs that selection to
                // succeed.
                bool chosen = TownHall.ChooseForTest(builder.CitizenName);
                string people = DevHelpers.Plain(TownHall.TextForTest());
                Check("People: a settler's page has their name, their saga lines and Recall (" + people + ")",
                    chosen && people.Contains(builder.CitizenName) && people.Contains(Loc("$vc_page_saga"))
                    && people.Contains(string.Format(Loc("$vc_recall_who"), builder.CitizenName)));

                TownHall.ShowTabForTest("saga");
                string saga = DevHelpers.Plain(TownHall.TextForTest());
                TownHall.ShowTabForTest("camp");
                string campText = DevHelpers.Plain(TownHall.TextForTest());
                Check("The Saga has the colony's deeds, and The camp its levels and Keep in stock (saga: " + saga + "; camp: " + campText + ")",
                    saga.Contains(Loc("$vc_deeds_heading")) && saga.Contains(Loc("$vc_deeds_felled"))
                    && campText.Contains(Loc("$vc_camp_part_levels")) && campText.Contains(Loc("$vc_tab_stock")));
                TownHall.Close();

                // Dropping both panels stands in for a world change, so the next Open must build
                // them again.
                TownHall.DestroyPanelForTest();
                Hut.DestroyPanelForTest();
                string hallAgain = "";
                string hutAgain = "";
                try
                {
                    TownHall.Open(hall);
                    TownHall.ShowTabForTest("orders");
                    hallAgain = DevHelpers.Plain(TownHall.TextForTest());
                    TownHall.Close();
                    Hut.Open(hut);
                    hutAgain = DevHelpers.Plain(Hut.TextForTest());
                    Hut.Close();
                }
                catch (Exception ex)
                {
                    // Any exception is appended to the hall text, so the word "threw" fails the
                    // check below; hutAgain stays empty if the throw came before it was read.
                    hallAgain = hallAgain + " (threw " + ex.GetType().Name + ": " + ex.Message + ")";
                }
                Check("After a world change the Town Hall's and the hut's windows are built again and open (hall: " + hallAgain + "; hut: " + hutAgain + ")",
                    hallAgain.Contains(string.Format(Loc("$vc_orders_count"), campOpen ? 3 : 2, 1)) && hutAgain.Length > 0 && !hallAgain.Contains("threw"));

                // Resumes the birch order; half a second is allowed before checking that Paused is
                // cleared.
                birchSite.RequestPause(false);
                yield return new WaitForSeconds(0.5f);
                Check("Resume puts the order back in the queue", birchSite.Order != null && !birchSite.Order.Paused);
            }

            // Runs whether or not the middle block ran; only the birch hut and the tree are
            // removed here, and hut is not removed here.
            BuilderJob.WaitOnPlayerSeconds = 60f;
            if (birchHut != null)
            {
                Remove(birchHut.gameObject);
            }
            if (birch != null)
            {
                Remove(birch);
            }
        }

        /// <summary>How far a point lies past a line, along the line's outward direction.</summary>
        private static float Beyond(Vector3 at, Vector3 middle, Vector3 outward)
        {
            // A signed distance: positive beyond the line, negative before it, and metres when
            // outward is a unit vector; at (3,0,0), middle at the origin and outward (1,0,0) give
            // 3.
            return Vector3.Dot(at - middle, outward);
        }

        private int Colonists()
        {
            // Counts only non-null citizens whose record names the test's colony.
            return Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
        }

        private bool Ours(Citizen c)
        {
            return c != null && c.Record.ColonyId == colony;
        }

        internal static string Loc(string token)
        {
            // Turns a $ token into the text of the current language, so panel text can be compared
            // whatever language is set.
            return Localization.instance.Localize(token);
        }

        private int Raspberries()
        {
            int count;
            // 0 when the forager hut's storage holds no raspberries.
            return foragerHut.Storage.Contents().TryGetValue("Raspberry", out count) ? count : 0;
        }

        private int Dandelions()
        {
            int count;
            return foragerHut.Storage.Contents().TryGetValue("Dandelion", out count) ? count : 0;
        }

        internal static List<Vector3> PlotSpots(ColonyBuilding farmBuilding)
        {
            // A null farm yields an empty list instead of throwing.
            if (farmBuilding == null)
            {
                return new List<Vector3>();
            }
            // One point per farm rule, with each rule's stored position converted by
            // CoreVectors.U.
            return FarmerJob.RulesOf(farmBuilding).Select(r => CoreVectors.U(r.At)).ToList();
        }

        internal static bool Cultivated(Vector3 at)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(at);
            // False where no heightmap covers the point.
            return heightmap != null && heightmap.IsCultivated(at);
        }

        private int Carrots()
        {
            int count;
            return farm.Storage.Contents().TryGetValue("Carrot", out count) ? count : 0;
        }

        private bool NearFarm(Plant plant)
        {
            // Distance is measured on the ground plane only; 25 m or less counts as near.
            return plant != null && Utils.DistanceXZ(plant.transform.position, farm.transform.position) <= 25f;
        }

        private bool OpenOrderBesidesFarm(ConstructionModule module)
        {
            // True only for a valid site other than the farm's whose order exists, is not done and
            // is not set aside.
            if (module != null && module.IsValid && module != farmSite)
            {
                BuildOrderRecord order = module.Order;
                if (order != null && order.State != BuildState.Done)
                {
                    return !order.Paused;
                }
            }
            return false;
        }

        private bool OnFarmSite(Piece piece)
        {
            // Matches pieces whose recorded site is the farm building.
            return piece != null && PiecePlacer.SiteOf(piece.gameObject) == farm.Id;
        }

        internal static void SetHealthShare(WearNTear wear, float share)
        {
            ZNetView view = wear.GetComponent<ZNetView>();
            // Ownership is taken first so that this instance's write to the ZDO below is the one
            // that counts.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            // wear.m_health is the piece's full health, so a share of 0.25 with 1000 full health
            // stores 250; the RPC then tells every peer the same value.
            view.GetZDO().Set(ZDOVars.s_health, wear.m_health * share);
            view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", new object[] { wear.m_health * share });
        }

        private bool OnBuilderHutSite(Piece piece)
        {
            // Matches pieces whose recorded site is the Builder's Hut.
            return piece != null && PiecePlacer.SiteOf(piece.gameObject) == builderHut.Id;
        }

        private bool BuilderMendedInSaga()
        {
            // Needs builder to be set; looks for a "mended" saga entry that names him.
            return SagaHas(hall, "mended", new string[] { builder.CitizenName });
        }

        /// <summary>How a walk up to a door went.</summary>
        private sealed class DoorWalk
        {
            public bool Arrived;
            public bool Through;
            /// <summary>
            /// NaN means the walker never crossed the door's line; ToString checks Arrived first,
            /// then Through, then whether Along was set.
            /// </summary>
            public float Along = float.NaN;

            public override string ToString()
            {
                if (!Arrived)
                {
                    return "didn't get there";
                }
                if (Through)
                {
                    return string.Format("through the doorway ({0:0.0} m off its middle)", Along);
                }
                if (!float.IsNaN(Along))
                {
                    return string.Format("crossed the door's line {0:0.0} m off its middle", Along);
                }
                return "never crossed the door's line";
            }
        }
    }
}
