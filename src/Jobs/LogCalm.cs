/*
 * Hooks on trees and logs track which falls and splits a settler causes. The RPC_Damage prefix and
 * postfix bracket each blow and record whether it is a settler's. The SpawnLog prefix and postfix
 * bracket each fall, so that TreeLog.Awake can timestamp the trunk it spawns. The Damage prefix
 * turns a lumberjack's blow on its target along the planned fall. After such a fall or split,
 * Round adds this component to nearby logs or extends it. Its FixedUpdate then damps their
 * sideways speed until the time runs out. The shared statics depend on these hooks running one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Jobs;

/// <summary>
/// Calms the logs around a tree a settler fells or a log a settler splits: for a
/// while their sideways speed is damped so the pieces don't scatter. A settler's
/// blow on the tree they came to fell is also aimed along the planned fall.
/// </summary>
internal sealed class LogCalm : MonoBehaviour
{
    /// <summary>When each log spawned by a falling tree appeared, by instance ID.</summary>
    private static readonly Dictionary<int, float> s_falling = new();

    /// <summary>
    /// These are cached in Awake, and the component does nothing to a log that lacks either one.
    /// </summary>
    private Rigidbody? _body;
    private ZNetView? _view;
    /// <summary>
    /// Calming lasts until this Time.time value; it stays 0 until Round sets it.
    /// </summary>
    private float _until;

    /// <summary>Set while a tree spawns its log; the log's Awake records it.</summary>
    private static bool s_spawningTrunk;
    /// <summary>The blow being processed is a settler's.</summary>
    private static bool s_settlerFells;
    private static Vector3 s_pushed = new(); // the last blow's way
    private static string s_blowLine = ""; // that blow, named - for what a tree's fall is said about
    private static GameObject? s_lastTrunk; // the log the last fall spawned
    /// <summary>
    /// This is set only after a fall caused by a settler, for tests to read.
    /// </summary>
    internal static FellSeen? LastFellForTest;

    internal sealed class FellSeen
    {
        public Vector3 Foot, Push;
        public GameObject? Trunk;
    }

    /// <summary>Calms the logs within the radius for the given seconds, as LogCalming
    /// decides; returns how many were calmed.</summary>
    internal static int Round(Vector3 at, float radius, float seconds, GameObject? splitLog)
    {
        var count = 0;
        var now = Time.time;
        // Each call scans every active TreeLog in the scene, and distance is measured on the
        // ground plane only.
        foreach (var log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (log == null || Utils.DistanceXZ(log.transform.position, at) > radius) continue;
            // A log counts as freshly fallen if a tree spawned it less than 8 s ago, the same
            // window TrunkOut prunes with.
            var fellNow = s_falling.TryGetValue(log.GetInstanceID(), out var t) && now - t < 8f;
            // LogCalming decides from two flags, whether the log fell just now and whether it is
            // the split log. Logs it rejects are skipped and not counted.
            if (!LogCalming.Calms(fellNow, log.gameObject == splitLog)) continue;
            var lull = log.GetComponent<LogCalm>();
            if (lull == null) lull = log.gameObject.AddComponent<LogCalm>();
            // Max keeps a longer calm that is already running. For example, a log calmed until 20
            // s and calmed again at 15 s for 2 s stays calmed until 20 s.
            lull._until = Mathf.Max(lull._until, now + seconds);
            count++;
        }
        return count;
    }

    private void Awake()
    {
        _body = GetComponent<Rigidbody>();
        _view = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        // This removes the component, not the log, and the time check comes before the ownership
        // check, so the component expires on every peer.
        if (Time.time > _until) { UnityEngine.Object.Destroy(this); return; }
        // Only the owning peer changes velocity; on other peers the component just waits to
        // expire.
        if (_body == null || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
        var v = _body.linearVelocity;
        var f = LogCalming.SidewaysScale(v.x, v.z);
        // Vertical speed is left alone so logs still drop, and only factors below 1 are applied.
        if (f < 1f) _body.linearVelocity = new Vector3(v.x * f, v.y, v.z * f);
    }

    /// <summary>The settler who dealt the hit, if any.</summary>
    private static Citizen? SettlerOf(HitData? hit)
    {
        // A null hit or an attacker without a Citizen gives null, so any blow not dealt by a
        // settler is ignored.
        var attacker = hit?.GetAttacker();
        return attacker != null ? attacker.GetComponent<Citizen>() : null;
    }

    [HarmonyPatch]
    private static class SplitHook
    {
        [HarmonyPatch(typeof(TreeLog), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
        [HarmonyPostfix]
        private static void Split(TreeLog __instance, HitData hitData)
        {
            var settler = SettlerOf(hitData);
            if (settler == null) return;
            // The split uses a 10 m radius for 2 s and passes the destroyed log, so LogCalming can
            // treat it apart from the rest.
            var n = Round(__instance.transform.position, 10f, 2f, __instance.gameObject);
            Log.Info($"{settler.CitizenName} split a {Utils.GetPrefabName(__instance.gameObject)}: {n} logs round it calmed for 2 s");
        }
    }

    [HarmonyPatch]
    private static class FellHook
    {
        /// <summary>A settler's blow on the tree they came to fell pushes along the planned fall.</summary>
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        [HarmonyPrefix]
        private static void Aim(TreeBase __instance, HitData hit)
        {
            var settler = SettlerOf(hit);
            if (settler == null || __instance == null) return;
            // Unless the AI's current job is a LumberjackJob aimed at this very tree, the blow
            // keeps its direction.
            var lumber = settler.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob;
            if (lumber == null || lumber.TargetForTest != __instance.gameObject) return;
            var fall = lumber.PlannedFall;
            // The planned fall is flattened to the ground plane. A near-zero plan, with squared
            // length at most 0.01, leaves the original direction in place.
            fall.y = 0f;
            if (fall.sqrMagnitude > 0.01f) hit.m_dir = fall.normalized;
        }

        /// <summary>Notes whether the blow is a settler's, and names it for the fall's log line.</summary>
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Blow(TreeBase __instance, HitData hit)
        {
            var settler = SettlerOf(hit);
            // The flag is set before the null check, so a blow not dealt by a settler clears a
            // leftover true.
            s_settlerFells = settler != null;
            if (settler == null || __instance == null) return;
            var lumber = settler.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob;
            var target = lumber?.TargetForTest;
            s_pushed = hit.m_dir;
            s_blowLine = $"{settler.CitizenName}'s blow pushing ({hit.m_dir.x:0.0}, {hit.m_dir.z:0.0}), "
                + (lumber == null ? "not a lumberjack's"
                    : target == __instance.gameObject ? "at its target"
                    : "aimed at " + (target != null ? Utils.GetPrefabName(target) : "nothing"));
            // A lumberjack hitting a tree other than its target is logged as a stray blow.
            if (lumber != null && target != __instance.gameObject)
            {
                var at = __instance.transform.position;
                Log.Info($"{Utils.GetPrefabName(__instance.gameObject)} at ({at.x:0}, {at.z:0}) took a stray blow: {s_blowLine}");
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        [HarmonyPostfix]
        private static void BlowDone()
        {
            // The flag is cleared after each blow, so falls from other causes aren't taken for a
            // settler's.
            s_settlerFells = false;
        }

        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        [HarmonyPrefix]
        private static void TrunkComing()
        {
            // This opens the window in which TreeLog.Awake counts a new log as this tree's trunk.
            s_spawningTrunk = true;
            s_lastTrunk = null;
        }

        /// <summary>A tree has fallen: forget old falls and, if a settler felled it,
        /// calm the logs in its trunk's reach.</summary>
        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        [HarmonyPostfix]
        private static void TrunkOut(TreeBase __instance)
        {
            s_spawningTrunk = false;
            var now = Time.time;
            // Entries 8 s or older are dropped, and the keys are copied to a list first so they
            // can be removed during the loop.
            foreach (var id in s_falling.Where(kv => now - kv.Value >= 8f).Select(kv => kv.Key).ToList())
                s_falling.Remove(id);
            // This is true only when SpawnLog runs inside a settler's RPC_Damage, between Blow and
            // BlowDone.
            if (!s_settlerFells) return;
            // A fall uses a wider reach than a split: 23 m for 8 s, with no split log.
            var n = Round(__instance.transform.position, 23f, 8f, null);
            Log.Info($"A settler felled a {Utils.GetPrefabName(__instance.gameObject)} ({s_blowLine}): {n} logs lying in its trunk's reach calmed for 8 s");
            LastFellForTest = new FellSeen
            {
                Foot = __instance.transform.position,
                Push = new Vector3(s_pushed.x, 0f, s_pushed.z),
                Trunk = s_lastTrunk
            };
        }

        [HarmonyPatch(typeof(TreeLog), "Awake")]
        [HarmonyPostfix]
        private static void TrunkAwake(TreeLog __instance)
        {
            // Logs that wake outside SpawnLog, such as loaded logs or split pieces, are not
            // recorded as falling.
            if (!s_spawningTrunk || __instance == null) return;
            s_falling[__instance.GetInstanceID()] = Time.time;
            s_lastTrunk = __instance.gameObject;
        }
    }
}
