/*
 * Helpers for a guard test that spawns creatures and buildings, drives them through coroutines and
 * tallies the results. Harmony field references read private combat state: a character's last hit,
 * and the targets of monsters and turrets. Blow and Finish are coroutines that a running test
 * yields from. Check counts each assertion into shared pass and fail totals and logs it.
 * SpawnCreature records each object it makes so Remove can destroy them afterwards, and the
 * remaining predicates inspect a citizen's guard job.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    internal static class GuardTest
    {
        private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_monsterTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<Turret, Character> s_turretTarget = AccessTools.FieldRefAccess<Turret, Character>("m_target");

        /// <summary>
        /// Only Check changes these totals.
        /// </summary>
        private static int s_pass, s_fail;

        // Heals the body, deals one blunt blow from above and reports how much health it cost.
        private static IEnumerator Blow(Character body, Action<float> took)
        {
            // Healing first gives every measurement the same starting point.
            body.SetHealth(body.GetMaxHealth());
            yield return new WaitForSeconds(0.3f);
            float was = body.GetHealth();
            var hit = new HitData { m_point = body.GetCenterPoint(), m_dir = Vector3.down };
            hit.m_damage.m_blunt = 30f;
            body.Damage(hit);
            yield return new WaitForSeconds(0.5f);
            // The loss is the health before minus the health after, so 100 before and 82 after
            // reports 18.
            took(was - body.GetHealth());
            body.SetHealth(body.GetMaxHealth());
        }

        // Waits for the site's order, finishes it at once, then waits until it stands built.
        private static IEnumerator Finish(ColonyBuilding building)
        {
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            float t = 0f;
            // Polls every half second for up to 15 s, about 30 checks; a null building skips both
            // waits.
            while (site != null && site.Order == null && t < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
            // If no order appeared in time, the site is not forced, and the second wait still
            // runs.
            if (site != null && site.Order != null)
                site.FinishNow();
            t = 0f;
            // Gives up after 40 s without reporting anything, so callers have to check IsBuilt
            // themselves.
            while (site != null && !site.IsBuilt && t < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                t += 0.5f;
            }
        }

        private static Character SpawnCreature(string prefabName, Vector3 at, List<GameObject> spawned)
        {
            GameObject go = DevHelpers.Spawn(prefabName, at);
            // A failed spawn returns null and is not recorded for cleanup.
            if (go == null)
                return null;
            spawned.Add(go);
            return go.GetComponent<Character>();
        }

        private static void Remove(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            // Claims ownership first so this client can destroy an object that another peer owns.
            if (view != null && view.IsValid() && !view.IsOwner())
                view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        private static void Check(string what, bool ok)
        {
            if (ok)
                s_pass++;
            else
                s_fail++;
            Log.Event("vc_guardtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        private static bool IsWatchStatus(string s)
        {
            // Prefix matching lets a status that carries extra text still count.
            return s.StartsWith("$vc_status_on_watch") || s.StartsWith("$vc_status_patrolling") || s.StartsWith("$vc_status_fighting");
        }

        private static GuardJob JobOf(Citizen c)
        {
            return c.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
        }

        private static bool AtPost(Citizen g)
        {
            // The distance ignores height, so a guard 2.5 m away horizontally but on a ledge above
            // still counts as at the post.
            return JobOf(g) != null && Utils.DistanceXZ(g.transform.position, JobOf(g).PostSpot) <= 3f;
        }

        private static bool OnDryGround(Vector3 p)
        {
            // The ground has to be more than half a metre above the water, so a water level of 30
            // needs ground above 30.5.
            return ZoneSystem.instance.GetGroundHeight(p) > ZoneSystem.instance.m_waterLevel + 0.5f;
        }

        private static bool HasWayToAlarm(Citizen g)
        {
            return JobOf(g) != null && JobOf(g).AlarmSpotHasWayForTest;
        }
    }
}
