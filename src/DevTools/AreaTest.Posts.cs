/*
 * Runs, as a coroutine, one scripted pass over a colony's work areas. It places two huts beside
 * the hall and waits for the forager to appear, then places posts and corners and reads back their
 * pairing, sizes, looks, outlines, window texts, distance and capacity limits, and what follows
 * take-downs. Each step yields timed waits so the game can settle before AreaTest.Check records a
 * label, a readable description and a pass condition. Huts go into the caller's made list, while
 * each step takes down its own posts before the next begins. Only setup failures end the run
 * early; later steps carry on past failed checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;
using VikingColonies.Visuals;
using Object = UnityEngine.Object;

namespace VikingColonies.DevTools
{
    internal static partial class AreaTest
    {
        // A test for a colony's work areas: posts and corners, their looks,
        // outlines and windows, gives to huts, and take-downs.
        private static IEnumerator Posts(Player player, ColonyBuilding hall,
            Vector3 f, Vector3 r, Quaternion facing, List<GameObject> made)
        {
            // The player's id is the owner of every hut and post placed here, so gives and taps
            // made later count as the owner's; Stranger is the other owner, used only to test
            // refusals.
            long cheaterId = player.GetPlayerID();
            // Every spot below is this position plus multiples of f and r; for example, the
            // forager's hut sits at 16 back along f and 9 toward -r.
            Vector3 centre = hall.transform.position;
            // A post counts as joined only once its ColonyId equals this id.
            string colonyId = hall.ColonyId;

            // 1. The two huts, beside the centre; each is recorded at once,
            //    so a failure part-way through still clears them away.
            ColonyBuilding forager = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                AreaTest.OnGround(centre - f * 16f - r * 9f), facing, cheaterId, 0f, false);
            // The lumberjack's hut sits 23 multiples of r from the forager's (-9 against +14), on
            // the other side of the centre.
            ColonyBuilding lumber = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName,
                AreaTest.OnGround(centre - f * 16f + r * 14f), facing, cheaterId, 0f, false);
            if (forager != null) made.Add(forager.gameObject);
            if (lumber != null) made.Add(lumber.gameObject);
            // Finish is yielded as a nested coroutine, so the test resumes only after it ends; it
            // is handed null when a placement failed.
            yield return AreaTest.Finish(forager);
            yield return AreaTest.Finish(lumber);

            Citizen worker = null;
            // Polls every half second for up to 40 s (80 polls) until WorkerOf returns the
            // forager's citizen; the loop stops early once one is found, so worker stays null only
            // on timeout.
            for (float t = 0f; worker == null && t < 40f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                worker = AreaTest.WorkerOf(forager);
            }

            // Every later step needs both huts and the forager's name, so a missing one fails
            // check 1 once and ends the run.
            if (forager == null || lumber == null || worker == null)
            {
                AreaTest.Check("1", "A built Forager's Hut with its forager and a built Lumberjack's Hut " +
                    "(forager " + (worker?.CitizenName ?? "none") + ")", false);
                yield break;
            }

            // 1. A first post joins the colony and waits for its corner.
            AreaPost first = AreaTools.Place(centre + r * 20f + f * 4f, facing, cheaterId, out string why);
            // Waits up to 10 s, in 20 half-second steps, for the post's ColonyId to match; when
            // Place returned null the loop is skipped and the check below fails.
            for (float t = 0f; first != null && first.ColonyId != colonyId && t < 10f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            // Passes only for a first post in this colony with no shape yet and a board equal to
            // the place-corner key's text.
            AreaTest.Check("1", "A first post placed in the colony joins it within 10 s and waits (" +
                AreaTest.Says(first) + ")", first != null && first.IsFirst && first.ColonyId == colonyId
                    && !first.HasShape && first.Board() == AreaTest.L("$vc_area_place_corner"));
            // Every step below reads first, so a null first post ends the run right after its
            // failed check.
            if (first == null) yield break;

            // 1g. Its corner 24 × 16 m away pairs; the first post's look
            //     runs the pair, the corner's follows.
            AreaPost cornerOf = AreaTools.Place(AreaTools.CornerSpot(first, 24f, 16f), facing,
                cheaterId, out why);
            // One second lets the corner pair with the waiting first post before Width, Length and
            // the ids are read; each side may be off by under 0.3 m.
            yield return new WaitForSeconds(1f);
            // The corner must take the first post's yaw; DeltaAngle gives the shortest signed
            // difference, so 359.95 against 0.0 counts as 0.05 degrees apart and passes the 0.1
            // limit.
            AreaTest.Check("1", string.Format("A corner 24 x 16 m away pairs: the first post's offset " +
                "{0:0.0} x {1:0.0}, its corner '{2}'; ", first.Width, first.Length, first.CornerId) +
                string.Format("the corner's first post '{0}', turned {1:0.0} (the first's {2:0.0})",
                    cornerOf?.HeadId, cornerOf?.Yaw, first.Yaw),
                cornerOf != null && first.Paired && first.CornerId == cornerOf.Id
                    && cornerOf.HeadId == first.Id
                    && Mathf.Abs(first.Width - 24f) < 0.3f && Mathf.Abs(first.Length - 16f) < 0.3f
                    && Mathf.Abs(Mathf.DeltaAngle(cornerOf.Yaw, first.Yaw)) < 0.1f);
            // A further 1.5 s passes before LookShown is read, and it is compared against the
            // exact strings 'first post' and 'far corner'.
            yield return new WaitForSeconds(1.5f);

            AreaTest.Check("1g", "The first post shows the first post's look (" + first.LookShown +
                ": the red cloth in a cairn), its far corner the far corner's (" + cornerOf?.LookShown +
                ": the white cloth)",
                first.LookShown == "first post" && cornerOf != null && cornerOf.LookShown == "far corner");

            // Its cloth hangs flush under its arm. The hammer's ghost turns to
            // a far corner with every collider on the ghost layer (Check 1g).
            bool firstSettled = false;
            // ClothHangs returns a description and reports through its out flag whether the cloth
            // has settled; a missing corner gives 'no corner' and leaves cornerSettled false,
            // failing the check.
            string firstClothView = first.ClothHangs(out firstSettled);
            bool cornerSettled = false;
            string cornerClothView = cornerOf != null ? cornerOf.ClothHangs(out cornerSettled) : "no corner";
            AreaTest.Check("1g", "Each cloth hangs flush under its arm: the first post's " + firstClothView +
                "; the far corner's " + cornerClothView, firstSettled && cornerSettled);
            {
                int ghostLayer = LayerMask.NameToLayer("ghost");
                // The flag is raised only around Instantiate so the prefab copy is made without
                // initialising its ZNetView, as a build ghost is; it is lowered at once so later
                // spawns are unaffected.
                ZNetView.m_forceDisableInit = true;
                GameObject ghost = Object.Instantiate(ZNetScene.instance.GetPrefab("vc_area_post"),
                    player.transform.position + Vector3.up * 30f, Quaternion.identity);
                ZNetView.m_forceDisableInit = false;
                // Every child is moved to the ghost layer before Show builds the far corner's
                // look, so the count below catches any collider that Show adds on another layer.
                foreach (Transform child in ghost.GetComponentsInChildren<Transform>()) child.gameObject.layer = ghostLayer;
                AreaPostLook.Show(ghost.transform, false);
                // An empty collider list also fails, so a look with no colliders cannot pass.
                List<Collider> shown = ghost.GetComponentsInChildren<Collider>().ToList();
                int offGhost = shown.Count(c => c.gameObject.layer != ghostLayer);
                AreaTest.Check("1g", string.Format("The hammer's ghost turned to a far corner: {0} colliders shown, " +
                    "{1} off the ghost layer", shown.Count, offGhost), shown.Count > 0 && offGhost == 0);
                // Unity defers Destroy to the end of the frame, and nothing reads the ghost
                // afterwards.
                UnityEngine.Object.Destroy(ghost);
            }

            // ... and the marker stake is seen: looked at from two metres, each
            // post's stake and its flush cloth answer the post.
            foreach (AreaPost post in new[] { first, cornerOf })
            {
                // A corner that failed to place is skipped here rather than failing this check.
                if (post == null) continue;
                Transform t = post.transform;
                string hits = "";
                // Two targets per post: 0.6 m up the stake, and 0.3 m along its right at 1.1 m up,
                // where the cloth hangs.
                foreach (Vector3 target in new[] { t.position + Vector3.up * 0.6f,
                    t.position + t.right * 0.3f + Vector3.up * 1.1f })
                {
                    // Each ray starts 2 m back along the post's forward and runs 3 m toward its
                    // target, so it reaches 1 m past it, hitting the piece layer only.
                    Vector3 from = target - t.forward * 2f;
                    bool hit = Physics.Raycast(from, target - from, out RaycastHit h, 3f, LayerMask.GetMask("piece"));
                    // GetComponentInParent lets a hit on any child collider count as the post
                    // itself.
                    AreaPost seen = hit ? h.collider.GetComponentInParent<AreaPost>() : null;
                    hits += (hits.Length > 0 ? ", " : "") + (seen == post ? "the post (" + h.collider.name + ")" :
                        hit ? "something else (" + h.collider.name + ")" : "nothing");
                }
                // A pass needs both rays to hit this same post; a miss writes 'nothing' and any
                // other object writes 'something else', and either word fails the check.
                AreaTest.Check("1g", "Looked at from 2 m, the " + (post == first ? "first post" : "far corner") +
                    "'s stake and cloth are found: " + hits, !hits.Contains("nothing") && !hits.Contains("something else"));
            }

            // 1. Short ends parted are two areas: 52 m from the first post, a
            //    post becomes a first post of its own.
            AreaPost parted = AreaTools.Place(centre - r * 26f, facing, cheaterId, out why);
            // The second post goes 52 multiples of r from the fresh one; the check expects it to
            // start its own area, with the fresh one left unpaired.
            AreaPost partedFirst = parted != null ? AreaTools.Place(parted.transform.position + r * 52f,
                facing, cheaterId, out string why2) : null;
            yield return new WaitForSeconds(1f);
            AreaTest.Check("1", "A post 52 m from a fresh first post becomes a first post itself (" +
                AreaTest.Says(partedFirst) + "; the fresh one " + AreaTest.Says(parted) + ")",
                partedFirst != null && partedFirst.IsFirst && parted != null && !parted.Paired);
            // Both are taken down, with a second's wait, so later steps start without them.
            AreaTools.TakeDown(partedFirst);
            AreaTools.TakeDown(parted);
            yield return new WaitForSeconds(1f);

            // 1. A corner outside the camp's build range is placed, and its
            //    first post pairs with it.
            AreaPost nearFirst = AreaTools.Place(centre - f * 30f - r * 30f, facing, cheaterId, out why);
            // Negative offsets put this corner 8 back on one side and 40 back on the other from a
            // first post that already stands 30 back and 30 to the side, carrying it past the
            // camp's edge.
            AreaPost far = nearFirst != null ? AreaTools.Place(AreaTools.CornerSpot(nearFirst, -8f, -40f),
                facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(1f);
            // DistanceXZ ignores height, so ground level does not change the comparison with
            // ColonyRadius; the value is 0 when far is null, which fails the check anyway.
            float farDistance = far != null ? Utils.DistanceXZ(far.transform.position, centre) : 0f;
            AreaTest.Check("1", string.Format("A far corner {0:0} m from the camp, outside its build range, is " +
                "placed and pairs ({1})", farDistance, AreaTest.Says(far)),
                far != null && farDistance > ColonyConfig.ColonyRadius.Value && !far.IsFirst
                    && nearFirst.Paired && nearFirst.CornerId == far.Id);
            AreaTools.TakeDown(far);
            AreaTools.TakeDown(nearFirst);
            yield return new WaitForSeconds(1f);

            // 1. Not another's corner: a waiting first post refuses a
            //    stranger's second tap.
            AreaPost strangerFirst = AreaTools.Place(centre - r * 20f - f * 6f, facing, cheaterId, out why);
            // The corner is placed 10 x 10 m off the waiting first post but with Stranger as
            // owner; a null result is the pass, and the first post must stay unpaired.
            AreaPost refused = strangerFirst != null ? AreaTools.Place(AreaTools.CornerSpot(strangerFirst, 10f, 10f),
                facing, Stranger, out string why3) : null;
            AreaTest.Check("1", "A stranger's corner beside a waiting first post is refused (" +
                (refused == null ? "refused" : AreaTest.Says(refused)) + ")",
                strangerFirst != null && refused == null && !strangerFirst.Paired);
            // A stranger's post that was placed anyway is taken down as well, so it cannot carry
            // into later steps.
            if (refused != null) AreaTools.TakeDown(refused);
            AreaTools.TakeDown(strangerFirst);
            yield return new WaitForSeconds(1f);

            // 1. Not another's tool: a stranger's give is refused; the owner's
            //    give to the Forager's Hut is taken.
            first.GiveAsForTest(Stranger, forager.Id);
            yield return new WaitForSeconds(0.5f);
            AreaTest.Check("1", "A stranger's give is refused (the area's hut '" + first.HutId + "')",
                first.HutId.Length == 0 && first.Use == AreaUse.None);

            // The owner's give goes through RequestGive, with 1.5 s for the hut to take it; the
            // expected board text is the garden key formatted with the worker's name, and both
            // posts must show it.
            first.RequestGive(forager.Id);
            yield return new WaitForSeconds(1.5f);
            string plotWords = SafeText.Format(AreaTest.L("$vc_area_board_garden"), worker.CitizenName);
            WorkerModule fHut = forager.GetComponent<WorkerModule>();
            AreaTest.Check("1", string.Format("Given to the Forager's Hut: the first post's hut '{0}' and " +
                "use {1}, the hut lists it ", first.HutId, first.Use) +
                "(" + string.Join(",", fHut.GivenAreas) + "); the boards read '" + first.Board() +
                "' and '" + cornerOf?.Board() + "'",
                first.HutId == forager.Id && first.Use == AreaUse.Garden && fHut.GivenAreas.Contains(first.Id)
                    && first.Board() == plotWords && cornerOf != null && cornerOf.Board() == plotWords);

            // Pointing the outline at the corner for 2 s makes FieldOutline draw the area as if
            // the player looked at it; the 0.4 s wait lets it draw before LastAreaCorners and
            // LastAreaMarks are read.
            FieldOutline.LookForTest = cornerOf;
            FieldOutline.LookForTestUntil = Time.time + 2f;
            yield return new WaitForSeconds(0.4f);

            // 1b. Looked at from the far corner, the outline is the same plot
            //     — its two posts and two corners, with more than 20 marks and
            //     at most 120.
            Vector3[] loop = FieldOutline.LastAreaCorners;
            // The four corners are matched against the two posts and the two remaining rectangle
            // points CornerSpot gives for 24 x 0 and 0 x 16; the mark count must lie above 20 and
            // at most 120.
            AreaTest.Check("1b", "Looked at, its outline's corners " + string.Join(" ", loop.Select(
                    c => string.Format("({0:0.0}, {1:0.0})", c.x, c.z))) + " are the area's, " +
                string.Format("two at its posts; {0} marks", FieldOutline.LastAreaMarks),
                loop.Length == 4
                    && AreaTest.Near(loop, first.transform.position) && cornerOf != null
                    && AreaTest.Near(loop, cornerOf.transform.position)
                    && AreaTest.Near(loop, AreaTools.CornerSpot(first, 24f, 0f))
                    && AreaTest.Near(loop, AreaTools.CornerSpot(first, 0f, 16f))
                    && FieldOutline.LastAreaMarks > 20 && FieldOutline.LastAreaMarks <= 120);

            // The player is taken to a spot three metres off the hut's door,
            // facing it.
            Door dev = DevHelpers.DoorOf(forager.GetComponent<ConstructionModule>());
            // The stand-off runs from the hut's centre to its door, flattened; with no door, or a
            // door under 0.1 m from the centre (sqrMagnitude 0.01), Vector3.back is used. A door 2
            // m in front gives a spot 3 m out from the door, raised 1 m.
            Vector3 hutTarget = dev != null ? dev.transform.position : forager.transform.position;
            Vector3 awayFromHut = dev != null ? dev.transform.position - forager.transform.position : Vector3.back;
            awayFromHut.y = 0f;
            Vector3 walkFrom = AreaTest.OnGround(hutTarget + (awayFromHut.sqrMagnitude > 0.01f
                ? awayFromHut.normalized : Vector3.back) * 3f) + Vector3.up;
            int walkTries = 0;
            // TeleportTo is retried every half second, at most 20 more times, while it returns
            // false; the next loop then waits up to 10 s for the teleport to finish, and half a
            // second more follows.
            while (!player.TeleportTo(walkFrom, Quaternion.LookRotation(hutTarget - walkFrom), false) && walkTries < 20)
            {
                yield return new WaitForSeconds(0.5f);
                walkTries++;
            }
            for (float t = 0f; player.IsTeleporting() && t < 10f; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);

            // The hut's own window: the same outline.
            Hut.Open(forager);
            // With the hut's window open, the outline must come from that hut, and LastAreaWhat
            // must name exactly that source.
            yield return new WaitForSeconds(0.4f);
            Vector3[] hutLoop = FieldOutline.LastAreaCorners;
            AreaTest.Check("1e", string.Format("Its hut's window open: its garden outlined ('{0}', {1} corners, ",
                        FieldOutline.LastAreaWhat, hutLoop.Length) +
                    string.Format("{0} marks)", FieldOutline.LastAreaMarks),
                FieldOutline.LastAreaWhat == "a hut's areas, its window open" && hutLoop.Length == 4 &&
                    AreaTest.Near(hutLoop, first.transform.position) && cornerOf != null &&
                    AreaTest.Near(hutLoop, cornerOf.transform.position));

            // 1f. Its Work areas tab reads its count, the tick not set, and
            //     one row for the area with its take back.
            Hut.ShowTabForTest("areas");
            // The tab's text is read as one string split on '|': the count part, the tick part,
            // then rows. The count part must equal the count key formatted with 1 and the capacity
            // for the hut's WorkLevel.
            yield return new WaitForSeconds(0.4f);
            string areasLine = Hut.AreasTabTextForTest();
            string takeBack = L("$vc_area_take_back");
            string[] parts = areasLine.Split('|').Select(x => x.Trim()).ToArray();
            // An empty string stands in when no 'row 1:' part exists, so a missing row fails the
            // Contains checks instead of throwing.
            string firstRow = parts.FirstOrDefault(x => x.StartsWith("row 1:")) ?? "";
            AreaTest.Check("1f", "Its hut's Work areas tab reads '" + areasLine + "'",
                parts.Length >= 3 && parts[0] == Words.Format("$vc_areas_count", 1,
                        AreaAssignment.Capacity(forager.WorkLevel)) &&
                    parts[1] == "Only in its areas not ticked" &&
                    firstRow.Contains(first.Board()) && firstRow.Contains("24 × 16 m") &&
                    firstRow.Contains(AreaTest.L("$vc_areas_this_hut")) && firstRow.EndsWith("[" + takeBack + "]"));
            // The hut's window is closed before WindowWords opens the area's windows.
            Hut.Close();
            yield return new WaitForSeconds(0.2f);

            string fromFirst = null, fromCorner = null;
            // WindowWords is a nested coroutine that hands back its text through the callback, so
            // each local is set only once its yield ends; null means no text came back.
            yield return AreaTest.WindowWords(player, first, w => fromFirst = w);
            yield return AreaTest.WindowWords(player, cornerOf, w => fromCorner = w);
            // Only the given-to text before its first '{' placeholder is compared, since what
            // follows is filled in; the size text is the size key formatted with 24 and 16.
            string givenTo = AreaTest.L("$vc_area_given_to").Split('{')[0].Trim();
            string sized = SafeText.Format(AreaTest.L("$vc_area_size"), "24", "16");
            AreaTest.Check("1c", "The area's window from the first post reads '" + fromFirst + "'",
                fromFirst != null && fromFirst.Contains(worker.CitizenName) && fromFirst.Contains(givenTo) &&
                    fromFirst.Contains(sized) && fromFirst.Contains("[Give off]"));
            // The two windows must match character for character, so the area reads the same from
            // either post.
            AreaTest.Check("1c", "...and from its far corner the same ('" + fromCorner + "')",
                fromCorner != null && fromCorner == fromFirst);

            // The window's line and the hut's row say the same distance.
            string rowMetres = AreaTest.RowMetres(fromFirst, worker.CitizenName);
            // RowMetres and Metres pull the distance out of the window text; an empty result
            // fails, so a missing number cannot pass as equal.
            string lineMetres = AreaTest.Metres(fromFirst);
            AreaTest.Check("1c", "The given hut's row and the area's line say the same distance (" +
                rowMetres + " m, " + lineMetres + " m)", rowMetres.Length > 0 && rowMetres == lineMetres);

            // The hut's own line, and the tick toggles.
            string line = AreaTest.DevPlain(HutWindow.AreasLine(forager));
            // Only the hut-garden key's text before its first ':' must open the line, which must
            // also contain 24, the area's width.
            string mine = AreaTest.L("$vc_area_hut_garden").Split(':')[0];
            // Starting values are recorded first: the forager's tick must start off and the
            // lumberjack's on. The forager's tick is then set and cleared, half a second after
            // each, so it ends as it began.
            bool forElse = fHut.AreasOnly, lumberElse = lumber.GetComponent<WorkerModule>().AreasOnly;
            fHut.RequestSetAreasOnly(true);
            yield return new WaitForSeconds(0.5f);
            bool fTicked = fHut.AreasOnly;
            fHut.RequestSetAreasOnly(false);
            yield return new WaitForSeconds(0.5f);
            AreaTest.Check("1c", string.Format("The hut's line reads '{0}'; Only in its areas: the forager's {1}, " +
                    "the lumberjack's {2} to start, ", line, forElse, lumberElse) +
                string.Format("ticked {0}, unticked {1}", fTicked, fHut.AreasOnly),
                line.StartsWith(mine) && line.Contains("24") && !forElse && lumberElse && fTicked && !fHut.AreasOnly);
            // The hut's line must give the same distance as the area's window, read the same way.
            string lineMetresHut = AreaTest.Metres(line);
            AreaTest.Check("1c", "The hut and the area's window say the same distance (" + lineMetresHut +
                " m, " + lineMetres + " m)", lineMetresHut.Length > 0 && lineMetresHut == lineMetres);

            // 1. Too far is refused: an area past the hut's reach is shaped,
            //    but it gives no hut.
            AreaPost distantFirst = AreaTools.Place(centre + f * 35f + r * 30f, facing, cheaterId, out why);
            // An 8 x 12 m area far from the hut; it must still pair, so only the hut's distance
            // can refuse it.
            AreaPost distantCorner = distantFirst != null ? AreaTools.Place(
                AreaTools.CornerSpot(distantFirst, 8f, 12f), facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(1f);
            float distance = distantFirst != null ? Utils.DistanceXZ(distantFirst.transform.position,
                forager.transform.position) : 0f;
            // The limit is the hut's own area value, taken as 0 when WorkAreas.Of gives none, plus
            // AreaMaxDistance; the measured distance runs from the first post to the hut,
            // flattened.
            float distanceLimit = WorkAreas.Of(forager).GetValueOrDefault() + ColonyConfig.AreaMaxDistance.Value;
            // The give goes out only after the distance is taken; the check needs a paired area, a
            // distance over the limit and an empty HutId.
            if (distantFirst != null) distantFirst.RequestGive(forager.Id);
            yield return new WaitForSeconds(1f);
            AreaTest.Check("1", string.Format("A hut {0:0} m from the area's nearest edge (its limit {1:0} m at " +
                "level {2}) is refused (the area's hut '{3}')", distance, distanceLimit, forager.Level,
                distantFirst?.HutId), distantFirst != null && distantFirst.Paired && distance > distanceLimit &&
                    distantFirst.HutId.Length == 0);
            AreaTools.TakeDown(distantCorner);
            AreaTools.TakeDown(distantFirst);
            yield return new WaitForSeconds(1f);

            // 1b. A huge area's outline keeps to its marks: a 46 × 46 m area
            //     takes more than 100 and at most 120.
            AreaPost hugeFirst = AreaTools.Place(centre + f * 20f - r * 44f, facing, cheaterId, out why);
            // The -46 offset puts the corner on the other side along the second axis, so
            // CornerSpot takes signed sizes; the outline must take more than 100 marks, under the
            // same 120 ceiling as the 24 x 16 area.
            AreaPost hugeCorner = hugeFirst != null ? AreaTools.Place(
                AreaTools.CornerSpot(hugeFirst, 46f, -46f), facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(1f);
            FieldOutline.LookForTest = hugeFirst;
            FieldOutline.LookForTestUntil = Time.time + 2f;
            yield return new WaitForSeconds(0.4f);
            AreaTest.Check("1b", string.Format("A 46 x 46 m area's outline takes {0} marks (at most 120)",
                    FieldOutline.LastAreaMarks),
                hugeFirst != null && hugeFirst.Paired && FieldOutline.LastAreaMarks > 100
                    && FieldOutline.LastAreaMarks <= 120);
            // Clearing LookForTest ends the forced outline before the posts are taken down.
            FieldOutline.LookForTest = null;
            AreaTools.TakeDown(hugeCorner);
            AreaTools.TakeDown(hugeFirst);
            yield return new WaitForSeconds(1f);
            // Taking down the first corner leaves first waiting, still given to its hut, ready for
            // the new corner below.
            AreaTools.TakeDown(cornerOf);
            yield return new WaitForSeconds(0.5f);

            // 1d. A quick shape change: a new corner beside the same first post
            //     swings the pair. The area resizes, and the hut keeps it.
            cornerOf = AreaTools.Place(AreaTools.CornerSpot(first, 20f, 12f), facing, cheaterId, out why);
            yield return new WaitForSeconds(1.5f);
            AreaTest.Check("1d", string.Format("A quick resize: the area {0:0.0} x {1:0.0}, its corner '{2}' ({3}), " +
                "its hut '{4}'", first.Width, first.Length, first.CornerId, cornerOf?.Id, first.HutId),
                cornerOf != null && first.CornerId == cornerOf.Id
                    && Mathf.Abs(first.Width - 20f) < 0.3f && Mathf.Abs(first.Length - 12f) < 0.3f
                    && first.HutId == forager.Id && fHut.GivenAreas.Contains(first.Id));
            // Six more seconds pass so any late word of the removed corner has arrived; the corner
            // id must still be the new one.
            yield return new WaitForSeconds(6f);
            AreaTest.Check("1d", "...and still paired with the new corner after the old one's word (" +
                first.CornerId + ")", cornerOf != null && first.CornerId == cornerOf.Id);

            // 1d. The corner taken down, the area waits again — and its window
            //     says its corner is gone.
            AreaTools.TakeDown(cornerOf);
            // Info() must report Waiting while the hut, use Garden, width 20 and the hut's listing
            // all hold; a null Info prints 'no area' and fails.
            yield return new WaitForSeconds(2f);
            AreaInfo waitingInfo = first.Info();
            AreaTest.Check("1d", "The corner taken down: the area waits (" +
                (waitingInfo == null ? "no area" : waitingInfo.Waiting ? "waiting" : "not waiting") +
                "), its hut '" + first.HutId + "', " +
                string.Format("use {0}, {1:0.0} x {2:0.0}, listed {3}", first.Use, first.Width, first.Length,
                    fHut.GivenAreas.Contains(first.Id)),
                waitingInfo != null && waitingInfo.Waiting && first.HutId == forager.Id && first.Use == AreaUse.Garden
                    && Mathf.Abs(first.Width - 20f) < 0.3f && fHut.GivenAreas.Contains(first.Id));
            string waitingWords = null;
            // Only the first post's window is read, as no corner remains; it must carry the
            // corner-gone text and still offer [Give off].
            yield return AreaTest.WindowWords(player, first, w => waitingWords = w);
            AreaTest.Check("1c", "A waiting area's window says its far corner is gone ('" + waitingWords + "')",
                waitingWords != null && waitingWords.Contains(AreaTest.L("$vc_area_corner_gone")) &&
                    waitingWords.Contains("[Give off]"));

            // 1d. A corner not loaded here for 40 s: the pair and its hut hold.
            cornerOf = AreaTools.Place(AreaTools.CornerSpot(first, 24f, 16f), facing, cheaterId, out why);
            yield return new WaitForSeconds(1.5f);
            // HideForTest hides the new corner for 40 s, then ShowAllForTest brings back every
            // hidden post before the check; the pair and the hut must hold across the gap.
            AreaPost.HideForTest(cornerOf);
            yield return new WaitForSeconds(40f);
            AreaPost.ShowAllForTest();
            AreaTest.Check("1d", "Its corner not loaded here for 40 s: still paired ('" + first.CornerId +
                "'), its hut '" + first.HutId + "'",
                cornerOf != null && first.CornerId == cornerOf.Id && first.HutId == forager.Id);

            // 1d. The first post taken down: the hut drops it, and its corner
            //     becomes a first post, turned as the first post was.
            float yawBeforeFirst = first.Yaw;
            // Yaw and id are saved before TakeDown because the check below still needs them after
            // first is gone.
            string firstId = first.Id;
            AreaTools.TakeDown(first);
            // Polls up to 10 s for the corner to become a first post; it must have no hut and use
            // None, its yaw within 0.1 degree of the old first post's.
            for (float t = 0f; cornerOf != null && !cornerOf.IsFirst && t < 10f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            AreaTest.Check("1d", string.Format("The first post taken down: the hut drops it ({0}); the corner {1}, " +
                    "turned {2:0.0} (was {3:0.0})", string.Join(",", fHut.GivenAreas), AreaTest.Says(cornerOf),
                    cornerOf?.Yaw, yawBeforeFirst),
                !fHut.GivenAreas.Contains(firstId) && cornerOf != null && cornerOf.IsFirst && cornerOf.HutId.Length == 0 &&
                    cornerOf.Use == AreaUse.None && Mathf.Abs(Mathf.DeltaAngle(cornerOf.Yaw, yawBeforeFirst)) < 0.1f);

            // ...and, a first post now, it shows the first post's look.
            yield return new WaitForSeconds(1.5f);
            // The extra 1.5 s lets the corner's look catch up with its new role.
            AreaTest.Check("1g", "...and the corner, a first post now, shows the first post's look (" +
                cornerOf?.LookShown + ")", cornerOf != null && cornerOf.LookShown == "first post");
            AreaTools.TakeDown(cornerOf);
            yield return new WaitForSeconds(1f);

            // 1. Two corners at once: one pairs, the other waits (two work areas).
            AreaPost split = AreaTools.Place(centre + r * 20f + f * 4f, facing, cheaterId, out why);
            AreaPost splitA = split != null ? AreaTools.Place(AreaTools.CornerSpot(split, 10f, 10f),
                facing, cheaterId, out why) : null;
            AreaPost splitB = split != null ? AreaTools.Place(AreaTools.CornerSpot(split, 12f, 10f),
                facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(2f);
            bool aPairs = splitA != null && split.CornerId == splitA.Id;
            bool bPairs = splitB != null && split.CornerId == splitB.Id;
            AreaTest.Check("1d", "Two corners at once: one pairs (" + split?.CornerId + "), the other a first post (" +
                AreaTest.Says(aPairs ? splitB : splitA) + ")",
                aPairs != bPairs && (aPairs ? splitB : splitA) != null && (aPairs ? splitB : splitA).IsFirst);
            AreaTools.TakeDown(splitA);
            AreaTools.TakeDown(splitB);
            AreaTools.TakeDown(split);
            yield return new WaitForSeconds(1f);

            // The level-1 hut takes one area: a second give is refused, and
            //     stays its own; a give the hut cannot take stays as it was.
            AreaPost areaA = AreaTools.Place(centre - f * 4f - r * 30f, facing, cheaterId, out why);
            AreaPost areaACorner = areaA != null ? AreaTools.Place(AreaTools.CornerSpot(areaA, 8f, 8f),
                facing, cheaterId, out why) : null;
            AreaPost areaB = AreaTools.Place(centre - f * 4f - r * 18f, facing, cheaterId, out why);
            AreaPost areaBCorner = areaB != null ? AreaTools.Place(AreaTools.CornerSpot(areaB, 6f, 8f),
                facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(1f);
            areaA?.RequestGive(forager.Id);
            yield return new WaitForSeconds(1f);
            areaB?.RequestGive(forager.Id);
            yield return new WaitForSeconds(1f);
            AreaTest.Check("9", string.Format("A level-1 hut takes one area: the first given ('{0}'), the second " +
                    "refused ('{1}'); it lists {2}", areaA?.HutId, areaB?.HutId, fHut.GivenAreas.Count),
                areaA != null && areaB != null && areaA.HutId == forager.Id && areaB.HutId.Length == 0
                    && fHut.GivenAreas.Count == 1);

            // Two gives for the Lumberjack's Hut's last place at once: one is
            //     kept, the hut never lists both.
            WorkerModule lHut = lumber.GetComponent<WorkerModule>();
            // Both gives to the lumberjack's hut go out in the same frame to race for its last
            // place; kept counts the areas naming that hut, which must be exactly one, matching
            // the hut's list of one.
            AreaPost giveA = AreaTools.Place(centre - f * 8f + r * 30f, facing, cheaterId, out why);
            AreaPost giveACorner = giveA != null ? AreaTools.Place(AreaTools.CornerSpot(giveA, 6f, 6f),
                facing, cheaterId, out why) : null;
            AreaPost giveB = AreaTools.Place(centre - f * 24f + r * 30f, facing, cheaterId, out why);
            AreaPost giveBCorner = giveB != null ? AreaTools.Place(AreaTools.CornerSpot(giveB, 6f, 6f),
                facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(1f);
            giveA?.RequestGive(lumber.Id);
            giveB?.RequestGive(lumber.Id);
            yield return new WaitForSeconds(2f);
            int kept = (giveA != null && giveA.HutId == lumber.Id ? 1 : 0) +
                (giveB != null && giveB.HutId == lumber.Id ? 1 : 0);
            AreaTest.Check("9", string.Format("Two gives for the last place at once: {0} kept ('{1}', '{2}'), the hut " +
                    "lists {3}", kept, giveA?.HutId, giveB?.HutId, lHut.GivenAreas.Count),
                giveA != null && giveB != null && kept == 1 && lHut.GivenAreas.Count == 1);
            // Each corner is taken down before its own first post, in the listed order.
            foreach (AreaPost post in new[] { areaACorner, areaA, areaBCorner, areaB,
                giveACorner, giveA, giveBCorner, giveB })
            {
                AreaTools.TakeDown(post);
            }
            yield return new WaitForSeconds(1f);

            // 9. A hut given an area and then taken down lets it go: the area
            //    is free again and both boards read bare.
            ColonyBuilding refusedHut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                AreaTest.OnGround(centre - f * 32f - r * 9f), facing, cheaterId, 0f, false);
            if (refusedHut != null) made.Add(refusedHut.gameObject);
            yield return AreaTest.Finish(refusedHut);
            AreaPost refusedFirst = AreaTools.Place(centre - f * 44f - r * 9f, facing, cheaterId, out why);
            AreaPost refusedCorner = refusedFirst != null ? AreaTools.Place(AreaTools.CornerSpot(refusedFirst, 8f, 8f),
                facing, cheaterId, out why) : null;
            yield return new WaitForSeconds(1f);
            // The give is sent only when both exist; tooFar records whether it was taken, and the
            // final check needs it true.
            if (refusedHut != null) refusedFirst?.RequestGive(refusedHut.Id);
            yield return new WaitForSeconds(1f);
            bool tooFar = refusedHut != null && refusedFirst != null && refusedFirst.HutId == refusedHut.Id;
            // The hut is removed through ZNetScene; the loop then polls every second for up to 60
            // s until the area's HutId clears, waitedPlanted counting the seconds waited.
            if (refusedHut != null) ZNetScene.instance.Destroy(refusedHut.gameObject);
            float waitedPlanted = 0f;
            while (waitedPlanted < 60f && refusedFirst != null && refusedFirst.HutId.Length > 0)
            {
                yield return new WaitForSeconds(1f);
                waitedPlanted += 1f;
            }
            yield return new WaitForSeconds(1f);
            // Both boards must equal the none key's text, with the area's hut empty and use None.
            string bare = AreaTest.L("$vc_area_board_none");
            AreaTest.Check("9", string.Format("Its hut taken down (given first: {0}): after {1:0} s the area is {2}, " +
                    "use {3}, its corner's board '{4}'", tooFar, waitedPlanted, AreaTest.Says(refusedFirst),
                    refusedFirst?.Use, refusedCorner?.Board()),
                tooFar && refusedFirst != null && refusedFirst.HutId.Length == 0 &&
                    refusedFirst.Use == AreaUse.None && refusedFirst.Board() == bare &&
                    refusedCorner != null && refusedCorner.Board() == bare);
            // The last posts are taken down, with a second's wait before the coroutine ends.
            AreaTools.TakeDown(refusedCorner);
            AreaTools.TakeDown(refusedFirst);
            yield return new WaitForSeconds(1f);
        }
    }
}
