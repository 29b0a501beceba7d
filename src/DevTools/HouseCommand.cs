/*
 * Runs a test-world console command that drives a colony's house huts and the pieces of their
 * rooms, printing exactly one "vc_house:" line per result. Run handles the hut-level verbs and
 * passes every other verb to RunBuilderVerb, which handles the piece verbs. Most verbs first look
 * up the house hut nearest an X Z pair or the player: Near searches within HutReach, while
 * HouseNear searches within HouseReach and also needs a readable record. Static fields carry state
 * from one call to the next: take feeds rebuild and hammer, break feeds fill and occupy, add feeds
 * the next "atop", and counts are kept so a later reading can be compared with an earlier one.
 * Break, place, hammer and click run as coroutines on the plugin.
 */
namespace VikingColonies.DevTools;

using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

// Test-world console command: calls the house huts' guarded paths, breaks, takes and puts back their
// listed pieces, places through the hammer's own click, and logs every result as one line.
internal sealed class HouseCommand : ConsoleCommand
{
    /// <summary>
    /// Search radius used by HouseNear for the piece verbs. It is wider than HutReach, which Near
    /// uses, so a piece can find its hut from farther away than the hut verbs can.
    /// </summary>
    private const float HouseReach = 16f;
    private const float StackReach = 3f;
    /// <summary>
    /// Horizontal radius around the house inside which CountItem counts, and drain removes, item
    /// drops lying on the ground.
    /// </summary>
    private const float StockReach = 40f;
    /// <summary>
    /// How close, in XZ metres, the placement ghost must sit to the taken piece's recorded position
    /// before hammer counts a frame as on the spot. It is looser than the 0.1 m that click uses.
    /// </summary>
    private const float HammerAimedWithin = 0.15f;
    /// <summary>
    /// Distance that hammer puts the player from the piece, measured toward the middle of the room.
    /// </summary>
    private const float HammerStandBack = 2.6f;
    /// <summary>
    /// Real-time seconds that hammer keeps aiming before it gives up and reports "not aimed".
    /// </summary>
    private const float HammerWait = 15f;
    private const float HutReach = 10f;
    /// <summary>
    /// Radius of the piece search around a hut, used by Show and by "take roof ... all".
    /// </summary>
    private const float PieceReach = 40f;
    /// <summary>
    /// Minimum free height above a surface before FloorAt accepts that surface as a floor. A
    /// surface with less than 1.5 m above it is skipped in favour of a higher one.
    /// </summary>
    private const float FloorClear = 1.5f;
    /// <summary>
    /// Upper limit in seconds for Place's scan loop and for Click's aiming loop.
    /// </summary>
    private const float ScanWait = 30f;
    private const float ClickStandBack = 2.6f;
    /// <summary>
    /// Used both as click's XZ aiming tolerance and as the height added to the floor when placing
    /// the player for hammer and click.
    /// </summary>
    private const float ClickAimedWithin = 0.1f;

    /// <summary>
    /// Position and rotation of the piece that break last hit, recorded before the blow lands. Fill
    /// and occupy both read it.
    /// </summary>
    private static Pose s_brokenPose;
    /// <summary>
    /// Set while a hammer or click coroutine runs and cleared in its finally block. The dispatcher
    /// refuses a second run while the flag is set.
    /// </summary>
    private static bool s_hammering;
    private static bool s_clicking;

    /// <summary>
    /// The only labels that KnownLabel accepts. These verbs only echo the label in their output
    /// line; the readings they keep are stored by hut id or item name, not by label.
    /// </summary>
    private static readonly string[] BuilderLabels =
    {
        "bed", "window", "beds", "hammer", "mend", "broken", "waiting", "stocked", "settler", "filled",
        "chest", "support", "roof", "room", "fixed", "unloaded", "back", "before", "after", "raise", "gaveup", "first"
    };
    /// <summary>
    /// Kind and pose of every piece that take removed, in the order they were taken. Rebuild places
    /// all of them and empties the list; hammer places only the last entry and removes it only when
    /// the click placed the piece.
    /// </summary>
    private static readonly List<KeyValuePair<string, Pose>> s_handTaken = new();
    /// <summary>
    /// An empty string means no break has happened yet. Fill and occupy check this before reading
    /// s_brokenPose.
    /// </summary>
    private static string s_brokenPrefab = "";
    /// <summary>
    /// Top height of the piece that add placed last. It stays NaN until the first add, so "atop"
    /// falls back to the floor lookup until then.
    /// </summary>
    private static float s_lastTop = float.NaN;
    /// <summary>
    /// Piece count of each hut's room, stored by building id, so list can report whether the count
    /// changed since the last reading.
    /// </summary>
    private static readonly Dictionary<string, int> s_listCounts = new();
    /// <summary>
    /// Each hut's bed ids joined with commas, stored by building id. A change in order or in
    /// membership both make beds report same=0.
    /// </summary>
    private static readonly Dictionary<string, string> s_bedLists = new();
    /// <summary>
    /// Last total per item name alone. A stock reading near one house is therefore compared with a
    /// reading of the same item taken near any other house.
    /// </summary>
    private static readonly Dictionary<string, int> s_stocks = new();

    /// <summary>
    /// Harmony field references to the player's private placement ghost, placement status and
    /// rotation step. The rotation step is written directly so that the hammer's ghost takes a
    /// chosen turn.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_status =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly AccessTools.FieldRef<Player, int> s_placeRotation =
        AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    public override string Name => "vc_house";

    /// <summary>
    /// Dispatches the piece verbs and returns false for any verb it does not know, so that Run
    /// prints the usage text. Break and hammer wait across frames, so they are started as
    /// coroutines rather than called directly.
    /// </summary>
    private static bool RunBuilderVerb(string verb, string[] args)
    {
        switch (verb)
        {
            case "rescan":
                Rescan(args);
                return true;
            case "breaklist":
                BreakList(args);
                return true;
            case "list":
                ListCount(args);
                return true;
            case "beds":
                Beds(args);
                return true;
            case "break":
                Plugin.Instance.StartCoroutine(Break(args));
                return true;
            case "dent":
                Dent(args);
                return true;
            case "take":
                Take(args);
                return true;
            case "rebuild":
                Rebuild();
                return true;
            case "hammer":
                // Only one hammer run may move and aim the player at a time. A second request only
                // prints a note and starts nothing.
                if (s_hammering)
                    BuildCommand.Print("vc_house: hammer: already placing; wait for its 'hammer' line");
                else
                    Plugin.Instance.StartCoroutine(Hammer());
                return true;
            case "add":
                Add(args);
                return true;
            case "fill":
                Fill(args);
                return true;
            case "occupy":
                Occupy(args);
                return true;
            case "note":
                Note(args);
                return true;
            case "piece":
                PieceLine(args);
                return true;
            case "drain":
                Drain(args);
                return true;
            case "stock":
                Stock(args);
                return true;
            case "builders":
                Builders(args);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Appended to both Help and Run's usage message. It starts with "; " so that it reads on from
    /// the text before it.
    /// </summary>
    private static string BuilderHelp =>
        "; part 5: 'vc_house rescan LABEL [X Z]' asks the nearest house hut's rescan (why LABEL), "
        + "'vc_house breaklist|list|beds LABEL [X Z]' log its put-back list, its room's piece count, its beds; 'vc_house break|dent|take "
        + "PREFAB|roof X Z [high|low] [all]' breaks one of its listed pieces with a blow, halves its health, or takes it "
        + "down by hand; 'vc_house rebuild' puts back what take took as the player's, 'vc_house hammer' the last of it with the hammer's click; 'vc_house add PREFAB X Z "
        + "[YAW] [atop]' puts up a player's piece; 'vc_house fill [PREFAB] [ALONG]' a player's piece where the last "
        + "break was, 'vc_house occupy [S]' a settler there; 'vc_house note PREFAB X Z [TEXT]' gives a listed piece a sign's text; 'vc_house piece "
        + "LABEL PREFAB X Z [high|low]' logs a piece's tag, creator, text; 'vc_house drain ITEM' takes an item from the "
        + "colony's stores, settlers and the ground; 'vc_house stock LABEL ITEM [PREFAB]' counts it; 'vc_house builders LABEL' logs "
        + "where each builder stood for their last mend and put-back";

    // A label names what a reading is kept under; only the known ones are taken.
    private static bool KnownLabel(string label)
    {
        // The match is exact and case-sensitive, since LINQ Contains on a string array uses the
        // default equality. An unknown label prints the full list and stops the verb.
        if (BuilderLabels.Contains(label)) return true;
        BuildCommand.Print("vc_house: unknown label '" + label + "'; one of " + string.Join(", ", BuilderLabels));
        return false;
    }

    private static void Rescan(string[] args)
    {
        // LABEL must be args[1]; the optional X Z go in args[2] and args[3], and without them the
        // hut nearest the player is used. The label is passed to AskRescan as the reason.
        if (args.Length < 2 || !KnownLabel(args[1])) return;
        var site = Near(args, 2);
        if (site == null) return;
        site.AskRescan(args[1]);
        BuildCommand.Print("vc_house: rescan asked for " + site.Building.Id + " (" + args[1] + ")");
    }

    private static void BreakList(string[] args)
    {
        if (args.Length < 2 || !KnownLabel(args[1])) return;
        var site = Near(args, 2);
        if (site == null) return;
        // The put-back records of the hut's house. Open is counted from its own flag, separately
        // from State, so one record can count toward both open and back.
        var records = site.HousePutBacks;
        var open = records.Count(p => p.Open);
        var back = records.Count(p => p.State == PutBackState.Back);
        var skipped = records.Count(p => p.State == PutBackState.Skipped);
        // One segment per record, joined with "; ". It shows the position to 0.1 m, the state
        // word, the failure count and the text in WaitsFor.
        var lines = string.Join("; ", records.Select(p =>
            string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.0}, {2:0.0}) state={3} tries={4} waits='{5}'",
                p.Prefab, p.Position.X, p.Position.Z, StateWord(p.State), p.Failures, p.WaitsFor)).ToArray());
        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
            "vc_house: breaklist {0} n={1} open={2} back={3} gaveup={4}; {5}",
            args[1], records.Count, open, back, skipped, lines));
    }

    /// <summary>
    /// Turns a put-back state into the word used in the log. The header counts Skipped as gaveup,
    /// and any state not listed here prints "?".
    /// </summary>
    private static string StateWord(PutBackState state) => state switch
    {
        PutBackState.Standing => "standing",
        PutBackState.Down => "down",
        PutBackState.Back => "back",
        PutBackState.Skipped => "skipped",
        _ => "?"
    };

    private static void ListCount(string[] args)
    {
        if (args.Length < 2 || !KnownLabel(args[1])) return;
        var site = Near(args, 2);
        if (site == null) return;
        // Counts every record the house lists, whether or not the piece still stands. For example,
        // readings of 40 and then 40 print "the same as before", and a following 38 prints
        // "before: 40".
        var count = site.HousePieces.Count;
        string worth;
        if (s_listCounts.TryGetValue(site.Building.Id, out var before))
            worth = before == count ? " (the same as before)" : $" (before: {before})";
        else
            worth = " (first)";
        // The new count is stored only after the comparison, so each reading is compared with the
        // one just before it.
        s_listCounts[site.Building.Id] = count;
        BuildCommand.Print($"vc_house: list {args[1]} pieces={count}{worth}");
    }

    private static void Beds(string[] args)
    {
        if (args.Length < 2 || !KnownLabel(args[1])) return;
        var site = Near(args, 2);
        if (site == null) return;
        // A hut without a ResidenceModule reports no beds, and the empty id list then prints as
        // "-".
        var hall = site.GetComponent<ResidenceModule>();
        var beds = hall != null ? hall.Beds().Select(b => b.Id).ToList() : new List<string>();
        // A bed counts as a home when any citizen's record has that bed's id as its Home. For
        // example, with three beds of which two are someone's home, it prints homes=2.
        var homes = beds.Count(id => Citizen.All.Any(c => c != null && c.Record.Home == id));
        var key = string.Join(",", beds.ToArray());
        string same;
        if (s_bedLists.TryGetValue(site.Building.Id, out var before))
            same = before == key ? "1" : "0";
        else
            same = "first";
        s_bedLists[site.Building.Id] = key;
        BuildCommand.Print($"vc_house: beds {args[1]} count={beds.Count} homes={homes} same={same} ids={(key.Length > 0 ? key : "-")}");
    }

    // The house hut standing nearest the spot, within HouseReach, whose record reads.
    private static ConstructionModule? HouseNear(Vector3 point)
    {
        // Unlike Near, this needs the house record to decode (House not null), so a hut with a
        // damaged record is never picked here.
        var site = ConstructionModule.All
            .Where(s => s != null && s.IsValid && s.IsHouse && s.House != null
                && Utils.DistanceXZ(s.transform.position, point) <= HouseReach)
            .OrderBy(s => Utils.DistanceXZ(s.transform.position, point))
            .FirstOrDefault();
        if (site == null)
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                "vc_house: no house hut near ({0:0.#}, {1:0.#})", point.x, point.z));
        return site;
    }

    // The listed pieces standing of one kind near the spot, picked by mode; roof takes the roof kinds OR (when the room's list holds none) the highest wood floor.
    private static WearNTear? Listed(string verb, string prefab, Vector3 point, string mode, out ConstructionModule? site)
    {
        // The hut is returned through site even when no piece is picked, so callers can still name
        // the hut in their own lines.
        site = HouseNear(point);
        if (site == null) return null;
        var standing = new List<WearNTear>();
        // Fills the list with the pieces that the hut's house lists and that still stand. Only
        // these pieces can be picked for break, dent, note, or take without "all".
        HouseGather.ListedStanding(site, standing);
        List<WearNTear> pieces;
        if (prefab == "roof")
        {
            // "roof" matches any prefab whose name contains "roof". The distinct kinds in the
            // room's list are printed first to help explain an empty pick.
            pieces = standing.Where(w => w != null && IsRoofPiece(Utils.GetPrefabName(w.gameObject))).ToList();
            var kinds = string.Join(",", standing.Where(w => w != null)
                .Select(w => Utils.GetPrefabName(w.gameObject)).Distinct().OrderBy(k => k).ToArray());
            BuildCommand.Print($"vc_house: {verb} roof: the room's list holds {kinds}");
            if (pieces.Count == 0)
            {
                // With no roof kinds listed, the highest wood floor within 3 m of the spot stands
                // in for the roof. For that reason the mode is forced to "high".
                pieces = standing.Where(w => w != null && Utils.GetPrefabName(w.gameObject) == "wood_floor").ToList();
                mode = "high";
            }
        }
        else
        {
            pieces = standing.Where(w => w != null && Utils.GetPrefabName(w.gameObject) == prefab).ToList();
        }
        var pick = Pick(pieces, point, mode);
        if (pick == null)
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                "vc_house: {0}: no listed {1} near ({2:0.#}, {3:0.#}) in {4}", verb, prefab, point.x, point.z,
                site.Building.Id));
        return pick;
    }

    /// <summary>
    /// A plain, case-sensitive substring test on the prefab name.
    /// </summary>
    private static bool IsRoofPiece(string prefab) => prefab.Contains("roof");

    // The near group by height — `high`/`low` — within three metres of the spot, or the nearest of the
    // whole kind.
    private static T? Pick<T>(IEnumerable<T> pieces, Vector3 point, string mode) where T : Component
    {
        // With "high" or "low", only pieces within 3 m in XZ are considered, so a kind standing
        // only farther away gives null. Any other mode picks the nearest piece of the whole kind
        // by XZ distance, with ties going to the lower piece.
        var list = pieces.Where(p => p != null).ToList();
        if (mode is "high" or "low")
        {
            var near = list.Where(p => Utils.DistanceXZ(p.transform.position, point) <= 3f).ToList();
            return mode == "high"
                ? near.OrderByDescending(p => p.transform.position.y).FirstOrDefault()
                : near.OrderBy(p => p.transform.position.y).FirstOrDefault();
        }
        return list.OrderBy(p => Utils.DistanceXZ(p.transform.position, point))
            .ThenBy(p => p.transform.position.y).FirstOrDefault();
    }

    private static bool PieceArgs(string verb, string[] args, out string prefab, out Vector3 point,
        out string mode, out bool all)
    {
        prefab = args.Length > 1 ? args[1] : "";
        point = Vector3.zero;
        // The mode and "all" flags are looked for only after X Z. Matching ignores case, and the
        // first "high" or "low" found wins. X and Z parse with the invariant culture; the Y of the
        // point is left at zero.
        mode = args.Skip(4).Select(a => a.ToLowerInvariant()).FirstOrDefault(a => a is "high" or "low") ?? "";
        all = args.Skip(4).Any(a => a.ToLowerInvariant() == "all");
        if (prefab.Length == 0 || args.Length < 4 || !Number(args[2], out var x) || !Number(args[3], out var z))
        {
            BuildCommand.Print("vc_house: '" + verb + " PREFAB X Z [high|low]' expected");
            return false;
        }
        point = new Vector3(x, 0f, z);
        return true;
    }

    /// <summary>
    /// Formats a position as (x, y, z), with y given to two decimals because heights on a floor
    /// differ by small amounts.
    /// </summary>
    private static string At3(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.00}, {2:0.0})", p.x, p.y, p.z);

    // One blunt blow of 1000 from above; a piece still standing two frames later takes 1000 plain damage.
    private static System.Collections.IEnumerator Break(string[] args)
    {
        // Break ignores "all" and always breaks a single listed piece.
        if (!PieceArgs("break", args, out var prefab, out var point, out var mode, out _)) yield break;
        var wear = Listed("break", prefab, point, mode, out var site);
        if (wear == null) yield break;
        var kind = Utils.GetPrefabName(wear.gameObject);
        var at = wear.transform.position;
        s_brokenPrefab = kind;                                // what fill and occupy go by
        // The pose is kept before any damage, because the piece's object may be gone after the
        // blow.
        s_brokenPose = new Pose(at, wear.transform.rotation);
        // The blow lands half a metre above the piece's origin and points downward. A tool tier of
        // 100 is used so that a piece's minimum tool tier does not turn the blow away.
        var hit = new HitData { m_point = at + Vector3.up * 0.5f, m_dir = Vector3.down, m_toolTier = 100 };
        hit.m_damage.m_blunt = 1000f;
        wear.Damage(hit);
        // Two frames give the destruction time to go through. After that, Unity's overloaded null
        // check reports a destroyed piece as null.
        yield return null;
        yield return null;
        var swing = "a blow of 1000 blunt";
        // If the piece survived the blunt blow, for instance because blunt damage is resisted, a
        // second blow of untyped damage follows, again with two frames of waiting.
        if (wear != null)
        {
            var blow = new HitData { m_point = at + Vector3.up * 0.5f, m_dir = Vector3.down, m_toolTier = 100 };
            blow.m_damage.m_damage = 1000f;
            wear.Damage(blow);
            yield return null;
            yield return null;
            swing = "a blow of 1000 blunt left it standing; one of 1000 plain damage";
        }
        // broke=1 means the piece was gone after either blow, and the text in brackets says which
        // blows were used.
        BuildCommand.Print($"vc_house: break {kind} at {At3(at)} in {site.Building.Id}: broke={(wear == null ? 1 : 0)} ({swing})");
    }

    private static void Dent(string[] args)
    {
        if (!PieceArgs("dent", args, out var prefab, out var point, out var mode, out _)) return;
        var wear = Listed("dent", prefab, point, mode, out var site);
        if (wear == null) return;
        var hit = new HitData { m_point = wear.transform.position + Vector3.up * 0.5f, m_dir = Vector3.down, m_toolTier = 100 };
        // The damage equals half of the piece's m_health before the game applies its modifiers.
        // The percentage printed afterward is read back from the piece, so it shows what actually
        // stuck.
        hit.m_damage.m_damage = wear.m_health * 0.5f;
        wear.Damage(hit);
        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
            "vc_house: dent {0} at {1} in {2}: health {3:0.00}",
            Utils.GetPrefabName(wear.gameObject), At3(wear.transform.position), site.Building.Id,
            wear.GetHealthPercentage()));
    }

    private static void Take(string[] args)
    {
        if (!PieceArgs("take", args, out var prefab, out var point, out var mode, out var all))
            return;
        var pieces = new List<WearNTear>();
        ConstructionModule? site;
        if (all && prefab == "roof")                          // every roof piece above the nearest house's room
        {
            site = HouseNear(point);
            if (site == null) return;
            // Picks roof-named pieces standing more than 1 m above the room's origin height and
            // inside the room's shape, with 2 m of slack. Unlike the other branches, these pieces
            // do not have to be in the house's list.
            var shape = site.House.Shape;
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(site.transform.position, PieceReach, near);
            pieces.AddRange(near
                .Where(p => p != null && IsRoofPiece(Utils.GetPrefabName(p.gameObject)) && p.transform.position.y > shape.Origin.Y + 1f
                    && shape.ContainsWithin(CoreVectors.V(p.transform.position), 2f))
                .Select(p => p.GetComponent<WearNTear>()!).Where(w => w != null));
        }
        else if (all)                                         // every listed-standing piece of the kind in the hut at the spot
        {
            site = HouseNear(point);
            if (site == null) return;
            var standing = new List<WearNTear>();
            HouseGather.ListedStanding(site, standing);
            // Takes every listed-standing piece of the kind, with no 3 m limit around the spot.
            pieces.AddRange(standing.Where(w => w != null && Utils.GetPrefabName(w.gameObject) == prefab));
        }
        else
        {
            // Without "all", a single piece is taken, chosen by Listed with the optional high or
            // low mode.
            var pick = Listed("take", prefab, point, mode, out site);
            if (pick == null) return;
            pieces.Add(pick);
        }
        // What stood, kind and pose, recorded before the piece goes, for rebuild and hammer.
        var removed = new List<string>();
        foreach (var wear in pieces)
        {
            s_handTaken.Add(new KeyValuePair<string, Pose>(Utils.GetPrefabName(wear.gameObject),
                new Pose(wear.transform.position, wear.transform.rotation)));
            removed.Add(Utils.GetPrefabName(wear.gameObject) + " " + At3(wear.transform.position));
            wear.Remove(false);
        }
        // took is the number removed by this call. kept is everything recorded since the last
        // rebuild, so repeated takes add up.
        BuildCommand.Print($"vc_house: take {prefab} by hand in {site!.Building.Id}: took={pieces.Count} kept={s_handTaken.Count}; {string.Join("; ", removed.ToArray())}");
    }

    // Every hand-taken piece placed back as the local player's.
    private static void Rebuild()
    {
        // With no local player, pieces are placed with a creator id of 0.
        var creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        var put = 0;
        foreach (var entry in s_handTaken)
        {
            // An entry whose kind the scene does not know is skipped. It is still lost, because
            // the whole list is cleared afterward.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(entry.Key) : null;
            if (prefab == null) continue;
            // Each piece goes back at its exact recorded pose with an empty tag, as the local
            // player's piece.
            PiecePlacer.Place(prefab, entry.Value.position, entry.Value.rotation, "", creator);
            put++;
        }
        s_handTaken.Clear();
        BuildCommand.Print($"vc_house: rebuild put={put}");
    }

    // Put the last piece `take` took back through the game's own placement: the player stands off the
    // room's middle, aims at the spot until the ghost has sat on it three frames, and clicks.
    private static IEnumerator Hammer()
    {
        var p = Player.m_localPlayer;
        if (p == null || s_handTaken.Count == 0 || GameCamera.instance == null)
        {
            BuildCommand.Print("vc_house: hammer: nothing taken to place back (or no player)");
            yield break;
        }
        // Only the last entry is worked on. Earlier takes wait for later hammer runs or a rebuild.
        var item = s_handTaken[s_handTaken.Count - 1];
        var target = item.Value.position;
        var site = HouseNear(target);
        var hammerPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        var inventory = p.GetInventory();
        // The player's state is captured here. Every exit after this point passes through
        // was.Restore.
        var was = new HoeCommand.Was(p);
        var hammer = HoeCommand.FindTool(inventory, "Hammer");
        // A hammer is added to the inventory only when the player carries none, and was.AddedHoe
        // records the one that was added.
        if (hammer == null && hammerPrefab != null && inventory.AddItem(hammerPrefab, 1))
        {
            hammer = HoeCommand.FindTool(inventory, "Hammer");
            was.AddedHoe = hammer;
        }
        var table = hammer != null ? hammer.m_shared.m_buildPieces : null;
        // The piece must appear in the hammer's own build table under the recorded kind's name;
        // otherwise nothing is placed.
        var pieceGo = table != null ? table.m_pieces.FirstOrDefault(o => o != null && o.name == item.Key) : null;
        var piece = pieceGo != null ? pieceGo.GetComponent<Piece>() : null;
        if (piece == null || site == null)
        {
            BuildCommand.Print("vc_house: hammer: no hammer, the hammer has no " + item.Key + ", or no house hut there");
            was.Restore(p);
            yield break;
        }
        // The flag is set only after every early exit, and the finally block clears it even when
        // the coroutine is stopped while inside the try.
        s_hammering = true;
        string result;
        var spotAt = Vector3.zero;
        try
        {
            // Stand off the piece toward the room's middle, facing it.
            var roomMiddle = RoomMiddle(site.House.Shape) - target;
            roomMiddle.y = 0f;
            // If the piece stands within 0.1 m of the room's middle, there is no usable direction,
            // so the player stands back along world forward instead.
            roomMiddle = roomMiddle.sqrMagnitude > 0.01f ? roomMiddle.normalized : Vector3.forward;
            var spot = target + roomMiddle * HammerStandBack;
            // The player stands on the floor found at the standing spot, or at the piece's own
            // height when FloorAt finds nothing, raised by ClickAimedWithin.
            spot.y = (FloorAt(spot, out var height) ? height : target.y) + ClickAimedWithin;
            // Yielding an enumerator runs MoveTo as a nested coroutine, and this coroutine resumes
            // when MoveTo finishes.
            yield return HoeCommand.MoveTo(p, spot, Quaternion.LookRotation(-roomMiddle));
            if (p == null) yield break;
            if (!p.IsItemEquiped(hammer)) p.EquipItem(hammer, true);
            var chosen = p.SetSelectedPiece(piece);
            // The piece's yaw becomes one of 16 rotation steps of 22.5 degrees. For example, 270
            // degrees gives 12, and 355 degrees rounds to 16, which wraps to 0.
            s_placeRotation(p) = Mathf.RoundToInt(item.Value.rotation.eulerAngles.y / 22.5f) % 16;
            var onSpot = 0;
            var started = Time.realtimeSinceStartup;
            // Aiming stops after three frames in a row with the ghost on target, or after
            // HammerWait real seconds. Any frame off target resets the run to zero.
            while (Time.realtimeSinceStartup - started < HammerWait && onSpot < 3)
            {
                HoeCommand.AimAt(p, target);
                // Waiting for the end of the frame lets the game move the ghost for this frame's
                // aim before its position is read.
                yield return new WaitForEndOfFrame();
                if (p == null) yield break;
                var ghost = s_ghost(p);
                var aimed = ghost != null && ghost.activeSelf
                    && Utils.DistanceXZ(ghost.transform.position, target) <= HammerAimedWithin;
                onSpot = aimed ? onSpot + 1 : 0;
            }
            var ghostNow = s_ghost(p);
            spotAt = ghostNow != null ? ghostNow.transform.position : Vector3.zero;
            if (onSpot < 3)
            {
                result = string.Format(CultureInfo.InvariantCulture,
                    "not aimed (the outline at {0}{1}, status {2})",
                    At3(spotAt), chosen ? "" : ", the piece NOT chosen", s_status(p));
            }
            else
            {
                // The status is read before the click, so a refusal reports the status that the
                // ghost had while it was being aimed.
                var status = s_status(p);
                result = p.TryPlacePiece(piece)
                    ? "placed"
                    : string.Format(CultureInfo.InvariantCulture, "refused (status {0})", status);
            }
            // The entry is removed only on a placement, so a refused or unaimed piece can be tried
            // again.
            if (result == "placed")
                s_handTaken.Remove(item);
        }
        finally
        {
            // A player who has vanished skips Restore, but the flag is still cleared. The yield
            // break above also skips the final log line.
            if (p != null) was.Restore(p);
            s_hammering = false;
        }
        BuildCommand.Print("vc_house: hammer " + item.Key + " at " + At3(spotAt) + " in " + site.Building.Id + ": " + result);
    }

    private static Vector3 RoomMiddle(RoomShape shape)
    {
        // Averages the world centres of the room's cells. For example, cells centred at (0, 0) and
        // (4, 0) give (2, 0). An empty shape falls back to the room's origin.
        var sum = Vector3.zero; var count = 0;
        foreach (var key in shape.Cells)
        {
            RoomShape.Unkey(key, out var gx, out var gz);
            sum += CoreVectors.U(shape.CentreOf(gx, gz)); count++;
        }
        return count > 0 ? sum / count : CoreVectors.U(shape.Origin);
    }

    private static void Add(string[] args)
    {
        // PREFAB must be a name known to ZNetScene. Any failure prints the usage text and places
        // nothing.
        var prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (prefab == null || args.Length < 4 || !Number(args[2], out var x) || !Number(args[3], out var z))
        {
            BuildCommand.Print("vc_house: 'add PREFAB X Z [YAW] [atop]' expected, PREFAB a piece the game knows");
            return;
        }
        // YAW is read only from args[4], so "add PREFAB X Z atop" has yaw 0. "atop" is recognised
        // anywhere in the arguments.
        var yaw = args.Length > 4 && Number(args[4], out var y) ? y : 0f;
        var atop = args.Any(a => a.ToLowerInvariant() == "atop");
        var spot = new Vector3(x, 0f, z);
        // The floor comes from the last add's top when "atop" is given and a top exists; otherwise
        // from FloorAt, and failing that from the terrain height.
        var floor = atop && !float.IsNaN(s_lastTop) ? s_lastTop
            : FloorAt(spot, out var height) ? height : ZoneSystem.instance.GetGroundHeight(spot);
        var shape = PieceShape.Of(prefab).Extents;   // where the origin sits above the shape's own bottom
        // Lowers the origin so that the shape's bottom rests on the floor. For example, with floor
        // 30, centre.y 1.0 and extents.y 0.5, the bottom sits 0.5 above the origin, so spot.y
        // becomes 29.5.
        spot.y = floor - (shape.center.y - shape.extents.y);
        var creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        PiecePlacer.Place(prefab, spot, Quaternion.Euler(0f, yaw, 0f), "", creator);
        // Records the top of this piece for the next atop. In the example above, 29.5 + 1.0 + 0.5
        // gives 31.0.
        s_lastTop = spot.y + shape.center.y + shape.extents.y;
        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
            "vc_house: add {0} at {1} turned {2:0}{3}", args[1], At3(spot), yaw, atop ? " atop the last" : ""));
    }

    // One player piece where the last break was; another kind or an offset along the broken piece's
    // right sets it on the floor there.
    private static void Fill(string[] args)
    {
        if (s_brokenPrefab.Length == 0) { BuildCommand.Print("vc_house: fill: nothing broken yet"); return; }
        // The kind defaults to the broken one. ALONG is an offset in metres along the broken
        // piece's local right, and a negative value goes left.
        var prefab = args.Length > 1 ? args[1] : s_brokenPrefab;
        var along = args.Length > 2 && Number(args[2], out var v) ? v : 0f;
        var piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (piece == null) { BuildCommand.Print("vc_house: fill: no piece called " + prefab); return; }
        var spot = s_brokenPose.position;
        // The same kind with no offset reuses the broken pose exactly, including its height.
        // Anything else is grounded again on the floor at the new spot, using that piece's own
        // bottom.
        if (prefab != s_brokenPrefab || along != 0f)
        {
            spot += s_brokenPose.rotation * Vector3.right * along;
            var extras = PieceShape.Of(piece).Extents;
            spot.y = (FloorAt(spot, out var height) ? height : ZoneSystem.instance.GetGroundHeight(spot))
                - (extras.center.y - extras.extents.y);
        }
        var creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        // The rotation is always the broken piece's, whatever kind fills the spot.
        PiecePlacer.Place(piece, spot, s_brokenPose.rotation, "", creator);
        BuildCommand.Print("vc_house: fill " + prefab + " at " + At3(spot) + ", "
            + Utils.DistanceXZ(spot, s_brokenPose.position).ToString("0.00", CultureInfo.InvariantCulture)
            + " m from where the " + s_brokenPrefab + " broke");
    }

    // The nearest settler who isn't a builder stands where the last break was.
    private static void Occupy(string[] args)
    {
        if (s_brokenPrefab.Length == 0) { BuildCommand.Print("vc_house: occupy: nothing broken yet"); return; }
        // The optional S gives how many seconds the settler stands there; the default is 90.
        var seconds = args.Length > 1 && Number(args[1], out var s) ? s : 90f;
        var spot = s_brokenPose.position;
        spot.y = FloorAt(spot, out var height) ? height : ZoneSystem.instance.GetGroundHeight(spot);
        // Candidates are settlers owned by this client, alive, and with a CitizenAI whose job is
        // not a BuilderJob. The one nearest the spot in XZ is chosen.
        var who = Citizen.All.Where(c => c != null && c.IsOwner && c.Body != null && !c.Body.IsDead()
                && c.GetComponent<CitizenAI>() != null && c.GetComponent<CitizenAI>().JobForTest is not BuilderJob)
            .OrderBy(c => Utils.DistanceXZ(c.transform.position, spot)).FirstOrDefault();
        if (who == null) { BuildCommand.Print("vc_house: occupy: no settler who isn't a builder"); return; }
        // The settler faces the same yaw as the broken piece.
        who.GetComponent<CitizenAI>().StandForTest(spot, s_brokenPose.rotation.eulerAngles.y, seconds);
        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
            "vc_house: occupy {0} stands at {1} where the {2} broke, for {3:0} s", who.CitizenName, At3(spot), s_brokenPrefab, seconds));
    }

    /// <summary>
    /// Text written when note is given no TEXT.
    /// </summary>
    private const string NoteText = "Hello hall";

    private static void Note(string[] args)
    {
        if (args.Length < 4 || !Number(args[2], out var x) || !Number(args[3], out var z))
        {
            BuildCommand.Print("vc_house: 'note PREFAB X Z [TEXT]' expected");
            return;
        }
        // Listed is called with an empty mode, so the nearest listed piece of the kind is chosen.
        // A failed pick or an invalid view ends the verb with only Listed's own message, if any.
        var wear = Listed("note", args[1], new Vector3(x, 0f, z), "", out var site);
        var view = wear != null ? wear.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid()) return;
        // Ownership is claimed first so that this client's write to the piece's ZDO counts.
        if (!view.IsOwner()) view.ClaimOwnership();
        // Every word after X Z is joined with single spaces to form the text.
        var text = args.Length > 4 ? string.Join(" ", args.Skip(4).ToArray()) : NoteText;
        view.GetZDO().Set(ZDOVars.s_text, text);
        BuildCommand.Print("vc_house: note " + args[1] + " at " + At3(wear!.transform.position) + " text='" + text + "'");
    }

    // One piece as one line: its placement tag, creator, sign text, whether the nearest house lists it,
    // and its health.
    private static void PieceLine(string[] args)
    {
        // Only a short argument list prints the usage text. A bad label prints through KnownLabel,
        // and a number that fails to parse ends the verb with no output.
        if (args.Length < 5 || !KnownLabel(args[1]) || !Number(args[3], out var x) || !Number(args[4], out var z))
        {
            if (args.Length < 5) BuildCommand.Print("vc_house: 'piece LABEL PREFAB X Z [high|low]' expected");
            return;
        }
        var label = args[1];
        var prefab = args[2];
        var pick = args.Skip(5).Select(a => a.ToLowerInvariant()).FirstOrDefault(a => a is "high" or "low") ?? "";
        var point = new Vector3(x, 0f, z);
        // The point's height is set to the floor, so the 12 m piece search is centred there rather
        // than at height zero.
        point.y = FloorAt(point, out var floor) ? floor : ZoneSystem.instance.GetGroundHeight(point);
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(point, 12f, pieces);
        // Any piece of the kind within 3 m in XZ qualifies, whether or not a house lists it. With
        // no mode, Pick takes the nearest.
        var piece = Pick(pieces.Where(p => p != null && Utils.GetPrefabName(p.gameObject) == prefab
            && Utils.DistanceXZ(p.transform.position, point) <= 3f), point, pick);
        if (piece == null)
        {
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                "vc_house: piece {0} {1}: none standing near ({2:0.#}, {3:0.#})", label, prefab, x, z));
            return;
        }
        var me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        // The creator prints as "none" for id 0, "player" for the local player, and otherwise as
        // the raw id.
        var creator = piece.GetCreator() == 0 ? "none" : (piece.GetCreator() == me ? "player" : piece.GetCreator().ToString(CultureInfo.InvariantCulture));
        var view = piece.GetComponent<ZNetView>();
        var text = view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_text, "") : "";
        // The value stored in listed is printed as tag=. The listed= field instead comes from
        // sited, which tells whether the nearest house's records match this piece.
        var listed = PiecePlacer.SiteOf(piece.gameObject);
        var site = HouseNear(point);
        var sited = site != null && site.HousePieces.Any(k => HouseGather.Matches(piece, k));
        var wear = piece.GetComponent<WearNTear>();
        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
            "vc_house: piece {0} {1} at {2} tag='{3}' creator={4} text='{5}' listed={6} health={7:0.00}",
            label, prefab, At3(piece.transform.position), listed, creator, text, sited ? 1 : 0,
            wear != null ? wear.GetHealthPercentage() : 1f));
    }

    // The house hut nearest the X Z arguments at `at`, or else nearest the player.
    private static ConstructionModule? ColonyHouse(string[] args, int at)
    {
        // Same lookup as Near, except that it goes through HouseNear, so it uses HouseReach, needs
        // a readable record, and returns null silently when there is neither a player nor X Z.
        Vector3 where;
        if (args.Length >= at + 2 && Number(args[at], out var x) && Number(args[at + 1], out var z))
            where = new Vector3(x, 0f, z);
        else if (Player.m_localPlayer != null)
            where = Player.m_localPlayer.transform.position;
        else
            return null;
        return HouseNear(where);
    }

    /// <summary>
    /// Matches an item by the exact name of its drop prefab.
    /// </summary>
    private static bool IsItem(ItemDrop.ItemData data, string item) =>
        data != null && data.m_dropPrefab != null && data.m_dropPrefab.name == item;

    // How much of an item the house's colony holds in its buildings' containers, its settlers' loads and
    // on the ground near the house; `take` removes it all.
    private static void CountItem(ConstructionModule house, string item, bool take,
        out int chests, out int carried, out int lying)
    {
        // All three totals start at zero on every call. The colony is taken from the house, so
        // stores and settlers anywhere in that colony count, not only those near the house.
        chests = carried = lying = 0;
        var colony = house.Building.ColonyId;
        foreach (var site in ColonyBuilding.All)
        {
            if (site == null || !site.IsValid || site.ColonyId != colony) continue;
            var container = site.GetComponent<Container>();
            var inv = container != null ? container.GetInventory() : null;
            if (inv == null) continue;
            // The matches are copied into a list first, so that removing items does not change the
            // collection being enumerated.
            foreach (var data in inv.GetAllItems().Where(d => IsItem(d, item)).ToList())
            {
                chests += data.m_stack;
                if (take) inv.RemoveItem(data);
            }
        }
        foreach (var citizen in Citizen.All)
        {
            // Only settlers owned by this client are counted and changed. Their carried load is
            // saved after each removal.
            if (citizen == null || !citizen.IsOwner || citizen.Record.ColonyId != colony) continue;
            var count = citizen.Carry.Count(item);
            if (count <= 0) continue;
            carried += count;
            if (take)
            {
                citizen.Carry.Remove(item, count);
                citizen.SaveCarry();
            }
        }
        // Every loose item drop in the scene is checked. Drops that are pieces, have another name,
        // or lie beyond StockReach of the house are skipped.
        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop == null || drop.IsPiece() || Utils.GetPrefabName(drop.gameObject) != item) continue;
            if (Utils.DistanceXZ(drop.transform.position, house.transform.position) > StockReach) continue;
            lying += drop.m_itemData.m_stack;
            if (take)
            {
                var view = drop.GetComponent<ZNetView>();
                // A drop is counted even when its view is invalid, but it is destroyed only
                // through a valid view after ownership is claimed, so such a drop adds to "took"
                // yet stays on the ground.
                if (view != null && view.IsValid())
                {
                    if (!view.IsOwner()) view.ClaimOwnership();
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
        }
    }

    private static void Drain(string[] args)
    {
        if (args.Length < 2) { BuildCommand.Print("vc_house: 'drain ITEM [X Z]' expected"); return; }
        // Optional X Z go in args[2] and args[3]; without them the house nearest the player is
        // used.
        var house = ColonyHouse(args, 2);
        if (house == null) return;
        CountItem(house, args[1], true, out var chests, out var carried, out var lying);
        BuildCommand.Print($"vc_house: drain {args[1]} took={chests + carried + lying} (chests {chests}, carried {carried}, lying {lying})");
    }

    private static void Stock(string[] args)
    {
        if (args.Length < 3 || !KnownLabel(args[1])) return;
        // An empty argument array is passed, so stock always uses the house nearest the player.
        var house = ColonyHouse(new string[0], 0);
        if (house == null) return;
        var item = args[2];
        CountItem(house, item, false, out var chests, out var carried, out var lying);
        var total = chests + carried + lying;
        string worth;
        // The change is signed. For example, 12 followed by 9 prints -3, a rise prints +n, and no
        // change prints +0.
        if (s_stocks.TryGetValue(item, out var before))
            worth = (total - before).ToString("+0;-0;+0", CultureInfo.InvariantCulture);
        else
            worth = "first";
        s_stocks[item] = total;
        var cost = 0;
        // cost is what the optional PREFAB needs of this item according to PiecePlacer.Needs, or 0
        // when the item is not in that list.
        if (args.Length > 3)
            PiecePlacer.Needs(args[3]).TryGetValue(item, out cost);
        BuildCommand.Print($"vc_house: stock {args[1]} {item} total={total} change={worth} cost={cost} (chests {chests}, carried {carried}, lying {lying})");
    }

    // The builders of the nearest house's colony, sorted by id: where each stood for its last mend and
    // its last put-back.
    private static void Builders(string[] args)
    {
        if (args.Length < 2 || !KnownLabel(args[1])) return;
        var house = ColonyHouse(args, 2);
        if (house == null) return;
        var shape = house.House.Shape;
        var lines = new List<string>();
        // Includes every citizen of the house's colony, ordered by id with ordinal comparison so
        // the order is stable. Only those whose job is a BuilderJob get a line.
        foreach (var citizen in Citizen.All.Where(c => c != null && c.Record.ColonyId == house.Building.ColonyId)
            .OrderBy(c => c.Id, StringComparer.Ordinal))
        {
            if (citizen.GetComponent<CitizenAI>()?.JobForTest is not BuilderJob job) continue;
            lines.Add(citizen.CitizenName + " mendfrom=" + Stood(job.LastMendFromForTest, job.LastMendAtForTest, shape)
                + " backfrom=" + Stood(job.LastHouseBackFromForTest, job.LastHouseBackAtForTest, shape));
        }
        BuildCommand.Print($"vc_house: builders {args[1]} n={lines.Count}; {string.Join("; ", lines.ToArray())}");
    }

    // Where a builder stood: none yet, or the spot, whether it lies in the room, and its distance from the piece.
    private static string Stood(Vector3? from, Vector3 piece, RoomShape? shape)
    {
        // A null position means the builder has not yet done that kind of work. Otherwise the spot
        // is printed, with inroom=1 if the room's shape contains it, and its XZ distance from the
        // piece.
        if (from == null) return "none";
        var f = from.Value;
        return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}) inroom={2} away={3:0.0}",
            f.x, f.z, shape != null && shape.Contains(CoreVectors.V(f)) ? 1 : 0, Utils.DistanceXZ(f, piece));
    }

    public override string Help =>
        "VikingColonies (test worlds): "
        + "'vc_house try PATH [X Z]' calls a guarded path at the nearest house hut and logs "
        + "'vc_house: try PATH -> refused' or what it gave (" + string.Join(", ", Paths) + "); "
        + "'vc_house show [X Z]' logs its record and found=F of P; "
        + "'vc_house stop [X Z]' asks for Stop being a hut; "
        + "'vc_house place KIND X Z [YAW]' places a hut's chest on the floor there (the wood chest standing there taken away, its turn kept when no YAW), logging "
        + "'vc_house: verdict green|red|design first= all= cells='; "
        + "'vc_house count X Z R [LABEL]' logs how many player-built pieces stand within R (our huts' chests left out), and whether that is the same as LABEL's count before; "
        + "'vc_house damage [X Z]' writes the nearest house hut's record over with text that doesn't read; "
        + "'vc_house click KIND X Z [YAW] [double]' places it with the hammer's own click (the player put in the room, aiming at the spot), logging "
        + "'vc_house: click KIND at (X, Y, Z) turned YAW: placed|refused (ANSWER)'"
        + BuilderHelp;

    public override bool IsCheat => true;

    /// <summary>
    /// The verbs offered to the console's completion.
    /// </summary>
    public override List<string> CommandOptionList() => new()
    {
        "try", "show", "stop", "place", "click", "count", "damage", "rescan", "breaklist", "list", "beds",
        "break", "dent", "take", "rebuild", "hammer", "add", "fill", "occupy", "note", "piece", "drain", "stock", "builders"
    };

    // What `vc_house try` can run.
    private static readonly string[] Paths =
    {
        "build", "createorder", "upgradecheck", "createupgrade", "buildtolevel", "trystartcamp",
        "startcamp", "finish", "mend", "preparesite", "upgradeatonce", "paintearth", "movedesign",
        "checkrepair", "groundops", "smoothspots", "clearsite"
    };
    /// <summary>
    /// Count readings stored by the label given to count, which defaults to "-".
    /// </summary>
    private static readonly Dictionary<string, int> s_counts = new();

    public override void Run(string[] args)
    {
        // The test-world check comes before any parsing, so outside a test world no verb runs.
        if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
        args ??= new string[0];
        // Only the verb is lowercased. The other arguments are passed on as typed.
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        switch (verb)
        {
            case "try":
                if (args.Length < 2 || !Paths.Contains(args[1].ToLowerInvariant()))
                {
                    BuildCommand.Print("vc_house: 'vc_house try PATH [X Z]', PATH one of " + string.Join(", ", Paths));
                    return;
                }
                // The path is matched in lowercase. X Z for the hut go in args[2] and args[3].
                Try(args[1].ToLowerInvariant(), Near(args, 2));
                return;
            case "show":
                Show(Near(args, 1));
                return;
            case "place":
                Plugin.Instance.StartCoroutine(Place(args));
                return;
            case "click":
                // One click run at a time.
                if (s_clicking)
                {
                    BuildCommand.Print("vc_house: already clicking; wait for its 'click' line");
                    return;
                }
                Plugin.Instance.StartCoroutine(Click(args));
                return;
            case "count":
                Count(args);
                return;
            case "damage":
            {
                var site = Near(args, 1);
                if (site == null) return;
                // Writes a record that does not decode, then reports whether the hut still decodes
                // a House and still counts as a house hut. Because HouseNear needs a decoded
                // House, the piece verbs stop finding this hut afterward.
                site.DamageHouseForTest("v=garbage|shape=?");
                BuildCommand.Print("vc_house: damage " + site.Building.Id + ": its record written over (decodes: "
                    + (site.House != null ? "yes" : "no") + ", still a house hut: " + (site.IsHouse ? "yes" : "no") + ")");
                return;
            }
            case "stop":
            {
                var site = Near(args, 1);
                if (site == null) return;
                site.RequestTakeDown();
                BuildCommand.Print("vc_house: stop asked for " + site.Building.Id);
                return;
            }
            default:
                // Any verb not handled here, including the empty verb, goes to the builder verbs.
                // If they do not know it either, the usage line is printed.
                if (RunBuilderVerb(verb, args)) return;
                BuildCommand.Print("vc_house: 'vc_house try PATH [X Z]', 'vc_house show [X Z]', "
                    + "'vc_house stop [X Z]', 'vc_house place KIND X Z [YAW]', 'vc_house click KIND X Z [YAW] [double]', "
                    + "'vc_house count X Z R [LABEL]' or 'vc_house damage [X Z]'" + BuilderHelp);
                return;
        }
    }

    // 'count X Z R [LABEL]': every piece with a creator standing within R of the spot, colony buildings
    // left out; the reading is kept under LABEL (`-` by default) and logged against the one before it.
    private static void Count(string[] args)
    {
        if (args.Length < 4 || !Number(args[1], out var x) || !Number(args[2], out var z)
            || !Number(args[3], out var radius))
        {
            BuildCommand.Print("vc_house: 'vc_house count X Z R [LABEL]'");
            return;
        }
        var label = args.Length > 4 ? args[4] : "-";
        var pieces = new List<Piece>();
        var at = new Vector3(x, 0f, z);
        // Pieces are gathered within R + 40 m and then filtered to R in XZ, so height differences
        // around the spot do not drop pieces. Only pieces with a creator and no ColonyBuilding are
        // counted.
        Piece.GetAllPiecesInRadius(at, radius + 40f, pieces);
        var count = pieces.Count(p => p != null && p.GetCreator() != 0L
            && p.GetComponent<ColonyBuilding>() == null && Utils.DistanceXZ(p.transform.position, at) <= radius);
        // A label's first reading prints no comparison at all.
        var worth = s_counts.TryGetValue(label, out var before)
            ? (before == count ? " (the same as before)" : " (before: " + before + ")") : "";
        s_counts[label] = count;
        BuildCommand.Print($"vc_house count {label}: pieces={count}{worth}");
    }

    // The house hut within HutReach nearest the X Z arguments at `at`, or else nearest the player.
    private static ConstructionModule? Near(string[] args, int at)
    {
        Vector3 point;
        if (args.Length >= at + 2 && Number(args[at], out var x) && Number(args[at + 1], out var z))
            point = new Vector3(x, 0f, z);
        else if (Player.m_localPlayer != null)
            point = Player.m_localPlayer.transform.position;
        else
        {
            BuildCommand.Print("vc_house: no player and no X Z");
            return null;
        }
        // Unlike HouseNear, this needs only IsHouse, so show, damage and stop can still reach a
        // hut whose record no longer decodes.
        var site = ConstructionModule.All
            .Where(s => s != null && s.IsValid && s.IsHouse && Utils.DistanceXZ(s.transform.position, point) <= HutReach)
            .OrderBy(s => Utils.DistanceXZ(s.transform.position, point))
            .FirstOrDefault();
        if (site == null)
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
                "vc_house: no house hut near ({0:0.#}, {1:0.#})", point.x, point.z));
        return site;
    }

    /// <summary>
    /// Parsed with the invariant culture: "1.5" parses and "1,5" fails.
    /// </summary>
    private static bool Number(string word, out float value) =>
        float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    // Calls one guarded path and logs whether it refused (and where), what it gave, and whether the
    // order and the plan changed.
    private static void Try(string path, ConstructionModule? site)
    {
        if (site == null) return;
        // The refusal counter is noted first, and the first-refusal text is cleared, so the log
        // shows where this call was refused.
        var refusalsBefore = site.HouseRefusalsForTest;
        site.HouseFirstRefusedForTest = "";
        // The encoded order and the plan's quest count are noted before the call. The plan is
        // compared by count alone.
        var recordBefore = site.Order != null ? site.Order.Encode() : "";
        var questsBefore = site.Plan.Count;
        string result;
        try
        {
            result = Call(path, site);
        }
        catch (Exception ex)
        {
            // A throw prints its type and message and skips the refused and unchanged checks.
            BuildCommand.Print("vc_house: try " + path + " -> threw " + ex.GetType().Name + ": " + ex.Message);
            return;
        }
        // A path counts as refused only if the hut's refusal counter rose during the call.
        var refused = site.HouseRefusalsForTest > refusalsBefore;
        var unchanged = (site.Order != null ? site.Order.Encode() : "") == recordBefore
            && site.Plan.Count == questsBefore;
        BuildCommand.Print("vc_house: try " + path + " -> " + (refused
            ? "refused at " + site.HouseFirstRefusedForTest : "ran") + " (" + result
            + "; order and plan " + (unchanged ? "unchanged" : "changed") + ")");
    }

    // One path's result as one word.
    private static string Call(string path, ConstructionModule site)
    {
        // This client's UID, passed to the paths that take one.
        var uid = ZNet.GetUID();
        switch (path)
        {
            case "build":
                site.CreateForTest(uid);
                return "-";
            case "createorder":
                site.CreateOrderForTest();
                return "-";
            case "upgradecheck":
                return site.UpgradeCheck(false).ToString();
            case "createupgrade":
                // Upgrade paths always aim at one level above the hut's current level.
                return site.CreateUpgradeForTest(site.Building.Level + 1).ToString();
            case "buildtolevel":
                // Only the first step of the enumerator runs. "went on" means it yielded once;
                // "stopped" means it finished at once.
                return site.BuildToLevelAtOnce(site.Building.Level + 1).MoveNext() ? "went on" : "stopped";
            case "trystartcamp":
                // Prints the returned value followed by the reason, or "-" when the reason is
                // empty.
                return site.TryStartCampForTest(out var reason) + " " + (reason.Length > 0 ? reason : "-");
            case "startcamp":
                site.StartCampForTest(uid);
                return "-";
            case "finish":
                return site.FinishNow().ToString(CultureInfo.InvariantCulture);
            case "mend":
                return site.MendNow().ToString(CultureInfo.InvariantCulture);
            case "preparesite":
                site.PrepareSiteNow();
                return "-";
            case "upgradeatonce":
                site.UpgradeAtOnceForTest(uid);
                return "-";
            case "paintearth":
                return site.PaintEarthNow().ToString(CultureInfo.InvariantCulture);
            case "movedesign":
                return site.MoveDesignPieces(out var remains).ToString(CultureInfo.InvariantCulture) + " " + remains;
            case "checkrepair":
                return site.CheckForRepair().ToString(CultureInfo.InvariantCulture);
            case "groundops":
                // Prints how many ground operations come back for a radius of 0 and a null second
                // argument.
                return site.GroundOps(0f, null).Count.ToString(CultureInfo.InvariantCulture);
            case "smoothspots":
                return site.SmoothSpots().Count.ToString(CultureInfo.InvariantCulture);
            case "clearsite":
                return site.ClearSiteForTest().ToString(CultureInfo.InvariantCulture);
            default:
                return "?";
        }
    }

    // A hut's chest on the floor at the spot: any wood chest there is taken away first (its turn kept
    // unless YAW is given), the house placement is looked at until its scan ends, the verdict is logged,
    // and a green verdict places the chest.
    private static IEnumerator Place(string[] args)
    {
        // KIND is read the same way DevHelpers reads it for the place command. Any bad argument
        // prints the usage text.
        var type = args.Length > 1 ? DevHelpers.TypeByWord(args[1]) : null;
        var player = Player.m_localPlayer;
        if (type == null || player == null || args.Length < 4
            || !Number(args[2], out var x) || !Number(args[3], out var z))
        {
            BuildCommand.Print("vc_house: 'vc_house place KIND X Z [YAW]', KIND as vc_place takes it");
            yield break;
        }
        var yaw = 0f;
        // YAW counts as given only when args[4] parses. Otherwise yaw stays 0, unless
        // TakeWoodChests sets it from a chest it removed.
        var yawGiven = args.Length > 4 && Number(args[4], out yaw);
        var spot = new Vector3(x, 0f, z);
        var taken = TakeWoodChests(spot, yawGiven, ref yaw);
        // Two frames let the removed chests disappear before the floor is looked for, so their
        // colliders do not count as surfaces.
        yield return null;
        yield return null;
        if (!FloorAt(spot, out var floor))
        {
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture, "vc_house: no floor at ({0:0.#}, {1:0.#})", x, z));
            yield break;
        }
        var at = new Vector3(x, floor, z);
        var turn = Quaternion.Euler(0f, yaw, 0f);
        // The placement starts fresh and is looked at once per frame while it scans, for at most
        // ScanWait seconds added up from frame deltas. One last look after the loop settles the
        // verdict.
        HousePlacing.Forget();
        HousePlacing.Look(type, at, turn);
        for (var waited = 0f; HousePlacing.Scanning && waited < ScanWait; waited += Time.deltaTime)
        {
            yield return null;
            HousePlacing.Look(type, at, turn);
        }
        HousePlacing.Look(type, at, turn);
        var cells = HousePlacing.Shape != null ? HousePlacing.Shape.Count : 0;
        var where = string.Format(CultureInfo.InvariantCulture,
            "at ({0:0.0}, {1:0.00}, {2:0.0}) turned {3:0}, {4} wood chest(s) taken away", x, floor, z, yaw, taken);
        // When the spot is not on the house path, the design path's judgement is logged instead,
        // with its first red reason or "no-design", and nothing is placed.
        if (!HousePlacing.OnHousePath)
        {
            var design = DevHelpers.Judge(type, at, turn);
            BuildCommand.Print("vc_house: verdict design first=" + (design != null ? RedName(design.Red) : "no-design")
                + " " + where + (HousePlacing.NotARoom.Length > 0 ? "; " + HousePlacing.NotARoom : ""));
            HousePlacing.Forget();
            yield break;
        }
        var verdict = HousePlacing.Verdict;
        var findings = HousePlacing.Findings != null ? string.Join(",", HousePlacing.Findings.Red.Select(RedName).ToArray()) : "";
        // Any colour other than Red counts as green. The log lists the first red reason and then
        // all red findings, or "-".
        var green = verdict.Colour != SiteColour.Red;
        BuildCommand.Print("vc_house: verdict " + (green ? "green" : "red") + " first=" + RedName(verdict.Red)
            + " all=" + (findings.Length > 0 ? findings : "-") + " cells=" + cells.ToString(CultureInfo.InvariantCulture)
            + " " + where);
        if (green)
        {
            HousePlacing.NoteGreen(type, at, turn);
            // The chest is placed at the floor, with its height above the terrain passed along. A
            // failed placement prints a line of its own.
            if (DevHelpers.Place(type.PrefabName, at, turn, player.GetPlayerID(), floor - ZoneSystem.instance.GetGroundHeight(at), false, null) == null)
                BuildCommand.Print("vc_house: the " + type.Id + "'s chest couldn't be placed");
        }
        HousePlacing.Forget();
    }

    // The player's wood chests standing within a metre of the spot, taken away; the last one's turn
    // becomes the yaw unless one was given.
    private static int TakeWoodChests(Vector3 spot, bool yawGiven, ref float yaw)
    {
        var taken = 0;
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            // Only the player's own wood chests within 1 m in XZ of the spot are removed.
            if (container == null
                || container.GetComponent<Piece>() == null
                || container.GetComponent<ColonyBuilding>() != null            // a colony house's chest isn't taken away here
                || Utils.GetPrefabName(container.gameObject) != "piece_chest_wood"
                || Utils.DistanceXZ(container.transform.position, spot) > 1f)
                continue;
            // Each match overwrites the yaw. The scene search is unsorted, so when several chests
            // match, which one's turn is kept is not fixed.
            if (!yawGiven) yaw = container.transform.rotation.eulerAngles.y;
            var view = container.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                // A chest counts as taken only when it is destroyed through a valid view.
                ZNetScene.instance.Destroy(container.gameObject);
                taken++;
            }
        }
        return taken;
    }

    // The hut's chest placed with the hammer's own click: the player stands in front of the spot, aims
    // at it until the ghost has sat on it three frames and the house placement has settled there, and
    // clicks (twice with `double`).
    private static IEnumerator Click(string[] args)
    {
        var type = args.Length > 1 ? DevHelpers.TypeByWord(args[1]) : null;
        var p = Player.m_localPlayer;
        if (type == null || p == null || args.Length < 4 || !Number(args[2], out var x) || !Number(args[3], out var z)
            || GameCamera.instance == null)
        {
            BuildCommand.Print("vc_house: 'vc_house click KIND X Z [YAW] [double]', KIND as vc_place takes it");
            yield break;
        }
        var yaw = 0f;
        var yawGiven = args.Length > 4 && Number(args[4], out yaw);
        // "double" is recognised anywhere in the arguments and makes a second click 0.3 s after
        // the first.
        var twice = args.Any(a => a.ToLowerInvariant() == "double");
        var spot = new Vector3(x, 0f, z);
        TakeWoodChests(spot, yawGiven, ref yaw);
        yield return null; yield return null;
        if (!FloorAt(spot, out var floor))
        {
            BuildCommand.Print(string.Format(CultureInfo.InvariantCulture, "vc_house: click: no floor at ({0:0.#}, {1:0.#})", x, z));
            yield break;
        }
        var hammerPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        var inventory = p.GetInventory();
        var was = new HoeCommand.Was(p);
        var hammer = HoeCommand.FindTool(inventory, "Hammer");
        if (hammer == null && hammerPrefab != null && inventory.AddItem(hammerPrefab, 1))
        {
            hammer = HoeCommand.FindTool(inventory, "Hammer");
            was.AddedHoe = hammer;
        }
        var table = hammer != null ? hammer.m_shared.m_buildPieces : null;
        var go = table != null ? table.m_pieces.FirstOrDefault(o => o != null && o.name == type.PrefabName) : null;
        var piece = go != null ? go.GetComponent<Piece>() : null;
        if (piece == null)
        {
            BuildCommand.Print("vc_house: click: no hammer, or the hammer has no " + type.PrefabName);
            was.Restore(p);
            yield break;
        }
        s_clicking = true;
        var first = "";
        var again = "";
        var placedAt = Vector3.zero;
        try
        {
            // Stand in front of the piece, in its facing.
            var facing = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The player stands ClickStandBack metres out along the chest's facing, looking back
            // at it. For example, yaw 0 puts the player 2.6 m toward +z from the spot, facing -z.
            var stand = new Vector3(x, floor + ClickAimedWithin, z) + facing * ClickStandBack;
            yield return HoeCommand.MoveTo(p, stand, Quaternion.LookRotation(-facing));
            if (p == null) yield break;
            if (!p.IsItemEquiped(hammer)) p.EquipItem(hammer, true);
            var chosen = p.SetSelectedPiece(piece);
            // Yaw becomes a rotation step of 22.5 degrees, the same as in hammer. For example, 90
            // degrees gives step 4.
            s_placeRotation(p) = Mathf.RoundToInt(yaw / 22.5f) % 16;
            var target = new Vector3(x, floor, z);
            var onSpot = 0;
            var started = Time.realtimeSinceStartup;
            // Unlike hammer, three frames on target only start a check: the loop breaks once the
            // house placement has settled at that pose. If it never settles, the loop runs to
            // ScanWait and the click is still made while the ghost stays on target.
            while (Time.realtimeSinceStartup - started < ScanWait)
            {
                HoeCommand.AimAt(p, target);
                yield return new WaitForEndOfFrame();
                if (p == null) yield break;
                var ghost = s_ghost(p);
                var aimed = ghost != null && ghost.activeSelf
                    && Utils.DistanceXZ(ghost.transform.position, target) <= ClickAimedWithin;
                onSpot = aimed ? onSpot + 1 : 0;
                if (onSpot >= 3)
                {
                    // The house placement is checked at the position from PlacementPatches when
                    // one is set, and otherwise at the ghost's own position.
                    var natural = PlacementPatches.NaturalForTest;
                    if (HousePlacing.SettledFor(natural ?? ghost!.transform.position, ghost!.transform.rotation))
                        break;
                }
            }
            var ghostNow = s_ghost(p);
            placedAt = ghostNow != null ? ghostNow.transform.position : Vector3.zero;
            first = onSpot < 3
                ? string.Format(CultureInfo.InvariantCulture,
                    "not aimed (the ghost at ({0:0.00}, {1:0.00}, {2:0.00}){3})",
                    placedAt.x, placedAt.y, placedAt.z, chosen ? "" : ", the piece NOT chosen")
                : OneClick(p, piece);
            if (twice)
            {
                // The second click 0.3 s after the first.
                yield return new WaitForSecondsRealtime(0.3f);
                if (p == null) yield break;
                again = OneClick(p, piece);
            }
        }
        finally
        {
            // Restoring the player's state and clearing the flag happen even when the coroutine
            // ends early. An early yield break skips both log lines.
            if (p != null) was.Restore(p);
            s_clicking = false;
        }
        BuildCommand.Print(string.Format(CultureInfo.InvariantCulture,
            "vc_house: click {0} at ({1:0.0}, {2:0.00}, {3:0.0}) turned {4:0}: {5}",
            type.Id, placedAt.x, placedAt.y, placedAt.z, yaw, first));
        if (twice)
            BuildCommand.Print("vc_house: click " + type.Id + " again: " + again);
    }

    // The game's own TryPlacePiece, answered with which path answered.
    private static string OneClick(Player p, Piece piece)
    {
        // The house answer is read right after the click, so it belongs to this click.
        var placed = p.TryPlacePiece(piece);
        var which = PlacementPatches.LastHouseAnswer;
        // An empty answer means the house path gave none, so the design path's placement status is
        // reported instead.
        if (which.Length == 0) which = "design path, " + s_status(p);
        return (placed ? "placed (" : "refused (") + which + ")";
    }

    // One red reason as a word.
    internal static string RedName(RedReason reason) => reason switch
    {
        RedReason.None => "None",
        RedReason.Water => "Water",
        RedReason.NoBuild => "NoBuild",
        RedReason.Ward => "Ward",
        RedReason.OutsideColony => "OutsideColony",
        RedReason.NotYourColony => "NotYourColony",
        RedReason.OtherBuilding => "OtherBuilding",
        RedReason.OtherSite => "OtherSite",
        RedReason.OnlyOneStorehouse => "OnlyOneStorehouse",
        RedReason.NeedsBuilderHut => "NeedsBuilderHut",
        RedReason.OnlyOneMeadHall => "OnlyOneMeadHall",
        RedReason.OnlyOneMinerHut => "OnlyOneMinerHut",
        RedReason.OnlyOneSmeltersHut => "OnlyOneSmeltersHut",
        RedReason.SmeltersHutNeedsCamp2 => "SmeltersHutNeedsCamp2",
        RedReason.NoRoomHere => "NoRoomHere",
        RedReason.Unsheltered => "Unsheltered",
        RedReason.FloorTileRoof => "FloorTileRoof",
        RedReason.RoomTooBig => "RoomTooBig",
        RedReason.NoWayIn => "NoWayIn",
        RedReason.ChestFacesWall => "ChestFacesWall",
        RedReason.RoomTaken => "RoomTaken",
        RedReason.NotYourHouse => "NotYourHouse",
        RedReason.PartOfHut => "PartOfHut",
        RedReason.NoBed => "NoBed",
        RedReason.NoCauldronOrTable => "NoCauldronOrTable",
        RedReason.NoOtherChest => "NoOtherChest",
        RedReason.Scanning => "Scanning",
        RedReason.OwnPiece => "OwnPiece",
        RedReason.HouseInTheWay => "HouseInTheWay",
        RedReason.RoomStacked => "RoomStacked",
        RedReason.TooManyDoors => "TooManyDoors",
        _ => reason.ToString()
    };

    // The lowest surface at the spot (ground, or a structure piece that isn't a door) with at least
    // FloorClear of free height above it.
    internal static bool FloorAt(Vector3 spot, out float floor)
    {
        floor = 0f;
        // The ray starts 40 m above the terrain and runs 60 m down, so it reaches surfaces up to
        // 20 m below ground. Trigger colliders are ignored.
        var ground = ZoneSystem.instance.GetGroundHeight(spot);
        var layer = LayerMask.GetMask("piece", "terrain", "static_solid");
        var tops = Physics.RaycastAll(new Vector3(spot.x, ground + 40f, spot.z), Vector3.down, 60f, layer,
                QueryTriggerInteraction.Ignore)
            .Where(h =>
            {
                var pieceHit = h.collider.GetComponentInParent<Piece>();
                // Terrain and static hits always count. A piece counts only if it is a structure
                // and not a door.
                return pieceHit == null || (Walls.IsStructure(pieceHit) && pieceHit.GetComponent<Door>() == null);
            })
            .Select(h => h.point.y)
            .OrderBy(y => y).ToList();
        // Heights are sorted upward, and each surface's gap is measured to the next one more than
        // 5 cm above it; with none above, the gap is infinite. For example, tops 10.0, 10.02, 11.0
        // and 14.0 skip 10.0 and 10.02 (gaps below 1.5 m) and give 11.0, with a 3.0 m gap.
        for (var i = 0; i < tops.Count; i++)
        {
            var gap = float.PositiveInfinity;
            for (var j = i + 1; j < tops.Count; j++)
                if (tops[j] > tops[i] + 0.05f) { gap = tops[j] - tops[i]; break; }
            if (gap < FloorClear) continue;
            floor = tops[i];
            return true;
        }
        // No hits, or no surface with enough headroom, means no floor.
        return false;
    }

    // The hut's house record as one line, with how many of its listed pieces still stand.
    private static void Show(ConstructionModule? site)
    {
        if (site == null) return;
        var shape = site.House;
        var me = site.Building;
        // A hut whose record does not decode prints as damaged, with no counts.
        if (shape == null)
        {
            BuildCommand.Print("vc_house show: " + me.Id + " " + me.TypeId + " damaged (the room's record doesn't read)");
            return;
        }
        var pieces = site.HousePieces;
        var near = new List<Piece>();
        Piece.GetAllPiecesInRadius(site.transform.position, PieceReach, near);
        // A listed piece counts as found when any piece within PieceReach of the hut matches its
        // record.
        var standing = pieces.Count(k => near.Any(p => HouseGather.Matches(p, k)));
        BuildCommand.Print(
            $"vc_house show: {me.Id} {me.TypeId} cells={shape.Shape?.Count ?? 0} doors={shape.Doors.Count} " +
            $"openings={RoomEdges.Gaps(shape.Openings).Count} area={shape.Area} by={shape.By} " +
            $"found={standing} of {pieces.Count}");
    }
}
