/*
 * Runs five checks of NearTells.ToPlayersNear, one after another, inside a coroutine. Each check
 * compares the call's return value, the change in NearTells.ShownCount and NearTells.LastShown
 * against the text that Words builds on this computer for the same key. Results are tallied in the
 * shared statics s_pass and s_fail, which Run resets at its start and prints at its end. Checks 1
 * and 2 pass the same told set, so the second call meets the mark left by the first. Check 5 joins
 * a virtual peer, waits for its character to load, and makes it leave in a finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools
{
	// "vc_neartest": checks that a worker's shortage 5 m away reaches this player in this
	// computer's words, and only once; that one 100 m off reaches nobody and marks nothing; that
	// the founders' names are joined and a builder's leaving is worded here. Then a second player
	// is joined 40 m off: they get a message on their own computer only when near, and only once.
	internal static class NearTellTest
	{
		/// <summary>
		/// The number of checks passed and failed in the current run. Check adds to them; Run
		/// zeroes them first and reports them last.
		/// </summary>
		private static int s_pass;
		private static int s_fail;

		public static IEnumerator Run(Player me)
		{
			s_pass = s_fail = 0;
			Log.Event("vc_neartest: starting");

			// This point is 5 m ahead of the player, well inside the 30 m radius used below.
			var near = me.transform.position + me.transform.forward * 5f;
			var told = new HashSet<string>();
			// A snapshot of ShownCount, so the number this call showed is the difference
			// afterwards.
			int n = NearTells.ShownCount;
			int sent = NearTells.ToPlayersNear(near, 30f, told, "$item_wood", MessageHud.MessageType.TopLeft, "vc_tip_needs",
				TellWords.Format("$vc_builder_needs_msg", "Testa", "$item_wood"));
			// The item key is localized here before formatting, so the check compares against this
			// computer's words rather than raw keys.
			string shown = Words.Format("$vc_builder_needs_msg", "Testa", Localization.instance.Localize("$item_wood"));
			Check(1, "A builder's shortage 5 m away reaches this player through the message, in this computer's words " +
				$"(sent {sent}, shown {NearTells.ShownCount - n}, '{NearTells.LastShown}', want '{shown}')",
				sent == 1 && NearTells.ShownCount == n + 1 && NearTells.LastShown == shown);
			n = NearTells.ShownCount;
			sent = NearTells.ToPlayersNear(near, 30f, told, "$item_wood", MessageHud.MessageType.TopLeft, "vc_tip_needs",
				TellWords.Format("$vc_builder_needs_msg", "Testa", "$item_wood"));
			Check(2, $"The same shortage again isn't told again (sent {sent}, shown {NearTells.ShownCount - n})",
				sent == 0 && NearTells.ShownCount == n);

			// A fresh, empty set, so any mark the far call wrongly adds shows up as a count above
			// 0.
			var told2 = new HashSet<string>();
			n = NearTells.ShownCount;
			// 100 m to the right is outside the 30 m radius, so no player is in range.
			sent = NearTells.ToPlayersNear(me.transform.position + Vector3.right * 100f, 30f, told2, "$item_stone",
				MessageHud.MessageType.TopLeft, "", TellWords.Format("$vc_builder_needs_msg", "Testa", "$item_stone"));
			Check(3, $"A shortage 100 m off tells nobody and marks nothing (sent {sent}, shown {NearTells.ShownCount - n}, marks {told2.Count})",
				sent == 0 && NearTells.ShownCount == n && told2.Count == 0);

			// With a null told set nothing is marked. The two names go separately to
			// TellWords.Count and are joined by Joined(); the expected text joins them with
			// Words.Join.
			sent = NearTells.ToPlayersNear(near, 60f, null, "", MessageHud.MessageType.Center, "",
				TellWords.Count("$vc_founders_coming", 2, "Astrid", "Ulf").Joined());
			shown = Words.Count("$vc_founders_coming", 2, Words.Join(new[] { "Astrid", "Ulf" }));
			bool founders = sent == 1 && NearTells.LastShown == shown;
			// Kept here because the next call overwrites LastShown.
			string shownHere = NearTells.LastShown;
			sent = NearTells.ToPlayersNear(near, 30f, null, "", MessageHud.MessageType.TopLeft, "",
				TellWords.Pick("$vc_builder_left_msg", 5, "Testa", "$vc_hut_lumberjack", "$item_wood", "5"));
			// The keys are localized here, while the count "5" is passed through unchanged.
			string leftShown = Words.Pick("$vc_builder_left_msg", 5, "Testa", Localization.instance.Localize("$vc_hut_lumberjack"),
				Localization.instance.Localize("$item_wood"), "5");
			Check(4, $"The founders' names are joined and a builder's leaving worded here ('{shownHere}'; '{NearTells.LastShown}', want '{leftShown}')",
				founders && sent == 1 && NearTells.LastShown == leftShown);

			// Bjorn stands 40 m to the right, outside the 30 m radius around this player's own
			// position.
			var bjorn = VirtualPeer.Join("Bjorn", me.transform.position + Vector3.right * 40f, out var reason);
			if (bjorn == null)
			{
				Check(5, $"A second player's computer is told when near ({reason})", false);
			}
			else
			{
				Player them = null;
				float waited = 0f;
				// Polls every 0.5 s for up to 10 s (20 polls) for Bjorn's character. If it never
				// appears, them stays null and check 5 fails, but the sends below still run.
				while (them == null && waited < 10f)
				{
					yield return new WaitForSeconds(0.5f);
					them = Player.GetAllPlayers().FirstOrDefault(pl => pl != null && pl != me && pl.GetPlayerID() == bjorn.PlayerId);
					waited += 0.5f;
				}

				string detail = "";
				bool met = false;
				try
				{
					var bothTold = new HashSet<string>();
					// Taken once; all three later differences are measured from it, so the
					// expected counts here are cumulative: 1, 1, 1.
					int m = NearTells.ShownCount;

					int aSent = NearTells.ToPlayersNear(me.transform.position, 30f, bothTold, "$item_stone",
						MessageHud.MessageType.TopLeft, "", TellWords.Format("$vc_builder_needs_msg", "Testa", "$item_stone"));
					int mAOnly = NearTells.ShownCount - m;
					// A fixed 1 s wait gives a wrongly sent message time to reach Bjorn before his
					// count is read; it should still be 0.
					waited = 0f;
					while (waited < 1f)
					{
						yield return new WaitForSeconds(0.25f);
						waited += 0.25f;
					}
					int heldAOnly = bjorn.Got("vc_NearTell");
					// halfway between both players, so both are near.
					var between = me.transform.position + Vector3.right * 20f;
					// At 20 m from each player, both are within 30 m. This player is already
					// marked in bothTold, so only Bjorn should be told: bSent 1, and the local
					// total stays at 1.
					int bSent = NearTells.ToPlayersNear(between, 30f, bothTold, "$item_stone",
						MessageHud.MessageType.TopLeft, "", TellWords.Format("$vc_builder_needs_msg", "Testa", "$item_stone"));
					int mBoth = NearTells.ShownCount - m;
					waited = 0f;
					// Waits until Bjorn's count changes, for up to 5 s.
					while (bjorn.Got("vc_NearTell") == heldAOnly && waited < 5f)
					{
						yield return new WaitForSeconds(0.25f);
						waited += 0.25f;
					}
					int heldBoth = bjorn.Got("vc_NearTell");
					// and the same again is told to neither.
					int cSent = NearTells.ToPlayersNear(between, 30f, bothTold, "$item_stone",
						MessageHud.MessageType.TopLeft, "", TellWords.Format("$vc_builder_needs_msg", "Testa", "$item_stone"));
					// Both players are now marked, so nothing should be sent and the local total
					// should still be 1.
					int mAgain = NearTells.ShownCount - m;
					waited = 0f;
					// Another 1 s wait, so a repeat that was sent anyway can arrive before Bjorn's
					// count is read.
					while (waited < 1f)
					{
						yield return new WaitForSeconds(0.25f);
						waited += 0.25f;
					}
					int heldAgain = bjorn.Got("vc_NearTell");
					detail = $"(their character loaded {them != null}; only this player near: sent {aSent}, here {mAOnly}, theirs {heldAOnly}; both near: " +
						$"sent {bSent}, here {mBoth}, theirs {heldBoth}; again: sent {cSent}, here {mAgain}, theirs {heldAgain})";
					met = them != null && aSent == 1 && mAOnly == 1 && heldAOnly == 0 &&
						bSent == 1 && mBoth == 1 && heldBoth == 1 &&
						cSent == 0 && mAgain == 1 && heldAgain == 1;
				}
				finally
				{
					// Runs whether the checks finish or throw, so the virtual peer is always
					// removed after a completed run.
					bjorn.Leave();
				}
				Check(5, $"A second player's computer is told on their own computer when near, once, and not from 40 m {detail}", met);
			}

			Log.Event($"vc_neartest: done — {s_pass} passed, {s_fail} failed");
			BuildCommand.Print($"vc_neartest: {s_pass} passed, {s_fail} failed");
		}

		/// <summary>
		/// Counts the result in the run's tally and logs it with its number and description.
		/// </summary>
		private static void Check(int n, string what, bool ok)
		{
			if (ok) s_pass++; else s_fail++;
			Log.Event($"vc_neartest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
		}
	}
}
