/*
 * Keeps one colony's quick-start layout in static state. Start bumps a run counter and launches
 * Search as a coroutine on the plugin. For each hut in QuickStart.Order, Search gives a
 * QuickSearch a share of the judgement budget and feeds it Judge's results until the hut has a
 * best spot or joins NoSpot. Once the stage is Ready, the renderer reads Outlines and WorkRings,
 * and PlaceAll re-judges, pays for and places the remaining picks, returning box lines for what
 * failed. Cancel, Start and the test setter all bump the run counter, so an older coroutine exits
 * at its next check.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Lays out a new colony's first buildings at its birth, in the order `Core.QuickStart` gives. Each one
    /// gets a spot searched for by `Core.QuickSearch` around the camp, or around the hearth for the
    /// longhouse.
    ///
    /// The picks are read as outlines and work rings; nothing of them is placed until `PlaceAll` is asked,
    /// which places them all for what they cost, as if with the hammer. Anything that will not go any more
    /// becomes a line that says why.
    /// </summary>
    internal static class QuickStartPlanner
    {
        /// <summary>
        /// Looking lasts while the coroutine runs. Ready is set only when Search finishes its last
        /// hut with its run still current, and outlines and rings are drawn only then.
        /// </summary>
        internal enum Stage
        {
            None,
            Looking,
            Ready,
        }

        /// <summary>
        /// One chosen spot. Plan is the blueprint laid at At with Rotation, for the outline. Radius
        /// is the type's widest-level reach, used both to keep later candidates apart and to decide
        /// whether the ground is already built on.
        /// </summary>
        internal sealed class Pick
        {
            public QuickHut Hut;
            public BuildingType Type;
            public Vector3 At;
            public Quaternion Rotation;
            public List<PlannedPiece> Plan;
            public float Radius;
        }

        /// <summary>
        /// Search yields a frame after every second judgement.
        /// </summary>
        private const int JudgedPerFrame = 2;
        /// <summary>
        /// Trees within this horizontal distance of a candidate are counted for QuickSearch.
        /// </summary>
        private const float TreeReach = 40f;
        /// <summary>
        /// Extra metre kept between a candidate's room and an earlier pick's radius.
        /// </summary>
        private const float LooseRoom = 1f;

        /// <summary>
        /// The colony the state belongs to; empty means none, so every other colony reads
        /// Stage.None.
        /// </summary>
        private static string s_colony = "";
        private static Stage s_stage = Stage.None;
        /// <summary>
        /// Each Search keeps the value it was started with and stops once this no longer matches.
        /// </summary>
        private static int s_run;
        private static readonly List<Pick> s_picks = new List<Pick>();
        private static readonly List<QuickHut> s_noSpot = new List<QuickHut>();
        private static readonly Dictionary<string, float> s_radius = new Dictionary<string, float>();

        internal static Stage StageFor(string colony)
            => colony == s_colony ? s_stage : Stage.None;

        internal static IReadOnlyList<Pick> Picks => s_picks;
        internal static IReadOnlyList<QuickHut> NoSpot => s_noSpot;

        /// <summary>
        /// Any hut other than Lumberjack or Builder maps to the longhouse.
        /// </summary>
        internal static BuildingType TypeOf(QuickHut hut) => hut == QuickHut.Lumberjack
            ? BuildingTypes.LumberjackHut
            : hut == QuickHut.Builder ? BuildingTypes.BuilderHut : BuildingTypes.Longhouse;

        /// <summary>
        /// Starts the search for the colony's starts as a coroutine; a newer search makes any running one
        /// stop.
        /// </summary>
        internal static void Start(ColonyBuilding hall)
        {
            // With no colony id nothing changes, and an earlier search keeps running.
            if (hall == null || string.IsNullOrEmpty(hall.ColonyId)) return;
            // Cancel bumps the run and the pre-increment bumps it again, so the new coroutine
            // holds a value no older one has. For example, s_run 3 becomes 4 and then 5, and a
            // search holding 3 stops after its next yield.
            Cancel();
            s_colony = hall.ColonyId;
            s_stage = Stage.Looking;
            Plugin.Instance.StartCoroutine(Search(hall, ++s_run));
        }

        internal static void Cancel()
        {
            // Without this bump a running search would keep adding picks to the just-cleared list.
            s_run++;
            s_stage = Stage.None;
            s_colony = "";
            s_picks.Clear();
            s_noSpot.Clear();
        }

        /// <summary>
        /// Sets the picks directly and marks them ready, for tests; any running search stops.
        /// </summary>
        internal static void StandAgainForTest(string colony, List<Pick> picks)
        {
            // Bumped so that a search still running cannot overwrite these picks or the stage.
            s_run++;
            s_colony = colony;
            s_picks.Clear();
            s_picks.AddRange(picks);
            s_noSpot.Clear();
            s_stage = Stage.Ready;
        }

        /// <summary>Drops every pick whose type already stands in the colony: that step is done.</summary>
        internal static void DropBuilt(string colony)
        {
            // Another colony's id, or nothing to drop, leaves everything as is.
            if (colony != s_colony || s_picks.Count == 0) return;
            // Only the type id matters, not where the building stands, so a longhouse anywhere in
            // the colony drops the longhouse pick.
            s_picks.RemoveAll(p => ColonyBuilding.All.Any(b =>
                b != null && b.IsValid && b.ColonyId == colony && b.TypeId == p.Type.Id));
        }

        /// <summary>
        /// Removes every pick of that hut, whatever the colony or stage.
        /// </summary>
        internal static void Drop(QuickHut hut)
        {
            s_picks.RemoveAll(p => p.Hut == hut);
        }

        /// <summary>The plans of the picks within sight of `me`. A pick whose ground is already built on is
        /// not drawn. Read by the renderer; it changes nothing.</summary>
        internal static IEnumerable<List<PlannedPiece>> Outlines(Vector3 me)
        {
            // Nothing is yielded while Looking, so picks made mid-search are not drawn.
            if (s_stage != Stage.Ready) yield break;
            foreach (var pick in s_picks)
            {
                // Only picks with a plan and within 60 m horizontally of `me` are drawn.
                if (pick.Plan == null || Utils.DistanceXZ(pick.At, me) > 60f)
                    continue;
                if (Taken(pick))
                    continue;

                yield return pick.Plan;
            }
        }

        /// <summary>
        /// Counts any valid building of the current colony other than the hall whose origin is
        /// closer than the pick's radius. With a radius of 8 m, a hut 7.5 m away hides the pick.
        /// </summary>
        private static bool Taken(Pick pick) => ColonyBuilding.All.Any(b => b != null && b.IsValid
            && !b.IsTownHall && b.ColonyId == s_colony
            && Utils.DistanceXZ(b.transform.position, pick.At) < pick.Radius);

        /// <summary>The work rings of the picks within sight of `me`, for those types that have a base work
        /// radius. A pick whose ground is already built on is not drawn, as with the outlines. Read by the
        /// renderer; it changes nothing.</summary>
        internal static IEnumerable<KeyValuePair<Vector3, float>> WorkRings(Vector3 me)
        {
            if (s_stage != Stage.Ready) yield break;
            foreach (var pick in s_picks)
            {
                if (pick.Plan == null || Utils.DistanceXZ(pick.At, me) > 60f || Taken(pick))
                    continue;
                // Types with no base work radius are drawn without a ring; a ring is centred on
                // the pick's spot.
                float? ring = WorkAreas.Base(pick.Type.Id);
                if (ring.HasValue)
                    yield return new KeyValuePair<Vector3, float>(pick.At, ring.GetValueOrDefault());
            }
        }

        /// <summary>Searches the spots one hut after another, judging two candidates a frame, out of a budget
        /// of 400 judgements shared among the huts still to search. Stops when a newer search begins or the
        /// hall is gone.</summary>
        private static IEnumerator Search(ColonyBuilding hall, int run)
        {
            // Real time, so the logged duration is wall time over all the frames the search spans.
            var started = Time.realtimeSinceStartup;
            var camp = hall.transform.position;
            // With no valid fire the longhouse is searched around the hall instead.
            var hearth = ColonyPlaces.Fires(hall.ColonyId).FirstOrDefault(f => f != null && f.Valid);
            var hearthAt = hearth != null ? hearth.Position : camp;
            // The colony's edge radius, against which Fits tests every candidate.
            var ring = HallRules.RadiusOf(hall.ColonyId);
            var campRoom = RadiusOf(BuildingTypes.TownHall);
            // Trees are gathered once, so trees felled or grown during the search are not seen.
            var trees = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
                .Where(t => t != null).Select(t => t.transform.position).ToList();
            var budget = 400;
            var used = 0;

            for (var i = 0; i < QuickStart.Order.Length; i++)
            {
                var hut = QuickStart.Order[i];
                // The remaining budget is split evenly over the huts left, so a thrifty hut leaves
                // more for later ones. For three huts the first gets 133; if it uses 50, the
                // second gets (400−50)/2 = 175.
                var allot = (budget - used) / (QuickStart.Order.Length - i);
                var type = TypeOf(hut);
                var room = RadiusOf(type);
                // The reach at level 1 alone, used only for the edge test.
                var first = RadiusOf(type, firstLevel: true);
                // Candidate offsets are taken from this centre: the hearth for the longhouse, the
                // hall for the others.
                var centre = hut == QuickHut.Longhouse ? hearthAt : camp;
                // The third callback reports whether the grounded spot lies in the Black Forest,
                // and is false when there is no world generator.
                var search = new QuickSearch(hut, QuickStart.Rings(ring), allot,
                    c => Fits(c),
                    c => TreesNear(c),
                    c =>
                    {
                        var at = SpotOf(c);
                        return WorldGenerator.instance != null
                            && WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f) == Heightmap.Biome.BlackForest;
                    });
                var ticks = 0;
                var judged = 0;
                var refusal = new Dictionary<string, int>();

                while (!search.Done)
                {
                    // `turn` counts quarter turns about the vertical; a null candidate ends this
                    // hut early.
                    var c = search.Next(out var turn);
                    if (c == null) break;

                    var at = SpotOf(c);
                    // For example, turn 3 gives 270°.
                    var rotation = Quaternion.Euler(0f, 90f * turn, 0f);
                    var ok = Judge(type, at, rotation, out var dig, out var raise, out var verdict);
                    // Every judgement counts against the shared budget, whether it passes or not.
                    search.Report(ok, dig, raise);
                    used++;
                    judged++;
                    // Keys the tally: "no plan" when Judge had no verdict, "red" plus its reason
                    // for red, else the colour in lower case, so passes are tallied too.
                    var why = verdict == null ? "no plan"
                        : verdict.Colour == SiteColour.Red ? "red " + verdict.Red
                        : verdict.Colour.ToString().ToLowerInvariant();
                    refusal[why] = (refusal.TryGetValue(why, out var n) ? n : 0) + 1;

                    if (++ticks < JudgedPerFrame) continue;
                    ticks = 0;
                    yield return null;

                    // Checked only after a yield. Unity's == also treats a destroyed hall as null.
                    if (run != s_run || hall == null) yield break;
                }

                // With no best spot the refusal tally is logged, the hut joins NoSpot, and later
                // huts are still searched.
                if (search.Best == null)
                {
                    Log.Event(string.Format("Quick start: no spot for a {0} in {1} judged ({2} of {3} so far; its room {4:0.0} m ({5:0.0} m at level 1), the camp's {6:0.0} m, the edge {7:0.0} m): ",
                        type.Id, judged, used, budget, room, first, campRoom, ring)
                        + string.Join(", ", refusal.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value} {kv.Key}")));
                    s_noSpot.Add(hut);
                    continue;
                }

                // The chosen spot is grounded again and the plan laid there once more for the
                // outline.
                var spot = SpotOf(search.Best.Spot);
                var angle = Quaternion.Euler(0f, 90f * search.Best.Turn, 0f);
                s_picks.Add(new Pick
                {
                    Hut = hut,
                    Type = type,
                    At = spot,
                    Rotation = angle,
                    Plan = PlanAt(type, spot, angle),
                    Radius = room,
                });

                // Declared inside the loop, so `centre` is this hut's centre; only y comes from
                // the ground.
                Vector3 SpotOf(QuickCandidate c) => Ground(new Vector3(centre.x + c.Dx, 0f, centre.z + c.Dz));

                bool Fits(QuickCandidate c)
                {
                    var at = SpotOf(c);

                    // The level-1 reach must lie inside the edge. With an edge of 30 m and a reach
                    // of 7 m, a spot up to 23 m from the hall passes.
                    if (Utils.DistanceXZ(at, camp) + first > ring) return false;
                    // The full reach must clear the hall's room. With 10 m for the hall and 8 m
                    // for the hut, anything nearer than 18 m fails.
                    if (Utils.DistanceXZ(at, camp) < campRoom + room) return false;

                    // Only earlier huts' picks are here, since a pick is added after its hut's
                    // search ends.
                    return s_picks.All(p => Utils.DistanceXZ(at, p.At) >= p.Radius + room + LooseRoom);
                }

                int TreesNear(QuickCandidate c)
                {
                    var at = SpotOf(c);
                    return trees.Count(t => Utils.DistanceXZ(t, at) <= TreeReach);
                }
            }

            // A search superseded during its last hut must not mark someone else's state Ready.
            if (run != s_run) yield break;

            s_stage = Stage.Ready;
            Log.Event(string.Format("Quick start: {0} judged in {1:0.0} s: ", used, Time.realtimeSinceStartup - started)
                + string.Join(", ", s_picks.Select(p => $"{p.Type.Id} at ({p.At.x:0.0}, {p.At.z:0.0}) turned {Mathf.RoundToInt(p.Rotation.eulerAngles.y)}"))
                + (s_noSpot.Count > 0 ? "; no spot for " + string.Join(", ", s_noSpot.Select(h => TypeOf(h).Id)) : ""));
        }

        /// <summary>Judges one building laid at `at`: whether it may stand there as things are, with `dig`
        /// the cost of lowering the ground and `raise` the cost of raising it and clearing the site. False
        /// where no plan lays at all.</summary>
        internal static bool Judge(BuildingType type, Vector3 at, Quaternion rotation, out float dig, out float raise, out SiteVerdict verdict)
        {
            // Zeroed so that an early false gives zero costs and a null verdict.
            dig = raise = 0f;
            verdict = null;
            var plan = PlanAt(type, at, rotation);
            if (plan == null || plan.Count == 0) return false;

            var findings = SiteSurvey.Look(plan,
                at, rotation,
                null, null, p => false, GroundShaper.StonePerCubicMetre, new List<SiteThing>(), new List<Piece>(), upgrade: false, type: type);
            // Ground the local player may not build on turns the verdict red.
            if (!ColonyPermissions.LocalMayBuildAt(SiteScanner.ColonyFor(at), at))
                findings.AddRed(RedReason.NotYourColony);

            // Builder level and tools are those of the colony at the spot.
            verdict = SiteCheck.Judge(findings, SiteScanner.BuilderLevelFor(at), SiteScanner.ToolsAtHandFor(at));
            // For example, 12 stone with both Dig and DeepDig gives 12 + 5 + 20 = 37.
            dig = findings.Stone + (findings.Dig ? 5f : 0f) + (findings.DeepDig ? 20f : 0f);
            raise = (findings.Raise ? 5f : 0f) + findings.Clear.Sum(c => c.Value);

            // Any colour but red passes, as long as nothing is above the builder's level.
            return verdict != null
                && verdict.Colour != SiteColour.Red
                && (verdict.AboveLevel == null || verdict.AboveLevel.Count == 0);
        }

        /// <summary>
        /// Places every pick for what it costs, as the hammer would: each is re-judged where it stands
        /// before anything is laid, against the current state of the world rather than the state the ring
        /// was sampled in, and one that will not go any more becomes a line instead of a piece.
        /// </summary>
        internal static List<string[]> PlaceAll(Player player, ColonyBuilding hall)
        {
            // Each string array is one line for the box.
            var lines = new List<string[]>();
            if (player == null || hall == null) return lines;

            // Drops picks whose type already stands, so they are not placed twice.
            DropBuilt(hall.ColonyId);

            var placed = 0;
            // Iterates over a copy, since picks are removed inside the loop.
            foreach (var pick in s_picks.ToList())
            {
                var prefab = ZNetScene.instance.GetPrefab(pick.Type.PrefabName);
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // A missing prefab is only logged: the pick stays and no box line is added.
                if (piece == null)
                {
                    Log.Event($"Quick start can't place a {pick.Type.Id}: the game has no piece '{pick.Type.PrefabName}'");
                    continue;
                }

                // Re-judged against the world as it is now; a refused pick gets a no-spot line and
                // is removed for good.
                if (!Judge(pick.Type, pick.At, pick.Rotation, out _, out _, out var verdict))
                {
                    Log.Event($"Quick start: the {pick.Type.Id} at ({pick.At.x:0.0}, {pick.At.z:0.0}) is refused on its check again: "
                        + (verdict == null ? "no plan"
                            : $"{verdict.Colour}{(verdict.Colour == SiteColour.Red ? " " + verdict.Red : "")}, above the builder's level {verdict.AboveLevel?.Count ?? 0}"));
                    lines.Add(QuickStart.NoSpotLine(pick.Type.NameToken));
                    s_picks.Remove(pick);
                    continue;
                }

                // A piece that cannot be paid for in full: every stock it is short of becomes a line, and
                // nothing more is placed.
                if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                {
                    // The line count before this piece, so lines from earlier refusals do not
                    // count as shortages.
                    var short0 = lines.Count;
                    foreach (var req in piece.m_resources)
                    {
                        if (req?.m_resItem == null) continue;
                        // Counted by shared item name. Needing 10 and having 4 gives a line for 6.
                        var have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
                        if (have < req.m_amount)
                            lines.Add(QuickStart.MissingLine(req.m_amount - have, req.m_resItem.m_itemData.m_shared.m_name, pick.Type.NameToken));
                    }
                    if (lines.Count != short0) break; // the order's red stops at the first short
                    // The player lacks nothing yet still cannot build it; WhyNot's log shows the
                    // state, and placing stops here too.
                    Log.Event($"Quick start can't place a {pick.Type.Id} with nothing short: " + WhyNot(player, piece));
                    break;
                }

                // Cost is taken after placing, unless the no-cost cheat or the piece's free-build
                // global key is on.
                player.PlacePiece(piece, pick.At, pick.Rotation, false, false);
                if (!player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                    player.ConsumeResources(piece.m_resources, 0, -1);
                Log.Event($"Quick start placed a {pick.Type.Id} at ({pick.At.x:0.0}, {pick.At.z:0.0}) turned {Mathf.RoundToInt(pick.Rotation.eulerAngles.y)}");
                // Only placed or refused picks leave the list; anything after a break stays for a
                // later call.
                s_picks.Remove(pick);
                placed++;
            }

            // The saga is recorded only when at least one piece went down.
            if (placed > 0) Saga.Record(hall.ColonyId, "markedout");
            Log.Event($"Quick start's Place them: {placed} placed, {s_picks.Count} left ({string.Join(", ", s_picks.Select(p => p.Type.Id))}), {lines.Count} lines for the box{(lines.Count > 0 ? ": " + string.Join("; ", lines.Select(l => string.Join(" ", l))) : "")}");
            return lines;
        }

        /// <summary>For the log only, on a piece that could not be paid for with nothing short: where the
        /// player stands, the station the piece needs, whether one is in reach, how many of that name stand
        /// and the nearest of them with its range, the cost against the inventory, and the free-build
        /// settings. Nothing here changes any judgement.</summary>
        private static string WhyNot(Player player, Piece piece)
        {
            var at = player.transform.position;
            var station = "no station needed";
            if (piece.m_craftingStation != null)
            {
                var name = piece.m_craftingStation.m_name;
                // Every loaded station with the same name, in the whole scene.
                var standing = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                    .Where(s => s != null && s.m_name == name).ToList();
                var nearest = standing.OrderBy(s => Vector3.Distance(s.transform.position, at)).FirstOrDefault();
                station = $"station {name} in reach {CraftingStation.HaveBuildStationInRange(name, at)}"
                    + $" ({standing.Count} of them" + (nearest != null ? $", the nearest {Vector3.Distance(nearest.transform.position, at):0.0} m off at ({nearest.transform.position.x:0.0}, {nearest.transform.position.z:0.0}), its range {nearest.m_rangeBuild:0.0} m" : "") + ")";
            }
            // A null resource list reads as no cost.
            var cost = string.Join(", ", (piece.m_resources ?? new Piece.Requirement[0]).Where(r => r != null)
                .Select(r => r.m_resItem == null ? $"(no item) {r.m_amount}"
                    : $"{r.m_resItem.m_itemData.m_shared.m_name} {r.m_amount}, have {player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)}"));
            return $"the player at ({at.x:0.0}, {at.z:0.0}); {station}; cost {cost}; no-cost {player.NoCostCheat()}; "
                + $"free key {ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())}; dlc '{piece.m_dlc}'";
        }

        /// <summary>
        /// How far the building reaches from its origin over its levels, at least 6 m: its footprint's
        /// centre plus half its diagonal, at the widest level. Cached per type, and per type at its first
        /// level alone.
        /// </summary>
        private static float RadiusOf(BuildingType type, bool firstLevel = false)
        {
            var key = firstLevel ? type.Id + "@1" : type.Id;
            if (s_radius.TryGetValue(key, out var cached)) return cached;

            // The floor, and also the result when no level lays a plan.
            var radius = 6f;
            var top = firstLevel ? 1 : 5;
            for (var level = 1; level <= top; level++)
            {
                var file = BlueprintLibrary.For(type, level, out _);
                // Levels with no blueprint, or whose blueprint will not lay at the origin, are
                // skipped.
                if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(Vector3.zero), Core.Quat.Identity, out var plan, out _)) continue;
                if (plan.Count == 0) continue;

                var fp = SiteSurvey.SiteFootprint(plan, Vector3.zero, Quaternion.identity);
                // A centre at (3, 4) adds 5 and half-sizes of 6 and 8 add 10, giving 15 m.
                radius = Mathf.Max(radius, Mathf.Sqrt(fp.Centre.X * fp.Centre.X + fp.Centre.Z * fp.Centre.Z)
                    + Mathf.Sqrt(fp.HalfX * fp.HalfX + fp.HalfZ * fp.HalfZ));
            }
            // Cached even when it is the 6 m floor.
            s_radius[key] = radius;
            return radius;
        }

        private static List<PlannedPiece> PlanAt(BuildingType type, Vector3 at, Quaternion rotation)
        {
            // Takes the type's blueprint without a level; returns null when there is none or it
            // will not lay.
            var file = BlueprintLibrary.For(type, out _);
            if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(at),
                    CoreVectors.Q(rotation), out var plan, out var error))
                return null;
            return plan;
        }

        private static Vector3 Ground(Vector3 at)
        {
            // Only y is replaced, with the ground height at x and z.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }
    }
}
