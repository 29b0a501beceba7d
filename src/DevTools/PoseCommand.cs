/*
 * Runs a console command, limited to test worlds, that finds a settler by name or by nearness and
 * poses, moves or probes them, then logs what happened. Run reads the arguments as a name followed
 * by a verb, pauses the settler's brain and applies the verb through the settler's SettlerPose.
 * Longer checks run as coroutines on the plugin: they put up benches, tables, beds or bonfires,
 * wait for physics and the settler's own logic, log PASS or FAIL lines, and remove what they put
 * up. s_lastName carries the chosen settler from one run to the next, so some verbs need no name.
 */
using System.Collections;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    // The seat and the place lying down, tested outside the loop. `vc_pose boe seat` gives a settler the
    // nearest bench, or puts one in front of them when there is none, and seats them on it;
    // `vc_pose boe trigger sit_down` plays a gesture on them. For a minute after a command the settler's
    // own brain steps back, or it would overrule what is asked; `vc_pose boe where` reports how far they
    // are from the point that holds them.
    internal sealed class PoseCommand : ConsoleCommand
    {
        public override string Name => "vc_pose";
        public override string Help => "VikingColonies (test worlds): 'vc_pose [name] seat|seattop|bed|ground|dance|rest|kneel|stand|pullseat|pullbed|list|where|tag' (seattop: stood on a seat's top, seated from there and got up, a PASS when on the floor after; pullseat: their seat taken away under them; pullbed: the bed a settler lies in at night taken away under them, their own brain left running, and followed for a minute; fireon [metres]: a bonfire put up on them, its middle that far from them, as a builder puts the camp's up), 'vc_pose [name] trigger <animation>', 'vc_pose [name] bool <animation> on|off'. The settler's own brain pauses for a minute; seat and bed use one within 15 m, or place a bench or a bed in front of them.";
        /// <summary>
        /// Marked as a cheat, so the command sits among the cheat commands as well as being held to
        /// test worlds below.
        /// </summary>
        public override bool IsCheat => true;

        /// <summary>
        /// The last settler a command acted on; look, pullseat, fireon and tag fall back to it when
        /// no name is given. It starts empty, and an empty name means the nearest settler.
        /// </summary>
        private static string s_lastName = "";
        /// <summary>
        /// The first argument found in this list is the verb, and every word before it is the name.
        /// list and where have no case of their own in the switch: they only pause the brain and
        /// reach the closing report.
        /// </summary>
        private static readonly string[] Verbs = { "seat", "seattop", "approach", "toastbench", "bed", "ground", "stand", "pullseat", "pullbed", "fireon", "list", "where", "trigger", "bool", "look", "dance", "rest", "kneel", "tag" };

        /// <summary>
        /// Looked up once, when the class is first used; null when the field can't be found, and
        /// then look skips the hover.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Character> s_hovering = Hovering();

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_pose: test worlds only");
                return;
            }
            // A null argument array is treated like an empty one, so the usage line below is
            // printed.
            args = args ?? new string[0];
            // For "vc_pose Erik Red seat" the verb is at index 2, so the name is "Erik Red" and
            // arg is whatever follows the verb.
            int at = System.Array.FindIndex(args, a => Verbs.Contains(a));
            if (at < 0)
            {
                BuildCommand.Print("vc_pose: say seat, bed, ground, stand, list, where, trigger <animation> or bool <animation> on|off");
                return;
            }
            string name = string.Join(" ", args.Take(at)).Trim();
            // These three verbs return before the settler lookup: approach and toastbench need no
            // settler, and pullbed picks its own, among those lying in a bed.
            if (args[at] == "approach")
            {
                Plugin.Instance.StartCoroutine(Approach(p));
                return;
            }
            if (args[at] == "toastbench")
            {
                Plugin.Instance.StartCoroutine(ToastBench(p));
                return;
            }
            if (args[at] == "pullbed")
            {
                PullBed(p, name);
                return;
            }
            // Only these verbs reuse the last settler when the name is left out; the others take
            // the nearest settler of any name.
            if (name.Length == 0 && (args[at] == "look" || args[at] == "pullseat" || args[at] == "fireon" || args[at] == "tag"))
            {
                name = s_lastName;
            }

            // Among the settlers with the given name, or all settlers when the name is empty, the
            // one nearest the player.
            Citizen c = Citizen.All
                .Where(x => x != null && (name.Length == 0 || x.CitizenName == name))
                .OrderBy(x => UnityEngine.Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            SettlerPose pose = c != null ? c.GetComponent<SettlerPose>() : null;
            if (pose == null)
            {
                BuildCommand.Print("vc_pose: no such settler near");
                return;
            }
            s_lastName = c.CitizenName;
            CitizenAI ai = c.GetComponent<CitizenAI>();
            // Takes the settler's network object before anything changes its pose or position.
            if (!c.IsOwner) { c.GetComponent<ZNetView>().ClaimOwnership(); }
            // The brain is paused for 60 s. A settler without a CitizenAI still poses, with
            // nothing to pause.
            ai?.PauseForTest(60f);
            string verb = args[at];
            // Empty when nothing follows the verb; trigger and bool then pass an empty animation
            // name.
            string arg = args.Length > at + 1 ? args[at + 1] : "";

            switch (verb)
            {
                case "seat":
                {
                    // The nearest chair within 15 m of the settler that isn't on a ship.
                    Chair chair = UnityEngine.Object.FindObjectsByType<Chair>(UnityEngine.FindObjectsSortMode.None)
                        .Where(x => x != null && !x.m_inShip && UnityEngine.Vector3.Distance(x.transform.position, c.transform.position) < 15f)
                        .OrderBy(x => UnityEngine.Vector3.Distance(x.transform.position, c.transform.position)).FirstOrDefault();
                    if (chair == null)
                    {
                        // Failing that, a bench is put 2 m in front of the settler. If it can't be
                        // placed, SitOn is called with null and the printout says "nothing".
                        GameObject placed = DevHelpers.Spawn("piece_bench01", c.transform.position + c.transform.forward * 2f);
                        chair = placed != null ? placed.GetComponentInChildren<Chair>() : null;
                    }
                    BuildCommand.Print($"vc_pose: {c.CitizenName} sits on {(chair != null ? chair.name : "nothing")}: {pose.SitOn(chair)}");
                    Piece piece = chair != null ? chair.GetComponentInParent<Piece>() : null;
                    // Every chair on the same piece, to see how far apart its seats lie.
                    Chair[] same = piece != null ? piece.GetComponentsInChildren<Chair>() : new Chair[0];
                    if (same.Length > 1)
                    {
                        // Distances between neighbouring seats: x is seat i+1 and same[i] the one
                        // before it, so three seats give two distances, first to second and second
                        // to third.
                        Log.Event($"vc_pose: that piece seats {same.Length}, "
                            + string.Join(", ", same.Skip(1).Select((x, i) => $"{UnityEngine.Vector3.Distance(same[i].m_attachPoint.position, x.m_attachPoint.position):0.00} m"))
                            + " apart");
                    }
                    break;
                }
                case "seattop":
                {
                    // Like seat, but it also needs a chair with an attach point, since SeatFromTop
                    // works from that point.
                    Chair chair = UnityEngine.Object.FindObjectsByType<Chair>(UnityEngine.FindObjectsSortMode.None)
                        .Where(x => x != null && !x.m_inShip && x.m_attachPoint != null && UnityEngine.Vector3.Distance(x.transform.position, c.transform.position) < 15f)
                        .OrderBy(x => UnityEngine.Vector3.Distance(x.transform.position, c.transform.position)).FirstOrDefault();
                    if (chair == null)
                    {
                        GameObject placed = DevHelpers.Spawn("piece_bench01", c.transform.position + c.transform.forward * 2f);
                        chair = placed != null ? placed.GetComponentInChildren<Chair>() : null;
                    }
                    // Reached only when no chair was near and the bench couldn't be placed. The
                    // break still leads to the report at the end.
                    if (chair == null)
                    {
                        BuildCommand.Print("vc_pose: no seat within 15 m");
                        break;
                    }
                    Plugin.Instance.StartCoroutine(SeatFromTop(c, pose, chair));
                    // Returns so the closing report doesn't run; SeatFromTop logs its own lines.
                    return;
                }
                case "bed":
                {
                    // Any bed within 15 m; failing that, a bed is put 2.5 m in front of the
                    // settler.
                    Bed bed = UnityEngine.Object.FindObjectsByType<Bed>(UnityEngine.FindObjectsSortMode.None)
                        .Where(x => x != null && UnityEngine.Vector3.Distance(x.transform.position, c.transform.position) < 15f)
                        .OrderBy(x => UnityEngine.Vector3.Distance(x.transform.position, c.transform.position)).FirstOrDefault();
                    if (bed == null)
                    {
                        GameObject placed = DevHelpers.Spawn("bed", c.transform.position + c.transform.forward * 2.5f);
                        bed = placed != null ? placed.GetComponentInChildren<Bed>() : null;
                    }
                    BuildCommand.Print($"vc_pose: {c.CitizenName} lies in {(bed != null ? bed.name : "nothing")}: {pose.LieIn(bed)}");
                    break;
                }
                case "ground":
                    pose.SitGround();
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " sits down");
                    break;
                case "rest":
                case "dance":
                case "kneel":
                    // dance and rest map to their kinds; kneel is the remaining case.
                    pose.Hold(verb == "dance" ? SettlerPose.Kind.Dance : verb == "rest" ? SettlerPose.Kind.Rest : SettlerPose.Kind.Kneel);
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " holds " + verb);
                    break;
                case "stand":
                    pose.Stand();
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " stands up");
                    break;
                case "pullseat":
                {
                    // The point that holds the settler; null when they aren't held, and then no
                    // piece is found.
                    UnityEngine.Transform point = pose.Point;
                    Chair held = point != null ? point.GetComponentInParent<Chair>() : null;
                    // For a chair, it counts as a piece unless it is on a ship; with no chair, the
                    // point must belong to a bed.
                    bool onPiece = point != null && (held is not null ? !held.m_inShip : point.GetComponentInParent<Bed>() != null);
                    WearNTear wnt = onPiece ? point.GetComponentInParent<WearNTear>() : null;
                    // The ship check also catches a held point whose nearest WearNTear belongs to
                    // a ship.
                    if (wnt == null || wnt.GetComponent<Ship>() != null)
                    {
                        BuildCommand.Print("vc_pose: " + c.CitizenName + " sits on no piece");
                        break;
                    }
                    ZNetView view = wnt.GetComponent<ZNetView>();
                    // The piece's network object is taken over before it is removed.
                    if (view != null && view.IsValid() && !view.IsOwner()) { view.ClaimOwnership(); }
                    wnt.Remove(false);
                    // The pause is raised to 95 s so it outlasts Follow: one sample after 1 s and
                    // 17 more 5 s apart end 86 s in.
                    ai?.PauseForTest(95f);
                    Log.Event("vc_pose: " + c.CitizenName + "'s seat taken away");
                    Plugin.Instance.StartCoroutine(Follow(c));
                    // Returns so the usual report is left out; Follow logs in its place.
                    return;
                }
                case "fireon":
                {
                    // Parsed with the invariant culture, so "1.5" reads the same whatever the
                    // machine's locale is. A missing or unreadable value gives 0, and the bonfire
                    // then stands centred on the settler; a negative value puts it behind them.
                    float off = float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f;
                    GameObject prefab = PiecePlacer.Prefab("bonfire");
                    UnityEngine.Vector3 spot = c.transform.position + c.transform.forward * off;
                    // The height is taken from the ground at that spot, not from the settler, so a
                    // settler standing on a piece still gets the fire set on the terrain.
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.4962f;
                    GameObject fire = prefab != null ? PiecePlacer.Place(prefab, spot, UnityEngine.Quaternion.identity, "probe", 0L) : null;
                    // As with pullseat, 95 s outlasts FollowFire's 86 s of samples.
                    ai?.PauseForTest(95f);
                    Log.Event($"vc_pose: a bonfire put up at {spot} on {c.CitizenName} at {c.transform.position}: {fire != null}");
                    // No follow when the prefab is missing or placing it failed; the log line
                    // above still reports false.
                    if (fire != null)
                    {
                        Plugin.Instance.StartCoroutine(FollowFire(c, fire));
                    }
                    return;
                }
                case "trigger":
                    pose.Gesture(arg);
                    BuildCommand.Print("vc_pose: " + c.CitizenName + " plays " + arg);
                    break;
                case "look":
                    // Sends the player to a spot 3.5 m to the settler's right and 1.5 m ahead,
                    // looking at a point 0.8 m over their feet.
                    GotoCommand.Go(p, c.transform.position + c.transform.right * 3.5f + c.transform.forward * 1.5f, c.transform.position + UnityEngine.Vector3.up * 0.8f);
                    Plugin.Instance.StartCoroutine(HoverOver(p, c.GetComponent<Character>(), 8f));
                    BuildCommand.Print("vc_pose: looking at " + c.CitizenName);
                    break;
                case "tag":
                {
                    string lying;
                    switch (pose.Current)
                    {
                        case SettlerPose.Kind.Bed: lying = "in a bed"; break;
                        case SettlerPose.Kind.Ground: lying = "on the ground"; break;
                        case SettlerPose.Kind.Seat: lying = "on a seat"; break;
                        case SettlerPose.Kind.None: lying = "standing"; break;
                        // Any other kind is printed as its name in lower case, so Dance shows as
                        // "dance".
                        default: lying = pose.Current.ToString().ToLowerInvariant(); break;
                    }
                    BuildCommand.Print("vc_pose: " + c.CitizenName + "'s name tag (" + lying + "): " + NameTags.ForTest(c.GetComponent<Character>()));
                    break;
                }
                case "bool":
                    // Only an exact "on" after the animation name sets it on; anything else, or
                    // nothing, sets it off.
                    pose.SetBoolForTest(arg, args.Length > at + 2 && args[at + 2] == "on");
                    BuildCommand.Print("vc_pose: " + c.CitizenName + "'s " + arg + " set");
                    break;
            }
            Plugin.Instance.StartCoroutine(Report(c, pose, verb == "list" ? "." : "emote|attach|eat|sit"));
        }

        /// <summary>
        /// Reaches a private field of the player. If the lookup throws, null is kept and HoverOver
        /// does nothing.
        /// </summary>
        private static AccessTools.FieldRef<Player, Character> Hovering()
        {
            try { return AccessTools.FieldRefAccess<Player, Character>("m_hoveringCreature"); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Writes the settler into the player's hovered creature every frame until the time runs
        /// out, or until either side is destroyed. The game's own update would otherwise change it.
        /// </summary>
        private static IEnumerator HoverOver(Player p, Character c, float seconds)
        {
            if (s_hovering is null) { yield break; }
            float end = UnityEngine.Time.time + seconds;
            while (p != null && c != null && UnityEngine.Time.time < end)
            {
                // Assigns through the field reference, so the player's field is written directly.
                s_hovering(p) = c;
                yield return null;
            }
        }

        // A settler stood on a seat's top, seated from there and then got up: after that they should
        // stand on the floor, not on the seat.
        private static IEnumerator SeatFromTop(Citizen c, SettlerPose pose, Chair chair)
        {
            // A spot 0.4 m over the seat's attach point and 0.2 m to its right.
            UnityEngine.Vector3 top = chair.m_attachPoint.position + UnityEngine.Vector3.up * 0.4f + chair.m_attachPoint.right * 0.2f;
            c.transform.position = top;
            // The rigidbody's position is moved along with the transform, so physics doesn't carry
            // the settler back to where it was.
            var body = c.GetComponent<UnityEngine.Rigidbody>();
            if (body is not null) { body.position = top; }
            // Half a second for the body to land on the seat's top before sitting.
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // Each wait is followed by a check, since the settler or the chair may be destroyed
            // while it runs.
            if (c == null || chair == null) { yield break; }

            Piece seat = chair.GetComponentInParent<Piece>();
            Log.Event($"vc_pose: {c.CitizenName} stands on {Utils.GetPrefabName(seat != null ? seat.gameObject : chair.gameObject)}'s top at {c.transform.position}, "
                + $"sits: {pose.SitOn(chair)}");
            // Two seconds seated, then up, then one second to settle before checking what lies
            // under their feet.
            yield return new UnityEngine.WaitForSeconds(2f);
            if (c == null) { yield break; }
            pose.Stand();
            yield return new UnityEngine.WaitForSeconds(1f);
            if (c == null) { yield break; }
            // PASS only when no seat piece is found under the settler's position.
            Piece under = StandWorld.SeatPieceUnder(c.transform.position);
            Log.Event($"vc_pose: {(under == null ? "PASS" : "FAIL")} up off a seat they sat down on from its top: at {c.transform.position}, "
                + (under == null ? "on the floor" : "on the " + Utils.GetPrefabName(under.gameObject)));
        }

        // The walk to a seat with a bench or a table put in front of it, one after the other beside the
        // player: where the walk stops should be on the ground, not on the piece in front.
        private static IEnumerator Approach(Player p)
        {
            string[] fronts = { "piece_bench01", "piece_table" };
            // The player's right, flattened onto the ground. If it points nearly straight up or
            // down, world x is used.
            var side = p.transform.right; side.y = 0f; side = side.sqrMagnitude > 0.01f ? side.normalized : UnityEngine.Vector3.right;
            for (int i = 0; i < fronts.Length; i++)
            {
                // The seat is always a bench: the first at 4 m to the side and the second at 9 m
                // (4 + 5 × i), so the two tests don't touch. Only the piece put in front of it
                // changes, a bench first and then a table.
                GameObject seat = DevHelpers.Spawn("piece_bench01", p.transform.position + side * (4f + 5f * i));
                Chair chair = seat != null ? seat.GetComponentInChildren<Chair>() : null;
                if (chair == null || chair.m_attachPoint == null)
                {
                    Log.Event("vc_pose: approach: no bench to sit on (" + fronts[i] + ")");
                    // A bench without a chair or attach point is removed and that round is
                    // skipped.
                    if (seat != null) { ZNetScene.instance.Destroy(seat); }
                    continue;
                }
                var towardMe = chair.m_attachPoint.forward; towardMe.y = 0f;
                towardMe = towardMe.sqrMagnitude > 0.01f ? towardMe.normalized : UnityEngine.Vector3.forward;
                // The front piece goes 0.75 m along the seat's facing, flattened, so it stands
                // where the walk would end.
                GameObject before = DevHelpers.Spawn(fronts[i], chair.m_attachPoint.position + towardMe * 0.75f);
                // One second for the new pieces to settle before the approach is worked out.
                yield return new UnityEngine.WaitForSeconds(1f);
                if (chair == null) { yield break; }
                // Asks the free-time routine where a walk to this chair would stop, and from how
                // far it would sit.
                UnityEngine.Vector3 stopped = FreeTimeRoutine.SeatApproach(new Colony.SeatPlace { Chair = chair }, out float reach);
                // Where the walk stops, measured against the ground and against whatever piece lies
                // right under it.
                float under = ZoneSystem.instance.GetGroundHeight(stopped);
                float rose = stopped.y - under;
                UnityEngine.RaycastHit hit;
                // The && is evaluated before the ?:, so a piece is taken only when the ray hits a
                // collider. The ray starts 0.3 m over the stop and runs 0.6 m down, so it finds a
                // piece surface within 0.3 m above or below that point.
                var built = UnityEngine.Physics.Raycast(stopped + UnityEngine.Vector3.up * 0.3f, UnityEngine.Vector3.down, out hit, 0.6f, UnityEngine.LayerMask.GetMask("piece"), UnityEngine.QueryTriggerInteraction.Ignore)
                    && hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
                string on = built != null ? "on the " + Utils.GetPrefabName(built.gameObject) : "on the ground";
                Log.Event($"vc_pose: approach by a {fronts[i]}: the walk stops {Utils.DistanceXZ(stopped, chair.m_attachPoint.position):0.00} m in front at y "
                    + $"{stopped.y:0.00}, {rose:0.00} m over the ground ({on}), sits from {reach:0.0} m");
                // PASS when the stop lies within 0.15 m of the ground height, above or below it.
                Log.Event($"vc_pose: {(UnityEngine.Mathf.Abs(rose) <= 0.15f ? "PASS" : "FAIL")} approach by a {fronts[i]}: the walk to a seat stops on the ground");
                // Both pieces are removed before the next round, and there is a short wait before
                // the next bench goes up.
                if (before != null) { ZNetScene.instance.Destroy(before); }
                if (seat != null) { ZNetScene.instance.Destroy(seat); }
                yield return new UnityEngine.WaitForSeconds(0.5f);
            }
            Log.Event("vc_pose: approach done");
        }

        // A table with a bench along each side near the nearest town hall, and one more bench laid
        // against the table's end place: that place should be dropped from the places round the table.
        // Everything put up here is removed again at the end.
        private static IEnumerator ToastBench(Player p)
        {
            // The nearest valid town hall to the player, among all colonies.
            Buildings.ColonyBuilding hall = Buildings.ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.TypeId == Buildings.BuildingTypes.TownHall.Id)
                .OrderBy(b => UnityEngine.Vector3.Distance(b.transform.position, p.transform.position)).FirstOrDefault();
            if (hall == null) { Log.Event("vc_pose: toastbench: no colony near"); Log.Event("vc_pose: toastbench done"); yield break; }
            // back points from the hall toward the player, flattened; side is back turned a
            // quarter turn about the vertical, (z, 0, −x).
            var back = p.transform.position - hall.transform.position; back.y = 0f;
            back = back.sqrMagnitude > 0.01f ? back.normalized : UnityEngine.Vector3.forward;
            var side = new UnityEngine.Vector3(back.z, 0f, -back.x);
            // Everything placed is collected here so all of it can be removed at the end.
            var made = new System.Collections.Generic.List<GameObject>();
            // The table goes 11 m from the hall toward the player and 5 m to the side.
            GameObject table = DevHelpers.Spawn("piece_table", hall.transform.position + back * 11f + side * 5f);
            if (table == null) { Log.Event("vc_pose: FAIL toastbench: no setup (no table)"); Log.Event("vc_pose: toastbench done"); yield break; }
            made.Add(table);
            var size = Size(table);
            for (int s = -1; s <= 1; s += 2)
            {
                // Benches go along world z, not along the table's own axes: one at each side, half
                // the table's z depth plus 0.5 m from its middle. The one on the +z side is turned
                // 180°, so the two face opposite ways.
                GameObject bench = DevHelpers.Spawn("piece_bench01", table.transform.position + UnityEngine.Vector3.forward * s * (size.extents.z + 0.5f));
                if (bench == null) { continue; }
                bench.transform.rotation = UnityEngine.Quaternion.Euler(0f, s > 0 ? 180f : 0f, 0f);
                made.Add(bench);
            }
            yield return new UnityEngine.WaitForSeconds(1f);
            Colony.PropPlace prop = TableProp(hall, table);
            // The end place is the place round the table that lies farthest toward +x from the
            // table's middle.
            UnityEngine.Vector3? end = prop != null && prop.Around.Count > 0
                ? prop.Around.OrderByDescending(a => a.x - table.transform.position.x).First()
                : (UnityEngine.Vector3?)null;
            if (!end.HasValue)
            {
                Log.Event($"vc_pose: toastbench: the table is no toast table ({(prop == null ? "not a prop" : "no places round it")})");
                Log.Event("vc_pose: FAIL toastbench: no setup");
            }
            else
            {
                // The extra bench first goes 2 m past the end place along x, then it is turned and
                // moved into place.
                GameObject bench = DevHelpers.Spawn("piece_bench01", end.Value + UnityEngine.Vector3.right * 2f);
                if (bench != null)
                {
                    made.Add(bench);
                    // Turned to lie along the x axis, then moved so its end stands just past the
                    // table's end place.
                    var sit = Size(bench);
                    // When the bench is deeper along z than along x, it is turned 90° so that it
                    // lies along x. SyncTransforms brings the collider bounds up to date before
                    // they are measured again.
                    if (sit.extents.x < sit.extents.z)
                    {
                        bench.transform.rotation = UnityEngine.Quaternion.Euler(0f, 90f, 0f);
                        UnityEngine.Physics.SyncTransforms();
                        sit = Size(bench);
                    }
                    // Moves the bench so its −x edge sits 0.15 m past the end place and its middle
                    // is level with the place in z. For example, with the place at x = 10 and the
                    // bench's edge at 11.2, the shift is 10.15 − 11.2 = −1.05 m.
                    bench.transform.position += new UnityEngine.Vector3(end.Value.x + 0.15f - sit.min.x, 0f, end.Value.z - sit.center.z);
                    UnityEngine.Physics.SyncTransforms();
                }
                yield return new UnityEngine.WaitForSeconds(1f);
                UnityEngine.Bounds benchAt = Size(bench);
                Chair chair = bench != null ? bench.GetComponentInChildren<Chair>() : null;
                // −1 when there is no chair with an attach point.
                float seatReach = chair != null && chair.m_attachPoint != null ? Utils.DistanceXZ(chair.m_attachPoint.position, end.Value) : -1f;
                // A capsule of radius 0.4 m, from 0.5 m to 1.6 m over the end place, stands in for
                // a body there. touches is true when it overlaps any collider that belongs to the
                // new bench.
                bool touches = bench != null && UnityEngine.Physics.OverlapCapsule(
                    end.Value + UnityEngine.Vector3.up * 0.5f, end.Value + UnityEngine.Vector3.up * 1.6f, 0.4f,
                    UnityEngine.LayerMask.GetMask("piece"), UnityEngine.QueryTriggerInteraction.Ignore)
                    .Any(c => c != null && c.transform.IsChildOf(bench.transform));

                // The places counted once more with the tally switched on.
                int[] tally;
                // The tally is switched on only around this one count. The finally block switches
                // it off again even if the count throws.
                Colony.ColonyPlaces.MeasureTally = new System.Collections.Generic.Dictionary<string, int[]>();
                try
                {
                    prop = TableProp(hall, table);
                    System.Collections.Generic.Dictionary<string, int[]> all = Colony.ColonyPlaces.MeasureTally;
                    // When the table has no entry in the tally, three zeros are logged.
                    if (!all.TryGetValue("piece_table", out tally)) { tally = new int[3]; }
                }
                finally
                {
                    Colony.ColonyPlaces.MeasureTally = null;
                }
                // The end place counts as kept when some place round the table still lies within
                // 0.3 m of it.
                bool atEnd = prop != null && prop.Around.Any(a => Utils.DistanceXZ(a, end.Value) < 0.3f);
                Log.Event($"vc_pose: toastbench: round the colony's tables master's checks keep {tally[0]} places, the stand rule {tally[1]}, {tally[2]} dropped");
                Log.Event($"vc_pose: toastbench: the table's end place at ({end.Value.x:0.00}, {end.Value.y:0.00}, {end.Value.z:0.00}); the bench's end "
                    + $"{benchAt.min.x - end.Value.x:0.00} m from it, its seat {seatReach:0.00} m, a body there touches it: {touches}; "
                    + $"the place {(atEnd ? "kept" : "dropped")} ({(prop != null ? prop.Around.Count : 0)} of 8 round it)");
                // When the bench doesn't reach the place, the setup is reported as failed instead
                // of giving a verdict on the rule.
                if (!touches)
                {
                    Log.Event("vc_pose: FAIL toastbench: no setup (a body at the place doesn't touch the bench)");
                }
                else
                {
                    // PASS means the place next to the bench's end was dropped.
                    Log.Event($"vc_pose: {(atEnd ? "FAIL" : "PASS")} toastbench: a toast's place by a bench's end is dropped");
                }
            }
            foreach (GameObject go in made) { if (go != null) { ZNetScene.instance.Destroy(go); } }
            // Clears the colony places again once the pieces are gone.
            Colony.ColonyPlaces.Forget();
            Log.Event("vc_pose: toastbench done");
        }

        // The table's entry among the colony's props, read afresh.
        private static Colony.PropPlace TableProp(Buildings.ColonyBuilding hall, GameObject table)
        {
            // Cleared first, so Props works out the table's places from the pieces as they stand
            // now.
            Colony.ColonyPlaces.Forget();
            var piece = table != null ? table.GetComponent<Piece>() : null;
            return Colony.ColonyPlaces.Props(hall.ColonyId).FirstOrDefault(x => x.Piece == piece);
        }

        private static UnityEngine.Bounds Size(GameObject go)
        {
            // Covers only enabled colliders that aren't triggers, so the box follows the solid
            // parts of the piece.
            Collider[] cols = go != null ? go.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray() : new Collider[0];
            // With no such collider the result is a zero-size box at the object's position, or at
            // the origin when the object is null.
            if (cols.Length == 0) { return new UnityEngine.Bounds(go != null ? go.transform.position : UnityEngine.Vector3.zero, UnityEngine.Vector3.zero); }
            UnityEngine.Bounds b = cols[0].bounds;
            // Starting from the first box and taking in all of them, the first included, gives the
            // box that holds every collider.
            foreach (Collider x in cols) { b.Encapsulate(x.bounds); }
            return b;
        }

        // What happens after the seat is taken away: whether the body is under the ground, held as seated,
        // let go, or gone.
        private static IEnumerator Follow(Citizen c)
        {
            // 18 samples: the first after 1 s and the rest 5 s apart, the last at 86 s.
            for (int s = 0; s < 18; s++)
            {
                yield return new UnityEngine.WaitForSeconds(s == 0 ? 1f : 5f);
                if (c == null) { yield break; }
                UnityEngine.Vector3 at = c.transform.position;
                var body = c.GetComponent<UnityEngine.Rigidbody>();
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : float.NaN;
                // "Under" means more than 1 m below the ground height. Without a zone system the
                // height is NaN, and this is false.
                bool under = !float.IsNaN(ground) && at.y < ground - 1f;
                Log.Event($"vc_pose: {c.CitizenName} after the seat went: at {at}, ground {ground:0.00}, {(under ? "under the ground" : "on the ground")}, "
                    + $"{(c.Body.IsAttached() ? "still held as seated" : "let go")}, gravity {(body != null && body.useGravity ? "on" : "off")}, status {c.Status}");
            }
        }

        // A settler lying in a bed, the bed taken away under them with their own brain left running, and
        // then followed for up to a minute to see whether they lie in a bed again.
        private static void PullBed(Player p, string name)
        {
            // Unlike the other verbs, only settlers held lying in a bed are considered, the
            // nearest of them to the player. An empty name means any settler, and the last name
            // isn't used here.
            Citizen c = Citizen.All
                .Where(x => x != null && (name.Length == 0 || x.CitizenName == name))
                .Where(x => { SettlerPose s = x.GetComponent<SettlerPose>(); return s is not null && s.Current == SettlerPose.Kind.Bed && s.Held; })
                .OrderBy(x => UnityEngine.Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            SettlerPose pose = c != null ? c.GetComponent<SettlerPose>() : null;
            UnityEngine.Transform point = pose != null ? pose.Point : null;
            Bed bed = point != null ? point.GetComponentInParent<Bed>() : null;
            WearNTear wnt = bed != null ? bed.GetComponentInParent<WearNTear>() : null;
            // Nothing is removed when no such settler is found or their bed has no WearNTear.
            if (c == null || wnt == null)
            {
                Construction.BuildCommand.Print("vc_pose: nobody lies in a bed near");
                Log.Event("vc_pose: pullbed found nobody lying in a bed");
                return;
            }
            s_lastName = c.CitizenName;
            ZNetView view = wnt.GetComponent<ZNetView>();
            // The bed's network id is read before the bed is removed, while its view is still
            // valid. FollowBed uses it to tell the old bed from a new one.
            ZDOID gone = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
            if (view != null && view.IsValid() && !view.IsOwner()) { view.ClaimOwnership(); }
            // Home is read before the removal, so the log shows what it was beforehand; FollowBed
            // logs it again later.
            string home = c.Record.Home;
            // Unlike pullseat, the brain isn't paused here, so the settler's own logic decides
            // what happens next.
            wnt.Remove(false);
            Log.Event($"vc_pose: {c.CitizenName}'s bed taken away (their home was {home})");
            Plugin.Instance.StartCoroutine(FollowBed(c, gone));
        }

        // A bonfire put up on a settler, followed for a minute and a half: where the settler stands
        // against the ground, and whether the bonfire still stands, with its support and health.
        private static IEnumerator FollowFire(Citizen c, GameObject fire)
        {
            // Same timing as Follow: 18 samples, from 1 s to 86 s.
            for (int s = 0; s < 18; s++)
            {
                yield return new UnityEngine.WaitForSeconds(s == 0 ? 1f : 5f);
                if (c == null) { yield break; }
                UnityEngine.Vector3 at = c.transform.position;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : float.NaN;
                ZNetView view = fire != null ? fire.GetComponent<ZNetView>() : null;
                // Support and health are read from the bonfire's network data, with −1 when they
                // aren't set and "-" when the view is missing or invalid.
                string support = view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_support, -1f).ToString("0") : "-";
                string health = view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, -1f).ToString("0") : "-";
                Log.Event($"vc_pose: {c.CitizenName} by the bonfire: at {at}, ground {ground:0.00}, {(at.y < ground - 1f ? "under the ground" : "on the ground")}; "
                    + $"the bonfire {(fire != null ? "stands (support " + support + ", health " + health + ")" : "is gone")}");
            }
        }

        // Whether the settler still lies, held, in a bed other than the one taken away.
        private static bool Asleep(ref Awake a)
        {
            // Lying again in the bed that was taken away doesn't count; the target must differ
            // from its id.
            return a.c != null && a.pose != null && a.pose.Current == SettlerPose.Kind.Bed && a.pose.Held && a.pose.Target != a.gone;
        }

        /// <summary>
        /// Checks once a second, for up to 60 s, whether the settler lies in another bed. woke
        /// counts the seconds waited, so it reads 0 when they already lie in one.
        /// </summary>
        private static IEnumerator FollowBed(Citizen c, ZDOID gone)
        {
            var awake = new Awake { c = c, gone = gone };
            awake.pose = c.GetComponent<SettlerPose>();
            var pose = awake.pose;
            VikingColonies.AI.CitizenAI ai = c.GetComponent<VikingColonies.AI.CitizenAI>();
            int woke = 0;
            while (woke < 60 && !Asleep(ref awake))
            {
                yield return new UnityEngine.WaitForSeconds(1f);
                woke++;
            }
            if (c == null) { yield break; }
            // Still not asleep after 60 s: the pose, the brain's lying flag, home and status are
            // logged to show why.
            if (!Asleep(ref awake))
            {
                Log.Event($"vc_pose: {c.CitizenName} lies in no bed 60 s after theirs went: pose {pose.Current}, held {pose.Held}, "
                    + $"lying {ai != null && ai.LyingForTest}, home {c.Record.Home}, status {c.Status}, at {c.transform.position}");
                yield break;
            }
            Log.Event($"vc_pose: {c.CitizenName} lies in a bed again {woke} s after theirs went (home {c.Record.Home})");
            // A second look, 10 s on, to see whether they stayed in the new bed.
            yield return new UnityEngine.WaitForSeconds(10f);
            if (c == null) { yield break; }
            Log.Event($"vc_pose: {c.CitizenName} 10 s later: " + (Asleep(ref awake)
                ? "still lies in a bed"
                : $"up again (pose {pose.Current}, held {pose.Held}, status {c.Status})"));
        }

        /// <summary>
        /// Holds the settler, their pose and the removed bed's id for Asleep, passed by ref so each
        /// check reads the same copy.
        /// </summary>
        private struct Awake
        {
            public Citizen c;
            public SettlerPose pose;
            public ZDOID gone;
        }

        /// <summary>
        /// Logs the pose, the distance from the hold point, gravity and attachment 1 s after the
        /// command, and again 10 s after it in total.
        /// </summary>
        private static IEnumerator Report(Citizen c, SettlerPose pose, string match)
        {
            yield return new UnityEngine.WaitForSeconds(1f);
            if (c == null) { yield break; }
            UnityEngine.Transform point = pose.Point;
            // "not held" when there is no hold point.
            string held = point != null ? $"{UnityEngine.Vector3.Distance(c.transform.position, point.position):0.00} m from his point" : "not held";
            var body = c.GetComponent<UnityEngine.Rigidbody>();
            Log.Event($"vc_pose: {c.CitizenName} pose {pose.Current}, {held}, at {c.transform.position}, gravity {body != null && body.useGravity}, "
                + $"attached {c.Body.IsAttached()} | {pose.DescribeAnimator(match)}");
            yield return new UnityEngine.WaitForSeconds(9f);
            if (c == null) { yield break; }
            // The point is read again, since it may have changed or been let go during the wait.
            point = pose.Point;
            Log.Event($"vc_pose: {c.CitizenName} 10 s later: pose {pose.Current}, "
                + $"{(point != null ? $"{UnityEngine.Vector3.Distance(c.transform.position, point.position):0.00} m from his point" : "not held")}, at {c.transform.position}");
        }
    }
}
