/*
 * A cheat console command that works only in test worlds: it picks a settler by name or by
 * nearness, pauses its brain and drives its SettlerPose component, then logs what came of it. Run
 * takes the first known verb in the arguments and treats the words before it as the name, and a
 * static field keeps that name for later "look" and "pullseat" calls. After most verbs Report logs
 * the pose twice, at 1 s and 10 s. "pullseat" removes the piece under the settler and starts
 * Follow, which logs the settler for about 86 s.
 */
using Jotunn.Entities;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    // vc_pose: settler poses, in-engine. "seat" sits the nearest settler on the nearest chair,
    // "bed" lies them in the nearest bed, "ground" puts them on the ground, "stand" gets
    // them up, "pullseat" takes away the seat they're on and watches what happens, "trigger <name>"
    // plays one of their animations, and "list"/"where" read back how they are. For "look" and
    // "pullseat" the name defaults to the settler last named; what the settler's own brain would
    // have done meanwhile is paused for a minute.
    internal sealed class PoseCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_pose"; } }
        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): 'vc_pose [name] seat|bed|ground|stand|pullseat|list|where' "
                    + "(pullseat: their seat taken away under them), 'vc_pose [name] trigger <animation>', "
                    + "'vc_pose [name] bool <animation> on|off'. The settler's own brain pauses for a minute; seat "
                    + "and bed use one within 15 m, or place a bench or a bed in front of them.";
            }
        }
        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Static, so it lasts across runs of the command for the session; empty means no settler
        /// has been found yet.
        /// </summary>
        private static string s_lastName = "";
        /// <summary>
        /// Any of these words ends the name, so a name with spaces works: "vc_pose Erik the Red
        /// seat" gives the name "Erik the Red".
        /// </summary>
        private static readonly string[] Verbs = { "seat", "bed", "ground", "stand", "pullseat", "list", "where", "trigger", "bool", "look" };

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_pose: test worlds only");
                return;
            }
            // With null args FindIndex finds nothing, so the usage line is printed.
            args = args ?? new string[0];
            int i = Array.FindIndex(args, a => Verbs.Contains(a));
            if (i < 0) { BuildCommand.Print("vc_pose: say seat, bed, ground, stand, list, where, trigger <animation> or bool <animation> on|off"); return; }
            string name = string.Join(" ", args.Take(i)).Trim();
            // Only these two verbs fall back to the last settler; any other verb with no name
            // takes the nearest settler of any name.
            if (name.Length == 0 && (args[i] == "look" || args[i] == "pullseat")) name = s_lastName;
            // A given name must equal CitizenName exactly; among the matches, the one closest to
            // the player wins.
            Citizen c = Citizen.All.Where(x => x != null && (name.Length == 0 || x.CitizenName == name))
                .OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
            SettlerPose pose = c != null ? c.GetComponent<SettlerPose>() : null;
            if (pose == null) { BuildCommand.Print("vc_pose: no such settler near"); return; }
            // Remembered only once a settler with a SettlerPose has been found.
            s_lastName = c.CitizenName;
            // The settler's brain would work the settler out of a pose in its next tick; pause it.
            CitizenAI ai = c.GetComponent<CitizenAI>();
            // When this client does not own the settler's network object, it claims it before
            // changing the pose.
            if (!c.IsOwner) c.GetComponent<ZNetView>().ClaimOwnership();
            if (ai != null) ai.PauseForTest(60f);
            // arg is the word after the verb, or empty; "bool" also reads the word after that.
            string action = args[i], arg = args.Length > i + 1 ? args[i + 1] : "";
            switch (action)
            {
                case "seat":
                    Chair seat = UnityEngine.Object.FindObjectsByType<Chair>(FindObjectsSortMode.None)
                        .Where(x => x != null && !x.m_inShip && Vector3.Distance(x.transform.position, c.transform.position) < 15f)
                        .OrderBy(x => Vector3.Distance(x.transform.position, c.transform.position)).FirstOrDefault();
                    // With no chair within 15 m, a bench is spawned 2 m ahead; if that yields no
                    // Chair, SitOn gets null and its answer is still printed.
                    if (seat == null) { GameObject placed = DevHelpers.Spawn("piece_bench01", c.transform.position + c.transform.forward * 2f); seat = placed != null ? placed.GetComponentInChildren<Chair>() : null; }
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " sits on " + (seat != null ? seat.name : "nothing") + ": " + pose.SitOn(seat));
                    // One piece may hold several seats: log how far apart neighbouring seats are.
                    Chair[] same = seat != null && seat.GetComponentInParent<Piece>() != null ? seat.GetComponentInParent<Piece>().GetComponentsInChildren<Chair>() : new Chair[0];
                    // In Select, n counts from 0 over the skipped list, so same[n] is the seat
                    // before x: three seats give two gaps, seat 0 to 1 and seat 1 to 2.
                    if (same.Length > 1) Log.Event("vc_pose: that piece seats " + same.Length + ", " + string.Join(", ", same.Skip(1).Select((x, n) => Vector3.Distance(same[n].m_attachPoint.position, x.m_attachPoint.position).ToString("0.00") + " m")) + " apart");
                    break;
                case "bed":
                    Bed bed = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)
                        .Where(x => x != null && Vector3.Distance(x.transform.position, c.transform.position) < 15f)
                        .OrderBy(x => Vector3.Distance(x.transform.position, c.transform.position)).FirstOrDefault();
                    // Beds, unlike chairs, are not filtered for being on a ship; a spawned bed
                    // goes 2.5 m ahead.
                    if (bed == null) { GameObject placed = DevHelpers.Spawn("bed", c.transform.position + c.transform.forward * 2.5f); bed = placed != null ? placed.GetComponentInChildren<Bed>() : null; }
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " lies in " + (bed != null ? bed.name : "nothing") + ": " + pose.LieIn(bed));
                    break;
                case "ground":
                    pose.SitGround();
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " sits down");
                    break;
                case "stand":
                    pose.Stand();
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " stands up");
                    break;
                case "pullseat":
                    Transform heldAt = pose.Point;
                    // The piece counts only if the pose point lies under a Chair that is not in a
                    // ship or, when there is no Chair above it, under a Bed; a Chair in a ship
                    // gives no piece even if a Bed is above.
                    WearNTear piece = heldAt != null && (heldAt.GetComponentInParent<Chair>() is Chair chair ? !chair.m_inShip : heldAt.GetComponentInParent<Bed>() != null) ? heldAt.GetComponentInParent<WearNTear>() : null;
                    if (piece == null || piece.GetComponent<Ship>() != null)
                    {
                        BuildCommand.Print("vc_pose: " + c.CitizenName + " sits on no piece");
                        break;
                    }
                    // Remove the holding piece out from under the held settler, with the brain paused longer.
                    ZNetView piece2 = piece.GetComponent<ZNetView>();
                    // The piece's network object is claimed first when another client owns it,
                    // then removed.
                    if (piece2 != null && piece2.IsValid() && !piece2.IsOwner()) piece2.ClaimOwnership();
                    piece.Remove(false);
                    // 95 s outlasts Follow's 86 s of logging, so the brain stays paused while it
                    // watches.
                    if (ai != null) ai.PauseForTest(95f);
                    Log.Event("vc_pose: " + c.CitizenName + "'s seat taken away");
                    // What is left of the pose afterwards: where he is, whether he sank, whether he is
                    // still attached, gravity and status, over the next minute and a half.
                    Plugin.Instance.StartCoroutine(Follow(c));
                    // Returns rather than breaks, so Report does not run; Follow does the logging
                    // here.
                    return;
                case "trigger":
                    pose.Gesture(arg);
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " plays " + arg);
                    break;
                case "look":
                    // Put the test player beside the settler, looking at them.
                    GotoCommand.Go(player, c.transform.position + c.transform.right * 3.5f + c.transform.forward * 1.5f, c.transform.position + Vector3.up * 0.8f);
                    BuildCommand.Print("vc_pose: looking at " + c.CitizenName);
                    break;
                case "bool":
                    // Only an exact "on" as the third word sets the flag; a missing or other word
                    // sets it off.
                    pose.SetBoolForTest(arg, args.Length > i + 2 && args[i + 2] == "on");
                    BuildCommand.Print("vc_pose: " + c.CitizenName + "'s " + arg + " set");
                    break;
            }
            // "list" and "where" match no case and come straight here; "list" passes "." to
            // DescribeAnimator and the others pass the pipe-separated names.
            Plugin.Instance.StartCoroutine(Report(c, pose, action == "list" ? "." : "emote|attach|eat|sit"));
        }

        /// <summary>
        /// 18 readings, the first after 1 s and then every 5 s, 1 + 17 × 5 = 86 s in all; it stops
        /// early once the settler object is destroyed.
        /// </summary>
        private static IEnumerator Follow(Citizen c)
        {
            for (int k = 0; k < 18; k++)
            {
                yield return new WaitForSeconds(k == 0 ? 1f : 5f);
                if (c == null) yield break;
                Vector3 at = c.transform.position;
                Rigidbody rb = c.GetComponent<Rigidbody>();
                // Without a ZoneSystem the ground is NaN, which prints as NaN and never counts as
                // sunk.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : float.NaN;
                // Only more than 1 m below the ground height counts as sunk, so a small offset
                // from the terrain reads as on the ground.
                bool sunk = !float.IsNaN(ground) && at.y < ground - 1f;
                Log.Event("vc_pose: " + c.CitizenName + " after the seat went: at " + at + ", ground " + ground.ToString("0.00") + ", " + (sunk ? "under the ground" : "on the ground")
                    + ", " + (c.Body.IsAttached() ? "still held as seated" : "let go") + ", gravity " + (rb != null && rb.useGravity ? "on" : "off") + ", status " + c.Status);
            }
        }

        /// <summary>
        /// Two readings of the same settler: one a second after the command and one ten seconds
        /// after it.
        /// </summary>
        private static IEnumerator Report(Citizen c, SettlerPose pose, string match)
        {
            yield return new WaitForSeconds(1f);
            if (c == null) yield break;
            Transform point = pose.Point;
            // Distance from the settler to the pose's point; with no point the settler is reported
            // as not held.
            string held = point != null ? (Vector3.Distance(c.transform.position, point.position)).ToString("0.00") + " m from his point" : "not held";
            Rigidbody rb = c.GetComponent<Rigidbody>();
            Log.Event("vc_pose: " + c.CitizenName + " pose " + pose.Current + ", " + held + ", at " + c.transform.position + ", gravity " + (rb != null && rb.useGravity)
                + ", attached " + c.Body.IsAttached() + " | " + pose.DescribeAnimator(match));
            yield return new WaitForSeconds(9f);
            if (c == null) yield break;
            point = pose.Point;
            Log.Event("vc_pose: " + c.CitizenName + " 10 s later: pose " + pose.Current + ", "
                + (point != null ? (Vector3.Distance(c.transform.position, point.position)).ToString("0.00") + " m from his point" : "not held") + ", at " + c.transform.position);
        }
    }
}
