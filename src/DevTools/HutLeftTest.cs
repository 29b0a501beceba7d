/*
 * Runs a coroutine of in-game checks against the Lumberjack's Hut and the Longhouse nearest the
 * player, and logs a PASS or FAIL line for each check plus a final tally. Each check changes state
 * through the stock UI or through a virtual peer. It then waits in real seconds so the change can
 * sync, and reads the result back from the hut's stock list or the building's ZDO. The pass and
 * fail counters are static, so they are shared by Run and Check. Anything the run builds goes into
 * a list, and the outer finally removes it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;

namespace VikingColonies.DevTools
{
    // 'vc_hutlefttest': in a test world with a Lumberjack's Hut and a Longhouse near - an item
    // unticked in Add... stays there to tick again; two quick ticks and two quick + from the
    // virtual second player of 'vc_spawnpeer' both count; a tick to an owner that hasn't said
    // so goes as the whole list and lands; and a Longhouse bed a player has claimed isn't
    // shared out to settlers.
    internal static class HutLeftTest
    {
        public static IEnumerator Run(Player player)
        {
            // The counters are static, so each run resets them before its first Check, or the
            // tally would carry over from the previous run.
            s_pass = s_fail = 0;
            Log.Event("vc_hutlefttest: starting");
            List<GameObject> made = new List<GameObject>();
            // Picks the nearest valid hut by straight-line distance. FirstOrDefault gives null
            // when none exists, and the guard below handles that.
            ColonyBuilding hut = ColonyBuilding.All.Where(b => b != null && b.IsValid &&
                b.TypeId == "lumberjack_hut").OrderBy(b =>
                Vector3.Distance(b.transform.position, player.transform.position)).FirstOrDefault();
            ResidenceModule house = ResidenceModule.All.Where(r => r != null && r.Building != null &&
                r.Building.IsValid).OrderBy(r =>
                Vector3.Distance(r.transform.position, player.transform.position)).FirstOrDefault();
            // Without a hut, its stock module or a Longhouse, nothing below can run, so the run
            // logs one FAIL and the tally, then ends.
            if (hut == null || hut.Stock == null || house == null)
            {
                Check("A Lumberjack's Hut and a Longhouse stand near", false);
                Log.Event($"vc_hutlefttest: done, {s_pass} passed, {s_fail} failed");
                yield break;
            }
            try
            {
                // ---- 1: an item unticked in Add… stays there to tick again
                StockTab.SetForTest(hut, "Thistle", 10);
                yield return new WaitForSeconds(1f);
                StockAdd.Open(hut);
                yield return new WaitForSeconds(1f);
                // The click returns the entry's new state as a string. A null result is reported
                // as "not shown" in the check message.
                string off = StockAdd.ClickTickForTest(StockTab.EntryName("Thistle")); // tick to untick
                yield return new WaitForSeconds(1.5f);
                string on = StockAdd.ClickTickForTest(StockTab.EntryName("Thistle")); // and back on
                yield return new WaitForSeconds(1f);
                StockAdd.Close();
                Check("An item no chest holds, unticked in Add…, stays there to tick again " +
                    $"(first '{off ?? "not shown"}', then '{on ?? "not shown"}', " +
                    $"kept {hut.Stock.List.Kept("Thistle")})", off == "unticked" && on == "ticked" &&
                    hut.Stock.List.Kept("Thistle") > 0);
                // Clears Thistle back to 0 so it does not affect the peer checks that follow.
                StockTab.SetForTest(hut, "Thistle", 0);
                yield return new WaitForSeconds(1f);
                PeerLog.Speak();
                VirtualPeer peer = VirtualPeer.Join("Sigrun",
                    PeerHelpers.OnGround(hut.transform.position + Vector3.right * 4f), out string why);
                if (peer == null)
                {
                    Check($"Sigrun joins ({why})", false);
                }
                else
                {
                    try
                    {
                        // Places a ward owned by the local player 3 m to the hut's left and
                        // permits the peer on it. The ward is added to made so the outer finally
                        // removes it.
                        PeerHelpers.Permit(PeerHelpers.Ward(hut.transform.position + Vector3.left * 3f,
                            player.GetPlayerID(), made), peer);
                        float hold = 0;
                        // Polls every 0.5 s for up to 10 s (20 polls) for the peer's character to
                        // appear. The test goes on even if it never does.
                        while (hold < 10f && PeerHelpers.CharacterOf(peer) == null)
                        {
                            yield return new WaitForSeconds(0.5f);
                            hold += 0.5f;
                        }
                        StockModule stock = hut.Stock;
                        // Both ticks run inside one AsPeer call with no yield between them, so
                        // they leave as two back-to-back requests from the peer.
                        peer.AsPeer(() =>
                        {
                            StockAddWindow.Tick(stock, "Raspberry", true);
                            StockAddWindow.Tick(stock, "Blueberries", true);
                        });
                        yield return new WaitForSeconds(3f);
                        StockList kept = stock.List;
                        Check("Two quick ticks from another player's computer both stay " +
                            $"({"Raspberry"} {kept.Kept("Raspberry")}, {"Blueberries"} {kept.Kept("Blueberries")})",
                            kept.Kept("Raspberry") > 0 && kept.Kept("Blueberries") > 0);
                        StockTab.SetForTest(hut, "Raspberry", 0);
                        yield return new WaitForSeconds(0.5f);
                        StockTab.SetForTest(hut, "Blueberries", 0);
                        yield return new WaitForSeconds(0.5f);
                        StockTab.SetForTest(hut, "Wood", 50);
                        yield return new WaitForSeconds(1f);
                        // The expected Wood amount after two + steps from 50, worked out locally
                        // with the same Step function and Wood's stack size, so the check does not
                        // depend on the step size.
                        int twice = StockList.Step(StockList.Step(50, true, false,
                            StockTab.StackOf("Wood")), true, false, StockTab.StackOf("Wood"));
                        peer.AsPeer(() =>
                        {
                            // Two step requests with no wait between them. The check fails if
                            // either one is lost or overwritten by the other.
                            stock.RequestStep("Wood", true, false);
                            stock.RequestStep("Wood", true, false);
                        });
                        yield return new WaitForSeconds(3f);
                        Check("Two quick + from another player's computer both count " +
                            $"({"Wood"} 50 -> {stock.List.Kept("Wood")}, wanted {twice})",
                            stock.List.Kept("Wood") == twice);
                        StockTab.SetForTest(hut, "Wood", 0);
                        yield return new WaitForSeconds(1f);
                        ZNetView hutView = hut.GetComponent<ZNetView>();
                        // Clears vc_keep_by_entry so the owner looks as if it has not yet
                        // announced itself. The check below then needs this key to equal the ZDO's
                        // owner again.
                        hutView.GetZDO().Set("vc_keep_by_entry", 0L);
                        // A counter snapshot. The difference after the tick is the number of
                        // whole-list sends the tick caused.
                        int wholeBefore = StockModule.WholeListsForTest;
                        peer.AsPeer(() => StockAddWindow.Tick(stock, "Honey", true));
                        yield return new WaitForSeconds(3f);
                        int wholes = StockModule.WholeListsForTest - wholeBefore;
                        Check("To an owner that hasn't said so, a tick goes as the whole list and " +
                            $"lands; the owner says so then ({"Honey"} {stock.List.Kept("Honey")}, " +
                            $"whole lists {wholes}, said {hutView.GetZDO().GetLong("vc_keep_by_entry", 0L) == hutView.GetZDO().GetOwner()})",
                            stock.List.Kept("Honey") > 0 && wholes >= 1 &&
                            hutView.GetZDO().GetLong("vc_keep_by_entry", 0L) == hutView.GetZDO().GetOwner());
                        StockTab.SetForTest(hut, "Honey", 0);
                    }
                    finally { peer.Leave(); }
                }
                //   a bed a player claims stays theirs: the settler sleeping in one of
                //   the Longhouse's beds must leave it once a player has claimed it
                yield return new WaitForSeconds(1f);
                // Home ids for this Longhouse start with the building Id followed by "#", and the
                // search below matches on that prefix.
                string colony = house.Building.ColonyId;
                Citizen sleeper = null;
                float hold2 = 0;
                // Waits up to about 30 s, polling once a second, for a settler of this colony to
                // be assigned a bed in the house.
                while (hold2 < 30f && sleeper == null)
                {
                    sleeper = Citizen.All.FirstOrDefault(c => c != null &&
                        c.Record.ColonyId == colony &&
                        c.Record.Home.StartsWith(house.Building.Id + "#"));
                    if (sleeper == null) yield return new WaitForSeconds(1f);
                    hold2++;
                }
                Bed claimedBed = sleeper != null ? house.BedPiece(sleeper.Record.Home) : null;
                ZNetView claimedView = claimedBed != null ? claimedBed.GetComponent<ZNetView>() : null;
                if (sleeper == null || claimedView == null || !claimedView.IsValid())
                {
                    Check("A settler has a bed in the Longhouse to claim " +
                        $"(sleeper {sleeper?.CitizenName ?? "none"}, bed {claimedBed != null})", false);
                }
                else
                {
                    string claimed = sleeper.Record.Home;
                    //   take the bed over as if a player lay in it, and put it back after
                    claimedView.ClaimOwnership();
                    claimedView.GetZDO().Set(ZDOVars.s_owner, player.GetPlayerID());
                    try
                    {
                        bool moved = false;
                        float wait = 0;
                        while (wait < 25f && !moved)
                        {
                            yield return new WaitForSeconds(1f);
                            // Counts as moved only when no settler has the bed as Home and the
                            // house's bed list no longer offers that id.
                            moved = !Citizen.All.Any(c => c != null && c.Record.Home == claimed) &&
                                house.Beds().All(b => b.Id != claimed);
                            wait++;
                        }
                        Citizen nowOn = Citizen.All.FirstOrDefault(c => c != null && c.Record.Home == claimed);
                        Check($"A bed a player claims isn't shared out ({sleeper.CitizenName} had it, " +
                            $"now '{sleeper.Record.Home}'; on it now {nowOn?.CitizenName ?? "nobody"}; " +
                            $"a Longhouse bed for settlers {house.Beds().Any(b => b.Id == claimed)})",
                            moved);
                    }
                    finally
                    {
                        // Sets the bed's owner back to 0 whatever happened, so the test world does
                        // not keep a player-claimed bed.
                        if (claimedView != null && claimedView.IsValid())
                            claimedView.GetZDO().Set(ZDOVars.s_owner, 0L);
                    }
                }
            }
            finally
            {
                // Runs when the coroutine finishes or is stopped. It removes every ward placed and
                // always logs the tally.
                foreach (GameObject o in made) PeerHelpers.Remove(o);
                Log.Event($"vc_hutlefttest: done, {s_pass} passed, {s_fail} failed");
            }
        }

        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// Counts the result and logs it with the run's prefix, so each check appears on its own
        /// line in the log.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++;
            else s_fail++;
            Log.Event($"vc_hutlefttest: {(ok ? "PASS" : "FAIL")} " + what);
        }
    }
}
