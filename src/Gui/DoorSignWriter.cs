/*
 * Every three seconds, gathers the doors of huts within 60 m of the local player and searches a
 * sphere around each door of huts within 40 m for signs. Each sign is matched to the hut with the
 * nearest gathered door. A sign with text marks its hut and colony as signed. An empty sign by a
 * hut the player may manage is timed: once it has stayed empty 10 s, and this game owns it with
 * access to the area, the hut's mark is written into it. The signed sets are rebuilt on every
 * look, so HasSign and ColonyHasSign reflect only the latest pass around the player. Door lists
 * are cached per hut for 20 to 26 s, and TipNear shows a tip once near a finished hut with no
 * sign.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Gui;

/// <summary>
///     Writes a hut's mark into an empty sign by one of its doors, once the sign has stayed empty
///     for a while and the player may manage the hut. Remembers which huts and colonies have a
///     sign, and gives a tip about it when a finished hut nearby has none.
/// </summary>
internal sealed class DoorSignWriter : MonoBehaviour
{
    public const float EverySeconds = 3f;
    public const float NearMetres = 40f;
    public const float DoorsEverySeconds = 20f;
    public const float TipWithin = 20f;
    public const float EmptyFor = 10f;
    /// <summary>
    /// Huts up to 20 m past NearMetres still give their doors, so a sign by a close hut can go to a
    /// farther hut whose door is nearer; their doors are not searched for signs.
    /// </summary>
    private const float DoorRing = 20f;

    private const string Tip = "vc_tip_doorsign";

    /// <summary>
    /// Shared by every look; it doubles when full and never shrinks.
    /// </summary>
    private static Collider[] s_hits = new Collider[128];
    /// <summary>
    /// Cleared at the start of every Look, so a hut only counts while near the player.
    /// </summary>
    private static readonly HashSet<string> s_signed = new();
    private static readonly HashSet<string> s_signedColonies = new();
    /// <summary>
    /// Zero means the layer mask hasn't been looked up yet.
    /// </summary>
    private static int s_pieceMask;

    // Each hut's doors, with the time they were looked up (spread out a little per hut).
    private readonly Dictionary<string, KeyValuePair<float, List<DoorSpot>>> _doors = new();
    // Since when each empty sign has been seen empty.
    private readonly Dictionary<ZDOID, float> _emptySince = new();
    /// <summary>
    /// Starts at zero, so the first Update with a player looks at once.
    /// </summary>
    private float _timer;

    internal static DoorSignWriter Instance { get; private set; }

    public static bool HasSign(string hutId) =>
        !string.IsNullOrEmpty(hutId) && s_signed.Contains(hutId);

    public static bool ColonyHasSign(string colonyId) =>
        !string.IsNullOrEmpty(colonyId) && s_signedColonies.Contains(colonyId);

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        // Without a player the timer stands still and the sets keep their last contents.
        if (Player.m_localPlayer == null) return;
        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        _timer = EverySeconds;
        Look();
    }

    internal void Look()
    {
        Player player = Player.m_localPlayer;
        // Cleared before the player check, so a direct call with no player leaves both sets empty.
        s_signed.Clear();
        s_signedColonies.Clear();
        if (player == null) return;

        Vector3 here = player.transform.position;
        var huts = new Dictionary<string, ColonyBuilding>();
        var doors = new List<DoorSpot>();
        var nearDoors = new List<DoorSpot>();
        foreach (ColonyBuilding hut in ColonyBuilding.All)
        {
            if (hut == null || !hut.IsValid || string.IsNullOrEmpty(hut.Id)) continue;
            float distance = Vector3.Distance(hut.transform.position, here);
            // A hut 50 m away gives doors for matching but is not searched; one 30 m away is both.
            if (distance > NearMetres + DoorRing) continue;
            huts[hut.Id] = hut;
            List<DoorSpot> its = DoorsOf(hut);
            doors.AddRange(its);
            if (distance <= NearMetres) nearDoors.AddRange(its);
        }
        // Drops cached doors of huts that fell out of range, so the cache only holds huts near the
        // player.
        Forget(huts);

        var seen = new HashSet<ZDOID>();
        if (nearDoors.Count > 0)
        {
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            var signs = new HashSet<Sign>();
            foreach (DoorSpot door in nearDoors)
            {
                // The sphere sits at the door's middle, raised half its height: for a 2 m door the
                // centre is 1 m up and the radius is 2 + 1 + 1 = 4 m.
                Vector3 centre = CoreVectors.U(door.Middle) + Vector3.up * (door.Height / 2f);
                float radius = 2f + door.Height / 2f + 1f;
                int count = Physics.OverlapSphereNonAlloc(centre, radius, s_hits, s_pieceMask);
                // A full buffer may have cut hits off, so it doubles (128, 256, ...) until a
                // search returns fewer hits than it holds.
                while (count == s_hits.Length)
                {   // the buffer was full: grow it and look again
                    s_hits = new Collider[s_hits.Length * 2];
                    count = Physics.OverlapSphereNonAlloc(centre, radius, s_hits, s_pieceMask);
                }
                for (int i = 0; i < count; i++)
                {
                    Sign sign = s_hits[i] != null ? s_hits[i].GetComponentInParent<Sign>() : null;
                    // A sign near two doors is considered only once per look.
                    if (sign != null && signs.Add(sign)) Consider(sign, doors, huts, player, seen);
                }
            }
        }

        // A timer for a sign not seen empty and writable this look is dropped, so a sign that
        // leaves range or gets text starts its 10 s wait afresh.
        foreach (ZDOID id in new List<ZDOID>(_emptySince.Keys))
        {
            if (!seen.Contains(id)) _emptySince.Remove(id);
        }
        TipNear(player, huts);
    }

    private void Consider(Sign sign, List<DoorSpot> doors, Dictionary<string, ColonyBuilding> huts, Player player, HashSet<ZDOID> seen)
    {
        ZNetView view = sign.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        // Matched against all gathered doors, including the farther ring; no match, or a hut
        // outside the gathered ones, skips the sign.
        string hutId = DoorSignSpot.Nearest(CoreVectors.V(sign.transform.position), doors);
        if (hutId == null || !huts.TryGetValue(hutId, out ColonyBuilding hut)) return;

        // Already written on: it counts as the hut's sign.
        if (!DoorSignText.IsEmpty(view.GetZDO().GetString(ZDOVars.s_text, "")))
        {
            s_signed.Add(hutId);
            if (!string.IsNullOrEmpty(hut.ColonyId)) s_signedColonies.Add(hut.ColonyId);
            return;
        }

        // Hut types without a name key get no sign, and only a game whose player may manage the
        // hut writes one.
        string nameKey = DoorSignText.NameKey(hut.TypeId);
        if (nameKey == null || !ColonyPermissions.LocalMayManage(hut)) return;

        ZDOID id = view.GetZDO().m_uid;
        // Marked seen before the wait, so the timer survives the cleanup in Look.
        seen.Add(id);
        float now = Time.time;
        // Someone typing or building may be about to write on it: the wait starts again.
        if (TextInput.IsVisible() || player.InPlaceMode()) _emptySince[id] = now;
        // First seen empty at t = 100 s, the earliest write comes on the first look at t of 110 s
        // or more.
        if (!_emptySince.TryGetValue(id, out float since)) _emptySince[id] = since = now;
        if (now - since < EmptyFor) return;
        // A game that doesn't own the sign keeps timing but never writes it; the owner's game
        // does.
        if (!view.IsOwner()) return;
        // Inside a ward the player can't use, the sign stays empty.
        if (!PrivateArea.CheckAccess(sign.transform.position, 0f, false, false)) return;

        string text = DoorSignText.For(hut.TypeId, Localization.instance.Localize(nameKey));
        sign.SetText(text);
        // Written: the timer is dropped, and the hut and its colony count as signed at once.
        _emptySince.Remove(id);
        s_signed.Add(hutId);
        if (!string.IsNullOrEmpty(hut.ColonyId)) s_signedColonies.Add(hut.ColonyId);
        Log.Event($"vc_door_sign: wrote the {hut.TypeId} {hutId}'s mark into a sign by its door ({Encoding.UTF8.GetByteCount(text)} bytes)");
    }

    private static void TipNear(Player player, Dictionary<string, ColonyBuilding> huts)
    {
        // The tip needs both tip settings on, the player not to have seen it, and no copy already
        // waiting.
        if (!ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled || player.HaveSeenTutorial(Tip) || HuginTips.Queued(Tip)) return;
        Vector3 here = player.transform.position;
        foreach (ColonyBuilding hut in huts.Values)
        {
            // Hut types without a mark, or huts already signed this look, give no tip.
            if (DoorSignText.MarkOf(hut.TypeId) == null || HasSign(hut.Id)) continue;
            if (Vector3.Distance(hut.transform.position, here) > TipWithin) continue;
            if (!ColonyPermissions.LocalMayManage(hut)) continue;
            ConstructionModule construction = hut.GetComponent<ConstructionModule>();
            // An unfinished hut gives no tip; a hut without a ConstructionModule counts as
            // finished.
            if (construction != null && !construction.IsBuilt) continue;
            HuginTips.Show(Tip);
            // One tip is enough; the remaining huts are not checked.
            return;
        }
    }

    private void Forget(Dictionary<string, ColonyBuilding> huts)
    {
        foreach (string hutId in new List<string>(_doors.Keys))
        {
            if (!huts.ContainsKey(hutId)) _doors.Remove(hutId);
        }
    }

    private List<DoorSpot> DoorsOf(ColonyBuilding hut)
    {
        float now = Time.time;
        // The stored time is the lookup time plus up to 6 s, so a hut's doors are fetched again
        // after 20 to 26 s and the huts don't all refresh on one look.
        if (_doors.TryGetValue(hut.Id, out KeyValuePair<float, List<DoorSpot>> cached) && now - cached.Key < DoorsEverySeconds)
            return cached.Value;

        var spots = new List<DoorSpot>();
        foreach (Door door in DoorClearance.DoorsOf(hut.GetComponent<ConstructionModule>()))
        {
            if (door == null) continue;
            Doorway way = DoorUser.DoorwayOf(door);
            spots.Add(new DoorSpot { HutId = hut.Id, Middle = way.Middle, Height = way.Height });
        }
        _doors[hut.Id] = new KeyValuePair<float, List<DoorSpot>>(now + ModRandom.Range("door sign doors", hut.Id, 0f, 6f), spots);
        return spots;
    }

    /// <summary>Every sign within the given metres: where it is, whose door it's by, and what it says.</summary>
    internal static string Describe(Vector3 me, float metres)
    {
        var doors = new List<DoorSpot>();
        var types = new Dictionary<string, string>();
        foreach (ColonyBuilding hut in ColonyBuilding.All)
        {
            if (hut == null || !hut.IsValid || string.IsNullOrEmpty(hut.Id)) continue;
            if (Vector3.Distance(hut.transform.position, me) > metres + DoorRing) continue;
            types[hut.Id] = hut.TypeId;
            foreach (Door door in DoorClearance.DoorsOf(hut.GetComponent<ConstructionModule>()))
            {
                if (door == null) continue;
                Doorway way = DoorUser.DoorwayOf(door);
                doors.Add(new DoorSpot { HutId = hut.Id, Middle = way.Middle, Height = way.Height });
            }
        }

        var lines = new List<string>();
        foreach (Sign sign in Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
        {
            if (sign == null || Vector3.Distance(sign.transform.position, me) > metres) continue;
            ZNetView view = sign.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            string text = view.GetZDO().GetString(ZDOVars.s_text, "");
            string hutId = DoorSignSpot.Nearest(CoreVectors.V(sign.transform.position), doors);
            // A sign matched to no gathered hut reads as by none.
            string by = hutId != null && types.TryGetValue(hutId, out string type) ? type : "none";
            Vector3 at = sign.transform.position;
            // Newlines in the text show as | so each sign stays on one line.
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "sign at ({0:0.0}, {1:0.0}, {2:0.0}) by {3}, {4}, {5} bytes: '{6}'",
                at.x, at.y, at.z, by, view.IsOwner() ? "ours" : "another's",
                Encoding.UTF8.GetByteCount(text), text.Replace("\n", "|")));
        }
        return lines.Count != 0 ? string.Join("\n", lines) : "no signs";
    }
}
