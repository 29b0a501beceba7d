/*
 * Runs a scripted in-game check of a Builder's Hut upgrade as a coroutine that is driven by a
 * cheat command. It founds a Town Hall, builds the hut and compares the hut's current plan with
 * its next-level plan to find which planned pieces are taken away, built or kept. It then places
 * the player's own pieces relative to those planned pieces, moves whatever the upgrade preview
 * names, orders the upgrade and waits for the builder. Results go through Check into the two
 * static counters. Everything it places is listed in one shared list so that the finally block can
 * remove it.
 */
using System;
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
    /// <summary>vc_expandtest: upgrading the Builder's Hut to level 2 with pieces of the player's own
    /// standing round it and on the pieces the new level replaces:
    /// - a room of their own beside the hut, which must stand as it was;
    /// - a lean-to roof and a beam on the replaced west gable;
    /// - a wall where the new level builds, which must make the upgrade wait, the window naming it;
    /// - a beam and a torch on the replaced porch pole;
    /// - one of the hut's own walls taken away with the hammer, which must be back after.
    /// Cheat: vc_expandtest.</summary>
    internal static class ExpandTest
    {
        /// <summary>One piece belonging to the room: its prefab, position, orientation.</summary>
        private sealed class RoomPiece
        {
            public string prefab;
            public Vector3 at;
            public Quaternion turn;

            public RoomPiece(string prefab, Vector3 at, Quaternion turn)
            {
                this.prefab = prefab;
                this.at = at;
                this.turn = turn;
            }
        }

        /// <summary>
        /// Tallies of passed and failed checks. Run resets them at its start, and its finally block
        /// reports them in the log and on screen.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        /// <summary>Founds a Town Hall, places and finishes a Builder's Hut, puts the player's pieces
        /// round it, moves those the upgrade window names out of the way, orders the upgrade and
        /// checks what stands after it. Cheat: vc_expandtest.</summary>
        public static IEnumerator Run(Player player)
        {
            // The counters are static, so they must be zeroed here or a second run would add to
            // the first run's totals.
            s_pass = s_fail = 0;
            Log.Event("vc_expandtest: starting");
            if (!player.InGodMode())
                player.SetGodMode(true);
            // Fixes the time of day at 0.4 for the test. The finally block turns the debug time
            // off again but does not restore an earlier setting.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            Quaternion flat = Quaternion.identity;
            long me = player.GetPlayerID();

            List<GameObject> made = new List<GameObject>();
            // Saves the walk-in setting so that the finally block can put it back whatever way the
            // coroutine ends.
            bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, 80f);

                // The hall stands 14 m toward -z from the player, and the hut is later placed 10 m
                // toward +z.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    origin + Vector3.back * 14f, flat, me);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every half second, for at most 20 s (40 polls), until the hall reports
                // Founded. A hall that is missing or unfounded ends the test with one failed
                // check.
                for (float w = 0f; townHall != null && !townHall.Founded && w < 20f; w += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (hall == null || townHall == null || !townHall.Founded)
                {
                    Check("A Town Hall is founded (hall " + (hall != null) + ")", false);
                    yield break;
                }
                hall.SetLevel(2);
                ConstructionModule hallBuilding = hall.GetComponent<ConstructionModule>();
                // When the hall has a construction module, this waits a flat 6 s (12 half-second
                // steps). Any order that is still not Done is then finished at once.
                for (float w = 0f; hallBuilding != null && w < 6f; w += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (hallBuilding != null && hallBuilding.Order != null
                    && hallBuilding.Order.State != BuildState.Done)
                    yield return OwnPieceTest.Finish(hallBuilding);

                Inventory hallChest = hall.GetComponent<Container>()?.GetInventory();

                // Enough of everything for a hut and its levels.
                foreach (KeyValuePair<string, int> i in new Dictionary<string, int> {
                            { "Hoe", 1 }, { "PickaxeAntler", 1 }, { "AxeFlint", 1 }, { "Stone", 100 } })
                    OwnPieceTest.Give(hallChest, i.Key, i.Value);

                Vector3 hutSpot = OwnPieceTest.OnGround(origin + Vector3.forward * 10f);
                ColonyBuilding hut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName,
                    hutSpot, flat, me);
                // Waits up to 15 s for the new hut to take on the hall's colony id.
                for (float w = 0f; hut != null && hut.ColonyId != hall.ColonyId && w < 15f;
                     w += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                ConstructionModule origBuilding = hut != null
                    ? hut.GetComponent<ConstructionModule>() : null;
                if (origBuilding == null)
                {
                    Check("A Builder's Hut is placed", false);
                    yield break;
                }
                // The hut is finished outright and given 2 s to settle before its plan is read.
                // The plan must be read first so that the offsets below match standing pieces.
                yield return OwnPieceTest.Finish(origBuilding);
                yield return new WaitForSeconds(2f);
                origBuilding.MendNow();

                Vector3 hutTile = hut.transform.position;
                IReadOnlyList<PlannedPiece> oldPlan = origBuilding.Plan;
                // The next-level plan is read without upgrading. A null plan means there is no
                // level 2 to test, and the run stops with one failure.
                IReadOnlyList<PlannedPiece> newPlan = origBuilding.NextLevelPlanForTest();
                if (newPlan == null)
                {
                    Check("The Builder's Hut has a level-2 design", false);
                    yield break;
                }

                // The diff's Build and Kept indices point into newPlan and its TakeAway indices
                // point into oldPlan, which is why each list is indexed as shown.
                DesignDiff diff = DesignDiff.Compare(oldPlan, newPlan);
                // The boxes of the pieces the new level builds.
                List<PieceBox> built = diff.Build.Select(i => newPlan[i]).Where(p => p.IsValid)
                    .Select(PiecePlacer.PlannedBox).ToList();
                // What the old level takes away, and what the new level builds.
                IEnumerable<PlannedPiece> gone = diff.TakeAway.Select(i => oldPlan[i]);
                IEnumerable<PlannedPiece> piled = diff.Build.Select(i => newPlan[i]);
                // Each lookup takes the planned piece of the given prefab that lies nearest a
                // point offset from the hut's tile. For example, the old gable is sought near
                // hutTile + (-2, 3, 0.4).
                PlannedPiece removedGable = OwnPieceTest.Nearest(gone, "wood_wall_roof_a", hutTile + new Vector3(-2f, 3f, 0.4f));
                PlannedPiece builtGable = OwnPieceTest.Nearest(piled, "wood_wall_roof_a", hutTile + new Vector3(-2f, 2.75f, 0.4f));
                PlannedPiece westPole = OwnPieceTest.Nearest(piled, "wood_pole_log", hutTile + new Vector3(-6f, 1f, -0.6f));
                PlannedPiece porchPole = OwnPieceTest.Nearest(gone, "wood_pole2", hutTile + new Vector3(-1.2f, 1f, 3.65f));
                PlannedPiece builtPole = OwnPieceTest.Nearest(piled, "wood_pole_log", hutTile + new Vector3(-1.2f, 1f, 3.65f));
                PlannedPiece keptWall = OwnPieceTest.Nearest(diff.Kept.Select(i => newPlan[i]),
                    "woodwall", hutTile + new Vector3(3f, 1f, -0.6f));
                // If any one of the six pieces is missing, the design does not have the shape the
                // test depends on. One combined failure then reports which pieces were found.
                if (removedGable == null || builtGable == null || westPole == null
                    || porchPole == null || builtPole == null || keptWall == null)
                {
                    Check("The level-2 design replaces the west gable and the porch pole, puts"
                        + " a log pole west, keeps the south wall (old gable "
                        + (removedGable != null) + ", new " + (builtGable != null)
                        + ", west pole " + (westPole != null) + ", porch poles "
                        + (porchPole != null) + "/" + (builtPole != null) + ", south wall "
                        + (keptWall != null) + ")", false);
                    yield break;
                }

                // The room of their own east of the hut, shifted east until none of it is in the
                // way of what the new level builds.
                List<RoomPiece> room = new List<RoomPiece>();
                float shiftedEast = 0f;
                bool roomFits = false;
                // Tries the shifts 0, 0.25, 0.5, 0.75 and 1 m east in turn. At each shift it tries
                // full walls before half walls, and for each it tries z offsets of 0.2, -0.3 and
                // -0.8. It stops at the first room where no piece's box hits a built box, meaning
                // InTheWayOf returns a negative result.
                while (shiftedEast <= 1f && !roomFits)
                {
                    foreach (string walls in new[] { "woodwall", "wood_wall_half" })
                    {
                        foreach (float acrossTheWall in new[] { 0.2f, -0.3f, -0.8f })
                        {
                            room = Room(hutTile + new Vector3(7.15f + shiftedEast, 0f, acrossTheWall), walls);
                            roomFits = room.All(r => StorehouseRules.InTheWayOf(Box(r.prefab, r.at, r.turn), built) < 0);
                            if (roomFits)
                                break;
                        }
                        if (roomFits)
                            break;
                    }
                    shiftedEast += 0.25f;
                }
                // The loop adds 0.25 after the successful try as well. For example, a fit at 0.5
                // leaves 0.75 here, and this step brings it back to 0.5. With no fit, the last
                // room tried is kept and roomFits fails the check below.
                if (roomFits)
                    shiftedEast -= 0.25f;
                // The pieces are placed in the same order as the room list. The later Zip relies
                // on that order to pair each piece with its planned spot.
                List<GameObject> roomPieces = room
                    .Select(r => OwnPieceTest.PlaceOwn(r.prefab, r.at, r.turn, made)).ToList();

                // The lean-to roof west of the old gable, its bottom just above the gable's.
                Vector3 gableAt = CoreVectors.U(removedGable.Position);
                Quaternion leanTurn = Quaternion.Euler(0f, -90f, 0f);
                // The lean-to sits 1.05 m toward -x of the gable. Its bottom lies 0.4 m above the
                // bottom of the old gable's planned box, plus the 0.01 that OnBox adds.
                Vector3 leanAt = OnBox("wood_roof", gableAt + new Vector3(-1.05f, 0f, 0f),
                    leanTurn, PiecePlacer.PlannedBox(removedGable).Min.Y + 0.4f);
                GameObject lean2 = OwnPieceTest.PlaceOwn("wood_roof", leanAt, leanTurn, made);

                // The beam on the gable's inside, touching both the old gable and the new one.
                Quaternion beamTurn = Quaternion.Euler(0f, 90f, 0f);
                Vector3 beamSpot = Vector3.zero;
                bool beamFits = false;
                // Tries beam heights below the gable's position in the order 0.45, 0.25, 0.65 and
                // 0.85 m. For each height, Beside slides the beam toward +x until it is clear of
                // both gables yet touches both.
                foreach (float above in new[] { 0.45f, 0.25f, 0.65f, 0.85f })
                {
                    beamSpot = Beside("wood_beam_1", gableAt + new Vector3(0f, -above, 0f), beamTurn,
                        PiecePlacer.PlannedBox(removedGable), PiecePlacer.PlannedBox(builtGable), 1f,
                        out beamFits);
                    if (beamFits)
                        break;
                }
                // The beam is still placed at Beside's fallback spot when nothing fits. The boxes
                // are logged so that the failed fit can be read later.
                if (!beamFits)
                    Log.Event("vc_expandtest: no spot for the beam on the gable's inside: the old gable's box "
                        + PiecePlacer.PlannedBox(removedGable) + ", the new "
                        + PiecePlacer.PlannedBox(builtGable) + ", the beam's "
                        + Box("wood_beam_1", beamSpot, beamTurn));
                GameObject gableBeam = OwnPieceTest.PlaceOwn("wood_beam_1", beamSpot, beamTurn, made);

                // A wall where the new level's west log pole goes.
                Vector3 wallHole = OwnPieceTest.OnGround(CoreVectors.U(westPole.Position)) + Vector3.up * 1f;
                GameObject wall = OwnPieceTest.PlaceOwn("woodwall", wallHole, Quaternion.identity, made);

                // A beam on the replaced porch pole, and a torch on that beam.
                Quaternion porchTurn = Quaternion.identity;
                PieceBox cornerBox = PiecePlacer.PlannedBox(porchPole);
                PieceBox middleBox = PiecePlacer.PlannedBox(builtPole);
                Vector3 pieceOnPole = OwnPieceTest.OnPole("wood_beam_1", porchPole,
                    cornerBox, middleBox, built, 1.8f, porchTurn, null, out bool fits);
                GameObject porchBeam = OwnPieceTest.PlaceOwn("wood_beam_1",
                    pieceOnPole, porchTurn, made);
                PieceBox beamBox = Box("wood_beam_1", pieceOnPole, porchTurn);
                Quaternion torchTurn = new Quaternion(0f, 0.7071068f, 0f, -0.7071068f);
                // The torch is 0.12 m past the beam box's +x face and 0.35 m below the beam's
                // centre, at the beam's z, with a fixed rotation.
                Vector3 torchAt = new Vector3(beamBox.Max.X + 0.12f, pieceOnPole.y - 0.35f,
                    pieceOnPole.z);
                GameObject porchTorch = OwnPieceTest.PlaceOwn("piece_walltorch", torchAt,
                    torchTurn, made);

                Log.Event("vc_expandtest: the spots: room " + room.FirstOrDefault()?.at + " (shifted "
                    + $"{shiftedEast:0.00} m east of the wall), lean-to roof {leanAt}, "
                    + $"gable beam {beamSpot} (fits {beamFits}), wall {wallHole}, porch beam "
                    + $"{pieceOnPole} (fits {fits}), torch {torchAt}");

                yield return new WaitForSeconds(3f);

                // This list holds the player's pieces that are still in play. The waiting loop
                // swaps each piece it moves for the piece placed in its stead.
                List<GameObject> own = new List<GameObject>(roomPieces)
                    { lean2, gableBeam, wall, porchBeam, porchTorch };
                // This check fails if any piece was refused or has vanished after 3 s, if no room
                // spot cleared the built boxes, or if the porch beam did not fit.
                Check($"The player's pieces stand where they were put (room {roomPieces.Count(g => g != null)} of {room.Count}, "
                    + $"{(shiftedEast > 0f ? $"{shiftedEast:0.00} m off the wall" : "against the wall")}; lean-to {lean2 != null}, gable beam {gableBeam != null}, "
                    + $"wall {wall != null}, porch beam {porchBeam != null}, torch {porchTorch != null})",
                    own.All(g => g != null) && roomFits && fits);

                // One of the hut's own walls taken away with the hammer.
                Piece keptPiece = PiecePlacer.FindStanding(keptWall);
                // The kept south wall is taken away the way a hammer removes a piece. Ownership is
                // claimed first when the view is valid and held elsewhere.
                WearNTear wear = keptPiece != null ? keptPiece.GetComponent<WearNTear>() : null;
                ZNetView view = keptPiece != null ? keptPiece.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && !view.IsOwner())
                    view.ClaimOwnership();
                if (wear != null)
                    wear.Remove(false);
                yield return new WaitForSeconds(2f);

                // Records whether the wall is gone and how many drops lie within 20 m, for the
                // later checks and messages.
                bool wallWent = PiecePlacer.FindStanding(keptWall) == null;
                int dropsBefore = DropsNear(hutTile, 20f);
                Log.Event("vc_expandtest: lying round the hut before the upgrade: " + DropsText(hutTile, 20f));

                // Move what the upgrade window names out of the way, one at a time.
                List<string> openTank = new List<string>();
                HashSet<GameObject> movedAway = new HashSet<GameObject>();
                SiteVerdict verdict = null;
                // Runs at most 8 rounds. Each round reads the upgrade preview and stops once the
                // preview is missing or its red reason is no longer an own piece.
                for (int round = 0; round < 8; round++)
                {
                    verdict = origBuilding.PreviewUpgrade()?.Site;
                    if (verdict == null || verdict.Red != RedReason.OwnPiece) break;
                    string line = DevHelpers.Plain(SiteText.OwnPieceLine(verdict));
                    List<GameObject> named = own
                        .Where(g => g != null && OwnPieceTest.NameOf(g) == verdict.OwnPiece).ToList();
                    // When the reason is InTheWay, it prefers the named piece whose box hits a
                    // built box, because the room may share the same prefab name. Otherwise it
                    // takes the first piece with the named name.
                    GameObject who = verdict.OwnPieceWhy == OwnPieceWhy.InTheWay
                        ? named.FirstOrDefault(g => StorehouseRules.InTheWayOf(
                              Box(Utils.GetPrefabName(g), g.transform.position, g.transform.rotation), built) >= 0)
                          ?? named.FirstOrDefault()
                        : named.FirstOrDefault();
                    openTank.Add($"{(who != null ? Utils.GetPrefabName(who) : verdict.OwnPiece)}"
                        + $" ({verdict.OwnPieceWhy}): '{line}'");
                    Log.Event("vc_expandtest: the window waits for " + openTank[openTank.Count - 1]);
                    // If no piece of the player's matches the name, nothing can be moved, so the
                    // loop ends after recording the entry.
                    if (who == null) break;
                    own.Remove(who);
                    movedAway.Add(who);
                    // The piece is rebuilt 12 m toward -z on the ground, unrotated. It goes into
                    // movedAway so that Fate can report it, and its replacement joins made for
                    // cleanup.
                    Vector3 aside = OwnPieceTest.OnGround(who.transform.position + Vector3.back * 12f);
                    string prefab = Utils.GetPrefabName(who);
                    OwnPieceTest.Remove(who);
                    own.Add(OwnPieceTest.PlaceOwn(prefab, OnBox(prefab, aside, Quaternion.identity, aside.y),
                        Quaternion.identity, made));
                    yield return new WaitForSeconds(2f);
                }

                string waitedFor = string.Join("; ", openTank);
                // Passes if any recorded entry starts with woodwall and gives InTheWay as its
                // reason.
                Check("(c) A wall where the new level builds makes the upgrade wait, the window naming it (waited for: "
                    + waitedFor + ")", openTank.Any(n => n.StartsWith("woodwall") && n.Contains("InTheWay")));
                // A room piece that was moved would have left own, so this passes only if every
                // room piece is still standing and was never swapped.
                Check("(a) The room of their own makes nothing wait (waited for: " + waitedFor + ")",
                    roomPieces.All(g => g != null && own.Contains(g)));
                // The verdict is the last preview read. If all 8 rounds were used, it comes from
                // before the last move.
                Check($"Once they're moved the upgrade can go (colour {verdict?.Colour}, red {verdict?.Red}, put-backs {verdict?.PutBacks}; the hut's "
                    + $"wall taken away {wallWent}, {dropsBefore} things dropped round it)",
                    verdict != null && verdict.Colour != SiteColour.Red);

                Citizen builder = null;
                // Polls once a second, for up to 60 s, for the hut's builder. The builder is used
                // only for the log lines.
                for (float w = 0f; w < 60f; w++)
                {
                    builder = OwnPieceTest.Builder(hut);
                    if (builder != null)
                        break;
                    yield return new WaitForSeconds(1f);
                }

                Inventory hutChest = hut.GetComponent<Container>()?.GetInventory();
                BuildOrderRecord before = origBuilding.Order;
                string orderBefore = before != null ? $"{before.State}, level {before.TargetLevel}" : "none";
                origBuilding.RequestUpgrade();
                BuildOrderRecord order = null;
                // Polls for up to 20 s until the order targets level 2 and is not Done.
                for (float w = 0f; w < 20f; w += 0.5f)
                {
                    order = origBuilding.Order;
                    if (order != null && order.TargetLevel == 2 && order.State != BuildState.Done)
                        break;
                    yield return new WaitForSeconds(0.5f);
                }
                bool ordered = order != null && order.TargetLevel == 2 && order.State != BuildState.Done;
                if (ordered)
                {
                    foreach (KeyValuePair<string, int> need in origBuilding.RemainingNeeds())
                    {
                        // Gives each remaining need plus 20% rounded up; for example, 7 becomes 7
                        // + ceil(1.4) = 9. Whatever Give reports as left over goes into the hall's
                        // chest.
                        int left = OwnPieceTest.Give(hutChest, need.Key,
                            need.Value + Mathf.CeilToInt(need.Value * 0.2f));
                        if (left > 0)
                            OwnPieceTest.Give(hallChest, need.Key, left);
                    }
                }
                List<PutBackRecord> putBacks = ordered ? order.PutBacks.ToList() : new List<PutBackRecord>();
                Log.Event($"vc_expandtest: ordered {ordered} (the order before: {orderBefore}), builder {builder?.CitizenName ?? "none"}, "
                    + "put-backs: " + string.Join(", ", putBacks.Select(p => $"{p.Prefab} at {CoreVectors.U(p.Position)}")));
                if (!ordered)
                {
                    Check("The upgrade is ordered", false);
                    yield break;
                }

                float took;
                // Polls every half second for up to 4000 s. It stops when the order is gone, or
                // when the order is Done and the hut is at level 2.
                for (took = 0f; took < 4000f; took += 0.5f)
                {
                    BuildOrderRecord now = origBuilding.Order;
                    if (now == null || now.State == BuildState.Done && hut.Level == 2)
                        break;
                    // Because took rises in steps of 0.5, this logs at exactly 0, 120, 240 and so
                    // on.
                    if (took % 120f < 0.25f)
                        Log.Event($"vc_expandtest: after {took:0} s: order {now.State}, {now.Done.Count} done, builder {builder?.CitizenName} '{builder?.Status}'");
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(3f);

                BuildOrderRecord done = origBuilding.Order;
                Check($"The builder upgrades it to level 2 (level {hut.Level}, order {done?.State}, after {took:0} s)",
                    hut.Level == 2 && done != null && done.State == BuildState.Done);
                List<Piece> back = new List<Piece>();
                if (done != null)
                {
                    // Every put-back piece that is found joins made, so the cleanup in the finally
                    // block removes it too.
                    foreach (PutBackRecord record in done.PutBacks)
                    {
                        Piece piece = PiecePlacer.FindPutBack(record);
                        if (piece == null)
                            continue;
                        back.Add(piece);
                        made.Add(piece.gameObject);
                    }
                }

                int roomLeft = roomPieces.Count(g => g != null);
                // Each room piece must still exist within 5 cm of its planned spot. Because this
                // compares the original objects, a rebuilt copy would not pass.
                bool roomStands = roomPieces.Zip(room,
                        (g, r) => g != null && Vector3.Distance(g.transform.position, r.at) < 0.05f)
                    .All(x => x);
                Check($"(a) The room of their own stands as it was, the very same pieces ({roomLeft} of {room.Count})",
                    roomStands);
                string leanFate = Fate(lean2, "wood_roof", leanAt, movedAway, back);
                string gableBeamFate = Fate(gableBeam, "wood_beam_1", beamSpot, movedAway, back);
                string porchBeamFate = Fate(porchBeam, "wood_beam_1", pieceOnPole, movedAway, back);
                string torchFate = Fate(porchTorch, "piece_walltorch", torchAt, movedAway, back);
                // The lean-to only has to avoid being gone, so moving it out of the way first
                // still passes. The beams and the torch must pass NotLost.
                bool leanThere = leanFate != "gone";
                Check("(b) The lean-to roof on the replaced gable: " + leanFate + "; the beam on its inside: "
                    + gableBeamFate, leanThere && NotLost(gableBeamFate));
                Check("(e) The porch's chain: the beam on the replaced pole " + porchBeamFate
                    + ", the torch on that beam " + torchFate, NotLost(porchBeamFate) && NotLost(torchFate));
                bool wallBack = PiecePlacer.FindStanding(keptWall) != null;
                // Passes only if the wall was really gone before the upgrade and is standing after
                // it.
                Check("(d) The hut's wall taken away with the hammer before the upgrade is back after it ("
                    + (wallWent ? "it was gone" : "it never went") + ", " + $"back {wallBack})",
                    wallWent && wallBack);
                int dropsAfter = DropsNear(hutTile, 20f);
                Log.Event("vc_expandtest: lying round the hut after the upgrade: " + DropsText(hutTile, 20f));
                string[] fates = { leanFate, gableBeamFate, porchBeamFate, torchFate };
                string putBackText = string.Join(", ",
                    back.Select(p => $"{Utils.GetPrefabName(p.gameObject)} by {p.GetCreator()}"));
                // Each put-back piece must be credited to the player's id and belong to no site,
                // as SiteOf reports with an empty result.
                Check($"None of the player's pieces fell, and those put back are theirs, not the hut's ({dropsBefore} things lying round the hut before, "
                    + $"{dropsAfter} after; put back as theirs: {putBackText})",
                    roomStands && fates.All(f => f != "gone")
                    && back.All(p => p.GetCreator() == me && PiecePlacer.SiteOf(p.gameObject).Length == 0));
            }
            finally
            {
                // Runs when the coroutine ends, including after every early yield break. It
                // restores the walk-in setting, removes all that was placed, wipes colonies within
                // 60 m of the start point and shows the tally.
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
                EnvMan.instance.m_debugTimeOfDay = false;
                foreach (GameObject g in made.Where(g => g != null))
                    OwnPieceTest.Remove(g);
                Log.Event("vc_expandtest: removed what it made: " + DevHelpers.WipeColonies(origin, 60f));
                Log.Event($"vc_expandtest: done — {s_pass} passed, {s_fail} failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    $"vc_expandtest: {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>A floor, three walls on it and a roof on the walls.</summary>
        private static List<RoomPiece> Room(Vector3 floorAt, string walls)
        {
            // Builds an open-sided hut whose west side, the side facing the hut, is left open. The
            // floor sits on the ground, and each wall is set 1 m from the floor's centre with its
            // bottom on the floor's top. The roof is centred on the floor with its bottom on the
            // north wall's top.
            Quaternion along = Quaternion.identity;
            Quaternion across = Quaternion.Euler(0f, 90f, 0f);
            Vector3 ground = OwnPieceTest.OnGround(floorAt);
            Vector3 floor = OnBox("wood_floor", ground, along, ground.y);
            float floorTop = Box("wood_floor", floor, along).Max.Y;
            Vector3 eastWall = OnBox(walls, floor + new Vector3(1f, 0f, 0f), across, floorTop);
            Vector3 northWall = OnBox(walls, floor + new Vector3(0f, 0f, 1f), along, floorTop);
            Vector3 southWall = OnBox(walls, floor + new Vector3(0f, 0f, -1f), along, floorTop);
            float wallTop = Box(walls, northWall, along).Max.Y;
            Vector3 roof = OnBox("wood_roof", floor, across, wallTop);
            return new List<RoomPiece>
            {
                new RoomPiece("wood_floor", floor, along),
                new RoomPiece(walls, eastWall, across),
                new RoomPiece(walls, northWall, along),
                new RoomPiece(walls, southWall, along),
                new RoomPiece("wood_roof", roof, across),
            };
        }

        private static PieceBox Box(string prefab, Vector3 at, Quaternion turn)
        {
            // Wraps a free spot in a PlannedPiece with id 0, so that the same box code used for
            // planned pieces measures the player's pieces.
            return PiecePlacer.PlannedBox(new PlannedPiece(0, prefab, CoreVectors.V(at), CoreVectors.Q(turn)));
        }

        /// <summary>The spot at <paramref name="at"/> where the piece's bottom lies just above <paramref name="bottomY"/>.</summary>
        private static Vector3 OnBox(string prefab, Vector3 at, Quaternion turn, float bottomY)
        {
            // Measures the piece's lowest point with its origin at height 0, then lifts the origin
            // so that the bottom lands 0.01 above bottomY. For example, a box bottom at -0.5 and a
            // bottomY of 10 give y = 10.51.
            float lowest = Box(prefab, new Vector3(at.x, 0f, at.z), turn).Min.Y;
            return new Vector3(at.x, bottomY - lowest + 0.01f, at.z);
        }

        /// <summary>Moves the piece sideways until it is in the way of neither box but touches both.</summary>
        private static Vector3 Beside(string prefab, Vector3 at, Quaternion turn, PieceBox oldBox,
            PieceBox newBox, float side, out bool fits)
        {
            // Tries offsets from 0.05 to just under 0.6 m in 1 cm steps, multiplied by side along
            // x. It returns the first spot that hits neither box yet touches both. When none
            // qualifies, it falls back to a 0.2 m shift with fits false.
            for (float shift = 0.05f; shift < 0.6f; shift += 0.01f)
            {
                Vector3 spot = new Vector3(at.x + side * shift, at.y, at.z);
                PieceBox box = Box(prefab, spot, turn);
                List<PieceBox> both = new List<PieceBox> { oldBox, newBox };
                if (StorehouseRules.InTheWayOf(box, both) < 0
                    && OwnPieceRules.Touches(box, oldBox)
                    && OwnPieceRules.Touches(box, newBox))
                {
                    fits = true;
                    return spot;
                }
            }
            fits = false;
            return new Vector3(at.x + side * 0.2f, at.y, at.z);
        }

        private static int DropsNear(Vector3 at, float radius)
        {
            // Counts every item drop in the scene within the radius, measured on the horizontal
            // plane only.
            return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d != null && Utils.DistanceXZ(d.transform.position, at) <= radius);
        }

        private static string DropsText(Vector3 at, float radius)
        {
            // Lists each drop's prefab, stack size and offset from the given point, or the word
            // nothing when no drop is near.
            List<ItemDrop> drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && Utils.DistanceXZ(d.transform.position, at) <= radius).ToList();
            if (drops.Count == 0)
                return "nothing";
            return string.Join(", ", drops.Select(d =>
            {
                Vector3 off = d.transform.position - at;
                return string.Format("{0} x{1} at ({2:0.0}, {3:0.0}, {4:0.0}) from the hut's chest",
                    Utils.GetPrefabName(d.gameObject), d.m_itemData.m_stack, off.x, off.y, off.z);
            }));
        }

        /// <summary>What became of one of the player's pieces over the upgrade.</summary>
        private static string Fate(GameObject g, string prefab, Vector3 at, HashSet<GameObject> movedAway,
            List<Piece> back)
        {
            // The order of these checks matters. A piece moved by the waiting loop is reported as
            // moved even if it was then destroyed. A destroyed piece counts as put back only if a
            // put-back of the same prefab lies within 0.1 m of its spot. A live piece stayed if it
            // is within 5 cm of its spot, and otherwise it moved.
            if (movedAway.Contains(g))
                return "moved out of the way first (the window named it)";
            if (g == null)
                return back.Any(p => Utils.GetPrefabName(p.gameObject) == prefab
                                     && Vector3.Distance(p.transform.position, at) < 0.1f)
                    ? "put back" : "gone";
            return Vector3.Distance(g.transform.position, at) < 0.05f ? "stayed" : "moved";
        }

        private static void Check(string what, bool ok)
        {
            // Each call adds to one counter and writes one PASS or FAIL line.
            if (ok)
                s_pass++;
            else
                s_fail++;
            Log.Event("vc_expandtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        internal static bool NotLost(string fate)
        {
            // Counts stayed, moved and put back as kept. A piece is lost if it is gone or was
            // moved out of the way for the window.
            return fate != "gone" && !fate.StartsWith("moved out of the way");
        }
    }
}
