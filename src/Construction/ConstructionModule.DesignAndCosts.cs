/*
 * Keeps a colony building's standing pieces in line with its blueprint, and answers questions
 * about its plan and level. MoveDesignPieces places the built-in design again at the hut and
 * compares it with the stored plan. It checks every piece that must move before it changes
 * anything, then replaces those pieces, rewrites the plan on the ZDO and drops any honey the moved
 * hives held. CheckForRepair looks for planned pieces that no longer stand near the hut and, when
 * the rules allow it, reopens the saved order. The remaining methods price levels from blueprints,
 * report missing or weak pieces, and record the level a house's rooms currently support. Changes
 * to pieces and to the ZDO are made only where this peer owns the net view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    public partial class ConstructionModule : MonoBehaviour
    {
        /// <summary>
        /// Moves the pieces of a finished building whose place in its built-in design changed, keeping any honey a moved beehive held.
        /// Returns how many pieces were moved; <paramref name="why"/> says why none were.
        /// </summary>
        internal int MoveDesignPieces(out string why)
        {
            // When HouseGuard reports true, the method stops at once with the house message.
            if (HouseGuard("movedesign"))
            {
                why = "a house hut has no design";
                return 0;
            }
            // Each group of checks first sets why, so whichever check returns leaves its matching
            // reason for the caller.
            why = "not this computer's";
            if (!IsValid || !_nview.IsOwner() || IsCamp || ZNetScene.instance == null || ZoneSystem.instance == null)
                return 0;
            why = "its area isn't loaded yet";
            // This is checked apart from ownership so the caller can tell an area that isn't
            // loaded from a building this peer doesn't own.
            if (!ZNetScene.instance.IsAreaReady(transform.position))
                return 0;

            BuildOrderRecord order = Order;
            IReadOnlyList<PlannedPiece> plan = Plan;
            why = "its building isn't finished";
            // Only a Done order that isn't a Remove and has a non-empty plan counts as a finished
            // building whose pieces can move.
            if (order == null || order.State != BuildState.Done || order.Kind == OrderKind.Remove || plan.Count == 0)
                return 0;
            // The flag is set once the building qualifies and before the design is read, so it
            // stays set even when nothing ends up moving.
            _designMovesLooked = true;

            BuildingType type = _building.Type;
            string source = null;
            // The design is placed at the hut's current position and rotation, so its coordinates
            // compare directly with the stored plan's; only a design whose source is "built-in" is
            // used.
            BlueprintFile file = type != null ? BlueprintLibrary.For(type, DesignLevel, out source) : null;
            why = "its design isn't the mod's own (" + (source ?? "none") + ")";
            if (file == null || source != "built-in"
                || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation), out List<PlannedPiece> design, out _))
                return 0;

            // Each entry in moves is an index that points at the same piece in both the plan and
            // the design.
            List<int> moves = DesignMoves.Find(plan, design);
            if (moves.Count == 0)
            {
                // With no moves, the diff only picks the message: "nothing to move" when the diff
                // lists no pieces to build or take away, or when the two lists match apart from
                // small heights.
                DesignDiff diff = DesignDiff.Compare(plan, design);
                bool nothingToMove = (diff.Build.Count == 0 && diff.TakeAway.Count == 0)
                    || (DesignMoves.Find(plan, design).Count == 0 && SameButHeights(plan, design));
                why = nothingToMove
                    ? "nothing to move"
                    : string.Format("its plan differs from its design in more than a piece's place ({0} and {1} pieces)", plan.Count, design.Count);
                return 0;
            }

            // The plan stored at the end is the design itself, with only the moved pieces changed
            // to their ground-fitted heights.
            List<PlannedPiece> moved = new List<PlannedPiece>(design);
            // This first pass only checks and returns 0 on the first piece that can't move, before
            // anything is destroyed, so pieces move all together or not at all.
            foreach (int index in moves)
            {
                PlannedPiece target = design[index];
                GameObject prefab = PiecePlacer.Prefab(target.Prefab);
                Vector3 position = CoreVectors.U(target.Position);
                float ground = ZoneSystem.instance.GetGroundHeight(position);
                Piece inTheWay = prefab != null
                    ? PiecePlacer.InTheWay(prefab, position, CoreVectors.U(target.Rotation), _building, MatchesPlan)
                    : null;
                List<SiteThing> things = new List<SiteThing>();
                // The survey runs for this one target piece alone and fills things with whatever
                // must be cleared from its spot.
                SiteFindings findings = prefab == null
                    ? null
                    : SiteSurvey.Look(new List<PlannedPiece> { target }, transform.position, transform.rotation, this, null, MatchesPlan,
                        GroundShaper.StonePerCubicMetre, things, new List<Piece>(), false, null, null);
                // Things of kind None or Leftover don't count, and an unbreakable red finding adds
                // one; two trees plus an unbreakable rock give 3.
                int blockers = things.Count(t => t.Kind != ClearKind.None && t.Kind != ClearKind.Leftover)
                    + (findings != null && findings.Red.Contains(RedReason.Unbreakable) ? 1 : 0);
                // old is whatever stands at this index's old place in the stored plan.
                Piece old = PiecePlacer.FindStanding(plan[index]);

                // The first check that fails sets the reason, in this order: a missing prefab, a
                // piece in the way, things to clear, ground too far off, and a player's piece at
                // the old place. An empty why means the piece may move. ground minus position.y is
                // how far the ground lies above the design height; ground at 31.2 with a design
                // height of 31.0 is reported as 0.20 m off.
                if (prefab == null)
                    why = "no " + target.Prefab + " in the game";
                else if (inTheWay != null)
                    why = Utils.GetPrefabName(inTheWay.gameObject) + " stands in its new place";
                else if (blockers > 0)
                    why = string.Format("{0} trees, rocks or plants stand in its new place", blockers);
                else if (!DesignMoves.FitsGround(ground - position.y))
                    why = string.Format("the ground at its new place is {0:0.00} m off", ground - position.y);
                else if (old != null && PiecePlacer.SiteOf(old.gameObject) != _building.Id)
                    why = "a piece of the player's stands in its old place";
                else
                    why = "";

                if (why.Length > 0)
                {
                    Log.Info(_building.TypeId + " " + _building.Id + ": its " + target.Prefab + " stays where it is: " + why);
                    return 0;
                }
                // Only the height is changed, using HeightAt on the design height and the ground.
                position.y = DesignMoves.HeightAt(position.y, ground);
                // The design's index, prefab and rotation are kept; only the position changes.
                moved[index] = new PlannedPiece(target.Index, target.Prefab, CoreVectors.V(position), target.Rotation);
            }

            // This is called with the new places of all moved pieces before any piece is placed
            // there.
            ClearSettlersFrom(moves.Select(i => moved[i]));

            // Every placed piece gets this owner and the building's id, so SiteOf later matches it
            // to this building.
            long owner = ColonyOwner();
            int count = 0;
            List<KeyValuePair<Vector3, int>> honey = new List<KeyValuePair<Vector3, int>>();
            ItemDrop honeyItem = null;
            foreach (int index in moves)
            {
                // A moved piece that no longer stands is not placed and not counted, but the
                // stored plan still gives it its new place.
                Piece standing = PiecePlacer.FindStanding(plan[index]);
                if (standing == null)
                    continue;
                Beehive hive = standing.GetComponent<Beehive>();
                ZNetView view = standing.GetComponent<ZNetView>();
                // The honey a hive holds is read from its ZDO level before the hive is destroyed;
                // without a valid view the count is 0.
                int stored = hive != null && view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
                if (stored > 0 && hive.m_honeyItem != null)
                {
                    honeyItem = hive.m_honeyItem;
                    honey.Add(new KeyValuePair<Vector3, int>(standing.transform.position, stored));
                }
                // Ownership of the piece's net object is taken before ZNetScene destroys it.
                if (view != null && view.IsValid() && !view.IsOwner())
                    view.ClaimOwnership();
                ZNetScene.instance.Destroy(standing.gameObject);
                PiecePlacer.Place(PiecePlacer.Prefab(moved[index].Prefab), CoreVectors.U(moved[index].Position), CoreVectors.U(moved[index].Rotation), _building.Id, owner);
                count++;
                Log.Event(string.Format("{0} {1}: moved its {2} to where its design now has it ({3} honey kept)",
                    _building.TypeId, _building.Id, moved[index].Prefab, stored));
            }

            // The plan is written once, after all pieces are moved, using the same packing that
            // CreateOrder uses.
            _nview.GetZDO().Set(PlanKey, PlanStore.Pack(PlanCodec.Encode(moved)));
            // The honey is dropped at each old hive position as one item per unit, stacked 0.3 m
            // up plus 0.2 m each; 3 honey lands at 0.3, 0.5 and 0.7 m. Every drop uses the honey
            // item of the last hive that held any.
            foreach (KeyValuePair<Vector3, int> spot in honey)
            {
                for (int n = 0; n < spot.Value; n++)
                    ItemDrop.OnCreateNew(Instantiate(honeyItem, spot.Key + Vector3.up * (0.3f + 0.2f * n), Quaternion.identity), false);
            }
            why = "";
            return count;
        }

        /// <summary>
        /// This is true when both lists have the same count and each pair is either the same piece
        /// or the same movable prefab within 0.05 m horizontally, so only their heights differ;
        /// pairs 0.03 m apart in x and z pass.
        /// </summary>
        private static bool SameButHeights(IReadOnlyList<PlannedPiece> plan, IReadOnlyList<PlannedPiece> design)
        {
            return plan.Count == design.Count && Enumerable.Range(0, plan.Count).All(i =>
                DesignDiff.Same(plan[i], design[i])
                || (DesignMoves.Movable.Contains(plan[i].Prefab) && plan[i].Prefab == design[i].Prefab
                    && Utils.DistanceXZ(CoreVectors.U(plan[i].Position), CoreVectors.U(design[i].Position)) <= 0.05f));
        }

        /// <summary>
        /// Looks for pieces of a finished building that are gone and, where rebuilding is allowed, reopens its order as a repair.
        /// Returns how many pieces are left to put back.
        /// </summary>
        internal int CheckForRepair()
        {
            // Skip stores the reason in RepairSkipForTest and returns 0.
            if (HouseGuard("checkrepair"))
                return Skip("a house");
            // The reason is cleared only after the house check. The returns that come after the
            // order is read leave it empty.
            RepairSkipForTest = "";
            if (!IsValid || !_nview.IsOwner() || string.IsNullOrEmpty(_building.ColonyId))
                return Skip("not valid, not the owner or no colony");

            BuildOrderRecord order = Order;
            IReadOnlyList<PlannedPiece> plan = Plan;
            // order.Total must equal the plan's count, so the order's piece indexes are plan
            // indexes.
            if (order == null || order.State != BuildState.Done || plan.Count == 0 || order.Total != plan.Count)
                return Skip(string.Format("the order isn't a finished one of its plan ({0} {1}, {2} of a plan of {3})",
                    order?.Kind, order?.State, order?.Total, plan.Count));
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(transform.position))
                return Skip("its area isn't loaded");

            List<Piece> near = new List<Piece>();
            // PlanRadius reaches every valid planned piece plus 1 m, so near holds all pieces the
            // plan could match.
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), near);
            // This runs before the rebuild rules are checked, so it happens even when rebuilding
            // is not allowed.
            TakeDownTwinFires(plan, near);
            if (!RepairRules.MayRebuild(ColonyConfig.RebuildMissingPieces.Value, RaidHere(), MonstersNear()))
                return Skip(string.Format("may not rebuild (the setting {0}, a raid {1}, a monster by the hut {2})",
                    ColonyConfig.RebuildMissingPieces.Value, RaidHere(), NearestMonsterForTest()));

            // The predicate tells RepairRules which indexes count as present. Out-of-range,
            // invalid and plant pieces count as present, so they never reopen the order, as do
            // pieces found standing among near.
            List<int> missing = RepairRules.Missing(order, i =>
                i >= plan.Count || !plan[i].IsValid || IsPlant(plan[i].Prefab) || PiecePlacer.FindStanding(plan[i], near) != null);
            if (missing.Count == 0)
                return Skip(string.Format("nothing missing ({0} pieces near)", near.Count));

            // Only up to five missing pieces are logged, each with what stands within 2 m of its
            // planned place.
            foreach (int index in missing.Where(i => i < plan.Count).Take(5))
            {
                Log.Info(string.Format("{0} {1}: its {2} #{3} isn't where its plan has it ({4}): ",
                        _building.TypeId, _building.Id, plan[index].Prefab, index, CoreVectors.U(plan[index].Position))
                    + PiecePlacer.WhatStandsInstead(plan[index], near, _building.Id, 2f));
            }

            // The order is read again from its stored text, so the changes below are made to what
            // the ZDO holds.
            BuildOrderRecord saved = BuildOrderRecord.Decode(_nview.GetZDO().GetString(OrderKey, ""));
            if (saved == null)
                return Skip("its saved order didn't read");
            // before lets the order be written back only when its encoding changed.
            string before = saved.Encode();
            // When the order isn't watched, the pieces missing now are recorded through
            // TakeBaseline and left out, the order is saved, and the method returns 0 without
            // reopening anything.
            if (!saved.Watched)
            {
                int leftOut = saved.TakeBaseline(missing);
                _nview.GetZDO().Set(OrderKey, saved.Encode());
                Log.Info(string.Format("{0} {1}: repairs start; {2} pieces gone from before are left out", _building.TypeId, _building.Id, leftOut));
                return 0;
            }

            // ReopenForRepair can change the order even when it returns false, so the encoding is
            // compared rather than the result.
            bool reopened = saved.ReopenForRepair(missing, Now());
            if (saved.Encode() != before)
                _nview.GetZDO().Set(OrderKey, saved.Encode());
            if (!reopened)
            {
                Log.Info(string.Format("{0} {1}: {2} pieces keep falling after they're put back; left out", _building.TypeId, _building.Id, missing.Count));
                return 0;
            }

            // The count left is the total minus the done and skipped pieces; a total of 40 with 36
            // done and 1 skipped leaves 3.
            int left = saved.Total - saved.DoneCount - saved.SkippedCount;
            Log.Event(string.Format("{0} {1}: {2} pieces of its building are gone; the order reopens as a repair ", _building.TypeId, _building.Id, left)
                + "(" + string.Join(", ", missing.Take(5).Select(i => plan[i].Prefab)) + (missing.Count > 5 ? ", …" : "") + ")");
            return left;
        }

        private int Skip(string why)
        {
            RepairSkipForTest = why;
            return 0;
        }

        /// <summary>
        /// This only feeds the skip message. Its query drops MonstersNear's faction and 30 m tests,
        /// so the character it names may be farther away or of another faction, and it returns
        /// "yes" when no such character is found.
        /// </summary>
        private string NearestMonsterForTest()
        {
            if (!MonstersNear())
                return "none";
            Character nearest = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && c.GetComponent<MonsterAI>() != null)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
                .FirstOrDefault();
            if (nearest != null)
                return string.Format("{0} {1:0.0} m off", Utils.GetPrefabName(nearest.gameObject), Vector3.Distance(nearest.transform.position, transform.position));
            return "yes";
        }

        /// <summary>
        /// Results are cached by prefab name. A prefab that isn't found is not cached, so it is
        /// looked up again next time.
        /// </summary>
        private static bool IsPlant(string prefabName)
        {
            if (s_isPlant.TryGetValue(prefabName, out bool plant))
                return plant;
            GameObject prefab = PiecePlacer.Prefab(prefabName);
            plant = prefab != null && (prefab.GetComponent<Plant>() != null || prefab.GetComponent<Pickable>() != null);
            if (prefab != null)
                s_isPlant[prefabName] = plant;
            return plant;
        }

        /// <summary>Lists the planned pieces that are missing and the weakest standing ones, counting the planned and the standing pieces.</summary>
        internal List<string> StandReport(out int total, out int standing)
        {
            IReadOnlyList<PlannedPiece> plan = Plan;
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, PlanRadius(plan), near);
            List<string> missing = new List<string>();
            List<KeyValuePair<float, string>> weak = new List<KeyValuePair<float, string>>();
            // total counts only valid planned pieces, and standing counts those found among near.
            total = standing = 0;
            foreach (PlannedPiece piece in plan)
            {
                if (!piece.IsValid)
                    continue;
                total++;
                // Places are given relative to the hut's own position and rotation, formatted with
                // the invariant culture.
                Vector3 local = transform.InverseTransformPoint(CoreVectors.U(piece.Position));
                string where = FormattableString.Invariant($"{piece.Prefab} at ({local.x:0.##}, {local.y:0.##}, {local.z:0.##})");
                Piece found = PiecePlacer.FindStanding(piece, near);
                if (found == null)
                {
                    missing.Add(where);
                    continue;
                }
                standing++;
                WearNTear wear = found.GetComponent<WearNTear>();
                if (wear == null)
                    continue;
                SupportMaterial material = SupportProbe.MaterialOf(wear);
                float support = SupportProbe.SupportOf(wear);
                // A piece is weak when its support is below 1.5 times its material's minimum; with
                // a minimum of 50, support 60 (ratio 1.2) is listed and 80 (ratio 1.6) is not.
                if (support < material.MinSupport * 1.5f)
                    weak.Add(new KeyValuePair<float, string>(support / material.MinSupport,
                        FormattableString.Invariant($"{where}: support {support:0}, falls below {material.MinSupport:0}")));
            }
            List<string> report = missing.Select(w => "missing " + w).ToList();
            // Every missing piece is listed first, then at most the eight weakest pieces, lowest
            // ratio first.
            report.AddRange(weak.OrderBy(w => w.Key).Take(8).Select(w => "weak " + w.Value));
            return report;
        }

        internal Dictionary<string, int> LevelCost()
        {
            return LevelCost(_building.Type, DesignLevel, Plan, transform.position, transform.rotation);
        }

        /// <summary>What the pieces of a level cost: above level 1 only the pieces the level adds to the one below it.</summary>
        internal static Dictionary<string, int> LevelCost(BuildingType type, int level, IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation)
        {
            // By default every planned piece is priced; this is what happens at level 1 and when
            // the lower level's blueprint can't be placed.
            IEnumerable<int> pieces = Enumerable.Range(0, plan.Count);
            if (level > 1 && type != null)
            {
                BlueprintFile below = BlueprintLibrary.For(type, level - 1, out string error);
                // The level below is placed at the same origin and rotation, and the diff's Build
                // indexes are the plan pieces this level adds.
                if (below != null && BlueprintPlan.TryPlace(below, type.PrefabName, CoreVectors.V(origin), CoreVectors.Q(rotation), out List<PlannedPiece> lower, out error))
                    pieces = DesignDiff.Compare(lower, plan).Build;
            }
            Dictionary<string, int> cost = new Dictionary<string, int>();
            foreach (int i in pieces)
            {
                // Invalid pieces and prefabs starting with "vc_" are left out; the needs of the
                // rest are summed per item, so two pieces needing 2 Wood each give Wood 4.
                if (!plan[i].IsValid || plan[i].Prefab.StartsWith("vc_"))
                    continue;
                foreach (KeyValuePair<string, int> need in PiecePlacer.Needs(plan[i].Prefab))
                    cost[need.Key] = (cost.TryGetValue(need.Key, out int had) ? had : 0) + need.Value;
            }
            return cost;
        }

        internal void PlanReach(out float maxX, out float maxZ)
        {
            PlanReach(Plan, transform.position, transform.rotation, out maxX, out maxZ);
        }

        /// <summary>
        /// This gives the largest local x and z of the valid pieces in the frame set by origin and
        /// rotation. Both start at 0, so a plan lying wholly on the negative side gives 0.
        /// </summary>
        internal static void PlanReach(IReadOnlyList<PlannedPiece> plan, Vector3 origin, Quaternion rotation, out float maxX, out float maxZ)
        {
            maxX = maxZ = 0f;
            Quaternion back = Quaternion.Inverse(rotation);
            foreach (PlannedPiece piece in plan)
            {
                if (!piece.IsValid)
                    continue;
                Vector3 local = back * (CoreVectors.U(piece.Position) - origin);
                maxX = Mathf.Max(maxX, local.x);
                maxZ = Mathf.Max(maxZ, local.z);
            }
        }

        /// <summary>
        /// The radius is at least 1 m, and otherwise the farthest valid piece's distance from the
        /// hut plus 1 m.
        /// </summary>
        private float PlanRadius(IReadOnlyList<PlannedPiece> plan)
        {
            float radius = 1f;
            foreach (PlannedPiece piece in plan)
            {
                if (piece.IsValid)
                    radius = Mathf.Max(radius, Vector3.Distance(CoreVectors.U(piece.Position), transform.position) + 1f);
            }
            return radius;
        }

        /// <summary>Tells the owner which piece of the plan a removed piece was.</summary>
        internal void ReportRemoved(Piece piece)
        {
            // Searching with a list holding only this piece finds the first plan index it stands
            // for; only that index is sent to the owner by RPC.
            if (!IsValid || piece == null)
                return;
            IReadOnlyList<PlannedPiece> plan = Plan;
            List<Piece> only = new List<Piece> { piece };
            for (int i = 0; i < plan.Count; i++)
            {
                if (plan[i].IsValid && PiecePlacer.FindStanding(plan[i], only) != null)
                {
                    _nview.InvokeRPC(RpcRemoved, i);
                    return;
                }
            }
        }

        /// <summary>
        /// This runs on the RPC. SkipRemoved reports whether piece index was left out of the order,
        /// and that result is handed back to Change.
        /// </summary>
        private void OnRemoved(long sender, int index)
        {
            Change(order =>
            {
                bool skipped = order.SkipRemoved(index);
                if (skipped)
                    Log.Info(string.Format("{0} {1}: piece {2} was taken away with a hammer; it's left out", _building.TypeId, _building.Id, index));
                return skipped;
            });
        }

        private bool RaidHere()
        {
            // RaidForTest makes the hut count as raided regardless of any event.
            if (CitizenAI.RaidForTest)
                return true;
            RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            Vector3 here = transform.position;
            // The raid covers the hut when its ground point and height fall within the event's
            // range around the event position.
            return raid != null && IndoorRules.RaidCovers(new GroundPoint(raid.m_pos.x, raid.m_pos.z), raid.m_eventRange, new GroundPoint(here.x, here.z), here.y);
        }

        internal bool MonstersNearForTest
        {
            get { return MonstersNear(); }
        }

        /// <summary>
        /// This counts only a live, untamed non-player with MonsterAI, of a faction not listed
        /// here, within 30 m of the hut.
        /// </summary>
        private bool MonstersNear()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer() || character.IsTamed() || character.GetComponent<MonsterAI>() == null)
                    continue;
                Character.Faction faction = character.GetFaction();
                if (faction != Character.Faction.AnimalsVeg && faction != Character.Faction.Players && faction != Character.Faction.Dverger
                    && faction != Character.Faction.PlayerSpawned && faction != Character.Faction.TrainingDummy
                    && Vector3.Distance(character.transform.position, transform.position) <= 30f)
                    return true;
            }
            return false;
        }

        private void CreateOrder()
        {
            if (HouseGuard("createorder"))
                return;
            BuildingType type = _building.Type;
            // A camp always orders level 1, and a camp without a blueprint gets no order at all.
            int level = IsCamp ? 1 : _building.Level;
            BuildOrderRecord order = new BuildOrderRecord { Created = Now(), TargetLevel = level, Watched = true };
            string source = null;
            string error = "no blueprint found";
            List<PlannedPiece> plan = null;
            BlueprintFile file = type != null ? BlueprintLibrary.For(type, level, out source) : null;
            if (IsCamp && file == null)
                return;
            // On success the plan is stored and the order's total and ground level come from it.
            // On failure the order is marked built, so the hut counts as finished.
            if (file != null && BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(transform.position), CoreVectors.Q(transform.rotation), out plan, out error))
            {
                order.Total = plan.Count;
                order.Ground = SiteSurvey.Target(plan, transform.position);
                _nview.GetZDO().Set(PlanKey, PlanStore.Pack(PlanCodec.Encode(plan)));
                Log.Info(string.Format("{0} {1}: build order for {2} pieces ({3}); ground level {4:0.00} (chest at {5:0.00})",
                    _building.TypeId, _building.Id, plan.Count, source, order.Ground, transform.position.y));
            }
            else
            {
                order.MarkBuilt();
                Log.Warn(_building.TypeId + " " + _building.Id + ": no usable blueprint (" + error + "); the hut counts as built.");
            }
            // The order is written last, after the plan it refers to.
            _nview.GetZDO().Set(OrderKey, order.Encode());
        }

        /// <summary>What the house's rooms hold, counted again when the last count is two seconds old or was not ready.</summary>
        public HouseRoomFacts HouseFactsNow(out bool ready)
        {
            // The cache is refreshed when it is 2 s old or wasn't ready; counted at 10.0, a call
            // at 11.5 gets the old count and one at 12.0 counts again.
            if (Time.time - _houseFactsAt >= 2f || !_houseFactsReady)
            {
                _houseFacts = HouseGather.CountNow(this, out _houseFactsReady);
                _houseFactsAt = Time.time;
            }
            ready = _houseFactsReady;
            return _houseFacts;
        }

        private void HouseLook()
        {
            // This looks without forcing a recount, then rescans if one is due.
            LookAtHouse(false);
            RescanIfDue();
        }

        /// <summary>
        /// Works out which level the house's rooms let it work as, records it when it differs from its built level, and returns it.
        /// With <paramref name="now"/> the rooms are counted again first.
        /// </summary>
        internal int LookAtHouse(bool now)
        {
            if (!IsValid || _building == null || !_nview.IsOwner() || !IsHouse)
                return 0;
            if (now)
                _houseFactsAt = float.NegativeInfinity;

            HouseRoomFacts facts = HouseFactsNow(out bool ready);
            int built = _building.Level;
            ZDO zdo = _nview.GetZDO();
            // A stored value of 0 means the house works as its built level.
            int stored = zdo.GetInt("vc_house_works", 0);
            // A stored level is capped at the built level; stored 3 with built 2 gives 2.
            int works = stored > 0 ? Math.Min(stored, built) : built;
            // While the count isn't ready, the last recorded level is returned and nothing
            // changes.
            if (!ready)
                return works;
            int needed = HouseLevels.WorksAs(_building.TypeId, built, facts);
            int short_ = needed >= built ? 0 : needed; // written as 0 when the building itself is the truth

            // A loss has to be seen on two readings in a row before it is recorded; a recovery is recorded at once.
            if (short_ == stored)
            {
                // The reading matches what is stored, so any pending loss is forgotten.
                _houseShortLooks = 0;
                return works;
            }
            // A reading is a loss when it is nonzero and lower than what is stored, or when
            // nothing is stored. With built 3, stored 0 and needed 2, the first reading returns 3
            // and the second records 2.
            bool degraded = short_ > 0 && (stored == 0 || short_ < stored);
            if (degraded && ++_houseShortLooks < 2)
                return works;
            // A recovery, or a loss seen twice, is recorded now and the counter resets.
            _houseShortLooks = 0;

            zdo.Set("vc_house_works", short_);
            if (degraded)
            {
                // The first shortfall is looked for at the level just above the one the house
                // works as, to say what it lacks.
                HouseNeed next = HouseLevels.FirstShort(_building.TypeId, needed + 1, facts);
                Log.Info(string.Format("{0} {1}: works as level {2} of {3} ({4})", _building.TypeId, _building.Id, needed, built,
                    DescribeShort(next)));
            }
            else
            {
                Log.Info(string.Format("{0} {1}: works as level {2} again", _building.TypeId, _building.Id, needed));
            }
            return needed;
        }

        /// <summary>
        /// What it costs to raise the building to <paramref name="level"/>: empty below level 2, without a building, or when builders are free.
        /// The cost saved with a running upgrade order is used where there is one; otherwise it is worked out from the blueprint.
        /// </summary>
        public IReadOnlyDictionary<string, int> RaiseCost(int level)
        {
            Dictionary<string, int> cost = new Dictionary<string, int>();
            // An empty cost is returned when there is no building, below level 2, or when builders
            // are free.
            if (_building == null || level < 2 || Colony.Creative.BuildersFree())
                return cost;
            Dictionary<string, int> saved = SavedRaiseCost(level);
            if (saved != null)
                return saved;
            bool known;
            // Whether the cost came from the cache is not used here.
            return WorkOutRaiseCost(level, out known);
        }

        /// <summary>The cost saved with the running upgrade order to this level; null when there is no such order.</summary>
        private Dictionary<string, int> SavedRaiseCost(int level)
        {
            BuildOrderRecord order = Order;
            // A saved cost applies only to a running Upgrade order aimed at this level.
            if (order == null || order.State == BuildState.Done || order.Kind != OrderKind.Upgrade || order.TargetLevel != level || !IsValid)
                return null;
            string text = _nview.GetZDO().GetString("vc_house_raise_cost", "");
            // The decoded cost is kept and decoded again only when the stored text or the level
            // changes.
            if (text != _savedCostText || level != _savedCostLevel)
            {
                _savedCostText = text;
                _savedCostLevel = level;
                _savedCost = HouseRaise.DecodeCost(text, level);
            }
            return _savedCost;
        }

        /// <summary>Half the cost of the pieces the level's blueprint adds, kept per building type and level.</summary>
        private IReadOnlyDictionary<string, int> WorkOutRaiseCost(int level, out bool known)
        {
            Dictionary<string, int> cost = new Dictionary<string, int>();
            known = false;
            // The cache is static and keyed by type and level, so all buildings of one type share
            // it.
            string key = _building.TypeId + "#" + level;
            if (s_raiseCosts.TryGetValue(key, out Dictionary<string, int> cached))
            {
                known = true;
                return cached;
            }
            BuildingType type = _building.Type;
            BlueprintFile design = type == null ? null : BlueprintLibrary.For(type, level, out _);
            // The design is placed at the world origin with no rotation, since only the pieces'
            // costs matter; a failed placement returns an empty cost and is not cached.
            if (design == null || !BlueprintPlan.TryPlace(design, type.PrefabName, CoreVectors.V(Vector3.zero), CoreVectors.Q(Quaternion.identity), out List<PlannedPiece> next, out _))
                return cost;
            // The level cost is priced against the level below, then HalfCost is applied to it.
            cached = HouseLevels.HalfCost(LevelCost(type, level, next, Vector3.zero, Quaternion.identity));
            s_raiseCosts[key] = cached;
            known = true;
            return cached;
        }
    }
}
