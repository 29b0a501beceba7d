/*
 * Runs a timed coroutine test that founds a Town Hall and finishes a Builder's Hut beside it. It
 * then asks a settler's AI for a spot outside the hut's door, lights a fully fuelled fire pit on
 * that spot and asks again. The test passes only if the new spot keeps a 1.5 m gap from every
 * listed fire. Check tallies results in two static counters that Run resets at its start and
 * Cleanup reports at the end. Everything placed goes into one list, and the finally block always
 * hands it to Cleanup, so an early yield break still tears the test down.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>vc_makewaytest: a settler making way for a builder picks a spot outside the Builder's Hut's door;
    /// with a lit fire pit put on that spot, the spot asked again has to be clear of the fire. Runs in godmode,
    /// and what it makes is removed afterwards. Test worlds only.</summary>
    internal static class MakeWayFireTest
    {
        private const string Name = "vc_makewaytest";
        private static int s_pass, s_fail;

        private static void Check(int n, string what, bool ok)
        {
            // Each call counts once toward the summary, so check number 1, used on three different
            // failure paths, still adds a single fail whichever path fails.
            if (ok) s_pass++; else s_fail++;
            Log.Event(Name + ": check " + n + " " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        internal static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event(Name + ": starting");
            // Godmode is only ever switched on here, never back off.
            if (!player.InGodMode()) player.SetGodMode(true);
            Vector3 o = player.transform.position;
            Quaternion rot = Quaternion.identity;
            long playerId = player.GetPlayerID();
            List<GameObject> made = new List<GameObject>();
            // Saved before the try so Cleanup can put the setting back however the run ends.
            bool savedWalkIn = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                // newcomers off, stray monsters away; its own Town Hall ahead
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(o, 80f, true);
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, o + Vector3.back * 14f, rot, playerId);
                if (hall != null) made.Add(hall.gameObject);
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                // Polls every half second, so founding gets at most 40 looks (20 s) before check 1
                // fails.
                while (townHall != null && !townHall.Founded && t < 20f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                if (hall == null || townHall == null || !townHall.Founded)
                {
                    Check(1, "A Town Hall is founded (hall " + (hall != null) + ")", false);
                    // A yield break inside the try still runs the finally, so the hall already
                    // placed is removed.
                    yield break;
                }

                // a Builder's Hut ahead, finished and mended, and a settler asked for a spot outside its door
                var spot = OwnPieceTest.OnGround(o + Vector3.forward * 10f);
                var bh = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, spot, rot, playerId);
                if (bh != null) made.Add(bh.gameObject);
                t = 0f;
                // Waits up to 15 s for the hut to join the hall's colony; running out of time does
                // not stop the test.
                while (bh != null && bh.ColonyId != hall.ColonyId && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                var site = bh != null ? bh.GetComponent<ConstructionModule>() : null;
                if (site == null)
                {
                    Check(1, "A Builder's Hut is placed", false);
                    yield break;
                }
                yield return OwnPieceTest.Finish(site);
                yield return new WaitForSeconds(2f);
                site.MendNow();
                // Takes the first live settler of this colony in Citizen.All order; with none,
                // first stays null and check 1 fails.
                var settler = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null && !c.Body.IsDead());
                var settlerAi = settler != null ? settler.GetComponent<VikingColonies.AI.CitizenAI>() : null;
                Vector3? first = settlerAi != null ? settlerAi.SpotOutsideForTest(site, site.transform.position) : null;
                Check(1, "A settler making way for the Builder's Hut's builder has a spot outside its door (settler " +
                    (settler?.CitizenName ?? "none") + ", spot " + (first.HasValue ? "(" + first.Value.x.ToString("0.0") + ", " + first.Value.z.ToString("0.0") + ")" : "none") + ")",
                    first.HasValue);
                // A spot here also proves settlerAi is non-null, which the second query further
                // down relies on.
                if (!first.HasValue) yield break;

                // a lit fire pit on that spot, its fuel full: a settler asked again makes way from it and the spot
                // it reads puts nothing there
                GameObject pitSource = ZNetScene.instance.GetPrefab("fire_pit");
                GameObject pit = pitSource != null ? UnityEngine.Object.Instantiate(pitSource, first.Value, rot) : null;
                if (pit != null) made.Add(pit);
                var fireplace = pit != null ? pit.GetComponent<Fireplace>() : null;
                var pitNv = fireplace != null ? fireplace.GetComponent<ZNetView>() : null;
                if (pitNv != null && pitNv.IsValid())
                {
                    // Claims the pit's network object first so this client owns the ZDO that the
                    // full fuel is written into.
                    if (!pitNv.IsOwner()) pitNv.ClaimOwnership();
                    pitNv.GetZDO().Set(ZDOVars.s_fuel, fireplace.m_maxFuel);
                }
                yield return new WaitForSeconds(3f);
                var nearFires = VikingColonies.AI.StandWorld.Fires(hall.ColonyId);
                Vector3? second = settlerAi.SpotOutsideForTest(site, site.transform.position);
                // With no second spot, the spot counts as not clear; otherwise ClearOfFires is
                // given the same 1.5 m gap the message reports.
                bool spotClear = second.HasValue && StandPlace.ClearOfFires(second.Value.x, second.Value.z, nearFires, 1.5f);
                // -1 marks a missing second spot and only feeds the message.
                float awayFromThePit = second.HasValue ? Utils.DistanceXZ(second.Value, first.Value) : -1f;
                // Keeps fires inside a 5 m square around the first spot, so a fire at (x+2, z-4)
                // counts but one at (x+6, z) does not. An empty list fails check 2 even if the
                // spot is clear.
                string reach = string.Join(", ", nearFires.Where(f => Mathf.Abs(f.X - first.Value.x) < 5f && Mathf.Abs(f.Z - first.Value.z) < 5f).Select(f => f.Radius.ToString("0.00") + " m").ToArray());
                Check(2, "With a lit fire pit on that spot, the spot asked again is clear of it (spot " +
                    (second.HasValue ? "(" + second.Value.x.ToString("0.0") + ", " + second.Value.z.ToString("0.0") + "), " + awayFromThePit.ToString("0.0") + " m from the fire" : "none") +
                    "; the fire's reach " + (reach.Length > 0 ? reach : "not listed") + ", the gap " + 1.5f.ToString("0.0") + " m)",
                    fireplace != null && reach.Length > 0 && spotClear);
            }
            finally
            {
                Cleanup(made, o, savedWalkIn);
            }
        }

        private static void Cleanup(List<GameObject> made, Vector3 center, bool savedWalkIn)
        {
            ColonyConfig.NewcomersWalkIn.Value = savedWalkIn;
            // Skips entries that are already destroyed, since Unity's null check is true for them.
            foreach (var g in made.Where(g => g != null)) OwnPieceTest.Remove(g);
            // Also wipes colonies within 60 m of the start point, and logs the call's result.
            Log.Event(Name + ": removed what it made: " + DevHelpers.WipeColonies(center, 60f));
            Log.Event(Name + ": done — " + s_pass + " passed, " + s_fail + " failed");
            // Shows the tally on screen as well as in the log, when a local player exists.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Name + ": " + s_pass + " passed, " + s_fail + " failed");
        }
    }
}
