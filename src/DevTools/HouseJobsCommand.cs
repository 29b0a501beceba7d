/*
 * Runs test-world checks on colony huts and settlers for the vc_housejobs console command, and
 * prints each result as one labelled line through BuildCommand.Print. Run refuses outside a test
 * world, checks the label against a fixed list and then sends the verb to its check. Most checks
 * find the hut nearest an X Z pair through HutAt and read its doors, room, refuge, storage or beds
 * once. The walk, slip-in, wedge, lying and tree checks run as coroutines on the plugin instance
 * and print only after frames or seconds have passed. Two static collections keep state between
 * runs: the longest bed list seen for each hut and the settlers already used by wedge tests.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools;

/// <summary>
/// Test-world checks on huts and their settlers, one verb per check. Every line names its label so a driver can
/// assert each result where it belongs.
/// </summary>
internal sealed class HouseJobsCommand : ConsoleCommand
{
    /// <summary>
    /// The console word that runs the command; every line it prints also starts with this word.
    /// </summary>
    public override string Name => "vc_housejobs";

    /// <summary>
    /// Arguments follow the label: X Z is ground near the hut, PX PZ is a point under test, and IX
    /// IZ is where a slipping settler is sent.
    /// </summary>
    public override string Help =>
        "VikingColonies (test worlds): 'vc_housejobs VERB LABEL ...': doors X Z, at X Z PX PZ, wall X Z PX PZ, "
        + "refuge X Z, wedge X Z PX PZ, recall X Z, walk X Z PX PZ, slipin X Z PX PZ IX IZ, things X Z, "
        + "holds X Z PX PZ, addchest X Z PX PZ, beds X Z, claim X Z on|off, tree PX PZ, upgrade X Z, "
        + "site KIND X Z YAW, ground X Z PX PZ";

    /// <summary>
    /// Marks the command as a cheat for the console; Run adds its own test-world check on top of
    /// this.
    /// </summary>
    public override bool IsCheat => true;

    /// <summary>
    /// The only accepted second arguments. Contains compares strings exactly, so "Closed" is
    /// rejected even though "closed" is accepted.
    /// </summary>
    static readonly string[] Labels = { "closed", "bedroom", "twobeds", "doorwaybed", "offcell",
        "lbed", "lpantry", "lkitchen", "innerbed", "deepbed", "innerout", "tight", "hut", "notch", "gone",
        "added", "claimed", "freed", "damaged", "before", "after", "behind" };

    // How far from the given point a hut may stand and still be the one a test is about.
    private const float HutReach = 10f;

    /// <summary>
    /// The budget passed to each test walk, and also the longest time Walk waits for it to arrive.
    /// </summary>
    private const float WalkSeconds = 90f;

    /// <summary>
    /// The seconds between placing a settler and asking it to wedge.
    /// </summary>
    private const float WedgeDelay = 0.5f;

    // The share of a piece's health each strike of the tree test takes.
    private const float TreeHit = 0.2f;

    /// <summary>
    /// The search radius for beds in Claim and for world pieces around the hut in Orphan.
    /// </summary>
    private const float NearBedRadius = 30f;

    // How close a finished walk must end to its goal to count as arrived.
    private const float ArrivedWithin = 1.5f;

    /// <summary>
    /// The flat distance within which a lying settler counts as being in a given bed place.
    /// </summary>
    private const float InBedWithin = 2f;
    /// <summary>
    /// Lying stops polling after this many seconds; at one check per second that is about 120
    /// checks.
    /// </summary>
    private const float LyingSeconds = 120f;

    // The longest bed list each hut has shown, keyed by building id.
    private static readonly Dictionary<string, List<string>> s_longestBeds = new();

    // Settlers already used by a wedge test, so later ones pick another.
    private static readonly HashSet<Citizen> s_wedged = new();

    public override void Run(string[] args)
    {
        // When the helper reports a refusal, no verb runs and nothing more is printed here.
        if (DevHelpers.RefuseOutsideTestWorld(Name))
        {
            return;
        }

        // A null array becomes empty so the length checks below never index past the end. Verb and
        // label then become empty strings, and the empty label fails the label check.
        args ??= new string[0];
        // Only the verb is lowered with invariant casing, so "Doors" works; the label keeps its
        // case.
        string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string label = args.Length > 1 ? args[1] : "";

        // A label is checked up front: a mistyped one is named on its own line, not lost as "no hut near".
        if (!Labels.Contains(label))
        {
            BuildCommand.Print($"vc_housejobs: unknown label '{label}'; one of " + string.Join(", ", Labels));
            return;
        }

        // Verbs that need time start a coroutine on the plugin instance, and Run returns at once.
        // Their line is printed later, when the coroutine ends.
        switch (verb)
        {
            case "doors":
                Doors(label, args);
                break;
            case "at":
                At(label, args);
                break;
            case "wall":
                Wall(label, args);
                break;
            case "inwalls":
                InWalls(label, args);
                break;
            case "orphan":
                Orphan(label, args);
                break;
            case "refuge":
                RefugeLine(label, args);
                break;
            case "wedge":
                Plugin.Instance.StartCoroutine(Wedge(label, args));
                break;
            case "recall":
                Recall(label, args);
                break;
            case "walk":
                Plugin.Instance.StartCoroutine(Walk(label, args));
                break;
            case "slipin":
                Plugin.Instance.StartCoroutine(SlipIn(label, args));
                break;
            case "things":
                Things(label, args);
                break;
            case "holds":
                Holds(label, args);
                break;
            case "addchest":
                AddChest(label, args);
                break;
            case "beds":
                Beds(label, args);
                break;
            case "claim":
                Claim(label, args);
                break;
            case "lying":
                Plugin.Instance.StartCoroutine(Lying(label, args));
                break;
            case "tree":
                Plugin.Instance.StartCoroutine(Tree(label, args));
                break;
            case "upgrade":
                Upgrade(label, args);
                break;
            case "site":
                SiteVerdictLine(label, args);
                break;
            case "ground":
                Ground(label, args);
                break;
            // Any verb not listed here, including the empty verb, gets its own line instead of a
            // silent return.
            default:
                BuildCommand.Print($"vc_housejobs: unknown verb '{verb}'");
                break;
        }
    }

    /// <summary>
    /// One decimal place with invariant formatting, so 12.345 prints as "12.3" with a dot in every
    /// locale.
    /// </summary>
    static string F(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant parsing reads "1.5" the same in every locale. NumberStyles.Float accepts a sign,
    /// an exponent and surrounding spaces, but not thousands separators.
    /// </summary>
    static bool Number(string word, out float value) =>
        float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>A point as "X Z" at the given index; false when it is missing or not numbers.</summary>
    static bool Point(string[] args, int at, out float x, out float z)
    {
        // Both outs are set first because they must be assigned even when the length check ends
        // the expression early.
        x = z = 0f;
        // The array needs two words from the index on. At index 4 that means six words in all:
        // verb, label, X, Z, PX, PZ.
        return args.Length >= at + 2 && Number(args[at], out x) && Number(args[at + 1], out z);
    }

    /// <summary>The hut a test is about: the one nearest the given ground, within reach.</summary>
    static ConstructionModule HutAt(string label, string verb, string[] args, int at)
    {
        // A missing or malformed X Z prints its own line, so callers only need to return on null.
        if (!Point(args, at, out float x, out float z))
        {
            BuildCommand.Print($"vc_housejobs: {label} {verb}: X Z expected");
            return null;
        }

        // Height is zero because only flat distance is compared.
        Vector3 point = new(x, 0f, z);
        // Only valid sites within HutReach are kept, and the nearest wins. With sites 4 m and 9 m
        // away the 4 m one is chosen; with only one at 12 m the result is null and "no hut near"
        // is printed. OrderBy is stable, so an exact tie goes to the site listed first in All.
        ConstructionModule site = ConstructionModule.All
            .Where(s => s != null && s.IsValid && Utils.DistanceXZ(s.transform.position, point) <= HutReach)
            .OrderBy(s => Utils.DistanceXZ(s.transform.position, point)).FirstOrDefault();
        if (site == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} {verb}: no hut near ({F(x)}, {F(z)})");
        }

        return site;
    }

    static string TypeOf(ConstructionModule site) => site.Building.TypeId;

    /// <summary>The flat distance from a point to the house's first door spot; null when it has none.</summary>
    static float? FromFirstSpot(ConstructionModule site, Vector3 at)
    {
        // The spots come from HouseDoors for the house, not from HutDoors as in Doors. The spot's
        // height is replaced by the point's so only flat distance counts.
        List<HutDoorSpot> doors = HouseDoors.Spots(site.House);
        return doors.Count == 0 ? null : Utils.DistanceXZ(at, new Vector3(doors[0].At.X, at.y, doors[0].At.Z));
    }

    /// <summary>The hut's doors: how many, how many have a leaf, what the first is, the saved landings, whether a
    /// residence's inside door point lies in the house near its first door, and the guard post's gap.</summary>
    static void Doors(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "doors", args, 2);
        if (site == null)
        {
            return;
        }

        // Each entry may carry a leaf; leaves counts only those that do.
        List<HutDoor> spots = HutDoors.Of(site);
        int leaves = spots.Count(w => w.Leaf != null);

        // An empty list prints "none"; otherwise the first entry decides between "door" and
        // "doorway".
        string first = spots.Count == 0 ? "none" : spots[0].IsDoor ? "door" : "doorway";

        // A null landings list counts as zero.
        int landings = site.DoorLandings?.Count ?? 0;
        string inside = "-";
        ResidenceModule home = site.GetComponent<ResidenceModule>();
        if (home != null)
        {
            // A residence's inside door point gives "yes" only when the house shape exists,
            // contains the point, and the first door spot lies within 1.3 flat. A point 1.0 away
            // inside the shape gives "yes"; one 1.5 away gives "no". A hut with no residence keeps
            // "-".
            Vector3 whereIn = home.InsideDoor();
            float? gap = FromFirstSpot(site, whereIn);
            bool doorInside = site.House?.Shape != null && site.House.Shape.Contains(CoreVectors.V(whereIn)) && gap.HasValue && gap.Value <= 1.3f;
            inside = doorInside ? "yes" : "no";
        }

        BuildCommand.Print($"vc_housejobs: {label} doors {TypeOf(site)} spots={spots.Count} leaves={leaves} " +
            $"first={first} landings={landings} inside={inside} post={PostGap(site, spots)}");
    }

    /// <summary>The distance from the guard post to the door furthest along the hut's forward axis.</summary>
    static string PostGap(ConstructionModule site, List<HutDoor> ways)
    {
        // With no doors there is no post gap to measure, so the line shows "-".
        if (ways.Count == 0)
        {
            return "-";
        }

        // PostFor takes every door position, not just the one measured against.
        List<Vector3> doors = ways.Select(w => w.At).ToList();

        // A point's local z is how far it lies along the hut's forward axis. Doors at local z -2
        // and 3 pick the one at 3.
        Vector3 inner = doors.OrderByDescending(p => site.transform.InverseTransformPoint(p).z).First();
        return F(Utils.DistanceXZ(GuardJob.PostFor(site.transform, doors), inner));
    }

    /// <summary>Whether a point lies in the room's footprint shrunk by half a space, in the room's footprint, and in
    /// the site's.</summary>
    static void At(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "at", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            return;
        }

        // The point is a core Vec3 at zero height, which the footprints test directly.
        Vec3 point = new(x, 0f, z);
        Footprint room = site.RoomFootprint;
        Footprint outline = site.SiteFootprint;
        // walls uses the room footprint shrunk by 0.5, so a point 0.3 inside the room's edge
        // prints walls=0 room=1. A missing room or site footprint prints 0.
        bool inside = room != null && room.Grow(-0.5f).Contains(point);
        BuildCommand.Print($"vc_housejobs: {label} at {TypeOf(site)} walls={(inside ? 1 : 0)} " +
            $"room={(room != null && room.Contains(point) ? 1 : 0)} site={(outline != null && outline.Contains(point) ? 1 : 0)}");
    }

    /// <summary>Whether a wall stands between the hut's origin and a point, the way a settler reaching a chest asks.</summary>
    static void Wall(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "wall", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            return;
        }

        // The chest point takes the origin's height so the test depends only on the horizontal
        // layout. The chest point is passed first and the origin second.
        Vector3 origin = site.transform.position;
        bool chestWall = CitizenAI.WallToChest(site, new Vector3(x, origin.y, z), origin);
        BuildCommand.Print($"vc_housejobs: {label} wall chestwall={(chestWall ? 1 : 0)}");
    }

    /// <summary>Whether a point, at the site's height, counts as inside the hut's walls.</summary>
    static void InWalls(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "inwalls", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            return;
        }

        // The point is lifted to the site's own height before the walls check.
        bool inside = HouseGather.InsideWalls(site, new Vector3(x, site.transform.position.y, z));
        BuildCommand.Print($"vc_housejobs: {label} inwalls inside={(inside ? 1 : 0)}");
    }

    /// <summary>Tags the world pieces matching the hut's own pieces with a site that no longer exists.</summary>
    static void Orphan(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "orphan", args, 2);
        if (site == null)
        {
            return;
        }

        // World pieces are gathered within NearBedRadius of the hut's origin and matched against
        // the pieces the hut keeps.
        List<Piece> near = new();
        Piece.GetAllPiecesInRadius(site.transform.position, NearBedRadius, near);
        int tagged = 0;
        foreach (HousePiece kept in site.HousePieces)
        {
            // Only the first matching piece with a valid network view is tagged for each kept
            // piece; kept pieces with no match are skipped and not counted.
            ZNetView view = near.Where(p => HouseGather.Matches(p, kept)).Select(p => p.GetComponent<ZNetView>())
                .FirstOrDefault(v => v != null && v.IsValid());
            if (view == null)
            {
                continue;
            }

            // The piece's network data now names a site id that matches no hut, which makes it an
            // orphan.
            view.GetZDO().Set("vc_site", "a-hut-long-gone");
            tagged++;
        }

        BuildCommand.Print($"vc_housejobs: {label} orphan tagged={tagged}");
    }

    /// <summary>Whether the refuge registry holds this hut as a usable refuge, whether the point just inward of its
    /// door is inside the house, and the room it counts.</summary>
    static void RefugeLine(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "refuge", args, 2);
        if (site == null)
        {
            return;
        }

        ColonyBuilding building = site.Building;
        bool registered = false;
        bool usable = false;
        string spotInside = "-";
        int room = 0;
        // All refuges of the colony are scanned and matched by building id. When several match,
        // the values from the last one are the ones printed.
        foreach (Refuge refuge in Refuges.For(building.ColonyId))
        {
            if (refuge.Id != building.Id)
            {
                continue;
            }

            registered = true;
            usable = refuge.Usable;
            room = refuge.Room;
            if (usable && site.House?.Shape != null)
            {
                // The test point lies 0.75 along the inward direction from the door, at zero
                // height. A door at (10, 5) with inward (0, 1) tests (10, 5.75).
                Vec3 hatch = new(refuge.Door.X, 0f, refuge.Door.Z);
                Vec3 inward = new(refuge.Inward.X, 0f, refuge.Inward.Z);
                spotInside = site.House.Shape.Contains(hatch + inward * 0.75f) ? "in" : "out";
            }
        }

        // usable prints 1 only for a registered and usable refuge. An unregistered hut prints
        // room=0 and inward=-.
        BuildCommand.Print($"vc_housejobs: {label} refuge {TypeOf(site)} usable={(registered && usable ? 1 : 0)} inward={spotInside} room={room}");
    }

    static CitizenAI AiOf(Citizen citizen) =>
        citizen != null ? citizen.GetComponent<CitizenAI>() : null;

    /// <summary>
    /// Candidates must be owned by this client, alive, have a CitizenAI and pass the given filter.
    /// The nearest by flat distance wins, or null when none qualify.
    /// </summary>
    static Citizen NearestSettler(Vector3 point, System.Func<Citizen, bool> may)
    {
        return Citizen.All.Where(c => c != null && c.IsOwner && c.Body != null && !c.Body.IsDead() && AiOf(c) != null && may(c))
            .OrderBy(c => Utils.DistanceXZ(c.transform.position, point)).FirstOrDefault();
    }

    /// <summary>A point where a settler may stand: the ground a hut's own check reads, else the zone's ground.</summary>
    static Vector3 OnFloor(float x, float z)
    {
        // Uses the height HouseCommand reads when it finds a floor, and otherwise the zone's
        // ground height.
        Vector3 point = new(x, 0f, z);
        point.y = HouseCommand.FloorAt(point, out float floorY) ? floorY : ZoneSystem.instance.GetGroundHeight(point);
        return point;
    }

    static IEnumerator Wedge(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "wedge", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            yield break;
        }

        // Past a settler already wedged, so each wedge test takes a fresh one.
        Citizen settler = NearestSettler(site.transform.position, c => !s_wedged.Contains(c));
        if (settler == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} wedge: no settler");
            yield break;
        }

        // The settler is recorded before placement, so even a failed wedge keeps it out of later
        // wedge tests. Entries stay in the set across runs.
        s_wedged.Add(settler);
        CitizenAI ai = AiOf(settler);
        ai.PlaceForTest(OnFloor(x, z));
        yield return new WaitForSeconds(WedgeDelay);

        // WedgeForTest reports whether the settler moved; a destroyed AI counts as not moved.
        bool moved = ai != null && ai.WedgeForTest();
        // One frame passes so the position read below reflects the wedge.
        yield return null;
        float? gap = settler != null ? FromFirstSpot(site, settler.transform.position) : null;
        // 99 is printed when the settler is gone or the house has no door spot.
        BuildCommand.Print($"vc_housejobs: {label} wedge moved={(moved ? 1 : 0)} fromdoor={F(gap ?? 99f)}");
    }

    static void Recall(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "recall", args, 2);
        if (site == null)
        {
            return;
        }

        // Any settler nearest the hut will do here; recall places no one and holds no one.
        Citizen settler = NearestSettler(site.transform.position, c => true);
        if (settler == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} recall: no settler");
            return;
        }

        // The outside spot is asked for from the hut's origin.
        Vector3? spot = AiOf(settler).SpotOutsideForTest(site, site.transform.position);
        float? gap = spot.HasValue ? FromFirstSpot(site, spot.Value) : null;
        bool outside = spot.HasValue && site.House?.Shape != null && !site.House.Shape.Contains(CoreVectors.V(spot.Value));
        // fromdoor prints -1 when no spot was found. outside=1 needs a spot, a house shape, and
        // the spot lying outside that shape.
        BuildCommand.Print($"vc_housejobs: {label} recall spot={(spot.HasValue ? 1 : 0)} fromdoor={F(gap ?? -1f)} outside={(outside ? 1 : 0)}");
    }

    /// <summary>Places the nearest free settler at a point and walks it to a goal, the room's centre unless one is
    /// given, then reports whether it arrived, how long it took and how many doors it passed.</summary>
    static IEnumerator Walk(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "walk", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            yield break;
        }

        if (site.House?.Shape == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} walk: no room");
            yield break;
        }

        // A settler without a job first, and never one another test is already holding.
        Citizen settler = NearestSettler(new Vector3(x, 0f, z), c => string.IsNullOrEmpty(c.Record.Job) && !AiOf(c).HeldForTest)
            ?? NearestSettler(new Vector3(x, 0f, z), c => !AiOf(c).HeldForTest);
        if (settler == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} walk: no settler");
            yield break;
        }

        CitizenAI ai = AiOf(settler);
        ai.PlaceForTest(OnFloor(x, z));

        // The goal is the point at indexes 6 and 7 when both parse. Otherwise it is the centre of
        // the shape's cell (0, 0), converted to a Unity vector.
        Vector3 goal = Point(args, 6, out float goalX, out float goalZ)
            ? OnFloor(goalX, goalZ)
            : CoreVectors.U(site.House.Shape.CentreOf(0, 0));
        // The counter is read before walking so the printed passes covers only this walk.
        int passesBefore = ai.DoorPasses;
        ai.TestWalk(goal, WalkSeconds, false);

        float started = Time.time;
        // Checked once per frame until the walk ends near the goal or WalkSeconds pass. A
        // destroyed AI also ends the loop.
        while (ai != null && !AtGoal(ai, goal) && Time.time - started < WalkSeconds)
        {
            yield return null;
        }

        bool arrived = ai != null && AtGoal(ai, goal);
        // -1 when the AI was destroyed during the walk. Seconds are rounded, so 42.6 prints as 43.
        int passes = ai != null ? ai.DoorPasses - passesBefore : -1;
        BuildCommand.Print($"vc_housejobs: {label} walk arrived={(arrived ? 1 : 0)} seconds={Mathf.RoundToInt(Time.time - started).ToString(CultureInfo.InvariantCulture)} passes={passes}");
    }

    /// <summary>Walks a settler to the room's centre and, once it is using a door and approaching it, asks it to slip
    /// to another point; then reports whether it still arrived and how many door give-ups that cost.</summary>
    static IEnumerator SlipIn(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "slipin", args, 2);
        // Both the start point and the slip point must parse; otherwise the coroutine ends without
        // printing.
        if (site == null || !Point(args, 4, out float x, out float z) || !Point(args, 6, out float ix, out float iz))
        {
            yield break;
        }

        if (site.House?.Shape == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} slipin: no room");
            yield break;
        }

        // The nearest that may be taken by placement, same want as the walk command.
        Citizen settler = NearestSettler(new Vector3(x, 0f, z), c => string.IsNullOrEmpty(c.Record.Job) && !AiOf(c).HeldForTest)
            ?? NearestSettler(new Vector3(x, 0f, z), c => !AiOf(c).HeldForTest);
        if (settler == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} slipin: no settler");
            yield break;
        }

        CitizenAI ai = AiOf(settler);

        ai.PlaceForTest(OnFloor(x, z));
        Vector3 goal = CoreVectors.U(site.House.Shape.CentreOf(0, 0));
        // Read before the walk so gaveup counts only give-ups from this test.
        int giveUpsBefore = ai.DoorGiveUps;
        ai.TestWalk(goal, WalkSeconds, false);

        float started = Time.time;
        // Waits up to 15 seconds for the settler to start using a door; if it never does, no slip
        // is asked for.
        while (ai != null && !ai.UsingDoor && Time.time - started < 15f)
        {
            yield return null;
        }

        bool door = ai != null && ai.UsingDoor;
        bool approaching = false;
        if (door)
        {
            // A further half second passes before checking whether the settler is approaching the
            // door, and the slip is sent only in that state.
            yield return new WaitForSeconds(0.5f);
            approaching = ai != null && ai.DoorApproachingForTest;
            if (approaching)
            {
                ai.SlipForTest(OnFloor(ix, iz));
            }
        }

        // Timing restarts here, so seconds measures from the slip, or from the end of the door
        // wait when there was no slip. Arrival gets up to 60 more seconds.
        float slipped = Time.time;
        while (ai != null && !AtGoal(ai, goal) && Time.time - slipped < 60f)
        {
            yield return null;
        }

        bool arrived = ai != null && AtGoal(ai, goal);
        int gaveUp = ai != null ? ai.DoorGiveUps - giveUpsBefore : -1;
        BuildCommand.Print($"vc_housejobs: {label} slipin door={(door ? 1 : 0)} approaching={(approaching ? 1 : 0)} arrived={(arrived ? 1 : 0)} " +
            $"seconds={Mathf.RoundToInt(Time.time - slipped).ToString(CultureInfo.InvariantCulture)} gaveup={gaveUp}");
    }

    /// <summary>Whether a test walk has finished within reach of its goal.</summary>
    static bool AtGoal(CitizenAI ai, Vector3 goal) =>
        ai.TestWalkDone && Utils.DistanceXZ(ai.transform.position, goal) <= ArrivedWithin;

    /// <summary>The chests, crafting stations and tables the hut's storehouse and mead hall find after a rescan.</summary>
    static void Things(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "things", args, 2);
        if (site == null)
        {
            return;
        }

        StorehouseModule stores = site.GetComponent<StorehouseModule>();
        MeadHallModule hall = site.GetComponent<MeadHallModule>();
        // Both modules rescan before counting so the counts reflect pieces placed since the last
        // scan. A missing module counts as zero.
        stores?.Rescan();
        hall?.Rescan();

        int chests = stores != null ? stores.Chests.Count : 0;

        // Stations adds the hall's Stations list to its separate crafting count.
        int stations = hall != null ? hall.Stations().Count + hall.CraftingCountForTest : 0;
        int tables = hall != null ? hall.Tables().Count : 0;

        BuildCommand.Print($"vc_housejobs: {label} things {TypeOf(site)} chests={chests} stations={stations} tables={tables}");
    }

    /// <summary>Whether a point, at its site's own height, is held by the hut's mead hall.</summary>
    static void Holds(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "holds", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            return;
        }

        MeadHallModule hall = site.GetComponent<MeadHallModule>();
        // The point is tested at the site's height; a hut with no mead hall prints holds=0.
        bool holds = hall != null && hall.Holds(new Vector3(x, site.transform.position.y, z));
        BuildCommand.Print($"vc_housejobs: {label} holds={(holds ? 1 : 0)}");
    }

    /// <summary>Places one wooden chest on the floor at a point, made by the local player.</summary>
    static void AddChest(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "addchest", args, 2);
        Player player = Player.m_localPlayer;
        // HutAt prints its own line for a missing hut, but a missing player or point returns with
        // nothing printed.
        if (site == null || player == null || !Point(args, 4, out float x, out float z))
        {
            return;
        }

        // The chest is looked up by prefab name in the scene's prefab list.
        GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
        if (prefab == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} addchest: no chest prefab");
            return;
        }

        // The chest stands on the floor height OnFloor finds, upright with no rotation.
        Vector3 point = OnFloor(x, z);
        GameObject chest = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
        // The chest's creator is the local player's id, with a default platform user id.
        chest.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
        BuildCommand.Print($"vc_housejobs: {label} addchest placed");
    }

    /// <summary>The residence's beds, their count, ids and numbers, and whether the list matches the longest one this
    /// hut has shown so far.</summary>
    static void Beds(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "beds", args, 2);
        if (site == null)
        {
            return;
        }

        ResidenceModule home = site.GetComponent<ResidenceModule>();
        // A hut with no residence gives an empty list. Bed ids keep the residence's order.
        List<string> list = home != null ? home.Beds().Select(b => b.Id).ToList() : new List<string>();
        // Each id is turned into its bed number, in the same order as the ids.
        string numbers = string.Join(",", list.Select(id => ResidenceModule.BedNumberOf(id).ToString(CultureInfo.InvariantCulture)));
        string huts = site.Building.Id;
        // The stored list is replaced whenever the new one is at least as long. For example, 3
        // beds are stored; a later run with 2 prints same=0; a later run with 3 different beds
        // replaces the stored list and prints same=1.
        if (!s_longestBeds.TryGetValue(huts, out List<string> longest) || list.Count >= longest.Count)
        {
            s_longestBeds[huts] = longest = list;
        }

        bool same = list.SequenceEqual(longest);
        BuildCommand.Print($"vc_housejobs: {label} beds {TypeOf(site)} count={list.Count} ids={string.Join(",", list)} number={numbers} same={(same ? 1 : 0)}");
    }

    /// <summary>How many of a site's beds a settler is lying in, checked each second until all are taken or time runs out.</summary>
    static IEnumerator Lying(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "lying", args, 2);
        if (site == null)
        {
            yield break;
        }

        ResidenceModule home = site.GetComponent<ResidenceModule>();
        // Each entry pairs a bed with its place. With no residence the list is empty, and the
        // first pass ends the loop because 0 >= 0.
        List<KeyValuePair<string, Vector3>> beds = home != null ? home.BedPlacesForTest : new();
        float until = Time.time + LyingSeconds;
        int lying;
        do
        {
            // A bed counts when any settler that is lying is within InBedWithin of it. One settler
            // between two close beds can count for both.
            lying = beds.Count(bed =>
                Citizen.All.Any(c => AiOf(c) != null && AiOf(c).LyingForTest && Utils.DistanceXZ(c.transform.position, bed.Value) <= InBedWithin));
            // Stops once every bed is taken or the time budget is spent; otherwise it checks again
            // one second later.
            if (lying >= beds.Count || Time.time >= until)
            {
                break;
            }

            yield return new WaitForSeconds(1f);
        }
        while (site != null);

        if (site == null)
        {
            yield break;
        }

        BuildCommand.Print($"vc_housejobs: {label} lying {TypeOf(site)} beds={beds.Count} lying={lying}");
    }

    /// <summary>The one driver's hand on a bed's owner: on claims it for the local player, off clears the claim.</summary>
    static void Claim(string label, string[] args)
    {
        Player player = Player.m_localPlayer;
        // Needs X Z and a fifth word, and a local player; any failure prints the same usage line.
        if (!(Point(args, 2, out float x, out float z) && args.Length >= 5) || player == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} claim: X Z on|off expected");
            return;
        }

        // Only "on" claims the bed; any other word clears the claim.
        string way = args[4].ToLowerInvariant();

        List<Piece> near = new();
        Vector3 where = new(x, 0f, z);
        where.y = ZoneSystem.instance.GetGroundHeight(where);
        Piece.GetAllPiecesInRadius(where, NearBedRadius, near);
        // The nearest piece within NearBedRadius that has a Bed component is chosen.
        Piece bed = near.Where(p => p != null && p.GetComponent<Bed>() != null)
            .OrderBy(p => Utils.DistanceXZ(p.transform.position, where)).FirstOrDefault();
        ZNetView view = bed != null ? bed.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            BuildCommand.Print($"vc_housejobs: {label} claim: no bed near");
            return;
        }

        // Ownership is taken first so the owner fields below are written by this client as owner.
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }

        bool on = way == "on";
        // Clearing writes owner 0 and an empty name.
        view.GetZDO().Set(ZDOVars.s_owner, on ? player.GetPlayerID() : 0L);
        view.GetZDO().Set(ZDOVars.s_ownerName, on ? player.GetPlayerName() : "");
        BuildCommand.Print($"vc_housejobs: {label} claim {(on ? "on" : "off")}");
    }

    /// <summary>Strikes the nearest plain building piece three times - as a falling tree, as an impact and as the
    /// player - and prints its health before and after each strike.</summary>
    static IEnumerator Tree(string label, string[] args)
    {
        Player player = Player.m_localPlayer;
        if (!(Point(args, 2, out float x, out float z) && player != null))
        {
            BuildCommand.Print($"vc_housejobs: {label} tree: PX PZ expected");
            yield break;
        }

        // Any piece that wears, is not a chest and is not a colony building.
        Vector3 where = new(x, 0f, z);
        where.y = ZoneSystem.instance.GetGroundHeight(where);
        List<Piece> near = new();
        // Pieces are searched within 20 of the point, lifted to ground height.
        Piece.GetAllPiecesInRadius(where, 20f, near);
        Piece piece = near
            .Where(p => p != null && p.GetComponent<WearNTear>() != null && p.GetComponent<Container>() == null
                && p.GetComponent<ColonyBuilding>() == null)
            .OrderBy(p => Utils.DistanceXZ(p.transform.position, where)).FirstOrDefault();
        if (piece == null)
        {
            BuildCommand.Print($"vc_housejobs: {label} tree: no piece near");
            yield break;
        }

        WearNTear wear = piece.GetComponent<WearNTear>();
        string prefab = Utils.GetPrefabName(piece.gameObject);

        // The three strikes always run in this order against the same piece, so each later reading
        // starts from the health left by the strike before.
        foreach (string kind in new[] { "falling", "rolling", "attacker" })
        {
            int before = Percent(wear);
            HitData hit = new()
            {
                m_point = piece.transform.position,
                m_dir = Vector3.down,
                m_hitType = kind == "rolling" ? HitData.HitType.Impact
                    : kind == "attacker" ? HitData.HitType.PlayerHit
                    : HitData.HitType.Tree
            };

            // Each strike deals TreeHit times the piece's m_health value; an m_health of 400 gives
            // 80 damage per strike.
            hit.m_damage.m_damage = wear.m_health * TreeHit;
            if (kind == "attacker")
            {
                // Only the player strike carries an attacker.
                hit.SetAttacker(player);
            }

            wear.Damage(hit);

            // One frame passes so the health reading after the strike reflects the damage.
            yield return null;

            // The strike may have destroyed the piece.
            if (wear == null)
            {
                yield break;
            }

            BuildCommand.Print($"vc_housejobs: {label} tree {kind} {prefab} {before}% -> {Percent(wear)}%");
        }
    }

    /// <summary>
    /// The health fraction is shown as a whole percent, so 0.456 prints as 46.
    /// </summary>
    static int Percent(WearNTear wear) =>
        Mathf.RoundToInt(wear.GetHealthPercentage() * 100f);

    /// <summary>The hut's upgrade preview: the first verdict on the new site and how many pieces it puts back.</summary>
    static void Upgrade(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "upgrade", args, 2);
        if (site == null)
        {
            return;
        }

        // A null preview, or one with no site or findings, prints first=none and putbacks=0.
        UpgradePreview preview = site.PreviewUpgrade();
        string first = preview?.Site != null ? HouseCommand.RedName(preview.Site.Red) : "none";
        int putBacks = preview?.Findings != null ? preview.Findings.PutBacks : 0;
        BuildCommand.Print($"vc_housejobs: {label} upgrade {TypeOf(site)} first={first} putbacks={putBacks}");
    }

    /// <summary>The first verdict for a building kind placed at a point with a yaw.</summary>
    static void SiteVerdictLine(string label, string[] args)
    {
        // The kind word is read from index 2; a word TypeByWord does not map gives null and the
        // usage line.
        BuildingType type = args.Length > 2 ? DevHelpers.TypeByWord(args[2]) : null;

        // Six words are needed: verb, label, KIND, X, Z, YAW.
        if (type == null || !Point(args, 3, out float x, out float z) || args.Length < 6 || !Number(args[5], out float yaw))
        {
            BuildCommand.Print($"vc_housejobs: {label} site: KIND X Z YAW expected");
            return;
        }

        Vector3 point = new(x, 0f, z);
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        // The yaw is read in degrees around the vertical axis, and the point sits on ground
        // height. A null verdict prints "no-design".
        SiteVerdict verdict = DevHelpers.Judge(type, point, Quaternion.Euler(0f, yaw, 0f));
        BuildCommand.Print($"vc_housejobs: {label} site {type.Id} first=" + (verdict != null ? HouseCommand.RedName(verdict.Red) : "no-design"));
    }

    static void Ground(string label, string[] args)
    {
        ConstructionModule site = HutAt(label, "ground", args, 2);
        if (site == null || !Point(args, 4, out float x, out float z))
        {
            return;
        }

        // near=1 when SiteSurvey finds another building within 1.0 of the point, with the hut
        // passed along to the search.
        BuildCommand.Print($"vc_housejobs: {label} ground near={(SiteSurvey.OtherBuildingNear(site, x, z, 1.0f) != null ? 1 : 0)}");
    }
}
