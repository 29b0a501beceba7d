/*
 * Runs a scripted check of how a greydwarf treats a settler who is down, under three rules, and
 * reports it to the log. Run founds a colony, moves everyone else aside and spawns the greydwarf.
 * Then, for each rule, OnThem stands the settler up and sets the greydwarf onto them, and Down
 * lays them low and logs every second. The static fields s_down, s_rule and s_blows are shared
 * with the two Harmony hooks, which act only while s_down is set. Up clears s_down again, so the
 * hooks go idle between rounds and after the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // vc_downprobe. testing only. places a town hall, waits for its founder,
    // sets a greydwarf onto them and then takes the settler down under each
    // rule in turn (none, skip as a target, not an enemy), logging second by
    // second whether the greydwarf keeps them as its target and how many blows
    // reach them. last it stands them up again and logs whether the greydwarf
    // takes them again.
    internal static class DownedProbe
    {
        /// <summary>
        /// the downed settler's body; null whenever nobody is down, which turns both hooks off.
        /// </summary>
        private static Character s_down;
        /// <summary>
        /// read by EnemyHook only; it keeps its last value after Up, but is harmless then because
        /// s_down is null.
        /// </summary>
        private static Rule s_rule;
        /// <summary>
        /// reset to zero at the start of each Down and raised by BlockHook for every swallowed
        /// damage call.
        /// </summary>
        private static int s_blows;

        internal enum Rule { None, Skip, Enemy }
        /// <summary>
        /// reads and writes the monster's private target field directly, both to check the target
        /// and to force it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// looked up by name and invoked with ?. so that, if the lookup finds nothing, OnThem only
        /// sets the target.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_setAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });

        // no blow reaches the downed settler; each one is counted instead
        [HarmonyPatch]
        private static class BlockHook
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of other prefixes on the same method.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Block(Character __instance)
            {
                // any other character's damage goes through untouched.
                if (s_down == null || __instance != s_down) return true;
                s_blows++;
                // returning false skips the game's own damage handling, so the settler's health
                // stays where Down set it.
                return false;
            }
        }

        // under the enemy rule the downed settler is nobody's enemy
        [HarmonyPatch]
        private static class EnemyHook
        {
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
            [HarmonyPostfix]
            private static void NotEnemy(Character a, Character b, ref bool __result)
            {
                // only ever turns a true into false, and only under the enemy rule while someone
                // is down.
                if (!__result || s_down == null || s_rule != Rule.Enemy) return;
                // checked both ways round, so the settler neither counts as an enemy nor has
                // enemies.
                if (a == s_down || b == s_down) __result = false;
            }
        }

        public static IEnumerator Run(Player player)
        {
            Log.Event("vc_downprobe: starting");
            // god mode is switched on here and never switched back, even in finally.
            if (!player.InGodMode()) player.SetGodMode(true);
            // fixes the time of day at 0.4 so that each run sees the same daylight; finally hands
            // the clock back.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            var at = player.transform.position;
            // the y part is flattened so that later offsets stay level; OnGround then sets the
            // height.
            var forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            var right = player.transform.right; right.y = 0f; right.Normalize();
            var spawned = new List<GameObject>();
            try
            {
                // clears monsters within 90 m so that only the spawned greydwarf can take part.
                DevHelpers.ClearMonsters(at, 90f, true);
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, at + forward * 8f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null) spawned.Add(hall.gameObject);
                DevHelpers.KeepNothing(hall);
                var hallMod = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // polls every half second, for at most 20 s, until the hall reports that it is
                // founded; a missing module skips the wait.
                for (float t = 0f; hallMod != null && !hallMod.Founded && t < 20f; t += 0.5f) yield return new WaitForSeconds(0.5f);

                // the founder is the first of the colony with a body
                Citizen settler = null;
                // up to 30 s more at half-second steps; it stops at the first colony member with a
                // body.
                for (float t = 0f; hallMod != null && settler == null && t < 30f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    settler = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hall.ColonyId && c.Body != null);
                }
                if (settler == null)
                {
                    Log.Event("vc_downprobe: FAIL no founder came");
                    yield break;
                }
                // a short pause after the founder appears, before they are moved.
                yield return new WaitForSeconds(2f);

                // everyone else of the colony is put aside and paused
                var near = Citizen.All.Where(c => c != null && c != settler && c.ColonyId == hall.ColonyId).ToList();
                for (int i = 0; i < near.Count; i++)
                {
                    var reset = near[i].GetComponent<CitizenAI>();
                    // lines the others up 45 m to the side, 2 m apart along forward; the third (i
                    // = 2) stands 4 m ahead. They are paused for 900 s.
                    reset?.PlaceForTest(OnGround(at - right * 45f + forward * (2f * i)));
                    reset?.PauseForTest(900f);
                }
                var arena = OnGround(at + right * 14f + forward * 4f);
                var claim = settler.GetComponent<CitizenAI>();
                // takes network ownership of the settler first, so that the placement and health
                // changes below are made by this client.
                if (!settler.IsOwner) settler.GetComponent<ZNetView>().ClaimOwnership();
                claim?.PlaceForTest(arena);
                claim?.PauseForTest(900f);
                // ghost mode, with the player parked 20 m from the arena, keeps the greydwarf's
                // attention on the settler.
                player.SetGhostMode(true);
                player.transform.position = OnGround(arena - right * 20f);
                yield return new WaitForSeconds(1f);

                var go = DevHelpers.Spawn("Greydwarf", OnGround(arena + forward * 4f));
                var dwarf = go != null ? go.GetComponent<Character>() : null;
                var brain = dwarf != null ? dwarf.GetComponent<MonsterAI>() : null;
                if (brain == null) { Log.Event("vc_downprobe: FAIL no Greydwarf"); yield break; }
                spawned.Add(go);
                // a fixed level, so that every round faces the same opponent.
                dwarf.SetLevel(1);

                // the rules always run in this order, and each one starts from a fresh stand-up
                // and re-targeting.
                foreach (var setup in new[] { Rule.None, Rule.Skip, Rule.Enemy })
                {
                    yield return OnThem(settler, brain, arena);
                    yield return Down(settler, brain, setup, 25f);
                }

                // standing again: does the greydwarf take them as its target once more
                yield return OnThem(settler, brain, arena);
                Up(settler);
                float back = -1f;
                // counts whole seconds 0 to 11; back keeps the first second at which the target is
                // the settler again, or stays at -1.
                for (float t = 0f; t < 12f; t++)
                {
                    var target = s_target(brain);
                    Log.Event($"vc_downprobe: up t={t:0} target={Name(target)} dist={Dist(dwarf, settler.Body):0.0} alerted={brain.IsAlerted()}");
                    if (back < 0f && target == settler.Body) back = t;
                    yield return new WaitForSeconds(1f);
                }
                Log.Event("vc_downprobe: up: the Greydwarf " + (back >= 0f ? $"was on them again at {back:0} s" : "didn't take them again in 12 s"));
                Log.Event("vc_downprobe: done");
            }
            finally
            {
                // finally also runs on the early yield breaks and when the coroutine is stopped,
                // so the settler is never left down and ignored.
                if (s_down != null) Up(s_down.GetComponent<Citizen>());
                player.SetGhostMode(false);
                foreach (var g in spawned) { if (g != null) ZNetScene.instance.Destroy(g); }
                EnvMan.instance.m_debugTimeOfDay = false;
            }
        }

        /// <summary>
        /// arms both hooks by setting s_down, then logs once a second for the given number of
        /// seconds, 25 s in Run.
        /// </summary>
        private static IEnumerator Down(Citizen settler, MonsterAI brain, Rule rule, float seconds)
        {
            var dwarf = brain.GetComponent<Character>();
            s_down = settler.Body; s_rule = rule; s_blows = 0;
            // the skip rule uses the game's own skip-target flag; Up clears it again.
            if (rule == Rule.Skip) settler.Body.m_aiSkipTarget = true;
            settler.GetComponent<SettlerPose>()?.Hold(SettlerPose.Kind.Rest);
            // health 1 with BlockHook armed keeps the settler alive but nearly dead for the whole
            // round.
            settler.Body.SetHealth(1f);
            string name = rule.ToString().ToLowerInvariant();
            Log.Event($"vc_downprobe: {settler.CitizenName} goes down, rule {name}");
            // the first second at which the greydwarf's target is anyone but the settler; -1 means
            // it stayed on them throughout.
            float left = -1f;
            for (float t = 0f; t < seconds; t++)
            {
                var target = s_target(brain);
                if (left < 0f && target != settler.Body) left = t;
                Log.Event($"vc_downprobe: {name} t={t:0} target={Name(target)} dist={Dist(dwarf, settler.Body):0.0} alerted={brain.IsAlerted()} "
                    + $"attacking={dwarf.InAttack()} blows={s_blows} health={settler.Body.GetHealth():0.0}");
                yield return new WaitForSeconds(1f);
            }
            Log.Event($"vc_downprobe: {name}: the Greydwarf {(left >= 0f ? $"left them at {left:0} s" : $"stayed on them all {seconds:0} s")}, "
                + $"{s_blows} blows reached them while down, they're {(settler.Body.IsDead() ? "dead" : "alive")}");
        }

        // the settler stands at full health in the arena and the greydwarf is set onto them
        private static IEnumerator OnThem(Citizen settler, MonsterAI brain, Vector3 arena)
        {
            // Up first, so that a leftover down state or skip flag from the previous round is
            // cleared.
            Up(settler);
            settler.Body.SetHealth(settler.Body.GetMaxHealth());
            settler.GetComponent<CitizenAI>()?.PlaceForTest(arena);
            // Vector3.forward is world north, not the player's facing, so the greydwarf always
            // starts 3 m north of the arena.
            brain.transform.position = OnGround(arena + Vector3.forward * 3f);
            float alerted = 0f;
            // sets the target and alert again every half second for up to 15 s, because the
            // monster's own AI may change them; it stops once the greydwarf targets the settler
            // within 4 m.
            for (; alerted < 15f; alerted += 0.5f)
            {
                s_target(brain) = settler.Body; s_setAlerted?.Invoke(brain, new object[] { true });
                yield return new WaitForSeconds(0.5f);
                if (s_target(brain) == settler.Body && Dist(brain.GetComponent<Character>(), settler.Body) < 4f) break;
            }
            Log.Event($"vc_downprobe: the Greydwarf is on {settler.CitizenName} ({alerted:0.0} s, target={Name(s_target(brain))}, dist={Dist(brain.GetComponent<Character>(), settler.Body):0.0})");
        }

        private static void Up(Citizen settler)
        {
            // guards against the null citizen that finally can pass in.
            if (settler == null || settler.Body == null) return;
            settler.Body.m_aiSkipTarget = false;
            settler.GetComponent<SettlerPose>()?.Stand();
            // disarms both hooks.
            s_down = null;
        }

        /// <summary>
        /// prefers the settler's name and falls back to the character's m_name.
        /// </summary>
        private static string Name(Character c) => c == null ? "none" : c.GetComponent<Citizen>()?.CitizenName ?? c.m_name;

        /// <summary>
        /// horizontal distance only; -1 stands for a missing character in the logs.
        /// </summary>
        private static float Dist(Character a, Character b) => a == null || b == null ? -1f
            : Utils.DistanceXZ(a.transform.position, b.transform.position);

        private static Vector3 OnGround(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }
    }
}
