using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// Settlers and players pass through one another where PassThrough allows it.
    internal sealed class SettlerBodies : MonoBehaviour
    {
        /// <summary>
        /// Unity's per-pair ignore flag doesn't follow new bodies, so this poll every 2 seconds
        /// picks up settlers and players that spawn later.
        /// </summary>
        const float EverySeconds = 2f;
        float _timer;

        /// The last Refresh's collision pairs ignored.
        internal static int PairsForTest { get; private set; }

        void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = EverySeconds;
            Refresh();
        }

        static readonly List<Collider> s_settlers = new List<Collider>();
        static readonly List<Collider> s_players = new List<Collider>();
        /// Settlers already found wearing someone else's size and put right,
        /// so the line in the log is written once each - not on the poll as long as it holds.
        static readonly HashSet<string> s_resized = new HashSet<string>();

        /// The settler prefab's own size: a settler whose size another mod changed is
        /// handed back to this.
        static Vector3 s_ownScale;

        static void KeepOwnSize(Citizen c)
        {
            if (c == null) return;
            var own = OwnScale();
            var was = c.transform.localScale;
            // Only an actual change is put right, so this does nothing while the size holds.
            if (!SettlerSize.Changed(was.x, was.y, was.z, own.x, own.y, own.z)) return;
            c.transform.localScale = own;
            // Noted once each, with the size it was found at.
            if (s_resized.Add(c.Id))
                Log.Info($"{c.CitizenName}'s size was changed by another mod (x{was.x:0.00}); kept at their own");
        }

        static Vector3 OwnScale()
        {
            // A zero vector means not cached yet; until the scene has the prefab, the size falls
            // back to one and stays cached that way.
            if (s_ownScale != Vector3.zero) return s_ownScale;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vc_citizen") : null;
            s_ownScale = prefab != null ? prefab.transform.localScale : Vector3.one;
            return s_ownScale;
        }

        /// One pass over the live settlers and players (run every 2s).
        internal static void Refresh()
        {
            s_settlers.Clear();
            s_players.Clear();
            foreach (var c in Citizen.All)
            {
                KeepOwnSize(c);
                var body = c != null ? c.GetComponent<CapsuleCollider>() : null;
                if (Usable(body)) s_settlers.Add(body);
            }
            // With no settlers there are no pairs, so players aren't gathered at all.
            if (s_settlers.Count == 0) { PairsForTest = 0; return; }
            foreach (var p in Player.GetAllPlayers())
            {
                var body = p != null ? p.GetComponent<CapsuleCollider>() : null;
                if (Usable(body)) s_players.Add(body);
            }
            int made = 0;
            for (int i = 0; i < s_settlers.Count; i++)
            {
                // Each settler pair is visited once, since j starts after i.
                for (int j = i + 1; j < s_settlers.Count; j++)
                    if (PassThrough.Between(true, true, false, false))
                        made += Ignore(s_settlers[i], s_settlers[j]);
                foreach (var p in s_players)
                    if (PassThrough.Between(true, false, true, false))
                        made += Ignore(s_settlers[i], p);
            }
            // (PairsForTest counts every pair set to ignore, whether newly or by an earlier refresh.)
            PairsForTest = made;
        }

        static int Ignore(Collider a, Collider b)
        {
            // A collider is never paired with itself, and a destroyed one counts for nothing.
            if (a == null || b == null || a == b) return 0;
            // Already ignored: nothing to change, but the pair still counts.
            if (!Physics.GetIgnoreCollision(a, b)) Physics.IgnoreCollision(a, b, true);
            return 1;
        }

        static bool Usable(Collider body)
            => body != null && body.enabled && body.gameObject.activeInHierarchy;

        /// The test's verdict on one pair: are their solids set to slip past each other?
        internal static bool IgnoredForTest(Component a, Component b)
        {
            var ca = a != null ? a.GetComponent<CapsuleCollider>() : null;
            var cb = b != null ? b.GetComponent<CapsuleCollider>() : null;
            return ca != null && cb != null && Physics.GetIgnoreCollision(ca, cb);
        }
    }
}
