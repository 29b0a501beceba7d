/*
 * Puts a settler into a seated, lying or ground-sitting pose and keeps it there. On the owning
 * machine SitOn and LieIn call Attach, which stops the settler's capsule colliding with the seat,
 * hides hand items, turns the pose bool on, adds the body to the shared s_held set, snaps it to
 * the attach point and saves the pose kind and seat ZDOID in the ZDO. FixedUpdate then asks
 * SeatHold each physics step whether to keep holding, release or stand up, and Release undoes what
 * Attach did and places the body at a stand spot. Other machines only read the saved pose in
 * LateUpdate and set the matching animator bools, while SettlerPosePatches makes
 * Character.IsAttached report true for bodies in s_held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Sitting on chairs, lying in beds and sitting on the ground. The owner holds the body on
    /// the attach point every physics step with gravity off, drives the synced animation bools
    /// and saves the pose in the ZDO; everyone else mirrors the saved pose onto their animator.
    /// </summary>
    public sealed class SettlerPose : MonoBehaviour
    {
        /// <summary>
        /// Saved in the ZDO as its int value under "vc_pose", so the member order is the stored
        /// format: None 0, Seat 1, Ground 2, Bed 3.
        /// </summary>
        public enum Kind { None, Seat, Ground, Bed }

        /// <summary>
        /// Returns null when FieldRefAccess throws, so a missing field leaves that accessor null,
        /// each use checks for null, and the static fields below never fail the type's
        /// initialisation.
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
        /// Animator parameter names, used as synced bools by the owner and as local animator bools
        /// by other machines.
        /// </summary>
        public const string SeatAnimation = "attach_chair";
        public const string BedAnimation = "attach_bed";
        public const string SitAnimation = "emote_sit";

        private ZNetView _nview;
        private Humanoid _body;
        private Rigidbody _rb;
        private Collider _collider;
        private Transform _point;

        // The rules for when a held settler is kept, released or let go live in SeatHold;
        // this component reports what it sees and acts on the answer.
        private readonly SeatHold _hold = new SeatHold();
        /// <summary>
        /// Bool turned on by the current hold; Release turns it off and resets it to empty, and
        /// SetBool ignores an empty name.
        /// </summary>
        private string _holdAnimation = "";
        /// <summary>
        /// Recomputed on every Hold; Release falls back to it when the attach point is gone.
        /// </summary>
        private Vector3 _standSpot;
        /// <summary>
        /// Every collider under the seat; collisions between them and the settler's capsule are off
        /// while held.
        /// </summary>
        private Collider[] _ignored;
        private Vector3 _detachOffset;
        /// <summary>
        /// Records whether HideHandItems hid anything, so Release shows hand items again only then.
        /// </summary>
        private bool _handsHidden;
        /// <summary>
        /// Non-null only while StandAt's call to Stand runs, overriding where Release places the
        /// body.
        /// </summary>
        private Vector3? _standAt;

        /// <summary>
        /// Null when the m_animator field could not be bound.
        /// </summary>
        private Animator AnimatorOf() => s_animator == null ? null : s_animator(_body);

        private ZSyncAnimation ZanimOf() => s_zanim == null ? null : s_zanim(_body);

        /// <summary>Resets the fall height so that being held or released deals no fall damage.</summary>
        private void NoFall(float y)
        {
            // Does nothing when m_maxAirAltitude could not be bound.
            if (s_maxAirAltitude != null)
            {
                s_maxAirAltitude(_body) = y;
            }
        }

        private static readonly AccessTools.FieldRef<Character, Animator> s_animator =
            Ref<Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> s_zanim =
            Ref<ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude =
            Ref<float>("m_maxAirAltitude");
        private static readonly MethodInfo s_showHandItems =
            AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        /// <summary>
        /// Shared by all instances: Attach adds the body, Release and OnDestroy remove it, and
        /// IsHeld and the IsAttached postfix read it.
        /// </summary>
        internal static readonly HashSet<Character> s_held = new HashSet<Character>();

        /// <summary>How many gesture triggers this settler has played.</summary>
        public int GesturesPlayed { get; private set; }

        /// <summary>
        /// Null when there is no ZNetView or it is not valid; IsOwner, Current, Target and Save all
        /// depend on it.
        /// </summary>
        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        private bool IsOwner => Zdo != null && _nview.IsOwner();

        /// <summary>
        /// Reads the saved int back into Kind; with no ZDO the pose is None.
        /// </summary>
        public Kind Current => Zdo == null ? Kind.None : (Kind)Zdo.GetInt("vc_pose");
        public ZDOID Target => Zdo == null ? ZDOID.None : Zdo.GetZDOID("vc_pose_at");

        public bool Held => _hold.Holding;

        /// <summary>
        /// The Count check skips the hash lookup when nobody is held.
        /// </summary>
        public static bool IsHeld(Character body) => body != null && s_held.Count > 0 && s_held.Contains(body);
        public Transform Point => _point;

        /// <summary>Releases any hold; the owner then pulses every pose animation off and clears
        /// the saved pose.</summary>
        public void ResetForNewOwner()
        {
            // Any machine that holds releases; only the owner goes on to write animation bools and
            // the ZDO.
            if (Held)
            {
                Release();
            }
            if (!IsOwner)
            {
                return;
            }

            // Each bool is set true then false, so all three end off whatever state they were in.
            foreach (string animation in new[] { SeatAnimation, BedAnimation, SitAnimation })
            {
                SetBool(animation, true);
                SetBool(animation, false);
            }
            // Writes to the ZDO only when a pose or target is still saved.
            if (Current != Kind.None || Target != ZDOID.None)
            {
                Save(Kind.None, ZDOID.None);
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _rb = GetComponent<Rigidbody>();
            // Only a CapsuleCollider is looked for; without one _collider stays null and seat
            // collisions are never ignored.
            _collider = GetComponent<CapsuleCollider>();
        }

        /// <summary>
        /// Removes the body even when it is destroyed mid-hold, so IsAttached stops reporting true
        /// for it.
        /// </summary>
        private void OnDestroy() => s_held.Remove(_body);

        /// <summary>Sits the settler on the chair's attach point.</summary>
        public bool SitOn(Chair chair)
        {
            // Returns false, changing nothing, unless this machine owns the settler and the chair
            // has an attach point.
            if (!IsOwner || chair == null || chair.m_attachPoint == null)
            {
                return false;
            }

            // The chair's network view may sit on a parent; its ZDOID is saved as the pose target.
            ZNetView view = chair.GetComponentInParent<ZNetView>();
            Attach(chair.m_attachPoint, chair.gameObject, SeatAnimation, chair.m_detachOffset, Kind.Seat, view);
            return true;
        }

        /// <summary>Lays the settler in the bed at its spawn point.</summary>
        public bool LieIn(Bed bed)
        {
            if (!IsOwner || bed == null || bed.m_spawnPoint == null)
            {
                return false;
            }

            // Beds use a fixed detach offset of 0.5 up in the spawn point's local space instead of
            // one read from the bed.
            Attach(bed.m_spawnPoint, bed.gameObject, BedAnimation,
                new Vector3(0f, 0.5f, 0f), Kind.Bed, bed.GetComponentInParent<ZNetView>());
            return true;
        }

        /// <summary>Sits down on the ground where the settler stands, without an attach point.</summary>
        public void SitGround()
        {
            if (!IsOwner)
            {
                return;
            }
            // A ground sit has no attach point, so any seat hold is released first.
            if (Held)
            {
                Release();
            }
            SetBool(SitAnimation, true);
            Save(Kind.Ground, ZDOID.None);
        }

        /// <summary>Stands up and is placed at the given spot instead of the seat's detach point.</summary>
        public void StandAt(Vector3 at)
        {
            // Cleared right after Stand, so later releases go back to the detach spot; if the
            // settler was not held, the spot is never used.
            _standAt = at;
            Stand();
            _standAt = null;
        }

        /// <summary>Up again: release any hold, turn the pose animations off and clear the saved pose.</summary>
        public void Stand()
        {
            if (Held)
            {
                Release();
            }
            if (!IsOwner)
            {
                return;
            }
            // Only the bools of the saved kind are turned off; a saved Seat or Bed turns off both
            // the seat and bed bools.
            if (Current == Kind.Ground)
            {
                SetBool(SitAnimation, false);
            }
            if (Current == Kind.Seat || Current == Kind.Bed)
            {
                SetBool(SeatAnimation, false);
                SetBool(BedAnimation, false);
            }
            if (Current != Kind.None)
            {
                Save(Kind.None, ZDOID.None);
            }
        }

        /// <summary>Plays an animation trigger on the settler's synced animation.</summary>
        public void Gesture(string trigger)
        {
            // The count grows only for triggers actually sent by the owner through the synced
            // animation.
            if (!IsOwner || string.IsNullOrEmpty(trigger))
            {
                return;
            }
            ZSyncAnimation zanim = ZanimOf();
            if (zanim == null)
            {
                return;
            }
            zanim.SetTrigger(trigger);
            GesturesPlayed++;
        }

        private void Attach(Transform point, GameObject seat, string animation, Vector3 detachOffset,
            Kind kind, ZNetView seatView)
        {
            if (Held)
            {
                // Release the old seat first, so its detach offset and animation are not kept.
                Release();
            }
            // A ground sit has no hold to release, so its bool is turned off here before the seat
            // bool goes on.
            if (Current == Kind.Ground)
            {
                SetBool(SitAnimation, false);
            }

            // _point must be set before Hold runs below, since Hold returns early without it.
            _point = point;
            _hold.Start();
            _detachOffset = detachOffset;
            _holdAnimation = animation;
            // Includes colliders on child objects; each is ignored against the capsule so the body
            // can sit inside the seat.
            _ignored = seat.GetComponentsInChildren<Collider>();
            if (_collider != null)
            {
                foreach (Collider c in _ignored)
                {
                    if (c != null)
                    {
                        Physics.IgnoreCollision(_collider, c, true);
                    }
                }
            }
            _handsHidden = _body.HideHandItems(false, false);
            SetBool(animation, true);
            s_held.Add(_body);

            Hold();
            // The seat's ZDOID is saved only when its view is valid; otherwise the kind is saved
            // with ZDOID.None as target.
            Save(kind, seatView != null && seatView.IsValid() ? seatView.GetZDO().m_uid : ZDOID.None);
        }

        private void Release()
        {
            // The point is kept in a local because the stand spot below is computed from it after
            // _point is cleared.
            Transform p = _point;
            _point = null;
            _hold.Stop();
            s_held.Remove(_body);
            if (_collider != null && _ignored != null)
            {
                foreach (Collider c in _ignored)
                {
                    if (c != null)
                    {
                        Physics.IgnoreCollision(_collider, c, false);
                    }
                }
            }
            _ignored = null;
            SetBool(_holdAnimation, false);
            _holdAnimation = "";

            if (_rb != null)
            {
                // Hold turned gravity off on every step, so it is turned back on here.
                _rb.useGravity = true;
            }

            // Stand at the requested spot, else at the point's detach offset, else at the spot
            // captured during the last hold.
            Vector3 spot = _standAt
                                        ?? (p != null ? p.position + p.TransformVector(_detachOffset) : _standSpot);
            // With a chair point at (10, 1, 5), no rotation or scale and detach offset (0, 0, 1),
            // the settler is placed at (10, 1, 6).
            transform.position = spot;
            if (_rb != null)
            {
                _rb.position = spot;
            }
            // Fall height is reset to the stand spot, so dropping from the seat counts only from
            // there.
            NoFall(spot.y);
            // Hand items are shown again only if Attach hid them and ShowHandItems was found by
            // reflection.
            if (_handsHidden && s_showHandItems != null)
            {
                s_showHandItems.Invoke(_body, new object[] { false, false });
            }
            _handsHidden = false;
        }

        private void Hold()
        {
            if (_point == null)
            {
                return;
            }
            // The stand spot follows the point each step, so a moved seat still releases the
            // settler beside it.
            _standSpot = _point.position + _point.TransformVector(_detachOffset);
            transform.position = _point.position;
            transform.rotation = _point.rotation;
            if (_rb != null)
            {
                _rb.position = _point.position;
                _rb.rotation = _point.rotation;
                // Gravity off and velocities zeroed each step keep the body from drifting or
                // gathering fall speed between snaps.
                _rb.useGravity = false;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            NoFall(_point.position.y);
        }

        private void FixedUpdate()
        {
            bool exists = _point != null;
            // With no point the distance is NaN; SeatHold decides what to do from the owner flag
            // and whether the point exists.
            SeatStep step = _hold.Step(IsOwner, exists,
                exists ? Vector3.Distance(transform.position, _point.position) : float.NaN);
            switch (step)
            {
                // Any other step leaves the body as it is.
                default:
                    break;
                case SeatStep.Release:
                    Release();
                    break;
                case SeatStep.LetGo:
                    Log.Info("SettlerPose: " + name + " lost their seat ("
                        + (exists ? "off it" : "it's gone") + "); they stand up");
                    // LetGo goes through Stand, which also turns pose bools off and clears the
                    // saved pose as owner; Release only undoes the hold.
                    Stand();
                    break;
                case SeatStep.Keep:
                    Hold();
                    break;
            }
        }

        /// <summary>On machines that do not own the settler, the saved pose is shown on the local
        /// animator whenever it changes.</summary>
        private Kind _shown = Kind.None;

        private void LateUpdate()
        {
            // The owner drives animation through SetBool; only viewers mirror the saved pose here.
            if (Zdo == null || IsOwner)
            {
                return;
            }
            Kind wanted = Current;
            // Applies only when the saved pose differs from what was last shown; with no animator
            // _shown stays unchanged, so the next frame tries again.
            if (wanted == _shown)
            {
                return;
            }
            Animator animator = AnimatorOf();
            if (animator == null)
            {
                return;
            }
            // All three are set, so at most one pose bool is ever on locally.
            animator.SetBool(SeatAnimation, wanted == Kind.Seat);
            animator.SetBool(BedAnimation, wanted == Kind.Bed);
            animator.SetBool(SitAnimation, wanted == Kind.Ground);
            _shown = wanted;
        }

        private void SetBool(string animation, bool on)
        {
            if (string.IsNullOrEmpty(animation))
            {
                return;
            }
            // The synced animation is preferred; the local animator is used only when
            // ZSyncAnimation is unavailable.
            ZSyncAnimation zanim = ZanimOf();
            if (zanim != null)
            {
                zanim.SetBool(animation, on);
                return;
            }
            Animator animator = AnimatorOf();
            if (animator != null)
            {
                animator.SetBool(animation, on);
            }
        }

        private void Save(Kind kind, ZDOID target)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            // Kind and target are always written together; _shown is kept equal to the saved pose
            // so LateUpdate reapplies only after a later change.
            zdo.Set("vc_pose", (int)kind);
            zdo.Set("vc_pose_at", target);
            _shown = kind;
        }

        internal void SetBoolForTest(string animation, bool on) => SetBool(animation, on);

        /// <summary>Describes the animator's state, layers, synced bools and the parameters whose
        /// names match the pattern.</summary>
        internal string DescribeAnimator(string match)
        {
            Animator animator = AnimatorOf();
            if (animator == null)
            {
                return "no animator";
            }
            var found = new List<string>();
            // Regex.IsMatch finds the pattern anywhere in the name, so "attach" matches both
            // attach_chair and attach_bed.
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (Regex.IsMatch(p.name, match))
                {
                    // Bools show their value, triggers just "trigger", floats two decimals, and
                    // any other type is read as an integer.
                    string value = p.type == AnimatorControllerParameterType.Bool
                        ? animator.GetBool(p.nameHash).ToString()
                        : p.type == AnimatorControllerParameterType.Trigger
                            ? "trigger"
                            : p.type == AnimatorControllerParameterType.Float
                                ? animator.GetFloat(p.nameHash).ToString("0.00")
                                : animator.GetInteger(p.nameHash).ToString();
                    found.Add(p.name + "=" + value);
                }
            }
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            var layers = new List<string>();
            // Starts at 1 because layer 0 is reported separately as the main state.
            for (int i = 1; i < animator.layerCount; i++)
            {
                AnimatorStateInfo l = animator.GetCurrentAnimatorStateInfo(i);
                layers.Add("layer " + i + " (" + animator.GetLayerName(i) + ", weight "
                    + animator.GetLayerWeight(i).ToString("0.0") + "): state " + l.shortNameHash);
            }
            ZSyncAnimation zanim = ZanimOf();
            // Shows "-" when there is no synced animation or no synced bool list.
            string syncBools = zanim != null && zanim.m_syncBools != null
                ? string.Join(",", zanim.m_syncBools) : "-";
            return "state hash " + state.shortNameHash + " tag emote " + state.IsTag("emote")
                + " | " + string.Join("; ", layers) + " | synced bools: " + syncBools + " | "
                + string.Join(" ", found);
        }
    }

    /// <summary>
    /// A settler held on a seat or bed counts as attached for the game.
    /// </summary>
    [HarmonyPatch]
    internal static class SettlerPosePatches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.IsAttached))]
        [HarmonyPostfix]
        private static void HeldIsAttached(Character __instance, ref bool __result)
        {
            // Only turns a false result into true; a true from the game is never cleared.
            if (!__result && SettlerPose.s_held.Count > 0 && SettlerPose.s_held.Contains(__instance))
            {
                __result = true;
            }
        }
    }
}
