/*
 * Turns a settler's head toward a transform by setting the look target on the rig's
 * CharacterAnimEvent, then releases it once a deadline passes. For attaches at most one helper per
 * settler. LookAt sets the target, renews the deadline and enables the component. Update runs only
 * while the component is enabled and calls Clear after expiry, which nulls the target and stops
 * per-frame work.
 */
using UnityEngine;

// Head-tracking helper for citizens. It borrows the game's humanoid head-look:
// the existing m_lookAt target on the animation event component does the actual
// rotation. This component only assigns the target, holds it for a short time and
// releases it when the interest expires. It is disabled while idle so it costs
// nothing outside the moments someone is looking at something.

namespace VikingColonies.Citizens
{
    public sealed class SettlerHeadLook : MonoBehaviour
    {
        /// <summary>
        /// Every LookAt call pushes the deadline this far past the current time, so repeated calls
        /// keep one look alive.
        /// </summary>
        public const float HoldSeconds = 1f;

        // Cached animation driver; located lazily on the rig, since the model is
        // instantiated on a child and the controller may not exist yet at Awake.
        private CharacterAnimEvent _anim;
        /// <summary>
        /// Expiry time on the Time.time clock, read only while enabled.
        /// </summary>
        private float _until;

        public static SettlerHeadLook For(Component settler)
        {
            var existing = settler.GetComponent<SettlerHeadLook>();
            // Reusing the existing instance keeps two helpers from competing over the same
            // m_lookAt.
            return existing != null ? existing : settler.gameObject.AddComponent<SettlerHeadLook>();
        }

        private void Awake()
        {
            _anim = FindAnim();
            enabled = false; // no per-frame work until something is looked at
        }

        private CharacterAnimEvent FindAnim()
        {
            // Passing true also searches inactive children.
            return GetComponentInChildren<CharacterAnimEvent>(true);
        }

        // Point at 'at' for the next HoldSeconds. If the controller is not up yet, later calls
        // retry the lookup.
        public void LookAt(Transform at)
        {
            if (at == null) { Clear(); return; }
            if (_anim == null) _anim = FindAnim();
            if (_anim == null) return;

            if (_anim.m_lookAt != at) _anim.m_lookAt = at;
            _until = Time.time + HoldSeconds;
            enabled = true;
        }

        // Hand the head back to the game's default behaviour right away.
        public void Clear()
        {
            if (_anim != null && _anim.m_lookAt != null) _anim.m_lookAt = null;
            enabled = false;
        }

        public Transform Current => _anim != null ? _anim.m_lookAt : null;
        public CharacterAnimEvent AnimEvent => _anim;

        private void Update()
        {
            // The comparison is strict: a look set at time 10 is released on the first frame after
            // 11.
            if (Time.time > _until) Clear();
        }
    }
}
