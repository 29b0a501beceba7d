/*
 * Pairs a networked piece with one watchtower of its colony and keeps that pairing in the piece's
 * ZDO, so every client reads the same colony and tower. Only the ZDO owner acts: on each tick
 * Update settles the colony first and the tower second, so the tower choice always works from the
 * colony just set. Players ask through RPCs, and the owner checks the sender's rights against
 * ColonyHere, changes the ZDO and replies only to that sender. The static list of loaded posts is
 * shared by For, Taken and KeepTower to tell which post holds a tower.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;

namespace VikingColonies.Colony;

/// <summary>
/// A Guard Post: a piece that joins the colony whose area it stands in and counts for
/// exactly one of that colony's Watchtowers. The pairing lives in the ZDO.
///
/// While its tower stands the post keeps it. Once the tower is gone for good, or another
/// post holds it, the post looks for a free Watchtower in reach. Whoever may manage the
/// colony can move the post to the next tower or take it from its tower by hand.
/// </summary>
public class GuardPost : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Holds only posts loaded on this client that passed Awake with a valid view and are not yet
    /// destroyed.
    /// </summary>
    public static IReadOnlyList<GuardPost> All => s_all;

    private static readonly List<GuardPost> s_all = new();

    /// <summary>
    /// These RPC names are registered and invoked by string on every client, so a name must match
    /// on both ends.
    /// </summary>
    private const string RpcNext = "vc_PostNext";
    private const string RpcUnlink = "vc_PostUnlink2";
    private const string RpcMessage = "vc_PostMessage";
    /// <summary>
    /// Seconds between owner ticks; it is also passed to ColonyRules.GoneChecksFor when sizing the
    /// gone tracker.
    /// </summary>
    private const float TickSeconds = 5f;

    // Tells a tower that is gone from one that is only not loaded.
    private readonly GoneTracker _towerGone = new(ColonyRules.GoneChecksFor(TickSeconds));

    /// <summary>
    /// Starts at 2 rather than TickSeconds, so the first tick comes two seconds after load.
    /// </summary>
    private float _timer = 2f;
    private ZNetView _nview;
    /// <summary>
    /// Last spot where the linked tower was seen standing, so TowerGroundLoaded can check that spot
    /// alone; it is cleared whenever the link changes.
    /// </summary>
    private Vector3? _towerSeenAt;
    /// <summary>
    /// Limits the refusal in JoinColony to one log line per instance; it is never reset.
    /// </summary>
    private bool _strangerLogged;

    public bool IsValid => _nview != null && _nview.IsValid();
    public bool IsOwner => IsValid && _nview.IsOwner();

    /// <summary>
    /// Null once the view is invalid, which makes the properties below fall back to empty or false.
    /// </summary>
    private ZDO Zdo => IsValid ? _nview.GetZDO() : null;

    /// <summary>Stable across clients, since the ZDO id is.</summary>
    public string Id => Zdo?.m_uid.ToString() ?? "";

    public string ColonyId => Zdo?.GetString("vc_colony_id", "") ?? "";

    /// <summary>The id of the Watchtower it counts for, or empty.</summary>
    public string TowerId => Zdo?.GetString("vc_post_tower", "") ?? "";

    /// <summary>
    /// Set by a hand unlink and cleared by a hand move; KeepTower passes it to FieldKeeping.Next on
    /// every tick.
    /// </summary>
    public bool ByHand => Zdo != null && Zdo.GetBool("vc_post_by_hand", false);

    /// <summary>
    /// The one post of a tower. If several posts point at the same tower, the one with the
    /// lowest id counts, so the answer does not depend on which post is asked first.
    /// </summary>
    public static GuardPost For(string towerId)
    {
        // An empty id would match every unlinked post, so it never yields a post.
        if (string.IsNullOrEmpty(towerId)) return null;

        GuardPost best = null;
        string bestId = null;
        foreach (GuardPost p in s_all)
        {
            if (p == null || !p.IsValid || p.TowerId != towerId) continue;

            string id = p.Id;

            // The comparison is ordinal, not numeric: of the ids "12:3" and "9:1", "12:3" wins
            // because '1' sorts before '9'.
            if (best == null || string.CompareOrdinal(id, bestId) < 0)
            {
                best = p;
                bestId = id;
            }
        }

        return best;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // A post with an invalid view registers no RPCs and never enters s_all, so For and Taken
        // never see it.
        if (!IsValid) return;

        _nview.Register(RpcNext, RPC_Next);
        _nview.Register<string>(RpcUnlink, RPC_Unlink);
        _nview.Register<string>(RpcMessage, RPC_Message);

        var wnt = GetComponent<WearNTear>();
        if (wnt != null)
            wnt.m_onDestroyed += () => Log.Info($"Guard post {Id} at {transform.position} is gone from the world");

        // Added only after the RPCs are registered, so any post in s_all can answer requests.
        s_all.Add(this);
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    private void Update()
    {
        // Only the owner ticks, so one client at a time writes the ZDO.
        if (!IsOwner) return;

        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        // The timer is reset rather than added to, so a long frame causes only one tick.
        _timer = TickSeconds;

        // JoinColony must run first: KeepTower returns at once when there is no colony.
        JoinColony();
        KeepTower();
    }

    // Keeps its colony while that colony's town hall stands; otherwise it takes the colony
    // of the area it stands in.
    private void JoinColony()
    {
        var colony = ColonyId;
        // A colony whose town hall cannot be found is not kept, so the post may take the colony of
        // the area it stands in.
        if (colony.Length > 0 &&
            ColonyBuilding.FindTownHall(colony) != null)
            return;

        var under = ColonyAreas.BuildingAt(transform.position);
        // Does nothing when there is no area building, when that building has no colony, or when
        // the post is already in it.
        if (under == null || under.ColonyId.Length == 0 || under.ColonyId == colony) return;

        // Only if whoever built the post may build in that colony.
        var creator = Zdo.GetLong(ZDOVars.s_creator);
        // A creator of 0 means none is recorded, and such a post joins without a rights check.
        if (creator != 0 && !ColonyPermissions.MayBuildAt(under, transform.position, creator))
        {
            if (!_strangerLogged)
                Log.Info($"Guard post {Id}: its builder may not manage colony {under.ColonyId}; it stays out of it.");
            _strangerLogged = true;
            return;
        }

        // The tower link is left in place here; KeepTower then treats a tower of another colony as
        // not live.
        Zdo.Set("vc_colony_id", under.ColonyId);
        Log.Info($"Guard post {Id} joined colony {under.ColonyId}");
    }

    public static List<PostTower> TowersOf(string colony)
    {
        // An empty colony yields an empty list, since every tower must pass colony.Length > 0.
        // Positions are flattened to X and Z.
        return WatchtowerModule.All
            .Where(t => t != null && t.Building != null && t.Building.IsValid &&
                        colony.Length > 0 && t.Building.ColonyId == colony && t.Counts)
            .Select(t => new PostTower
            {
                Id = t.Building.Id,
                At = Ground(t.transform.position),
                Radius = t.Circle.Value.Radius,
            })
            .ToList();
    }

    private bool Taken(string towerId)
    {
        // This post is left out, so its own tower never counts as taken from its own view.
        return s_all.Any(p => p != null && p != this && p.IsValid && p.TowerId == towerId);
    }

    private void KeepTower()
    {
        var colony = ColonyId;
        if (colony.Length == 0) return; // no colony, no tower to keep

        var towerId = TowerId;
        var tower = towerId.Length > 0 ? ColonyBuilding.FindById(towerId) : null;
        // The tower is live only if it is found, is still of this post's colony and still carries
        // a WatchtowerModule.
        var towerLive = tower != null && tower.ColonyId == colony &&
                        tower.GetComponent<WatchtowerModule>() != null;

        if (towerLive) _towerSeenAt = tower.transform.position;

        // Checked only when the post is linked and the tower is not live; if the ground is ready,
        // the absence is real.
        var towerLoaded = !towerLive && towerId.Length > 0 && TowerGroundLoaded();
        // Unknown is reported when the ground is not loaded, so an unloaded tower is never
        // reported as Gone; the tracker decides when the absence is certain.
        var ensuredGone = towerId.Length > 0 && _towerGone.Observe(
            towerLive ? Presence.Present : (towerLoaded ? Presence.Gone : Presence.Unknown));

        // The ids of every loaded post linked to this tower, this one included, go to
        // GuardPostLink.Keeps; taken is true when Keeps does not pick this post.
        var taken = towerLive &&
                    !GuardPostLink.Keeps(s_all.Where(p => p != null && p.IsValid && p.TowerId == towerId).Select(p => p.Id), Id);

        // FarmGone and Leave clear the link and fall through to choosing a tower; Choose chooses
        // without clearing; any other step leaves everything as it is.
        var step = FieldKeeping.Next(towerId.Length > 0, towerLive, towerLoaded, ensuredGone, taken, ByHand);
        if (step == FieldFarmStep.FarmGone || step == FieldFarmStep.Leave)
        {
            Log.Info($"Guard post {Id}: its Watchtower {towerId} " +
                     (towerLive ? "has a post already" : "is gone") +
                     "; it looks for another.");
            Zdo.Set("vc_post_tower", "");
            _towerSeenAt = null;
        }
        else if (step != FieldFarmStep.Choose)
        {
            return;
        }

        var next = GuardPostLink.Choose(TowersOf(colony), Ground(transform.position), Taken);
        // With no free tower the post stays unlinked and tries again on the next tick.
        if (next.Length == 0) return;

        Zdo.Set("vc_post_tower", next);
        Log.Info($"Guard post {Id} joined the Watchtower {next}, {DistanceTo(next):0.0} m away");
    }

    private bool TowerGroundLoaded()
    {
        var scene = ZNetScene.instance;
        // Without a scene no ground counts as loaded, so a missing tower stays Unknown.
        if (scene == null) return false;

        // Once the tower's spot is known, that spot alone decides.
        if (_towerSeenAt is { } at) return scene.IsAreaReady(at);

        // Checking one point under complete terrain does not mean the whole circle is
        // there. Missed ground is unknown ground, not an empty place to look for it.
        var p = transform.position;
        // Otherwise the post's own spot and four points at distance r along the X and Z axes must
        // all be ready.
        var r = GuardLevels.Radius(5);
        return scene.IsAreaReady(p) &&
               scene.IsAreaReady(p + Vector3.forward * r) &&
               scene.IsAreaReady(p - Vector3.forward * r) &&
               scene.IsAreaReady(p + Vector3.right * r) &&
               scene.IsAreaReady(p - Vector3.right * r);
    }

    private float DistanceTo(string towerId)
    {
        var t = ColonyBuilding.FindById(towerId);
        // Returns 0 when the tower is not found; it feeds only the log line.
        return t != null ? Utils.DistanceXZ(t.transform.position, transform.position) : 0f;
    }

    /// <summary>
    /// Height is dropped, so distances and reach are measured on the ground plane.
    /// </summary>
    private static GroundPoint Ground(Vector3 at) => new(at.x, at.z);

    // ---------------------------------------------------------------- asking

    // The building that stands for the post's colony when rights are checked: its own tower,
    // else the colony's town hall, else the building whose area it stands in, each only if
    // it is of the post's colony.
    private ColonyBuilding ColonyHere()
    {
        var colony = ColonyId;
        if (colony.Length == 0) return null;

        var here = ColonyBuilding.FindById(TowerId);
        if (here != null && here.ColonyId == colony) return here;

        var hall = ColonyBuilding.FindTownHall(colony);
        if (hall != null) return hall;

        var under = ColonyAreas.BuildingAt(transform.position);
        return under != null && under.ColonyId == colony ? under : null;
    }

    /// <summary>Whether the local player may manage the post's colony.</summary>
    public bool LocalMayManage()
    {
        var colony = ColonyHere();
        // No building for the colony means no one may manage it here.
        return colony != null && ColonyPermissions.LocalMayManage(colony);
    }

    /// <summary>
    /// The Watchtower the post would move to next, or empty if there is none.
    /// Which tower that is comes from GuardPostLink.Next.
    /// </summary>
    public string NextTower()
    {
        // Taken is passed so the candidates skip towers held by other loaded posts.
        return GuardPostLink.Next(TowersOf(ColonyId), Ground(transform.position), TowerId, Taken);
    }

    /// <summary>Ask the post's owner to move it to the next Watchtower. The owner checks
    /// that the sender may manage the colony.</summary>
    public void RequestNext()
    {
        // With no target the RPC goes to the view's owner, and RPC_Next does the checking.
        _nview.InvokeRPC(RpcNext);
    }

    public void RequestUnlink(string towerId)
    {
        // Null becomes empty; the id names the tower the sender saw, so RPC_Unlink can refuse a
        // request that has gone stale.
        _nview.InvokeRPC(RpcUnlink, towerId ?? "");
    }

    /// <summary>Whoever manages the colony it stands in, and nobody else.</summary>
    private bool Allowed(long sender)
    {
        var colony = ColonyHere();
        if (colony != null && ColonyPermissions.SenderMayManage(colony, sender)) return true;

        Log.Info($"Guard post {Id}: a request from {sender} refused ({(colony == null ? "no colony" : "not theirs to manage")})");
        // The reply token tells the sender whether the post has no colony or the colony is not
        // theirs to manage.
        Reply(sender, colony == null ? "$vc_gpost_no_colony" : "$vc_not_your_colony");
        return false;
    }

    // ---------------------------------------------------------------- asked by hand

    private void RPC_Next(long sender)
    {
        // The owner check comes first, so non-owners neither act nor reply.
        if (!IsOwner || !Allowed(sender)) return;

        var next = NextTower();
        if (next.Length == 0)
        {
            // No other tower to move to; it stays where it is.
            Reply(sender, "$vc_gpost_no_other");
            return;
        }

        Zdo.Set("vc_post_tower", next);
        // A hand move also clears the by-hand mark that a hand unlink set.
        Zdo.Set("vc_post_by_hand", false);
        // The old spot no longer belongs to the linked tower; until the new tower is seen,
        // TowerGroundLoaded checks the ring around the post.
        _towerSeenAt = null;
        Log.Info($"Guard post {Id} given to the Watchtower {next} by hand");
        Reply(sender, "$vc_gpost_moved");
    }

    private void RPC_Unlink(long sender, string towerId)
    {
        if (!IsOwner || !Allowed(sender)) return;

        // A request made for a tower the post no longer belongs to is refused.
        var current = TowerId;
        // Example: the window was opened while the post held tower A, and it has since moved to B;
        // an unlink naming A is refused with the moved-meanwhile message. If the post holds
        // nothing, the reply says it is already cleared.
        if (current != towerId)
        {
            Log.Info($"Guard post {Id}: By the tower for {towerId} refused, it belongs to " +
                     (current.Length > 0 ? $"the Watchtower {current}" : "no tower"));
            Reply(sender, current.Length == 0 ? "$vc_post_cleared" : "$vc_gpost_moved_meanwhile");
            return;
        }

        Zdo.Set("vc_post_tower", "");
        // The mark reaches FieldKeeping.Next on every tick and changes the hover line to the
        // by-hand note.
        Zdo.Set("vc_post_by_hand", true);
        _towerSeenAt = null;
        Log.Info($"Guard post {Id} taken from the Watchtower {current} by hand");
        Reply(sender, "$vc_post_cleared");
    }

    /// <summary>Sends the outcome of a request back to whoever asked, and to nobody else.</summary>
    private void Reply(long sender, string token)
    {
        // Targets only the sender's peer, so other players see nothing.
        _nview.InvokeRPC(sender, RpcMessage, token);
    }

    // Test hooks: an unlink for a tower the post does not hold, sent the way the window
    // sends it, and a next request as a given sender.
    internal void StaleUnlinkForTest()
    {
        // The suffix makes the id differ from the current TowerId, even when that is empty, so the
        // refusal path is taken.
        RequestUnlink(TowerId + "-before");
    }

    internal void NextAsForTest(long sender)
    {
        // Calls the handler directly so the sender can be chosen; it still does nothing unless
        // this client is the owner.
        RPC_Next(sender);
    }

    private void RPC_Message(long sender, string token)
    {
        // The token is localized on the receiving client, so each player reads their own language.
        var text = Localization.instance.Localize(token);

        // Shown in whichever window is open, else as a message on screen.
        if (Gui.Windows.GuardPost.IsOpen)      Gui.Windows.GuardPost.ShowMessage(text);
        else if (Hut.IsOpen)                   Hut.ShowMessage(text);
        else if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    // ---------------------------------------------------------------- describing

    /// <summary>
    /// The names of the tower's workers, those present and those away, as one line;
    /// or a note that the tower has nobody.
    /// </summary>
    public static string TowerLabel(ColonyBuilding tower)
    {
        var w = tower != null ? tower.GetComponent<WorkerModule>() : null;
        var names = new List<string>();

        // When Workers returns false the list stays empty and the empty-tower note is shown.
        if (w != null && w.Workers(out var live, out var absent))
            // Workers away from the tower still count as its own.
            names = live.Where(c => c != null).Select(c => c.CitizenName)
                        .Concat(absent.Select(e => e.Name)).ToList();

        return names.Count > 0 ? Words.Format("$vc_gpost_tower_of", string.Join(", ", names))
                               : Localization.instance.Localize("$vc_gpost_tower_empty");
    }

    /// <summary>What the post counts for, as the hover shows it: its Watchtower's workers,
    /// or why it counts for no tower; one line either way.</summary>
    public string TowerLine()
    {
        var t = ColonyBuilding.FindById(TowerId);
        var watch = t != null ? t.GetComponent<WatchtowerModule>() : null;
        // The distance is used only when a watchtower was found.
        var at = watch != null ? Utils.DistanceXZ(t.transform.position, transform.position) : 0f;

        if (watch != null)
        {
            var labeled = UiKit.Colored("#9ccc65", TowerLabel(t));
            // GuardPostLink.Beyond judges the distance against the tower's radius and decides
            // whether the orange note is appended.
            return GuardPostLink.Beyond(at, watch.Radius)
                ? labeled + " " + UiKit.Colored("orange", Localization.instance.Localize("$vc_gpost_beyond"))
                : labeled;
        }
        // Order matters: no colony comes before by hand, which comes before the reach check.
        if (ColonyId.Length == 0) return UiKit.Colored("orange", Localization.instance.Localize("$vc_gpost_no_colony"));
        if (ByHand) return UiKit.Colored("orange", Localization.instance.Localize("$vc_gpost_by_hand"));

        // With no linked tower, any tower reaching the post's spot gives the taken note, and none
        // gives the no-tower note.
        var taken = GuardPostLink.Reaching(TowersOf(ColonyId), Ground(transform.position)).Count > 0;
        return UiKit.Colored("orange", Localization.instance.Localize(taken ? "$vc_gpost_taken" : "$vc_gpost_no_tower"));
    }

    // ---------------------------------------------------------------- Hoverable

    public string GetHoverText()
    {
        // An invalid post shows nothing.
        if (!IsValid) return "";
        return Localization.instance.Localize("$vc_guard_post_piece") + "\n" +
               TowerLine() +
               Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $vc_gpost_open");
    }

    public string GetHoverName() => Localization.instance.Localize("$vc_guard_post_piece");
    public float GetHoverOffset() => 0f;

    // ---------------------------------------------------------------- Interactable

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held key is ignored, so holding use does not reopen the window over and over.
        if (hold || !IsValid) return false;

        // Anyone may open the window; the post's owner checks every request it sends.
        Gui.Windows.GuardPost.OpenOn(this);
        return true;
    }

    /// <summary>
    /// The post takes no items.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
