/*
 * Founds a camp ahead of the player, spawns two settlers into it and joins a simulated peer, then
 * has that peer send each settler a job request and a bed request: one at a position with NaN
 * coordinates and one at a real position. Five checks are scored in static pass and fail counters
 * that Run resets at its start, so two overlapping runs would mix their counts. The finally block
 * always makes the peer leave, removes every spawned object and wipes colonies nearby, whether the
 * run finished, stopped early or threw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using UnityEngine;

namespace VikingColonies.DevTools
{
    // A job and a bed are only taken at a real place (T3.1, T5.7).
    //
    //   vc_finitetest — a camp here, two settlers and a second player. The second player sends each settler a job at the
    //                   lumberjack's hut (vc_finitetest_hut) and a bed (vc_finitetest_bed): the first at a place that is no place
    //                   at all, the second at a real one. The first must be refused and keep no workplace or home; the second must be
    //                   taken, with its place recorded.
    //
    // It removes everything it made (the camp, the settlers, the second player).
    internal static class FinitePlaceTest
    {
        /// <summary>
        /// RPC names that VirtualPeer.Send invokes on a settler's ZNetView.
        /// </summary>
        private const string Employ = "vc_Employ", Home = "vc_Home";
        /// <summary>
        /// These names are written into the request packages, and checks 3 and 5 compare the
        /// settler's recorded workplace and home against them.
        /// </summary>
        private const string Hut = "vc_finitetest_hut", Bed = "vc_finitetest_bed";

        private static int s_pass, s_fail;

        /// <summary>
        /// ZPackage fields are read back in sequence, so the handler must read colony id, workplace
        /// name, position and role string in exactly this order.
        /// </summary>
        private static ZPackage Job(string colony, Vector3 at)
        {
            var p = new ZPackage();
            p.Write(colony);
            p.Write(Hut);
            p.Write(at);
            p.Write("lumberjack");
            return p;
        }

        /// <summary>
        /// Same layout as Job, without the role string.
        /// </summary>
        private static ZPackage Bedding(string colony, Vector3 at)
        {
            var p = new ZPackage();
            p.Write(colony);
            p.Write(Bed);
            p.Write(at);
            return p;
        }

        /// <summary>
        /// Formats a position with one invariant-culture decimal per axis, e.g. {12.34, 0, -5}
        /// gives "12.3, 0.0, -5.0"; null gives "none".
        /// </summary>
        private static string Place(float[] at) => at == null
            ? "none"
            : string.Join(", ", at.Select(v => v.ToString("0.0", CultureInfo.InvariantCulture)).ToArray());

        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_finitetest: check " + n + (ok ? " PASS" : " FAIL") + ": " + what);
        }

        public static IEnumerator Run(Player player)
        {
            // Reset here because the counters are static and would otherwise carry over from an
            // earlier run.
            s_pass = s_fail = 0;
            PeerLog.Speak();
            Log.Event("vc_finitetest: starting");
            if (!player.InGodMode()) { player.SetGodMode(true); }

            var here = player.transform.position;
            // Y is zeroed before normalizing, so every offset below stays level even when the
            // player looks up or down.
            var fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
            // Horizontal perpendicular to fwd: settlers go 4 units either side of the player and
            // the peer goes 8 units to one side.
            var right = Vector3.Cross(Vector3.up, fwd);
            var made = new List<GameObject>();
            VirtualPeer bjorn = null;

            try
            {
                var camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, here + fwd * 10f,
                    Quaternion.LookRotation(fwd), player.GetPlayerID(), 0f);
                // Everything added to made is removed in finally, even if later steps fail.
                if (camp != null) { made.Add(camp.gameObject); }
                DevHelpers.KeepNothing(camp);
                var hall = camp != null ? camp.GetComponent<TownHallModule>() : null;

                float waited = 0f;
                // Polls every half second for up to 20 seconds; if the hall never founds, no
                // settlers spawn and check 1 fails.
                while (hall != null && !hall.Founded && waited < 20f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }

                // Two settlers and a second player, so the work can be taken and the beds can be asked for.
                var rng = ColonyRandom.For("vc_finitetest", "settlers");
                Citizen first = null, second = null;
                if (hall != null && hall.Founded)
                {
                    // Spawned half a unit above the point returned by PeerHelpers.OnGround.
                    first = CitizenPrefab.Spawn(PeerHelpers.OnGround(here + right * 4f) + Vector3.up * 0.5f, Quaternion.identity);
                    second = CitizenPrefab.Spawn(PeerHelpers.OnGround(here - right * 4f) + Vector3.up * 0.5f, Quaternion.identity);
                    // Both settlers draw from the same seeded stream.
                    first?.InitNew(camp.ColonyId, camp.transform.position, rng, null);
                    second?.InitNew(camp.ColonyId, camp.transform.position, rng, null);
                    if (first != null) { made.Add(first.gameObject); }
                    if (second != null) { made.Add(second.gameObject); }
                }
                // Join fills reason on failure; it appears in check 1's message only when bjorn is
                // null.
                string reason = "";
                bjorn = VirtualPeer.Join("Bjorn", PeerHelpers.OnGround(here + right * 8f), out reason);

                yield return new WaitForSeconds(1f);
                bool ready = first != null && second != null && bjorn != null
                    && first.Record.ColonyId == camp.ColonyId && second.Record.ColonyId == camp.ColonyId;
                Check(1, $"A camp with two settlers, and a second player (founded {hall != null && hall.Founded}, settlers {first != null} {second != null}, "
                         + $"Bjorn {bjorn != null}{(bjorn != null ? "" : " " + reason)})",
                    ready);
                // Inside an iterator, yield break still runs the finally block, so cleanup happens
                // on this early exit too.
                if (!ready) { yield break; }

                // A job at a place that doesn't exist, then at one that does, apart from the camp.
                var nowhere = new Vector3(float.NaN, 0f, float.NaN);
                // 20 units ahead, 10 beyond the camp.
                var apart = here + fwd * 20f;
                bjorn.Send(first.GetComponent<ZNetView>(), Employ, Job(camp.ColonyId, nowhere));
                bjorn.Send(second.GetComponent<ZNetView>(), Employ, Job(camp.ColonyId, apart));
                waited = 0f;
                // Only the second settler is polled, up to 5 seconds; the first settler's refusal
                // is judged once the second has taken the job or the wait times out.
                while (waited < 5f && second.Record.Workplace != Hut) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }
                // Records are read after the wait so the checks see the state the requests left
                // behind.
                var firstRecord = first.Record;
                var secondRecord = second.Record;
                Check(2, $"A job at no real place is refused ({first.CitizenName}: workplace '{firstRecord.Workplace}', its place {Place(firstRecord.WorkplacePos)})",
                    string.IsNullOrEmpty(firstRecord.Workplace) && firstRecord.WorkplacePos == null);
                Check(3, $"A job at a real place is taken ({second.CitizenName}: workplace '{secondRecord.Workplace}', its place {Place(secondRecord.WorkplacePos)})",
                    secondRecord.Workplace == Hut && secondRecord.WorkplacePos != null);

                // A bed, asked for the same two ways.
                bjorn.Send(first.GetComponent<ZNetView>(), Home, Bedding(camp.ColonyId, nowhere));
                bjorn.Send(second.GetComponent<ZNetView>(), Home, Bedding(camp.ColonyId, apart));
                waited = 0f;
                // Same polling as for the job, this time on the second settler's home.
                while (waited < 5f && second.Record.Home != Bed) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }
                firstRecord = first.Record;
                secondRecord = second.Record;
                Check(4, $"A bed at no real place is refused ({first.CitizenName}: home '{firstRecord.Home}', its place {Place(firstRecord.HomePos)})",
                    string.IsNullOrEmpty(firstRecord.Home) && firstRecord.HomePos == null);
                Check(5, $"A bed at a real place is taken ({second.CitizenName}: home '{secondRecord.Home}', its place {Place(secondRecord.HomePos)})",
                    secondRecord.Home == Bed && secondRecord.HomePos != null);
            }
            finally
            {
                // The peer leaves before the objects are removed.
                bjorn?.Leave();
                foreach (var thing in made.Where(g => g != null)) { PeerHelpers.Remove(thing); }
                // Also clears colonies within 60 units of the starting position and logs what
                // WipeColonies returns.
                Log.Event("vc_finitetest: removed what it made: " + DevHelpers.WipeColonies(here, 60f));
                Log.Event("vc_finitetest: done — " + s_pass + " passed, " + s_fail + " failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "vc_finitetest: " + s_pass + " passed, " + s_fail + " failed");
            }
        }
    }
}
