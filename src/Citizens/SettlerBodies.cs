/*
 * Keeps settlers' capsule colliders from colliding with each other, with players' capsules and
 * with ravens' solid colliders, redone every two seconds from Update. Each Refresh rebuilds the
 * shared static collider lists, first putting back the size of any rescaled settler, and stops
 * early when no settler has a usable capsule. Ravens are cached between refreshes and searched for
 * again only when one was destroyed or, with none found, after a minute. Every pair that
 * Core.PassThrough allows is marked ignored through Unity's Physics.IgnoreCollision, and the count
 * of such pairs is left in PairsForTest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace VikingColonies.Citizens;

/// <summary>
/// Every couple of seconds this puts settlers' own capsule colliders out of touch with one
/// another, with the players' and with the ravens' solid colliders, as far as PassThrough
/// allows. It also puts back the size of any settler another mod has rescaled.
/// </summary>
internal sealed class SettlerBodies : MonoBehaviour
{
    /// <summary>
    /// _timer starts at zero, so the first Update already refreshes; after that a refresh runs once
    /// the frame times add up to two seconds.
    /// </summary>
    private const float EverySeconds = 2f;
    private float _timer;

    /// <summary>
    /// The lists are static and shared by every instance; the settler and player lists are cleared
    /// on each Refresh, the raven list only when ravens are searched for again.
    /// </summary>
    private static readonly List<Collider> s_settlers = new();
    private static readonly List<Collider> s_players = new();
    private static readonly List<Collider> s_ravens = new();

    /// <summary>Game time when the ravens were last searched for.</summary>
    private static float s_ravensLookedAt = float.MinValue;

    /// <summary>The ravens found by the last search.</summary>
    private static Raven[] s_ravenBirds;

    /// <summary>With no ravens found, the seconds before they are searched for again.</summary>
    private const float NoRavensLookAgain = 60f;

    /// <summary>The settler prefab's own scale, read once.</summary>
    private static Vector3 s_ownScale;

    /// <summary>
    /// Ids of settlers already reported, so a settler's resize is logged once; the set is never
    /// cleared, though the size is put back every time it changes.
    /// </summary>
    private static readonly HashSet<string> s_resized = new();

    /// <summary>
    /// Pairs covered by the last Refresh, counting those already ignored before; zero when no
    /// settler had a usable capsule.
    /// </summary>
    internal static int PairsForTest { get; private set; }

    private void Update()
    {
        // For example, with deltaTime 0.5 the timer goes 2, 1.5, 1, 0.5, 0, and the fourth frame
        // after a refresh triggers the next one.
        _timer -= Time.deltaTime;
        if (_timer > 0f)
        {
            return;
        }

        _timer = EverySeconds;
        Refresh();
    }

    /// <summary>A settler whose scale was changed is put back to the prefab's own scale
    /// (SettlerSize decides what counts as changed); each settler is reported once.</summary>
    private static void KeepOwnSize(Citizen c)
    {
        if (c == null)
        {
            return;
        }

        // The wanted scale is the prefab's, read once and cached by OwnScale.
        Vector3 want = OwnScale();
        Vector3 got = c.transform.localScale;
        if (!Core.SettlerSize.Changed(got.x, got.y, got.z, want.x, want.y, want.z))
        {
            return;
        }

        c.transform.localScale = want;
        if (s_resized.Add(c.Id))
        {
            Log.Info($"{c.CitizenName}'s size was changed by another mod (x{got.x:0.00}); kept at their own");
        }
    }

    private static Vector3 OwnScale()
    {
        // Vector3.zero marks the cache as unread; when ZNetScene or the prefab is missing,
        // Vector3.one is cached and kept from then on.
        if (s_ownScale != Vector3.zero)
        {
            return s_ownScale;
        }

        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vc_citizen") : null;
        s_ownScale = prefab != null ? prefab.transform.localScale : Vector3.one;
        return s_ownScale;
    }

    internal static void Refresh()
    {
        s_settlers.Clear();
        s_players.Clear();
        foreach (var c in Citizen.All)
        {
            // The size is put back before the collider check, so a settler without a usable
            // capsule is still resized.
            KeepOwnSize(c);
            var body = c != null ? c.GetComponent<CapsuleCollider>() : null;
            if (Usable(body))
            {
                s_settlers.Add(body);
            }
        }

        // With no settlers there is nothing to pair, so players and ravens are not gathered;
        // s_players stays empty and s_ravens keeps its old contents.
        if (s_settlers.Count == 0)
        {
            PairsForTest = 0;
            return;
        }

        foreach (var p in Player.GetAllPlayers())
        {
            var body = p != null ? p.GetComponent<CapsuleCollider>() : null;
            if (Usable(body))
            {
                s_players.Add(body);
            }
        }

        FindRavens();

        int pairs = 0;
        // j starts at i + 1, so each settler pair is handled once: four settlers give 4 × 3 / 2 =
        // 6 pairs.
        for (int i = 0; i < s_settlers.Count; i++)
        {
            for (int j = i + 1; j < s_settlers.Count; j++)
            {
                // Each kind of pair passes its own fixed flags to PassThrough; when it answers
                // false, that pair is skipped and not counted.
                if (Core.PassThrough.Between(true, true, false, false, false, false))
                {
                    pairs += Ignore(s_settlers[i], s_settlers[j]);
                }
            }

            foreach (var player in s_players)
            {
                if (Core.PassThrough.Between(true, false, true, false, false, false))
                {
                    pairs += Ignore(s_settlers[i], player);
                }
            }

            foreach (var raven in s_ravens)
            {
                // Raven colliders come from a cache that may be a minute old, so each is checked
                // for Usable here again.
                if (Usable(raven) && Core.PassThrough.Between(true, false, false, false, true, false))
                {
                    pairs += Ignore(s_settlers[i], raven);
                }
            }
        }

        PairsForTest = pairs;
    }

    /// <summary>
    /// Returns 1 for any two distinct live colliders, whether or not they were already ignored, so
    /// the count is of pairs covered rather than newly set.
    /// </summary>
    private static int Ignore(Collider a, Collider b)
    {
        if (a == null || b == null || a == b)
        {
            return 0;
        }

        // The ignore is set only when not already in place.
        if (!Physics.GetIgnoreCollision(a, b))
        {
            Physics.IgnoreCollision(a, b, true);
        }

        return 1;
    }

    /// <summary>The ravens are searched for again when one found has since been destroyed,
    /// or, while none were found, at most every NoRavensLookAgain seconds.</summary>
    private static void FindRavens()
    {
        // The cache is kept when every raven found is still alive and either some were found or an
        // empty search is under 60 seconds old; an empty search at time 10 is repeated at 70 or
        // later. The first call has no array and always searches.
        if (s_ravenBirds is not null && s_ravenBirds.All(r => r != null))
        {
            if (s_ravenBirds.Length != 0 || Time.time - s_ravensLookedAt < NoRavensLookAgain)
            {
                return;
            }
        }

        s_ravensLookedAt = Time.time;
        // Inactive ravens are included too, so their colliders are listed before they appear.
        s_ravenBirds = UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        s_ravens.Clear();
        foreach (var raven in s_ravenBirds)
        {
            foreach (var body in raven.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are left out; only solid colliders are paired with settlers.
                if (body != null && !body.isTrigger)
                {
                    s_ravens.Add(body);
                }
            }
        }
    }

    /// <summary>Whether the two bodies' capsule colliders are set to ignore one another.</summary>
    internal static bool IgnoredForTest(Component a, Component b)
    {
        var ca = a != null ? a.GetComponent<CapsuleCollider>() : null;
        var cb = b != null ? b.GetComponent<CapsuleCollider>() : null;
        return ca != null && cb != null && Physics.GetIgnoreCollision(ca, cb);
    }

    /// <summary>Whether the settler's capsule ignores every solid, usable collider of the raven.</summary>
    internal static bool PassesRavenForTest(Component settler, Raven raven)
    {
        var body = settler != null ? settler.GetComponent<CapsuleCollider>() : null;
        if (body == null || raven == null)
        {
            return false;
        }

        // Requires at least one solid, usable raven collider, so a raven without any never counts
        // as passed.
        var ravenBodies = raven.GetComponentsInChildren<Collider>()
            .Where(c => c != null && !c.isTrigger && Usable(c))
            .ToArray();
        return ravenBodies.Length > 0 && ravenBodies.All(c => Physics.GetIgnoreCollision(body, c));
    }

    private static bool Usable(Collider body)
    {
        // A collider counts only when it exists, is enabled and its object is active in the
        // hierarchy.
        return body != null && body.enabled && body.gameObject.activeInHierarchy;
    }
}
