/*
 * Tracks the marker posts that outline work areas and keeps each pair's state in step across the
 * network. A newly placed post either becomes the far corner of a nearby open first post, writing
 * that post's id and yaw and asking it by RPC to pair, or stays a first post with its own yaw. The
 * owner of each post runs a pass every few seconds: first posts join a colony and watch their
 * corner and their hut, and far corners watch their first post. A lost partner or hut is cleared
 * only once GoneTracker has confirmed the loss over several passes, or at once when the partner
 * reports being taken down. Panel requests reach the owner, which checks them before it changes
 * the ZDO and tells the hut. Every client redraws the board and the look once a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using TMPro;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;
using Footprint = VikingColonies.Core.Footprint;

namespace VikingColonies.Colony
{
    // A work area's post. Two posts make an area: the first post keeps the
    // area's yaw, its size, its hut and its use; the far corner names its
    // first post. The pair state lives on each post's own network object
    // (ZDO), and the area is the rectangle from the first post to its far
    // corner, measured in the first post's yaw.
    public class AreaPost : MonoBehaviour, Hoverable, Interactable
    {
        // Every loaded post.
        private static readonly List<AreaPost> s_all = new List<AreaPost>();

        // The posts a test has hidden from every read, keyed by id.
        private static readonly HashSet<string> s_hidden = new HashSet<string>();
        // And the point each hidden post stood at when it was hidden.
        private static readonly List<Vector3> s_hiddenAt = new List<Vector3>();

        /// <summary>
        /// Skips destroyed objects, invalid views and ids hidden by a test. Every lookup except
        /// FindAny goes through this, so a hidden post looks absent to pairing, to Find and to
        /// Areas.
        /// </summary>
        public static IEnumerable<AreaPost> All =>
            s_all.Where(p => p != null && p.IsValid && !s_hidden.Contains(p.Id));

        // Named by the RPCs aimed at a post.
        private const string RpcPair = "vc_AreaPair";
        private const string RpcBecomeFirst = "vc_AreaBecomeFirst";
        private const string RpcPartnerGone = "vc_AreaPartnerGone";
        // To the first post, by its panel: who takes the area (a hut's
        // id, "" for nobody), or whether it is kept as it is.
        private const string RpcGive = "vc_AreaGive";
        /// <summary>
        /// RpcKeep carries a bool while the other RPCs carry strings, and its registration in Awake
        /// has to use the same type.
        /// </summary>
        private const string RpcKeep = "vc_AreaKeep";
        // The hut's answer that it had no room for this area.
        private const string RpcTurnedBack = "vc_AreaTurnedBack";

        // A message only the one who asked sees.
        private const string RpcMessage = "vc_AreaMessage";

        /// <summary>
        /// The period of the owner's pass. It also sets how many passes GoneTracker needs through
        /// ColonyRules.GoneChecksFor, so changing it changes how long a loss takes to be confirmed.
        /// </summary>
        private const float TickSeconds = 5f;
        /// <summary>
        /// How often every client, owner or not, redraws the board text and the look.
        /// </summary>
        private const float TextSeconds = 1f;
        /// <summary>
        /// The shortest gap between repeated RequestAddArea calls to a hut that does not yet list
        /// this area.
        /// </summary>
        private const float AskHutAgainSeconds = 5f;

        // The board's text on the post.
        public TMP_Text TextWidget;

        private ZNetView _nview;
        /// <summary>
        /// Starting at 2 rather than TickSeconds makes the owner's first pass run about two seconds
        /// after load.
        /// </summary>
        private float _timer = 2f;
        /// <summary>
        /// Starts at zero, so the board and the look are drawn on the first Update.
        /// </summary>
        private float _textTimer;
        /// <summary>
        /// The last text written to the widget; TextWidget.text is set only when Board() returns
        /// something different.
        /// </summary>
        private string _shown;
        // The look shown so far, for logging only its change.
        private bool? _lookFirst;
        // The partner id that told this post it is gone.
        private string _toldGone;
        // Told once only.
        private bool _strangerLogged;

        /// <summary>
        /// _partnerGone counts passes in which the partner is missing on loaded ground. _notListed
        /// counts passes in which the first post is present but names another corner. Each is fed
        /// Presence.Unknown when its question does not apply.
        /// </summary>
        private readonly GoneTracker _partnerGone = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));
        private readonly GoneTracker _notListed = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));

        /// <summary>
        /// Every ZDO read is guarded by this. Only the peer that owns the ZDO sees IsOwner, and
        /// only that peer writes pair state and runs passes.
        /// </summary>
        public bool IsValid => _nview != null && _nview.IsValid();
        public bool IsOwner => IsValid && _nview.IsOwner();

        /// <summary>
        /// Null when the view is invalid, so each property below falls back to its default through
        /// ?. and ??.
        /// </summary>
        private ZDO Zdo {
            get {
                if (!IsValid) return null;
                return _nview.GetZDO();
            }
        }

        // The post's own id, or its network id before one is written.
        public string Id {
            // OnPlaced later stores m_uid's string as vc_area_id, so the id does not change when
            // it is written down.
            get {
                ZDO zdo = Zdo;
                if (zdo == null) {
                    return "";
                }

                String id = zdo.GetString("vc_area_id", "");
                return id.Length > 0 ? id : zdo.m_uid.ToString();
            }
        }

        /// <summary>
        /// Stays empty until JoinColony or BecomeCornerOf writes it.
        /// </summary>
        public string ColonyId =>
            Zdo?.GetString("vc_colony_id", "") ?? "";
        public string HeadId =>
            Zdo?.GetString("vc_area_head", "") ?? "";
        /// <summary>
        /// A post is a first post exactly when it names no head, so a fresh post with nothing
        /// written counts as a first post.
        /// </summary>
        public bool IsFirst =>
            HeadId.Length == 0;
        public string CornerId =>
            Zdo?.GetString("vc_area_corner", "") ?? "";
        /// <summary>
        /// Until OnPlaced or BecomeCornerOf stores a yaw, this reads the transform's current yaw.
        /// </summary>
        public float Yaw =>
            Zdo?.GetFloat("vc_area_yaw", transform.eulerAngles.y) ?? transform.eulerAngles.y;
        /// <summary>
        /// Width and Length are the signed offsets of the corner along the first post's local X and
        /// Z, as written by RPC_Pair. The corner may lie on either side, so displays take
        /// Mathf.Abs.
        /// </summary>
        public float Width =>
            Zdo?.GetFloat("vc_area_w", 0f) ?? 0f;
        public float Length =>
            Zdo?.GetFloat("vc_area_l", 0f) ?? 0f;

        // A first post has a shape once it has been paired with a size.
        public bool HasShape => IsFirst && (Mathf.Abs(Width) >= 0.01f || Mathf.Abs(Length) >= 0.01f);
        /// <summary>
        /// HasShape needs only one side of at least 0.01, so width 6 with length 0.005 still
        /// counts. Waiting means the post had a shape but has lost its corner. KeepCorner clears
        /// only the corner id, so a waiting area keeps its size, hut and use.
        /// </summary>
        public bool Paired => IsFirst && CornerId.Length > 0;
        public bool Waiting => HasShape && !Paired;
        public string HutId =>
            Zdo?.GetString("vc_area_hut", "") ?? "";

        // The first post's use word.
        public AreaUse Use =>
            AreaUses.Parse(Zdo?.GetString("vc_area_use", "") ?? "", HutId.Length > 0);

        /// <summary>
        /// Written by BecomeCornerOf so that a far corner can tell whether its first post's ground
        /// is loaded while that post is not found. BecomeFirst resets it to zero.
        /// </summary>
        private Vector3 HeadPos =>
            Zdo?.GetVec3("vc_area_headpos", Vector3.zero) ?? Vector3.zero;

        // The area of a first post with a shape; null otherwise.
        public Footprint Shape {
            get {
                if (!HasShape) {
                    return null;
                }

                // This post's position is the origin of the area, and the rectangle is built in
                // the stored yaw.
                return AreaShape.From(CoreVectors.V(transform.position), Quat.Yaw(Yaw),
                    Width, Length);
            }
        }

        // The far corner's position on the ground.
        public Vector3 FarCorner() {
            // Rotates the local offset (Width, 0, Length) by the yaw and adds it to the post's
            // position. For example, yaw 90, width 4 and length 0 give an offset of (0, 0, -4).
            // The height is then replaced by the ground height, so GroundLoaded tests a point on
            // the ground.
            var far = transform.position +
                      Quaternion.Euler(0f, Yaw, 0f) *
                      new Vector3(Width, 0f, Length);
            if (ZoneSystem.instance != null)
                far.y = ZoneSystem.instance.GetGroundHeight(far);
            return far;
        }

        public AreaInfo Info()
         {
             // Waiting areas are included here, because Shape needs only HasShape and Waiting is
             // set from !Paired.
             var shape = Shape;
             if (shape == null) {
                 return null;
             }

             return new AreaInfo {
                 Id = Id,
                 HutId = HutId,
                 Use = Use,
                 Shape = shape,
                 Waiting = !Paired,
                 FirstPost = CoreVectors.V(transform.position)
             };
        }

        // The areas of all loaded first posts.
        public static List<AreaInfo> Areas() {
            // Far corners are left out; each area is reported once, by its first post.
            return All.Where(p => p.IsFirst)
                .Select(p => p.Info())
                .Where(a => a != null)
                .ToList();
        }

        public static AreaPost Find(string id) {
            // An empty id returns null without scanning. Hidden posts are never found here because
            // the scan uses All.
            if (string.IsNullOrEmpty(id)) {
                return null;
            }

            return All.FirstOrDefault(p => p.Id == id);
        }

        // Whether the ground at a point is loaded; the point where a hidden
        // post stood never counts as loaded.
        public static bool GroundLoaded(Vector3 at) {
            // The passes use this to tell a gone partner from one whose ground is not loaded yet.
            // Any point within 2 m in XZ of a hidden post reads as unloaded, so a hidden partner
            // is judged Unknown and not Gone.
            if (ZNetScene.instance == null ||
                !ZNetScene.instance.IsAreaReady(at)) {
                return false;
            }

            foreach (var hidden in s_hiddenAt) {
                if (Utils.DistanceXZ(hidden, at) < 2f) return false;
            }

            return true;
        }

        // Any loaded post by id, hidden ones included.
        private static AreaPost FindAny(string id) {
            // Used where a hidden partner must still be reached: the notice on take-down and the
            // pairing RPC.
            if (string.IsNullOrEmpty(id)) {
                return null;
            }

            return s_all.FirstOrDefault(p => p != null && p.IsValid && p.Id == id);
        }

        private void Awake() {
            // A post without a valid view registers nothing and is never listed, so every other
            // path can rely on IsValid.
            _nview = GetComponent<ZNetView>();
            if (!IsValid) {
                return;
            }

            _nview.Register<string>(RpcPair, RPC_Pair);
            _nview.Register<string>(RpcBecomeFirst, RPC_BecomeFirst);
            _nview.Register<string>(RpcPartnerGone, RPC_PartnerGone);
            _nview.Register<string>(RpcGive, RPC_Give);
            _nview.Register<bool>(RpcKeep, RPC_Keep);
            _nview.Register<string>(RpcTurnedBack, RPC_TurnedBack);
            _nview.Register<string>(RpcMessage, RPC_Message);

            // The post is listed only after its handlers are registered.
            s_all.Add(this);

            // The WearNTear destroyed hook is the only path into TakenDown, so partners and huts
            // are told only when the piece itself is destroyed.
            var wear = GetComponent<WearNTear>();
            if (wear != null) {
                wear.m_onDestroyed += TakenDown;
            }
        }

        private void OnDestroy() {
            // Runs on any destruction of the object and only unlists it. It tells no partner.
            s_all.Remove(this);
        }

        private void Update() {
            if (!IsValid) {
                return;
            }

            // Every client redraws the board and the look. The code below the owner check runs
            // only on the ZDO's owner.
            _textTimer -= Time.deltaTime;
            if (_textTimer <= 0f) {
                _textTimer = TextSeconds;
                ShowBoard();
                ShowLook();
            }

            if (!IsOwner) {
                return;
            }

            _timer -= Time.deltaTime;
            if (_timer > 0f) {
                return;
            }

            // The timer is reset before Tick, so a Tick that is also called from RPC_PartnerGone
            // does not shift the schedule.
            _timer = TickSeconds;
            Tick();
        }

        private void Tick() {
            // A post that reaches its owner's pass without an id is placed here, using the creator
            // stored in the ZDO, or 0 when none is stored.
            if (Zdo.GetString("vc_area_id", "").Length == 0) {
                OnPlaced(Zdo.GetLong(ZDOVars.s_creator, 0L));
            }

            // First posts join a colony and watch their corner and hut; a far corner only watches
            // its first post.
            if (IsFirst) {
                JoinColony();
                KeepCorner();
                KeepHut();
                return;
            }

            KeepHead();
        }

        // Called from the Harmony patch on Piece.SetCreator (below), and from
        // the owner's pass for a post that has no id yet.
        internal void OnPlaced(long placer) {
            // Runs on the owner only. Writing the id first makes a second call, from the hook or
            // from Tick, return here.
            if (!IsOwner || Zdo.GetString("vc_area_id", "").Length > 0) {
                return;
            }

            Zdo.Set("vc_area_id", Zdo.m_uid.ToString());

            // The post excludes itself so it cannot become its own far corner.
            var head = PairFor(transform.position, placer, this);
            if (head != null) {
                BecomeCornerOf(head);
                return;
            }

            // Only a first post stores its own yaw; a far corner copies its first post's yaw in
            // BecomeCornerOf.
            Zdo.Set("vc_area_yaw", transform.eulerAngles.y);
            JoinColony();

            Log.Info($"Work area post {Id} at {transform.position}: a first post, turned {Yaw:0.0}, " +
                     $"in colony '{ColonyId}'");
        }

        // This post becomes the far corner of the given first post and asks
        // it to pair.
        private void BecomeCornerOf(AreaPost head) {
            // The corner copies the first post's yaw and colony so both share one frame. The pair
            // is complete only when the first post's owner accepts RPC_Pair; otherwise that post
            // sends BecomeFirst back.
            Zdo.Set("vc_area_head", head.Id);
            Zdo.Set("vc_area_headpos", head.transform.position);
            Zdo.Set("vc_area_yaw", head.Yaw);
            Zdo.Set("vc_colony_id", head.ColonyId);

            var far = AreaShape.Offset(CoreVectors.V(head.transform.position),
                Quat.Yaw(head.Yaw), CoreVectors.V(transform.position));
            Log.Info($"Work area post {Id} at {transform.position}: the far corner of {head.Id}, " +
                     $"{Mathf.Abs(far.X):0.0} x {Mathf.Abs(far.Z):0.0} m");
            head.RequestPair(Id);
        }

        // The first post a post placed here would become the far corner of,
        // or null.
        internal static AreaPost PairFor(Vector3 at, long placer,
            AreaPost except = null) {
            // Candidates are first posts other than except that are open for a corner and that the
            // placer may pair with. Paired is false for every candidate because OpenForCorner
            // already passed. Find turns the chosen id back into a post, and an empty id gives
            // null.
            var cap = VikingColonies.Core.AreaSizes.Cap(ColonyConfig.AreaMaxSide.Value);

            var posts = new List<PostInfo>();
            foreach (var p in All) {
                if (p != except && p.IsFirst && p.OpenForCorner() && p.MayPair(placer)) {
                    posts.Add(new PostInfo {
                        Id = p.Id,
                        ColonyId = p.ColonyId,
                        Position = CoreVectors.V(p.transform.position),
                        Yaw = p.Yaw,
                        Creator = p.Zdo.GetLong(ZDOVars.s_creator, 0L),
                        Paired = false
                    });
                }
            }

            return Find(AreaPairing.Choose(CoreVectors.V(at), placer, posts, cap));
        }

        // Whether this first post may take a new far corner.
        private bool OpenForCorner() {
            // A paired post counts as having lost its corner only when the corner is not found and
            // the corner's ground spot is loaded. AreaPairing.Open decides from these three facts;
            // unpaired posts, waiting ones included, pass paired false.
            bool paired = Paired;
            bool gone = paired &&
                        Find(CornerId) == null;
            bool ground = gone && GroundLoaded(FarCorner());
            return AreaPairing.Open(paired, gone, ground);
        }

        // Whether the placer may pair with this post: its colony's managers
        // only, or anyone when no placer is known.
        private bool MayPair(long placer) {
            // Placer 0 means no creator is known, as when OnPlaced runs from Tick with no stored
            // creator. Such a placement is not checked.
            if (placer == 0L) {
                return true;
            }

            var hut = ColonyHere();
            return hut != null && ColonyPermissions.MayManage(hut, placer);
        }

        // Why a post may not be placed here by this man, or null.
        internal static string PlacingRefusal(Vector3 at, long placer) {
            // A spot that pairs with an open first post is always accepted. Otherwise the post
            // must stand in a colony building the placer may build at. The result is a
            // localization token.
            if (PairFor(at, placer) != null) {
                return null;
            }

            var hut = ColonyAreas.BuildingAt(at);
            if (hut == null || hut.ColonyId.Length == 0) {
                return "$vc_area_place_outside";
            }

            if (placer != 0L &&
                !ColonyPermissions.MayBuildAt(hut, at, placer)) {
                return "$vc_site_red_not_yours";
            }

            return null;
        }

        // The placement preview's line for a post placed here.
        internal static string PlacingLine(Vector3 at, long placer) {
            // The sizes are rounded to whole metres by the "0" format; for example, an offset of
            // (-3.6, 0, 7.2) shows as 4 by 7.
            var head = PairFor(at, placer);
            if (head == null) {
                return Localization.instance.Localize("$vc_area_cross_first");
            }

            var far = AreaShape.Offset(CoreVectors.V(head.transform.position),
                Quat.Yaw(head.Yaw), CoreVectors.V(at));
            var width = Mathf.Abs(far.X).ToString("0");
            var length = Mathf.Abs(far.Z).ToString("0");
            // An area that has no hut and is not kept reads as a new area. Any other area is named
            // through AreaName.
            if (!(head.HutId.Length > 0 || head.Use == AreaUse.Kept)) {
                // No hut's area and not kept: a new area.
                return SafeText.Format(
                    Localization.instance.Localize("$vc_area_cross_corner_new"),
                    new object[] { width, length });
            }

            return SafeText.Format(
                Localization.instance.Localize("$vc_area_cross_corner"),
                head.AreaName(), width, length);
        }

        // A post joins the colony of the building it stands in, unless its
        // builder may not build there.
        private void JoinColony() {
            // Once a colony is written, this never changes it.
            if (ColonyId.Length > 0) {
                return;
            }

            var hut = ColonyAreas.BuildingAt(transform.position);
            if (hut == null || hut.ColonyId.Length == 0) {
                return;
            }

            // A creator of 0 skips the permission check. _strangerLogged limits the refusal log to
            // once per object, though the check itself repeats on every pass.
            long creator = Zdo.GetLong(ZDOVars.s_creator, 0L);
            if (creator != 0L &&
                !ColonyPermissions.MayBuildAt(hut, transform.position, creator)) {
                if (!_strangerLogged) {
                    Log.Info($"Work area post {Id}: its builder may not manage colony {hut.ColonyId}; " +
                             "it stays out of it.");
                }

                _strangerLogged = true;
                return;
            }

            Zdo.Set("vc_colony_id", hut.ColonyId);
            Log.Info($"Work area post {Id} joined colony {hut.ColonyId}");
        }

        // The building whose managers manage this post: its hut, else the
        // colony's town hall, else the building it stands in.
        private ColonyBuilding ColonyHere() {
            // The hut counts only when it is in this post's colony. After that come the town hall,
            // then the building the post stands in. A post with no colony has no manager building,
            // and every managed request is refused.
            var colony = ColonyId;
            if (colony.Length == 0) return null;
            var hut = ColonyBuilding.FindById(HutId);
            if (hut != null && hut.ColonyId == colony) return hut;
            var hall = ColonyBuilding.FindTownHall(colony);
            if (hall != null) return hall;
            var stood = ColonyAreas.BuildingAt(transform.position);
            return stood != null && stood.ColonyId == colony ? stood : null;
        }

        // Whether the local player may manage this post.
        public bool LocalMayManage() {
            var hut = ColonyHere();
            return hut != null && ColonyPermissions.LocalMayManage(hut);
        }

        // The first post's pass over its far corner: a corner that is gone
        // or names another first post is let go, and the area waits for a
        // new one.
        private void KeepCorner() {
            // With no corner there is nothing to watch, so the tracker is fed Unknown.
            String corner = CornerId;
            if (corner.Length == 0) {
                _partnerGone.Observe(Presence.Unknown);
                return;
            }

            // Here when found. Gone only when the corner is missing while its ground is loaded.
            // Unknown otherwise, so a corner on unloaded ground is never dropped.
            var far = Find(corner);
            bool here = far != null;
            bool settled = !here && GroundLoaded(FarCorner());
            bool gone = _partnerGone.Observe(
                here ? Presence.Present : settled ? Presence.Gone : Presence.Unknown);

            // True when the corner itself reported being taken down. AreaKeeping.ForCorners
            // decides from this together with the confirmed gone-check.
            bool told = _toldGone == corner;
            if (AreaKeeping.ForCorners(isFirst: true, otherSet: true, otherThere: here,
                    otherListsMe: here && far.HeadId == Id,
                    otherGroundLoaded: settled, missingLongEnough: gone, toldGone: told) !=
                CornerStep.CornerLost) {
                return;
            }

            // Only the corner id is cleared; width, length, hut and use stay, so the area becomes
            // Waiting and a new corner can re-pair it.
            Zdo.Set("vc_area_corner", "");
            _toldGone = null;
            Log.Info($"Work area {Id}: its far corner {corner} is gone ({(told ? "taken down" : here ? "it names another first post" : "missing")}); " +
                     $"the area waits for a new one, keeping its hut '{HutId}' and use '{AreaUses.Saved(Use)}'");
        }

        // The far corner's pass over its first post: it becomes a first post
        // again when its first post is gone or no longer lists it, and asks
        // to pair again while its first post is there but names another.
        private void KeepHead() {
            // Two trackers apply here: _partnerGone for a first post that is missing, and
            // _notListed for one that is present but lists another corner. goneChecked uses
            // whichever fits the case.
            String head = HeadId;
            var first = Find(head);
            bool here = first != null;
            bool listsMe = here && first.CornerId == Id;
            bool settled = !here && GroundLoaded(HeadPos);

            bool gone = _partnerGone.Observe(
                here ? Presence.Present : settled ? Presence.Gone : Presence.Unknown);
            bool notListed = _notListed.Observe(
                !here ? Presence.Unknown : listsMe ? Presence.Present : Presence.Gone);

            bool told = _toldGone == head;

            var step = AreaKeeping.ForCorners(isFirst: false, otherSet: true, otherThere: here,
                otherListsMe: listsMe, otherGroundLoaded: settled,
                missingLongEnough: here ? notListed : gone, toldGone: told);
            if (step == CornerStep.FirstLost || step == CornerStep.NotListed) {
                BecomeFirst(step == CornerStep.FirstLost ? "its first post is gone"
                    : "its first post doesn't list it");
                return;
            }

            // Until the not-listed case is confirmed, the corner asks again on each pass. RPC_Pair
            // ignores a corner it already holds, so repeated asks do no harm.
            if (here && !listsMe) {
                first.RequestPair(Id);
            }
        }

        // This post stops being a far corner.
        private void BecomeFirst(string why) {
            // Yaw and colony are kept. A far corner never had a width or length written, so it
            // becomes a first post without a shape.
            String corner = HeadId;
            Zdo.Set("vc_area_head", "");
            Zdo.Set("vc_area_headpos", Vector3.zero);
            _toldGone = null;
            _partnerGone.Observe(Presence.Unknown);
            _notListed.Observe(Presence.Unknown);
            Log.Info($"Work area post {Id}: a first post now ({why}; it was the far corner of {corner}), " +
                     $"turned {Yaw:0.0}");
        }

        // When the hut was last asked to add this area.
        private float _askedHutAt = Single.NegativeInfinity;

        // Where the post's hut was last seen, for telling whether its ground
        // is loaded while the hut is not found.
        private Vector3? _hutSeenAt;
        /// <summary>
        /// These work like the partner trackers but for the hut: one for a hut that is missing, one
        /// for a hut that is present but does not list this area.
        /// </summary>
        private readonly GoneTracker _hutGone = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));
        private readonly GoneTracker _hutNotListed = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));

        // The first post's pass over its hut: the area becomes nobody's when
        // the hut is gone or no longer lists it.
        private void KeepHut() {
            // With no hut, the remembered position and both trackers are cleared.
            String hutId = HutId;
            if (hutId.Length == 0) {
                _hutSeenAt = null;
                _hutGone.Observe(Presence.Unknown);
                _hutNotListed.Observe(Presence.Unknown);
                return;
            }

            var hut = ColonyBuilding.FindById(hutId);
            // A hut counts as present only when it is found, is in this post's colony and has a
            // WorkerModule.
            var worker = hut != null && hut.ColonyId == ColonyId
                ? hut.GetComponent<WorkerModule>()
                : null;
            bool here = worker != null;
            if (here) {
                _hutSeenAt = hut.transform.position;
            }

            bool listsMe = here && worker.GivenAreas.Contains(Id);

            bool notListed = _hutNotListed.Observe(
                !here ? Presence.Unknown : listsMe ? Presence.Present : Presence.Gone);
            // Judging a hut gone needs a remembered position. After a reload _hutSeenAt stays null
            // until the hut is seen, so an unseen hut is never judged gone.
            bool settled = !here && _hutSeenAt.HasValue && GroundLoaded(_hutSeenAt.Value);
            bool gone = _hutGone.Observe(
                here ? Presence.Present : settled ? Presence.Gone : Presence.Unknown);
            var step = AreaKeeping.ForPost(true, here, listsMe, notListed, settled, gone);
            // While the step is Wait and the hut is present but does not list the area, the hut is
            // asked again at most every AskHutAgainSeconds.
            if (step == AreaStep.Wait && here && !listsMe && Time.time - _askedHutAt >= AskHutAgainSeconds) {
                _askedHutAt = Time.time;
                worker.RequestAddArea(Id, transform.position);
            }

            // Only a confirmed loss or a confirmed drop releases the area; every other step leaves
            // it as it is.
            if (step != AreaStep.HutGone && step != AreaStep.Dropped) {
                return;
            }

            ToNobody();
            Log.Info($"Work area {Id}: its hut {hutId} " +
                     $"{(step == AreaStep.HutGone ? "is gone" : "doesn't list it")}; it's nobody's now");
        }

        // This post becomes nobody's: no hut, no use.
        private void ToNobody() {
            // Clears the hut and the use in the ZDO only. Callers that must tell the old hut call
            // RequestRemoveArea themselves.
            Zdo.Set("vc_area_hut", "");
            Zdo.Set("vc_area_use", "");
            _hutSeenAt = null;
        }

        // This post was taken down: its partner is told, and a first post's
        // hut is asked to drop the area.
        private void TakenDown() {
            // FindAny is used so that a hidden partner still gets the notice. A far corner stops
            // after the notice because only the first post holds a hut.
            if (!IsValid) {
                return;
            }

            String id = Id;
            Log.Info($"Work area post {id} at {transform.position} is gone from the world " +
                     $"({(IsFirst ? "a first post" : "a far corner")})");

            var partner = FindAny(IsFirst ? CornerId : HeadId);
            if (partner != null) {
                partner.RequestPartnerGone(id);
            }

            String hut = HutId;
            if (!IsFirst || hut.Length == 0) {
                return;
            }

            ToNobody();
            ColonyBuilding.FindById(hut)?.GetComponent<WorkerModule>()?.RequestRemoveArea(id);
        }

        // RPCs, sent to the post's owner.
        internal void RequestPair(String cornerId) {
            // Null ids are sent as "", which every handler rejects or treats as nobody.
            OwnerSend.Invoke(_nview, RpcPair, cornerId ?? "");
        }

        private void RequestBecomeFirst(String headId) {
            OwnerSend.Invoke(_nview, RpcBecomeFirst, headId ?? "");
        }

        private void RequestPartnerGone(String goneId) {
            OwnerSend.Invoke(_nview, RpcPartnerGone, goneId ?? "");
        }

        // The panel's two choices.
        public void RequestGive(string hutId) {
            OwnerSend.Invoke(_nview, RpcGive, hutId ?? "");
        }

        public void RequestKeep(bool keep) {
            OwnerSend.Invoke(_nview, RpcKeep, keep);
        }

        internal void RequestTurnedBack(String hutId) {
            OwnerSend.Invoke(_nview, RpcTurnedBack, hutId ?? "");
        }

        /// <summary>
        /// Checked against the sender of the RPC. On refusal the sender alone gets a message token:
        /// outside a colony when none applies, otherwise not theirs to manage.
        /// </summary>
        private bool Allowed(long sender) {
            var hut = ColonyHere();
            if (hut != null && ColonyPermissions.SenderMayManage(hut, sender)) {
                return true;
            }

            Log.Info($"Work area {Id}: a request from {sender} refused " +
                     $"({(hut == null ? "no colony" : "not theirs to manage")})");
            Reply(sender, hut == null ? "$vc_area_place_outside"
                : "$vc_area_refused_stranger");

            return false;
        }

        // Pair: a first post takes the corner that asked, or turns it back
        // to a first post when it may not.
        private void RPC_Pair(long sender, String cornerId) {
            // Repeated asks from a corner already held stop here, as do asks to a far corner or to
            // a peer that is not the owner.
            if (!IsOwner || !IsFirst || String.IsNullOrEmpty(cornerId) || CornerId == cornerId) {
                return;
            }

            // FindAny lets a hidden corner still pair.
            var corner = FindAny(cornerId);
            if (corner == null) {
                return;
            }

            // The first failing check gives the reason: permission, then an existing corner, then
            // the size cap.
            string refusal = !Allowed(sender) ? "its placer may not manage the colony"
                : !OpenForCorner() ? "it has a corner already"
                : !AreaPairing.Fits(
                    CoreVectors.V(corner.transform.position),
                    new PostInfo { Position = CoreVectors.V(transform.position),
                        Yaw = Yaw },
                    VikingColonies.Core.AreaSizes.Cap(
                        ColonyConfig.AreaMaxSide.Value)) ? "it doesn't fit" : null;
            if (refusal != null) {
                Log.Info($"Work area {Id}: the corner {cornerId} turned back ({refusal}); " +
                         "it becomes a first post");
                // The rejected corner is told to become a first post so that it does not keep
                // asking a post that will not take it.
                corner.RequestBecomeFirst(Id);
                return;
            }

            // The corner's offset in this post's yaw frame is stored as signed width (X) and
            // length (Z). FarCorner rotates the same pair back to find the corner's ground spot.
            var far = AreaShape.Offset(
                CoreVectors.V(transform.position), Quat.Yaw(Yaw),
                CoreVectors.V(corner.transform.position));
            // A post that already had a shape was waiting; re-pairing resizes it and keeps its hut
            // and use.
            bool resized = HasShape;
            Zdo.Set("vc_area_w", far.X);
            Zdo.Set("vc_area_l", far.Z);
            Zdo.Set("vc_area_corner", cornerId);
            // A notice and a count left over from the old corner must not act on the new one.
            _toldGone = null;
            _partnerGone.Observe(Presence.Unknown);

            Log.Info($"Work area {Id}: paired with its far corner {cornerId}, " +
                     $"{Mathf.Abs(far.X):0.0} x {Mathf.Abs(far.Z):0.0} m{(resized ? " (resized)" : "")}, " +
                     $"its hut '{HutId}', use '{AreaUses.Saved(Use)}'");
            // After a resize the area may be too far from its hut. It is then released, the hut is
            // asked to drop it and the sender is told.
            var toldHut = ColonyBuilding.FindById(HutId);
            if (toldHut != null && !NearEnough(toldHut)) {
                String id = HutId;
                ToNobody();
                toldHut.GetComponent<WorkerModule>()
                    ?.RequestRemoveArea(Id);
                Log.Info($"Work area {Id}: too far from its hut {id} now; it's nobody's");
                Reply(sender, "$vc_area_too_far_now");
            }
        }

        // BecomeFirst, asked by the first post that turned this corner back.
        private void RPC_BecomeFirst(long sender, String headId) {
            // Honoured only while this post is still the corner of that first post, so a late
            // answer from a former first post cannot undo a newer pairing.
            if (!IsOwner || IsFirst || HeadId != headId) {
                return;
            }

            BecomeFirst("its first post turned it back");
        }

        // The partner's "I am gone": noted, and the pass runs at once.
        private void RPC_PartnerGone(long sender, String goneId) {
            if (!IsOwner || string.IsNullOrEmpty(goneId)) {
                return;
            }

            // A notice naming someone other than the current partner is ignored.
            if (IsFirst ? CornerId != goneId : HeadId != goneId) {
                return;
            }

            _toldGone = goneId;
            // The pass runs at once with told set, so the loss is handled without waiting for the
            // next timed pass.
            Tick();
        }

        // Whether the area is near enough to the hut to be its work area.
        private bool NearEnough(ColonyBuilding hut) {
            // False when the area has no shape or when WorkAreas.Of gives the hut no size. The
            // allowed distance comes from the config.
            var shape = Shape;
            float? cells = WorkAreas.Of(hut);
            return shape != null && cells != null && AreaAssignment.NearEnough(shape,
                CoreVectors.V(hut.transform.position),
                (float)cells, ColonyConfig.AreaMaxDistance.Value);
        }

        // Whether the hut is built; a hut without construction counts as built.
        private static bool Finished(ColonyBuilding hut) {
            // FieldAssignment.Works decides from the built and upgrading flags.
            var con = hut.GetComponent<ConstructionModule>();
            return con == null ||
                   FieldAssignment.Works(con.IsBuilt, con.IsUpgrading);
        }

        // Giving: the first post, by its panel, to the given hut or to nobody.
        private void RPC_Give(long sender, String hutId) {
            // An empty hut id takes the area back to nobody and asks the old hut, if any, to drop
            // it.
            if (!IsOwner || !IsFirst || !Allowed(sender)) {
                return;
            }

            String old = HutId;
            if (string.IsNullOrEmpty(hutId)) {
                ToNobody();
                if (old.Length > 0) {
                    ColonyBuilding.FindById(old)?.GetComponent<WorkerModule>()
                        ?.RequestRemoveArea(Id);
                }

                Log.Info($"Work area {Id} taken back to nobody's" +
                         (old.Length > 0 ? $" from {old}" : ""));
                return;
            }

            var hut = ColonyBuilding.FindById(hutId);
            var worker = hut != null
                ? hut.GetComponent<WorkerModule>()
                : null;
            // The use follows the hut's job.
            var use = hut != null ? AreaAssignment.UseFor(hut.Type?.JobId) : AreaUse.None;
            // The first failing check gives the token: no shape, waiting for a corner, hut
            // unusable, not built, too far, then full. The room check is skipped when the area is
            // handed again to the hut that holds it.
            string refusal = !HasShape ? "$vc_area_place_corner_first"
                : Waiting ? "$vc_area_corner_gone"
                : worker == null || hut.ColonyId != ColonyId
                  || use == AreaUse.None ? "$vc_area_refused_not_loaded"
                : !Finished(hut) ? "$vc_area_refused_not_built"
                : !NearEnough(hut) ? "$vc_area_refused_too_far"
                // Re-handing an area the hut already holds takes no room.
                : hutId != old && !AreaAssignment.HasRoom(hut.WorkLevel,
                      worker.GivenAreas.Count, finished: true)
                ? "$vc_area_refused_full" : null;
            if (refusal != null) {
                Log.Info($"Work area {Id}: giving it to {hutId} refused ({refusal})");
                Reply(sender, refusal);
                return;
            }

            // The ZDO names the new hut before the hut is asked. If the hut has no room,
            // RPC_TurnedBack undoes it; if the hut never lists it, KeepHut asks again and in the
            // end drops it.
            Zdo.Set("vc_area_hut", hutId);
            Zdo.Set("vc_area_use", AreaUses.Saved(use));
            _hutSeenAt = hut.transform.position;
            if (old.Length > 0 && old != hutId) {
                ColonyBuilding.FindById(old)?.GetComponent<WorkerModule>()
                    ?.RequestRemoveArea(Id);
            }
            worker.RequestAddArea(Id, transform.position);
            Log.Info($"Work area {Id} given to the {hut.TypeId} {hutId} as its {AreaUses.Saved(use)}");
        }

        private void RPC_Keep(long sender, bool keep) {
            if (!IsOwner || !IsFirst || !Allowed(sender)) {
                return;
            }

            String old = HutId;
            // keep false acts only on a kept area, leaving it nobody's. keep true marks the area
            // Kept and releases any hut it had.
            if (!keep && Use != AreaUse.Kept) {
                return;
            }

            ToNobody();
            if (keep) {
                Zdo.Set("vc_area_use", AreaUses.Saved(AreaUse.Kept));
            }

            if (old.Length > 0) {
                ColonyBuilding.FindById(old)?.GetComponent<WorkerModule>()
                    ?.RequestRemoveArea(Id);
            }
            Log.Info($"Work area {Id} " + (keep ? "left as it is" : "no longer left as it is: nobody's"));
        }

        // The hut had no room for this area: believed only while the post
        // still names that hut and the hut's list does not name the post.
        private void RPC_TurnedBack(long sender, String hutId) {
            // Stale answers are ignored: one from a hut this post no longer names, or one arriving
            // after the hut has listed the post.
            if (!IsOwner || !IsFirst || string.IsNullOrEmpty(hutId) || HutId != hutId) {
                return;
            }

            var hut = ColonyBuilding.FindById(hutId)?.GetComponent<WorkerModule>();
            if (hut == null || hut.GivenAreas.Contains(Id)) {
                return;
            }

            ToNobody();
            Log.Info($"Work area {Id}: its hut {hutId} had no room for it (given twice at once); " +
                     "it's nobody's");
        }

        // A line said only to one player: in an open area or hut panel, else
        // as a message in the middle of the screen.
        private void Reply(long sender, string token) {
            // Sent only to the sender's peer, so only the player who asked sees it.
            _nview.InvokeRPC(sender, RpcMessage, token);
        }

        private void RPC_Message(long sender, String token) {
            // The token is localized on the receiving client, in its own language.
            var text = Localization.instance.Localize(token);
            if (Area.IsOpen) {
                Area.ShowMessage(text);
            } else if (Hut.IsOpen) {
                Hut.ShowMessage(text);
            } else if (Player.m_localPlayer != null) {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }

        // Tests only: a request as the owner would receive it.
        internal void GiveAsForTest(long sender, String hutId) {
            // Calls the handler directly and skips the network, but the owner, role and permission
            // checks still apply.
            RPC_Give(sender, hutId);
        }

        internal void PairAsForTest(long sender, String cornerId) {
            RPC_Pair(sender, cornerId);
        }

        // Tests only: take a post out of every read, remembering where it
        // stood.
        internal static void HideForTest(AreaPost post) {
            if (post == null) return;
            // The spot is remembered so GroundLoaded treats it as unloaded. Ids stay hidden until
            // ShowAllForTest clears both sets.
            s_hidden.Add(post.Id);
            s_hiddenAt.Add(post.transform.position);
        }

        internal static void ShowAllForTest() {
            s_hidden.Clear();
            s_hiddenAt.Clear();
        }

        // The area's name by its use and its worker.
        internal string AreaName()
        {
            // A far corner names its first post's area; a missing first post reads as none.
            var first = IsFirst ? this : Find(HeadId);
            if (first == null) {
                return Localization.instance.Localize("$vc_area_board_none");
            }

            var use = first.Use;
            if (use == AreaUse.Kept) {
                return Localization.instance.Localize("$vc_area_board_kept");
            }

            if (use != AreaUse.Garden && use != AreaUse.Wood) {
                return Localization.instance.Localize("$vc_area_board_none");
            }

            // The key forms the token name. A garden or wood with no worker uses the _noone
            // variant.
            var key = use == AreaUse.Garden ? "garden" : "wood";
            var worker = WorkerName(ColonyBuilding.FindById(first.HutId));
            return worker.Length > 0
                ? SafeText.Format(Localization.instance.Localize($"$vc_area_board_{key}"), worker)
                : Localization.instance.Localize($"$vc_area_board_{key}_noone");
        }

        // The board's text: a prompt to place the far corner while the first
        // post has no shape, else the area's name.
        public string Board()
        {
            // The place-corner prompt shows only when the first post is found and has no shape;
            // anything else uses AreaName.
            var first = IsFirst ? this : Find(HeadId);
            return first != null && !first.HasShape
                ? Localization.instance.Localize("$vc_area_place_corner") : AreaName();
        }

        // The name of the hut's worker, "" when there is none.
        private static string WorkerName(ColonyBuilding hut)
        {
            var worker = hut != null
                ? hut.GetComponent<WorkerModule>()
                : null;
            if (worker == null) {
                return "";
            }

            // Elsewhere takes the name from the entry and Loaded from the citizen; any other state
            // gives "".
            var state = worker.FindWorker(out var citizen, out var entry);
            switch (state) {
                case WorkerModule.WorkerState.Elsewhere:
                    return entry.Name;
                case WorkerModule.WorkerState.Loaded:
                    return citizen.CitizenName;
                default:
                    return "";
            }
        }

        // Shows the first post's or the far corner's look, logging a change.
        private void ShowLook() {
            bool first = IsFirst;
            // Nothing is done while the look is unchanged. When Show returns false, _lookFirst
            // stays as it was and the next redraw tries again.
            if (_lookFirst == first ||
                !AreaPostLook.Show(transform, first)) {
                return;
            }

            // The first look set after load is not logged, because _lookFirst starts null.
            if (_lookFirst != null) {
                Log.Info($"Work area post {Id} shows the " +
                         $"{(first ? "first post's" : "far corner's")} look now");
            }

            _lookFirst = first;
        }

        // For tests: how the current look's cloth hangs.
        public string ClothHangs(out bool flush)
        {
            flush = false;
            // The looks are children named "first" and "far" under "vc_area_post_look".
            var looks = transform.Find("vc_area_post_look");
            var cloth = looks != null
                ? looks.Find(IsFirst ? "first" : "far")
                : null;
            if (cloth == null) {
                return "no look";
            }

            return AreaPostLook.Flush(cloth, out flush);
        }

        // For tests: which look is shown, "none" when both or neither are.
        public string LookShown
        {
            get
            {
                var looks = transform.Find("vc_area_post_look");
                var first = looks != null ? looks.Find("first") : null;
                var far = looks != null ? looks.Find("far") : null;

                // Both active or both inactive read as "none", as does a missing child.
                if (first == null || far == null || first.gameObject.activeSelf == far.gameObject.activeSelf) {
                    return "none";
                }

                return first.gameObject.activeSelf ? "first post" : "far corner";
            }
        }

        // Whether a post placed here would be a first post.
        internal static bool PlacesFirst(Vector3 at, long placer)
        {
            // Uses the same candidate search as OnPlaced, so the preview and the placement agree.
            return PairFor(at, placer) == null;
        }

        private void ShowBoard() {
            if (TextWidget == null) {
                return;
            }

            // Writes to the widget only when the text changes.
            var text = Board();
            if (text == _shown) {
                return;
            }

            _shown = text;
            TextWidget.text = text;
        }

        public string GetHoverText() {
            if (!IsValid) return "";
            // An area that is paired but has no use shows the give prompt; any other area shows
            // its board and the open prompt. Both open the same panel through Interact.
            var nobodys = Nobodys();
            return (nobodys ? Localization.instance.Localize("$vc_area_hover_nobody")
                : Board())
                   + Localization.instance.Localize(
                       "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                       (nobodys ? "$vc_area_hover_give" : "$vc_area_hover_open"));
        }

        private bool Nobodys()
        {
            // Waiting, unshaped and kept areas are never counted as nobody's here.
            var first = IsFirst ? this : Find(HeadId);
            return first != null && first.Paired && first.Use == AreaUse.None;
        }

        public string GetHoverName() => Localization.instance.Localize("$vc_area_post");

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt) {
            // A held use returns false and opens nothing.
            if (hold || !IsValid) return false;
            Area.OpenOn(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
            return false;
        }

        // Runs once a placed piece has its creator.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class PlacedHook
        {
            [HarmonyPostfix]
            private static void AfterSetCreator(Piece __instance, long uid) {
                // Runs after the creator is set, on every peer that calls SetCreator. Only the
                // owner places the post, and uid is passed as the placer.
                var post = __instance != null ? __instance.GetComponent<AreaPost>() : null;
                if (post != null && post.IsOwner) {
                    post.OnPlaced(uid);
                }
            }
        }
    }
}
