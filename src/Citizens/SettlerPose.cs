/*
 * Poses a settler's body and shares the pose with every machine. The owner drives the animator
 * bools through ZSyncAnimation and writes the pose kind, its seat or bed id and a get-up spot into
 * the ZDO under "vc_pose", "vc_pose_at" and "vc_pose_up". Non-owners read those values back in
 * LateUpdate. For chairs and beds, Attach pins the body to the attach point and SeatHold's
 * per-step verdict in FixedUpdate keeps it there, lets go, or stands the settler up. Release
 * undoes the collision, gravity and hand-item changes and places the body. When ownership moves,
 * ResetForNewOwner stands the settler up from the saved spot. The static held and practising sets
 * are read by HandsBusy and by the IsAttached patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// A settler seated by a job, or put to bed overnight: a Chair or a Bed holds
    /// them on its own attach point the way the vanilla one holds a player;
    /// anywhere else an emote plays. The pose is written into the ZDO, so every
    /// machine showing them shares one picture, and they stand up themselves when
    /// the seat is gone or they walk off it.
    /// </summary>
    public sealed class SettlerPose : MonoBehaviour
    {
        /// <summary>
        /// Stored in the ZDO as its int value by Save and cast back in Current, so reordering or
        /// inserting members changes what already-saved poses mean; None (0) is also what a missing
        /// value reads as.
        /// </summary>
        public enum Kind
        {
            None,
            Seat,
            Ground,
            Bed,
            Dance,
            Rest,
            Kneel,
        }

        /// <summary>The looping emote flags a non-owner mirrors from the saved pose.</summary>
        private static readonly string[] s_heldEmotes =
            { SitAnimation, DanceAnimation, RestAnimation, KneelAnimation };

        // The character field reads, fetched once through Harmony's fast field access and
        // null where the build has moved them.
        private static readonly AccessTools.FieldRef<Character, Animator> s_animator = Ref<Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> s_zanim = Ref<ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude = Ref<float>("m_maxAirAltitude");

        /// <summary>
        /// Reflected once; Release calls it with (false, false) to undo HideHandItems, and skips
        /// that step when the lookup found nothing.
        /// </summary>
        private static readonly MethodInfo s_showHandItems =
            AccessTools.Method(typeof(Humanoid), "ShowHandItems");

        /// <summary>
        /// The first two are the hold flags kept on while attached to a chair or bed; the four
        /// emote names are loop bools; EmoteStop is a trigger, used only where the animator has it.
        /// </summary>
        public const string SeatAnimation = "attach_chair";
        public const string BedAnimation = "attach_bed";
        public const string SitAnimation = "emote_sit";
        public const string DanceAnimation = "emote_dance";
        public const string RestAnimation = "emote_rest";
        public const string KneelAnimation = "emote_kneel";
        private const string EmoteStop = "emote_stop";

        /// <summary>Where the next release puts the settler, when a caller told it (StandAt).</summary>
        private Vector3? _standAt;

        /// <summary>Where the settler is pinned while waiting for their seat to appear on this
        /// machine (HoldForSeat), or null.</summary>
        private Vector3? _waitAt;

        /// <summary>Where the settler stands up from the current seat, chosen when they sat
        /// down, or null for the seat's own detach point.</summary>
        private Vector3? _getUpAt;

        /// <summary>How the get-up spot was chosen, for the stand-up log line.</summary>
        private string _getUpHow = "";

        /// <summary>How close a chair's attach point must be to a spot to count as the seat there.</summary>
        private const float SeatPointNear = 0.6f;

        /// <summary>
        /// Start and Stop bracket each attach; its Step gives FixedUpdate the per-frame verdict,
        /// and its Holding backs Held.
        /// </summary>
        private readonly SeatHold _hold = new SeatHold();
        private ZNetView _nview;
        private Humanoid _body;
        private Rigidbody _rb;
        private Collider _collider;
        /// <summary>
        /// The attach point currently held on, or null when not attached; Release nulls it before
        /// anything else.
        /// </summary>
        private Transform _point;
        /// <summary>
        /// Recomputed by every Hold as the attach point plus the transformed detach offset. It is
        /// the stand-up fallback when the point is gone and the value saved as vc_pose_up when no
        /// get-up spot was chosen.
        /// </summary>
        private Vector3 _standSpot;
        /// <summary>
        /// The flag Release turns off; empty when nothing is held.
        /// </summary>
        private string _holdAnimation = "";
        /// <summary>
        /// The seat's colliders whose contact with the capsule was switched off, so Release can
        /// switch exactly those back on.
        /// </summary>
        private Collider[] _ignored;
        private Vector3 _detachOffset;
        /// <summary>
        /// Only when HideHandItems reported hiding something are the hand items shown again.
        /// </summary>
        private bool _handsHidden;
        private readonly Dictionary<string, bool> _hasParameter = new Dictionary<string, bool>();
        /// <summary>
        /// The pose last applied to this machine's animator. LateUpdate redraws only when Current
        /// differs, and Save updates it so the owner's own write is not replayed.
        /// </summary>
        private Kind _shown = Kind.None;

        /// <summary>The bodies currently held on a seat or bed; read by the IsAttached patch.</summary>
        internal static readonly HashSet<Character> s_held = new HashSet<Character>();

        /// <summary>The bow's draw flag, fetched once per process.</summary>
        private static string s_bowDraw;
        /// <summary>
        /// Set only by the owner in SetFlag. Once this machine stops owning the settler, the first
        /// LateUpdate clears the bow flag locally and resets this.
        /// </summary>
        private bool _drawSet;

        /// <summary>The settlers currently practising with their hands busy.</summary>
        private static readonly HashSet<Character> s_practising = new HashSet<Character>();

        /// <summary>
        /// Shared scratch list for SeatAt, cleared before each use, so SeatAt must not be
        /// re-entered.
        /// </summary>
        private static readonly List<Piece> s_seatsNear = new List<Piece>();

        /// <summary>
        /// NaN default for reading vc_pose_up, so a missing saved spot shows up as NaN in x.
        /// </summary>
        private static readonly Vector3 s_noSpot =
            new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// Returns null when the field can't be bound. Every accessor checks for null, so a missing
        /// field turns its feature off instead of throwing.
        /// </summary>
        private static AccessTools.FieldRef<Character, T> Ref<T>(string field)
        {
            try
            {
                return AccessTools.FieldRefAccess<Character, T>(field);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The Count check skips the hash lookup in the common case where nobody is held.
        /// </summary>
        public static bool IsHeld(Character body)
        {
            return body != null && s_held.Count > 0 && s_held.Contains(body);
        }

        /// <summary>
        /// Callers pair on and off; OnDestroy also removes the body, so a destroyed settler never
        /// stays listed.
        /// </summary>
        internal static void Practising(Character body, bool on)
        {
            if (body == null) return;
            if (on) s_practising.Add(body);
            else s_practising.Remove(body);
        }

        /// <summary>True while the body is held in a pose or practising.</summary>
        public static bool HandsBusy(Character body)
        {
            return IsHeld(body) || (body != null && s_practising.Count > 0 && s_practising.Contains(body));
        }

        /// <summary>The bow's draw animation flag, or '' when the bow has none.</summary>
        internal static string BowDrawFlag()
        {
            // Only a found bow is cached, even when its flag is empty. While ObjectDB or the bow
            // is missing this returns "" uncached and is tried again on the next call.
            if (s_bowDraw != null) return s_bowDraw;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Bow") : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) return "";
            Attack attack = item.m_itemData.m_shared.m_attack;
            s_bowDraw = attack != null ? attack.m_drawAnimationState ?? "" : "";
            return s_bowDraw;
        }

        /// <summary>This machine has taken the settler over: let go of any hold, stand a
        /// seated or bedded settler at their saved get-up spot, re-send every pose flag
        /// cleared, and clear the saved pose.</summary>
        public void ResetForNewOwner()
        {
            // Captured before Release clears it. A settler already held here was placed by
            // Release, so only one that wasn't held is moved to the saved get-up spot.
            bool held = Held;
            // Undoes HoldForSeat's gravity switch-off before the pin is dropped.
            if (_waitAt.HasValue && _rb != null) _rb.useGravity = true;
            _waitAt = null;
            if (Held) Release();
            // A non-owner only drops its local hold; the ZDO and synced flags belong to the owner.
            if (!IsOwner) return;
            if (!held && (Current == Kind.Seat || Current == Kind.Bed)) PutAtGetUp();
            string bowDraw = BowDrawFlag();
            // Each flag is set on and then off, so every pose flag, and the bow's draw flag where
            // it exists, ends false whatever the previous owner left.
            foreach (string anim in new[] { SeatAnimation, BedAnimation, SitAnimation, DanceAnimation, RestAnimation, KneelAnimation, bowDraw })
            {
                // the bow's flag is only cleared where the animator has it
                if (anim.Length == 0 || (anim == bowDraw && !Has(bowDraw))) continue;
                SetBool(anim, true);
                SetBool(anim, false);
            }
            // Writes only when something is saved, so an idle settler causes no ZDO write.
            if (Current != Kind.None || Target != ZDOID.None) Save(Kind.None, ZDOID.None);
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _rb = GetComponent<Rigidbody>();
            // Only a capsule counts; when it is missing, Attach and Release skip the collision
            // changes.
            _collider = GetComponent<CapsuleCollider>();
        }

        private void OnDestroy()
        {
            // Keeps the static sets from holding destroyed bodies, which would otherwise answer
            // IsHeld and HandsBusy after the settler is gone.
            s_held.Remove(_body);
            s_practising.Remove(_body);
        }

        /// <summary>Seat the settler on the chair's own attach point. Owner only. Also chooses
        /// where they will stand up again: where they sat down from, the stand rule's spot by
        /// the seat, or the floor side in front of it.</summary>
        public bool SitOn(Chair chair, Vector3? floorSide = null)
        {
            if (!IsOwner || chair == null || chair.m_attachPoint == null) return false;
            // The chair's network view supplies the seat id saved as the pose target; it may be
            // null, and then the target is None.
            ZNetView seatView = chair.GetComponentInParent<ZNetView>();
            // Released first so any earlier seat's get-up state doesn't leak into this one.
            if (Held) Release();
            Vector3 from = transform.position;
            Vector3 seatPoint = chair.m_attachPoint.position;
            Vector3 floor = floorSide ?? seatPoint;
            // Whether they start from another seat piece; that rules out getting up where they
            // stood.
            bool onASeat = SeatPieceUnder(from) != null;
            // Recorded before the choice, so SatDownFrom reflects this sit even though the spot
            // may not be used.
            SatDownFrom = from;
            bool nearAFire = FreeTimeRoutine.TooNearAFire(from);
            // Takes the horizontal distance and height from the start spot and from the floor side
            // to the seat point. Direct means stand up where they started; otherwise a surveyed
            // spot is tried.
            GetUpOnto mode = SeatHold.ChooseGetUp(Utils.DistanceXZ(from, seatPoint), from.y - seatPoint.y,
                onASeat, floorSide.HasValue, Utils.DistanceXZ(floor, seatPoint), floor.y - seatPoint.y,
                floorSide.HasValue && SeatPieceUnder(floor) != null, nearAFire);
            // Used only in the log text; it names the first reason that applies.
            string blocked = onASeat ? "on a seat" : nearAFire ? "in a fire's reach" : "too near or too far off";
            Vector3? standingSpot = null;
            bool surveyed = false;
            if (mode == GetUpOnto.Direct)
            {
                standingSpot = from;
            }
            else
            {
                // The stand rule's spot for this seat and colony; with none and a non-FloorSide
                // mode, standingSpot stays null and Release falls back to the detach point.
                standingSpot = StandWorld.GetUpSpot(chair.m_attachPoint,
                    GetComponent<Citizen>()?.Record?.ColonyId);
                surveyed = standingSpot.HasValue;
                if (!surveyed && mode == GetUpOnto.FloorSide) standingSpot = floor;
            }
            Attach(chair.m_attachPoint, chair.gameObject, SeatAnimation, chair.m_detachOffset,
                Kind.Seat, seatView, standingSpot);
            // Set after Attach because Attach resets the text to empty.
            _getUpHow = mode == GetUpOnto.Direct ? " (where they sat down from)"
                : surveyed ? " (the stand rule's spot by it: they sat down from " + blocked + " at " + Fmt(from) + ")"
                : mode == GetUpOnto.FloorSide ? " (in front of the seat: they sat down from " + blocked + " at " + Fmt(from) + ")"
                : "";
            return true;
        }

        /// <summary>The seat piece under a point, or null for an invalid point.</summary>
        internal static Piece SeatPieceUnder(Vector3 at)
        {
            // Screens out NaN or infinite points such as s_noSpot before asking StandWorld.
            return float.IsNaN(at.x) || float.IsInfinity(at.x) ? null : StandWorld.SeatPieceUnder(at);
        }

        /// <summary>Put the settler into the bed at its spawn point. Owner only. side, when
        /// given, is where they get up again.</summary>
        public bool LieIn(Bed bed, Vector3? side = null)
        {
            if (!IsOwner || bed == null || bed.m_spawnPoint == null) return false;
            // Beds always use a fixed half-metre rise as the detach offset; Attach itself releases
            // any earlier hold.
            Attach(bed.m_spawnPoint, bed.gameObject, BedAnimation, new Vector3(0f, 0.5f, 0f),
                Kind.Bed, bed.GetComponentInParent<ZNetView>(), side);
            return true;
        }

        public void SitGround()
        {
            if (!IsOwner) return;
            if (Held) Release();
            // Going from another emote clears its loop flag first; re-sitting on the ground keeps
            // the flag.
            if (Current != Kind.Ground) ClearEmote(Current);
            SetBool(SitAnimation, true);
            Save(Kind.Ground, ZDOID.None);
        }

        /// <summary>Hold a looping emote pose (dance, rest, kneel). The previous emote's flag
        /// is cleared and the stop trigger reset so the new one plays from the top.</summary>
        public void Hold(Kind kind)
        {
            string animation = EmoteOf(kind);
            // Ground goes through SitGround instead, and asking for the pose already held does
            // nothing, so the loop isn't restarted.
            if (!IsOwner || animation == null || kind == Kind.Ground || Current == kind) return;
            if (Held) Release();
            ClearEmote(Current);
            // Comes after ClearEmote, which may have fired the stop trigger, so that trigger isn't
            // left pending on this animator for the new emote.
            ClearStop();
            SetBool(animation, true);
            Save(kind, ZDOID.None);
        }

        /// <summary>The loop flag each emote pose stands on, or null.</summary>
        private static string EmoteOf(Kind kind)
        {
            switch (kind)
            {
                case Kind.Ground: return SitAnimation;
                case Kind.Dance: return DanceAnimation;
                case Kind.Rest: return RestAnimation;
                case Kind.Kneel: return KneelAnimation;
                default: return null;
            }
        }

        /// <summary>Drop an emote pose's loop flag, and fire its stop where the animator has one
        /// (not for sitting on the ground).</summary>
        private void ClearEmote(Kind kind)
        {
            string animation = EmoteOf(kind);
            if (animation == null) return;
            SetBool(animation, false);
            // Goes through Gesture, so the stop fires only on the owner and only where the
            // animator has the trigger.
            if (kind != Kind.Ground && Has(EmoteStop)) Gesture(EmoteStop);
        }

        /// <summary>Reset the emote stop trigger locally, where the animator has it.</summary>
        private void ClearStop()
        {
            Animator anim = AnimatorOf();
            if (anim != null && Has(EmoteStop)) anim.ResetTrigger(EmoteStop);
        }

        public void StandAt(Vector3 at)
        {
            // Release, reached through Stand, reads this spot; it is cleared afterwards so later
            // releases don't reuse it.
            _standAt = at;
            Stand();
            _standAt = null;
        }

        public void Stand()
        {
            // Any machine drops its local hold, but only the owner clears flags and the saved
            // pose.
            if (Held) Release();
            if (!IsOwner) return;
            ClearEmote(Current);
            // Both hold flags are cleared for either kind, so no stale seat or bed flag is left.
            if (Current == Kind.Seat || Current == Kind.Bed) { SetBool(SeatAnimation, false); SetBool(BedAnimation, false); }
            if (Current != Kind.None) Save(Kind.None, ZDOID.None);
        }

        /// <summary>Play an emote trigger (e.g. a settler's talking gesture) on a settler this
        /// machine owns.</summary>
        public void Gesture(string trigger)
        {
            if (!IsOwner || string.IsNullOrEmpty(trigger)) return;
            ZSyncAnimation zanim = ZanimOf();
            if (zanim == null) return;
            zanim.SetTrigger(trigger);
            // Counted only when the trigger was actually sent.
            GesturesPlayed++;
        }

        /// <summary>How many gestures this pose has played.</summary>
        public int GesturesPlayed { get; private set; }

        /// <summary>Where the settler stood when they last sat down on a chair.</summary>
        public Vector3 SatDownFrom { get; private set; }

        private void Attach(Transform point, GameObject seat, string animation, Vector3 detachOffset, Kind kind, ZNetView seatView, Vector3? getUpAt)
        {
            // Release clears _getUpAt and _getUpHow, so those are set only after it.
            if (Held) Release();
            _getUpAt = getUpAt;
            _getUpHow = "";
            // Uses the saved pose before Save overwrites it, so the outgoing emote's flag is
            // dropped.
            ClearEmote(Current);
            _point = point;
            _hold.Start();
            _detachOffset = detachOffset;
            _holdAnimation = animation;
            _ignored = seat.GetComponentsInChildren<Collider>();
            // the settler's capsule ignores the seat's own colliders while held
            if (_collider != null)
            {
                foreach (Collider col in _ignored)
                {
                    if (col != null) Physics.IgnoreCollision(_collider, col, true);
                }
            }
            // hand items are hidden while seated and shown again on release
            _handsHidden = _body.HideHandItems(false, false);
            SetBool(animation, true);
            s_held.Add(_body);
            // Snaps the body onto the point now and fills _standSpot, which the save below needs.
            Hold();
            // An invalid or missing seat view saves None, so other machines can't find the seat by
            // id.
            Save(kind, seatView != null && seatView.IsValid() ? seatView.GetZDO().m_uid : ZDOID.None);
            // where a machine taking this settler over stands them up
            ZDO zdo = Zdo;
            // The chosen get-up spot, else the detach point just computed by Hold.
            if (zdo != null) zdo.Set("vc_pose_up", _getUpAt ?? _standSpot);
        }

        private void Release()
        {
            // Kept before clearing the field, for the fallback spot and the log line.
            Transform point = _point;
            _point = null;
            _hold.Stop();
            s_held.Remove(_body);
            if (_collider != null && _ignored != null)
            {
                foreach (Collider col in _ignored)
                {
                    if (col != null) Physics.IgnoreCollision(_collider, col, false);
                }
            }
            _ignored = null;
            // Read before the animation name is cleared; only chairs are logged, not beds.
            bool seated = _holdAnimation == SeatAnimation;
            SetBool(_holdAnimation, false);
            _holdAnimation = "";
            if (_rb != null) _rb.useGravity = true;
            // told where to stand, else the spot chosen at sit-down, else the seat's detach point
            Vector3 at = _standAt ?? _getUpAt ??
                (point != null ? point.position + point.TransformVector(_detachOffset) : _standSpot);
            string how = _standAt != null ? " (told where)" : _getUpAt != null ? _getUpHow : "";
            _getUpAt = null;
            _getUpHow = "";
            transform.position = at;
            if (_rb != null) { _rb.position = at; }
            // Sets the body's highest-air mark to the new height, so the move itself is not taken
            // as a drop.
            NoFall(at.y);
            if (_handsHidden && s_showHandItems != null) s_showHandItems.Invoke(_body, new object[] { false, false });
            _handsHidden = false;
            if (seated) Log.Info((GetComponent<Citizen>() is Citizen citizen ? citizen.CitizenName : _body.m_name) + " gets up from a seat at "
                + Fmt(point != null ? point.position : at) + " to " + Fmt(at) + how);
        }

        /// <summary>A settler saved as seated or in bed when this machine took them over: put
        /// them at the saved get-up spot, or for a seat at a clear spot by it when the saved
        /// one is unusable or in a fire's reach, or leave them where they are.</summary>
        private void PutAtGetUp()
        {
            // The saved spot is sound only when present and SeatHold accepts its distance and
            // height from where the body is now.
            Vector3 up = Zdo.GetVec3("vc_pose_up", s_noSpot);
            bool sound = !float.IsNaN(up.x) &&
                SeatHold.GetUpWhereTheySat(true, Utils.DistanceXZ(up, transform.position), up.y - transform.position.y);
            string near = "";
            if (Current == Kind.Seat)
            {
                // FireRoom's room past a fire's reach; below 1.5 counts as in reach here. An
                // unsound spot gets 0 so it never passes.
                float gotAt = sound ? FreeTimeRoutine.FireRoom(up) : 0f;
                Vector3? sitDown = null;
                float sitDownRoom = 0f;
                // A spot by the seat is looked for only when the saved one is unusable or too near
                // a fire.
                if (!sound || gotAt < 1.5f)
                {
                    Chair seated = SeatNow();
                    if (seated != null && seated.m_attachPoint != null)
                    {
                        Vector3? lie = StandWorld.GetUpSpot(seated.m_attachPoint,
                            GetComponent<Citizen>()?.Record?.ColonyId);
                        // The stand rule's spot for this colony, else the floor side in front of
                        // the seat.
                        sitDown = lie ?? FreeTimeRoutine.FloorSide(new SeatPlace { Chair = seated });
                    }
                    if (sitDown != null) sitDownRoom = FreeTimeRoutine.FireRoom(sitDown.Value);
                }
                bool inFireReach = sound && gotAt < 1.5f;
                // Picks between staying put, the spot by the seat, and the saved spot, weighing
                // how much fire room each has.
                LoadGetUp how = SeatHold.ChooseLoadGetUp(sound, gotAt, sitDown != null, sitDownRoom);
                if (how == LoadGetUp.Stay)
                {
                    if (_rb != null) _rb.useGravity = true;
                    if (inFireReach)
                        Log.Info((GetComponent<Citizen>() is Citizen stayer ? stayer.CitizenName : _body.m_name) + " was seated when this computer started running them: the saved spot "
                            + Fmt(up) + " is in a fire's reach and no clear spot by the seat was found: they stay at " + Fmt(transform.position));
                    return;
                }
                if (how == LoadGetUp.BySeat)
                {
                    near = (inFireReach ? " (a clear spot by the seat: the saved " + Fmt(up) + " is in a fire's reach)"
                        : " (a clear spot by the seat)") + Room(sitDownRoom);
                    up = sitDown.Value;
                }
                else
                {
                    near = Room(gotAt);
                }
            }
            else if (!sound) return;
            transform.position = up;
            if (_rb != null) { _rb.position = up; _rb.useGravity = true; }
            NoFall(up.y);
            Log.Info((GetComponent<Citizen>() is Citizen citizen ? citizen.CitizenName : _body.m_name) + " was seated or in bed when this computer started running them: up at " + Fmt(up) + near);
        }

        /// <summary>Seated at take-over, but the seat isn't on this machine yet.</summary>
        public bool SeatNotLoadedYet
        {
            // Callers can then use HoldForSeat until SeatNow finds the chair.
            get { return SeatedAtTakeOver && SeatNow() == null; }
        }

        /// <summary>Owner here, not holding them, and the saved pose is a seat.</summary>
        public bool SeatedAtTakeOver
        {
            get { return IsOwner && !Held && Current == Kind.Seat; }
        }

        /// <summary>Pin the settler where they stand, out of the physics, until their seat
        /// streams in.</summary>
        public void HoldForSeat()
        {
            // The first call records the spot and later calls pin back to it, so drift is undone.
            // ResetForNewOwner restores gravity and clears it.
            if (_waitAt == null) _waitAt = transform.position;
            transform.position = _waitAt.Value;
            if (_rb == null) return;
            _rb.position = _waitAt.Value;
            _rb.useGravity = false;
            _rb.linearVelocity = Vector3.zero;
        }

        /// <summary>The chair at the settler's spot, else the saved seat if it is loaded.</summary>
        private Chair SeatNow()
        {
            // The pinned spot is preferred because the body may have been moved off the seat; the
            // saved seat id works only once that object is loaded.
            return SeatAt(_waitAt ?? transform.position) ?? SeatOf(Target);
        }

        /// <summary>The chair whose attach point is nearest a point, within SeatPointNear.</summary>
        private static Chair SeatAt(Vector3 at)
        {
            s_seatsNear.Clear();
            // Pieces within 2 m are scanned, but only an attach point closer than SeatPointNear
            // counts. Points 0.4 and 0.5 away give the first; a single one 0.7 away gives null.
            Piece.GetAllPiecesInRadius(at, 2f, s_seatsNear);
            Chair best = null;
            float bestDistance = SeatPointNear;
            foreach (Piece piece in s_seatsNear)
            {
                if (piece == null) continue;
                foreach (Chair chair in piece.GetComponentsInChildren<Chair>())
                {
                    if (chair == null || chair.m_attachPoint == null) continue;
                    float distance = Vector3.Distance(chair.m_attachPoint.position, at);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = chair;
                    }
                }
            }
            return best;
        }

        private static Chair SeatOf(ZDOID seat)
        {
            // Finds only instances loaded on this machine, so an unloaded seat yields null.
            if (seat == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject instance = ZNetScene.instance.FindInstance(seat);
            return instance != null ? instance.GetComponentInChildren<Chair>() : null;
        }

        private static string Room(float room)
        {
            // FireRoom's float.MaxValue means no fire was found at all.
            return room >= float.MaxValue ? " [no fire near]" : string.Format(" [{0:0.0} m past a fire's reach]", room);
        }

        private static string Fmt(Vector3 v)
        {
            return string.Format("({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
        }

        /// <summary>Keep the body on the attach point, with physics off.</summary>
        private void Hold()
        {
            if (_point == null) return;
            // Recomputed every step, so the stand-up fallback follows a seat that moves.
            _standSpot = _point.position + _point.TransformVector(_detachOffset);
            transform.position = _point.position;
            transform.rotation = _point.rotation;
            if (_rb != null)
            {
                _rb.position = _point.position;
                _rb.rotation = _point.rotation;
                _rb.useGravity = false;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            NoFall(_point.position.y);
        }

        private void FixedUpdate()
        {
            bool hasPoint = _point != null;
            // Step gets ownership, whether the point still exists and the body's distance from it,
            // which is NaN when it is gone.
            switch (_hold.Step(IsOwner, hasPoint, hasPoint ? Vector3.Distance(transform.position, _point.position) : float.NaN))
            {
                // Drops only the local hold; the saved pose stays.
                case SeatStep.Release:
                    Release();
                    return;
                case SeatStep.LetGo:
                    Log.Info("SettlerPose: " + name + " lost their seat (" + (hasPoint ? "off it" : "it's gone") + "); they stand up");
                    // Stand releases and, on the owner, clears the flags and the saved pose.
                    Stand();
                    return;
                case SeatStep.Keep:
                    Hold();
                    return;
                default:
                    return;
            }
        }

        /// <summary>Off the owner's machine, mirror the saved pose onto the local animator.</summary>
        private void LateUpdate()
        {
            // Only non-owners mirror; the owner's animator was already set through SetBool.
            if (Zdo == null || IsOwner) return;
            ClearDrawLeftOver();
            Kind kind = Current;
            // Redraws only when the saved pose changed since the last draw here.
            if (kind == _shown) return;
            Animator anim = AnimatorOf();
            if (anim == null) return;
            anim.SetBool(SeatAnimation, kind == Kind.Seat);
            anim.SetBool(BedAnimation, kind == Kind.Bed);
            // The same local stop reset as Hold, so a newly shown emote starts cleanly.
            if (kind == Kind.Dance || kind == Kind.Rest || kind == Kind.Kneel) ClearStop();
            foreach (string emote in s_heldEmotes)
            {
                // Only the loop flag of the saved emote is true; Seat, Bed and None turn all four
                // off.
                anim.SetBool(emote, emote == EmoteOf(kind));
            }
            _shown = kind;
        }

        private void ClearDrawLeftOver()
        {
            if (!_drawSet) return;
            _drawSet = false;
            Animator anim = AnimatorOf();
            string bowDraw = BowDrawFlag();
            if (anim != null && bowDraw.Length > 0 && Has(bowDraw)) anim.SetBool(bowDraw, false);
        }

        private void SetBool(string animation, bool on)
        {
            if (string.IsNullOrEmpty(animation)) return;
            // Prefers the synced animation so other machines get the flag, and falls back to the
            // local animator alone.
            ZSyncAnimation zanim = ZanimOf();
            if (zanim != null)
            {
                zanim.SetBool(animation, on);
                return;
            }
            AnimatorOf()?.SetBool(animation, on);
        }

        private void Save(Kind kind, ZDOID target)
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            // "vc_pose" and "vc_pose_at" are the keys Current and Target read back.
            zdo.Set("vc_pose", (int)kind);
            zdo.Set("vc_pose_at", target);
            _shown = kind;
        }

        internal void SetFlag(string animation, bool on)
        {
            // Skips flags the animator lacks, and only the owner sets them.
            if (!IsOwner || !Has(animation)) return;
            SetBool(animation, on);
            if (on) _drawSet = true;
        }

        /// <summary>Whether the animator has a parameter of this name; cached per name.</summary>
        public bool Has(string parameter)
        {
            if (string.IsNullOrEmpty(parameter)) return false;
            bool known;
            // Answers are cached per name; with no animator nothing is cached, so a later call
            // asks again.
            if (_hasParameter.TryGetValue(parameter, out known)) return known;
            Animator anim = AnimatorOf();
            if (anim == null) return false;
            bool found = false;
            foreach (AnimatorControllerParameter p in anim.parameters)
            {
                if (p.name == parameter)
                {
                    found = true;
                    break;
                }
            }
            _hasParameter[parameter] = found;
            return found;
        }

        internal void SetBoolForTest(string animation, bool on)
        {
            SetBool(animation, on);
        }

        /// <summary>
        /// Fills the map with clip name and length from every layer's current clips and, during a
        /// transition, the next ones. Clips under 0.01 weight are skipped, and a repeated name
        /// keeps the last length.
        /// </summary>
        internal void ClipsPlaying(Dictionary<string, float> into)
        {
            into.Clear();
            Animator anim = AnimatorOf();
            if (anim == null) return;
            for (int layer = 0; layer < anim.layerCount; layer++)
            {
                foreach (AnimatorClipInfo info in anim.GetCurrentAnimatorClipInfo(layer))
                {
                    AddClip(into, info);
                }
                if (anim.IsInTransition(layer))
                {
                    foreach (AnimatorClipInfo info in anim.GetNextAnimatorClipInfo(layer))
                    {
                        AddClip(into, info);
                    }
                }
            }
        }

        private static void AddClip(Dictionary<string, float> into, AnimatorClipInfo info)
        {
            if (info.clip == null || info.weight < 0.01f) return;
            into[info.clip.name] = info.clip.length;
        }

        /// <summary>
        /// match is a regular expression over parameter names; the text lists layer 0's state, the
        /// other layers, the synced bools and the matching parameter values.
        /// </summary>
        internal string DescribeAnimator(string match)
        {
            Animator anim = AnimatorOf();
            if (anim == null) return "no animator";
            List<string> parameters = new List<string>();
            foreach (AnimatorControllerParameter p in anim.parameters)
            {
                if (!Regex.IsMatch(p.name, match)) continue;
                string value = p.type == AnimatorControllerParameterType.Bool ? anim.GetBool(p.nameHash).ToString()
                    : p.type == AnimatorControllerParameterType.Trigger ? "trigger"
                    : p.type == AnimatorControllerParameterType.Float ? anim.GetFloat(p.nameHash).ToString("0.00")
                    : anim.GetInteger(p.nameHash).ToString();
                parameters.Add(p.name + "=" + value);
            }
            AnimatorStateInfo state = anim.GetCurrentAnimatorStateInfo(0);
            List<string> layers = new List<string>();
            // Starts at 1 because layer 0 is reported separately as the state hash.
            for (int layer = 1; layer < anim.layerCount; layer++)
            {
                AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(layer);
                layers.Add(string.Format("layer {0} ({1}, weight {2:0.0}): state {3}",
                    layer, anim.GetLayerName(layer), anim.GetLayerWeight(layer), info.shortNameHash));
            }
            ZSyncAnimation zanim = ZanimOf();
            string synced = zanim != null && zanim.m_syncBools != null ? string.Join(",", zanim.m_syncBools) : "-";
            return string.Format("state hash {0} tag emote {1} | {2} | synced bools: {3} | ",
                state.shortNameHash, state.IsTag("emote"), string.Join("; ", layers), synced) + string.Join(" ", parameters);
        }

        public Kind Current
        {
            // A missing value reads as 0, which is Kind.None.
            get { return Zdo == null ? Kind.None : (Kind)Zdo.GetInt("vc_pose", 0); }
        }

        public ZDOID Target
        {
            get { return Zdo == null ? ZDOID.None : Zdo.GetZDOID("vc_pose_at"); }
        }

        public bool Held
        {
            get { return _hold.Holding; }
        }

        private ZDO Zdo
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null; }
        }

        private bool IsOwner
        {
            // The Zdo check runs first, so a missing view is never asked about ownership.
            get { return Zdo != null && _nview.IsOwner(); }
        }

        private Animator AnimatorOf()
        {
            return s_animator == null ? null : s_animator(_body);
        }

        private ZSyncAnimation ZanimOf()
        {
            return s_zanim == null ? null : s_zanim(_body);
        }

        private void NoFall(float y)
        {
            // Writes the body's max air altitude field, and does nothing when that field couldn't
            // be bound.
            if (s_maxAirAltitude != null) s_maxAirAltitude(_body) = y;
        }

        public UnityEngine.Transform Point
        {
            get { return _point; }
        }
    }
}
