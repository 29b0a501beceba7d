/*
 * Judges, while a hut ghost is being positioned, whether its spot is a room a hut may take, and
 * keeps the outcome for the building that gets placed. Look runs each frame with the ghost's spot.
 * It tracks whether the ghost has rested, has NewSpot probe a fresh spot when needed, and once the
 * floor scan started by NewSpot has finished, builds HouseFacts and hands them to Judged, which
 * sets Verdict, Findings and NotARoom. All state is static and shared, and a scan counter lets the
 * callbacks of abandoned scans be ignored. NoteGreen or Note store one record, which TakeFor or
 * MissedFor consume once, and Forget resets the rest.
 */
namespace VikingColonies.Construction;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Core;

// Looks at the spot chosen for a hut. The spot is probed at once. If it is under a roof, the floor is flooded by a coroutine over several frames, so placing is never held up. The judging itself is HouseCheck.
internal static class HousePlacing
{
    // What was judged for a placement, kept until the building placed there takes it.
    private sealed class Noted
    {
        /// <summary>
        /// Matched against the placed building's TypeId in TakeFor and MissedFor.
        /// </summary>
        public string TypeId;
        /// <summary>
        /// At and Yaw are compared with the placed building's transform through
        /// HouseSpot.HandsOver.
        /// </summary>
        public Vector3 At;
        public float Yaw;
        /// <summary>
        /// Real seconds since startup when noted; the ten-second window in TakeFor and MissedFor is
        /// measured from it.
        /// </summary>
        public double When;
        public HouseRecord Record;
        public List<HousePiece> Pieces;
    }

    /// <summary>
    /// Holds at most one note. A newer Note replaces an older one, and taking or missing it sets
    /// this back to null.
    /// </summary>
    private static Noted s_noted;

    // The spot last looked at, and the scan looking into it.
    private static bool s_haveSpot;
    private static Vector3 s_spotAt;
    private static Quaternion s_spotTurn;
    /// <summary>
    /// Bumped by every StopScan and every new scan. A scan's callback and its logging act only
    /// while the number they captured still matches.
    /// </summary>
    private static int s_scanNumber;
    /// <summary>
    /// Kept so StopScan can stop the coroutine.
    /// </summary>
    private static Coroutine s_running;
    private static bool s_roofed;
    private static bool s_facesWall;
    private static bool s_scanning;
    /// <summary>
    /// Null while scanning, after a failed scan and before any scan.
    /// </summary>
    private static RoomScanResult s_result;
    /// <summary>
    /// The type id whose verdict already stands for the current result. It is cleared when the spot
    /// or result changes, so Look judges again.
    /// </summary>
    private static string s_judgedFor;

    // Where the ghost stood on the last frame, and whether it has rested since.
    private static Vector3 s_lastAt;
    private static float s_lastYaw;
    private static bool s_rested;
    /// <summary>
    /// -1 means no frame has been seen yet.
    /// </summary>
    private static int s_lastFrame = -1;

    // How many spots were probed, and the slowest, for the log.
    private static int s_spots;
    private static double s_spotMost;
    /// <summary>
    /// Never reset, so the probe warning is logged only once.
    /// </summary>
    private static bool s_spotFailedTold;

    // Whether the spot last looked at is exactly this one. Forgets it otherwise.
    public static bool FreshFor(Vector3 at, Quaternion turn)
    {
        // Only the yaw of each rotation is compared; pitch and roll play no part.
        if (s_haveSpot && HouseSpot.Exact(at.V(), turn.eulerAngles.y, s_spotAt.V(), s_spotTurn.eulerAngles.y)) return true;
        s_haveSpot = false;
        return false;
    }

    // The same, with the scan of the spot finished.
    internal static bool SettledFor(Vector3 at, Quaternion turn)
        => s_haveSpot && !s_scanning && HouseSpot.Exact(at.V(), turn.eulerAngles.y, s_spotAt.V(), s_spotTurn.eulerAngles.y);

    // The spot is out of date once it has been used.
    public static void Used() => s_haveSpot = false;

    public static void ClearNote() => s_noted = null;

    // Whether a note was left for a building of this type within the last ten seconds. The note is dropped either way.
    public static bool MissedFor(ColonyBuilding placed)
    {
        Noted n = s_noted;
        if (n == null || placed == null || n.TypeId != placed.TypeId) return false;
        s_noted = null;
        // Example: a note made at 100.0 s and a check at 107.5 s gives age 7.5 and true. A
        // negative age gives false.
        double age = Time.realtimeSinceStartupAsDouble - n.When;
        return age >= 0 && age <= 10;
    }

    // Notes the scanned room for the placement, unless there is none or it was judged red.
    public static void NoteGreen(BuildingType type, Vector3 at, Quaternion turn)
    {
        RoomScanResult r = s_result;
        // Returning here leaves any older note in place, since Note is never reached.
        if (r == null || r.Shape == null || Verdict == null || Verdict.Colour == SiteColour.Red) return;
        // The scan time is the network time in seconds, or 0 when there is no ZNet instance.
        HouseRecord rec = RecordFrom(r, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
        Note(type, at, turn, rec, HouseGather.Pieces(r));
    }

    // The record of a scanned room, with its doors and openings, those leading out first.
    internal static HouseRecord RecordFrom(RoomScanResult r, double scannedAt)
    {
        // Area is the cell count of the shape. By names the creator HouseHuts.MostCreator picks
        // among the room's pieces, looked up through HouseNames.Of.
        HouseRecord record = new() { Shape = r.Shape, Area = r.Shape.Count, ScannedAt = scannedAt, By = HouseNames.Of(HouseHuts.MostCreator(HouseGather.Creators(r))) };
        List<Door> doors = new();
        List<bool> outward = new();
        // Each group is one door. Its first edge gives the door's index into the probe's door
        // list.
        foreach (var group in RoomEdges.DistinctDoors(r.DoorEdges))
        {
            int index = group[0].Door;
            // With no probe, or an index outside its list, the door is left out of the record
            // entirely.
            Door d = r.Probe != null && index >= 0 && index < r.Probe.Doors.Count ? r.Probe.Doors[index] : null;
            if (d == null) continue;
            doors.Add(d);
            // When it cannot be checked, a way counts as leading out.
            outward.Add(LeadsOut(r, group));
        }
        // The ways out first, in the order they were found, and then the others.
        foreach (bool wanted in new[] { true, false })
            for (int i = 0; i < doors.Count; i++)
                if (outward[i] == wanted)
                {
                    var way = DoorUser.DoorwayOf(doors[i]);
                    record.Doors.Add(way.Middle);
                    // Doors and DoorForward are filled in step, so one index gives a doorway's
                    // middle and its flat facing.
                    record.DoorForward.Add(way.Forward.Flat);
                    if (wanted) record.DoorsOut++;
                }
        // Same again for the gaps in the walls.
        foreach (bool wanted in new[] { true, false })
            foreach (var group in RoomEdges.Gaps(r.Openings))
                if (LeadsOut(r, group) == wanted)
                {
                    record.Openings.AddRange(group);
                    if (wanted) record.OpeningsOut += group.Count;
                }
        return record;
    }

    // Whether a way in leads out of the hut. With nothing to ask about it, it does.
    private static bool LeadsOut(RoomScanResult r, List<RoomEdge> group) => r.Way == null || r.Way.Reaches(group);

    // Remembered as the hut is placed, with its record and pieces. Not kept without a record.
    public static void Note(BuildingType type, Vector3 at, Quaternion turn, HouseRecord rec, List<HousePiece> pieces)
    {
        // Without a type or record, an existing note is kept, not cleared.
        if (type == null || rec == null) return;
        // A null piece list is stored as an empty one, so takers can loop over it without a check.
        s_noted = new Noted { TypeId = type.Id, At = at, Yaw = turn.eulerAngles.y, When = Time.realtimeSinceStartupAsDouble, Record = rec, Pieces = pieces ?? new List<HousePiece>() };
    }

    // Takes what is remembered for a hut that has just turned into a colony building where it was put down and facing the way it was.
    public static bool TakeFor(ColonyBuilding placed, out HouseRecord rec, out List<HousePiece> pieces)
    {
        rec = null;
        pieces = null;
        Noted n = s_noted;
        if (n == null || placed == null) return false;
        // HandsOver compares the noted spot, yaw and time with the placed building's transform and
        // the current time.
        if (n.TypeId != placed.TypeId || !HouseSpot.HandsOver(n.At.V(), n.Yaw, n.When, placed.transform.position.V(), placed.transform.rotation.eulerAngles.y,
            Time.realtimeSinceStartupAsDouble))
        {
            // Past ten seconds the note is stale and is thrown away.
            if (Time.realtimeSinceStartupAsDouble - n.When > 10) s_noted = null;
            return false;
        }
        // Cleared before being handed out, so one note serves only one building.
        s_noted = null;
        rec = n.Record;
        pieces = n.Pieces;
        return true;
    }

    // The doors gathered near where they were last gathered.
    private static List<Door> s_doors;
    /// <summary>
    /// NewSpot reuses the doors while the spot stays within 36 units across the ground of this
    /// point.
    /// </summary>
    private static Vector3 s_doorsAt;

    // Forgets the gathered doors, so they are gathered afresh.
    public static void DoorsChanged() => s_doors = null;

    // Whether a verdict stands for the spot.
    public static bool OnHousePath => Verdict != null;

    // Still looking at the place chosen just now.
    public static bool Scanning => s_scanning;

    /// <summary>
    /// Null when there is no verdict: no roof, a failed scan, or not a room. While scanning it is
    /// red with the Scanning reason.
    /// </summary>
    public static SiteVerdict Verdict { get; private set; }

    public static SiteFindings Findings { get; private set; }

    /// <summary>
    /// The localized reason shown when the spot is judged not to be a room; empty otherwise.
    /// </summary>
    public static string NotARoom { get; private set; } = "";

    // What the room is made of. Null when there is no verdict or no scan result.
    public static RoomShape Shape => Verdict != null && s_result != null ? s_result.Shape : null;

    // The probe of the scanned room. Null when there is no scan result.
    public static RoomProbe Probe => s_result != null ? s_result.Probe : null;

    // Judges the spot a hut is to be placed at.
    public static void Look(BuildingType type, Vector3 at, Quaternion turn)
    {
        // Outside a world where huts are live, or for a type that may not be a hut, everything
        // held is forgotten.
        if (!HouseHuts.LiveIn(ZNet.instance != null ? ZNet.instance.GetWorldName() : "") || type == null || !HouseHuts.MayBe(type.Id))
        {
            Forget();
            return;
        }
        // The rest check runs once per frame, even when Look is called several times in that
        // frame.
        if (Time.frameCount != s_lastFrame)
        {
            // Whether the ghost has rested since the last frame.
            s_rested = s_lastFrame >= 0 && HouseSpot.Rested(at.V(), turn.eulerAngles.y, s_lastAt.V(), s_lastYaw);
            s_lastAt = at;
            s_lastYaw = turn.eulerAngles.y;
            s_lastFrame = Time.frameCount;
        }
        // A new spot is probed when none is held or the ghost has moved enough.
        if (!s_haveSpot || HouseSpot.Rescan(at.V(), turn.eulerAngles.y, s_spotAt.V(), s_spotTurn.eulerAngles.y, s_rested)) NewSpot(at, turn);
        if (!s_roofed)
        {
            // Not under a roof: no verdict.
            Off("");
            return;
        }
        if (s_facesWall)
        {
            // Facing a wall is judged once, without a scan.
            if (s_judgedFor == type.Id) return;
            Judged(type, new HouseFacts { Status = RoomStatus.Found, FacesWall = true, TypeId = type.Id }, null, at);
            return;
        }
        if (s_scanning)
        {
            // While the scan runs the spot is red.
            var f = new SiteFindings();
            f.AddRed(RedReason.Scanning);
            Findings = f;
            Verdict = SiteCheck.Judge(f, 5, null);
            NotARoom = "";
            // Cleared so that a full judgement follows once the scan ends.
            s_judgedFor = null;
            return;
        }
        if (s_result == null)
        {
            // The scan failed: no verdict.
            Off("");
            return;
        }
        // The verdict stands until NewSpot or Forget clears s_judgedFor.
        if (s_judgedFor == type.Id) return;
        Stopwatch judging = Stopwatch.StartNew();
        RoomScanResult flood = s_result;
        int cells = flood.Shape != null ? flood.Shape.Count : 0;
        // A found room of fewer than 2 cells counts as no room. Example: a Found scan of one cell
        // gives the not-a-room reason; with two cells it goes on to be weighed.
        if (flood.Status == RoomStatus.NoRoom || flood.Status == RoomStatus.Unknown || flood.Status == RoomStatus.Found && cells < 2)
        {
            // Not a room: no verdict, only the reason. Judged once, so it is not written over every frame.
            Off(Localization.instance.Localize("$vc_house_not_a_room"));
            s_judgedFor = type.Id;
            return;
        }
        // For statuses other than Found, the facts carry only status, reason, cell count and ways
        // in.
        var facts = new HouseFacts
        {
            Status = flood.Status, Why = flood.Why, Cells = cells, TypeId = type.Id,
            WaysIn = flood.WaysIn,
        };
        if (flood.Status == RoomStatus.Found)
        {
            facts.StandFree = HouseHuts.StandFree(flood.Probe, HouseGather.SpotClear(flood, null), cells);
            ColonyBuilding hall = SiteScanner.ColonyFor(at);
            // The colony id of the hall at the spot is passed along, or null when there is none.
            HouseGather.Count(flood, ZDOID.None, out facts.Beds, out facts.Chests, out facts.Cauldron, out facts.Table, hall?.ColonyId);
            // What the room shares with other huts and sites.
            Neighbours(flood.Shape, out facts.RoomTaken, out facts.OverSite, out facts.RoomStacked);
            facts.DoorsPast = flood.DoorsPast;
            facts.PartOfHut = HouseGather.Tagged(flood);
            // 0 stands for no local player, and then own is false.
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            bool own = me != 0 && hall != null && ColonyBuilding.OwnerOfColony(hall.ColonyId) == me;
            // The player passes if they own the colony of the hall here, or if MostBuiltBy finds
            // they built most of the room's pieces.
            facts.BuiltMostOrOwns = own || HouseHuts.MostBuiltBy(HouseGather.Creators(flood), me);
        }
        Judged(type, facts, flood, at);
        judging.Stop();
        Log.Info(string.Format(CultureInfo.InvariantCulture, "vc_house: weighed cells={0} ms={1:0.0}", cells, judging.Elapsed.TotalMilliseconds));
    }

    /// <summary>
    /// Builds the findings from the site rules, the colony permission and HouseCheck's room rules,
    /// then draws the verdict. The facing-wall case uses it with no scan result.
    /// </summary>
    private static void Judged(BuildingType type, HouseFacts facts, RoomScanResult r, Vector3 at)
    {
        var findings = new SiteFindings();
        // The floor of each cell of the room, for the rules about what is near it. The spot itself where there is none.
        List<Vector3> walls = new();
        if (r != null && r.Shape != null && r.Probe != null)
            foreach (int key in r.Shape.Cells)
            {
                RoomShape.Unkey(key, out int x, out int z);
                Vector3 c = r.Probe.Centre(x, z);
                c.y = r.Probe.FloorY(x, z);
                walls.Add(c);
            }
        // With no scan result, as when facing a wall, the rules see only the spot itself.
        if (walls.Count == 0) walls.Add(at);
        SiteScanner.CheckRules(findings, at, walls, null, type, false);
        // Red where the local player may not build in that colony.
        if (!ColonyPermissions.LocalMayBuildAt(SiteScanner.ColonyFor(at), at)) findings.AddRed(RedReason.NotYourColony);
        // HouseCheck adds its findings after the site rules, into the same SiteFindings the
        // verdict is drawn from.
        HouseCheck.Judge(facts, findings);
        Findings = findings;
        Verdict = SiteCheck.Judge(findings, 5, null);
        NotARoom = "";
        s_judgedFor = type.Id;
    }

    // What a room overlaps: another hut's room, a hut known only by its chest, or a building site.
    internal static void Neighbours(RoomShape shape, out bool taken, out bool overSite, out bool stacked, ConstructionModule self = null)
    {
        // All three start false, and a null shape returns them that way.
        taken = overSite = stacked = false;
        if (shape == null) return;
        foreach (ConstructionModule other in ConstructionModule.All)
        {
            // self lets a module test its own room without matching itself.
            if (other == null || !other.IsValid || other == self) continue;
            if (other.IsHouse)
            {
                HouseRecord rec = other.House;
                if (rec != null && rec.Shape != null && shape.Shares(rec.Shape)) taken = true;
                // One hut may make a room both taken and stacked.
                if (rec != null && rec.Shape != null && shape.Stacks(rec.Shape)) stacked = true;
                // A hut with no record is known only by its chest.
                if (rec == null && HouseHuts.ChestIn(shape, other.transform.position.V())) taken = true;
            }
            else
            {
                BuildOrderRecord o = other.Order;
                // A site with no order, or a finished one, is tested by its room footprint shrunk
                // through Grow(-0.5f); otherwise by its site footprint. A null footprint is not
                // counted.
                Footprint of = o == null || o.State == BuildState.Done ? other.RoomFootprint?.Grow(-0.5f) : other.SiteFootprint;
                if (of != null && shape.Overlaps(of)) overSite = true;
            }
        }
    }

    // Probes a new spot at once, and starts the scan of its floor when it is under a roof and not facing a wall.
    private static void NewSpot(Vector3 at, Quaternion turn)
    {
        // Stopping the old scan bumps s_scanNumber first, so its callback can no longer write
        // s_result.
        StopScan();
        s_haveSpot = true;
        s_spotAt = at;
        s_spotTurn = turn;
        s_result = null;
        s_judgedFor = null;
        Stopwatch probing = Stopwatch.StartNew();
        try
        {
            // Doors are found again when none are held, or when the spot is more than 36 units
            // across the ground from where they were found.
            if (s_doors == null || Utils.DistanceXZ(at, s_doorsAt) > 36f)
            {
                s_doors = RoomProbe.FindDoors();
                s_doorsAt = at;
            }
            var probe = new RoomProbe(at, turn, s_doors);
            s_roofed = probe.Roofed(0, -1);
            // Facing a wall is only tested under a roof. It holds when the probe's step reports
            // Blocked.
            s_facesWall = s_roofed && probe.Step(0, -1, 0, 1, out _) == RoomStep.Blocked;
        }
        catch (Exception e)
        {
            // After a failure the spot counts as not roofed, so Look gives no verdict. s_haveSpot
            // stays set, so the spot is not probed again until HouseSpot.Rescan asks for it.
            if (!s_spotFailedTold) Log.Warn("vc_house: looking at the chest's spot failed (" + e.GetType().Name + ": " + e.Message + "); the design path is used");
            s_spotFailedTold = true;
            s_roofed = false;
            s_facesWall = false;
            return;
        }
        finally
        {
            probing.Stop();
            // Counted in finally, so failed probes are counted and timed too.
            s_spots++;
            s_spotMost = Math.Max(s_spotMost, probing.Elapsed.TotalMilliseconds);
        }
        // Without a plugin instance no scan starts. s_scanning stays false and s_result null, so
        // Look treats the spot as a failed scan.
        if (!s_roofed || s_facesWall || Plugin.Instance == null) return;
        s_scanning = true;
        int number = ++s_scanNumber;
        // RoomScan.Run reports its result through the callback, and Measured drives it one step at
        // a time.
        s_running = Plugin.Instance.StartCoroutine(Measured(number, RoomScan.Run(at, turn, s_doors, found =>
        {
            // A scan of a spot since left behind is ignored.
            if (number != s_scanNumber) return;
            s_result = found;
            s_scanning = false;
        })));
    }

    // Runs the scan a step a frame, timing each step, and logs the slowest.
    private static IEnumerator Measured(int number, IEnumerator scan)
    {
        // frames counts MoveNext calls, including the last one that ends the scan.
        int frames = 0;
        double most = 0;
        var watch = new Stopwatch();
        while (true)
        {
            watch.Reset();
            watch.Start();
            bool more;
            try
            {
                // Only MoveNext is inside the try, since C# allows no yield return inside a try
                // that has a catch.
                more = scan.MoveNext();
            }
            catch (Exception e)
            {
                Log.Warn("vc_house: the room scan failed (" + e.GetType().Name + ": " + e.Message + "); the design path is used");
                // A failed scan leaves s_result null, so once s_scanning is off, Look gives no
                // verdict.
                if (number == s_scanNumber) s_scanning = false;
                yield break;
            }
            watch.Stop();
            most = Math.Max(most, watch.Elapsed.TotalMilliseconds);
            frames++;
            if (!more) break;
            // Whatever the scan yields is passed on to Unity, which decides when the next step
            // runs.
            yield return scan.Current;
        }
        // A superseded scan logs nothing.
        if (number != s_scanNumber) yield break;
        int cells = s_result != null && s_result.Shape != null ? s_result.Shape.Count : 0;
        Log.Info(string.Format(CultureInfo.InvariantCulture, "vc_house: scan frames={0} cells={1} ms={2:0.0}", frames, cells, most));
    }

    private static void StopScan()
    {
        // Stopping the coroutine also ends Measured, so its log line is never written.
        if (s_running != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(s_running);
        s_running = null;
        s_scanning = false;
        // Bumped even with no scan running, so any pending callback goes stale.
        s_scanNumber++;
    }

    private static void Off(string notARoom)
    {
        Verdict = null;
        Findings = null;
        NotARoom = notARoom;
    }

    // Forgets the spot, the scan and the doors, after logging how the probing went.
    public static void Forget()
    {
        // Logs the probe count and slowest probe since the last Forget, then resets them.
        if (s_spots > 0)
        {
            Log.Info(string.Format(CultureInfo.InvariantCulture, "vc_house: spots={0} doors={1} ms={2:0.0}", s_spots, s_doors != null ? s_doors.Count : 0, s_spotMost));
            s_spots = 0;
            s_spotMost = 0;
        }
        // With nothing held, repeated calls do nothing more.
        if (!s_haveSpot && s_doors == null && Verdict == null) return;
        StopScan();
        s_haveSpot = false;
        s_result = null;
        s_judgedFor = null;
        s_doors = null;
        // Makes the next Look start the rest check afresh.
        s_lastFrame = -1;
        Off("");
    }

    private static void NewWorld()
    {
        Forget();
        // Forget leaves the note alone, so it outlasts the ghost being forgotten. A new game drops
        // it as well.
        s_noted = null;
    }

    [HarmonyPatch]
    private static class NewWorldHook
    {
        // A new game forgets what was looked at and noted.
        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        private static void AfterGameStart() => NewWorld();
    }
}
