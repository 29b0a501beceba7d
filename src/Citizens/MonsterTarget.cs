/*
 * Answers, on any client, which character a monster is after, whether it is hunting, and how
 * recently an attacker bit someone. The owning client reads MonsterAI directly. Other clients
 * rebuild the picture with Gather, which fills two parallel lists of nearby characters and their
 * TargetNear readings, and they hand those readings to TargetRules. NoteBite stamps each bite on
 * the victim's ZDO through its owner, giving every client the attacker's ZDOID and a tick count to
 * read back. The static lists are refilled on every Gather, and answers from Of are cached for one
 * frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    // What a monster on screen is going for, from any client. Core.TargetRules picks the target;
    // this is the readings the game gives it.
    internal static class MonsterTarget
    {
        // Outer bound on who is counted near a monster.
        private const float ScanReach = 60f;
        /// <summary>
        /// Parallel to s_seen: entry i of s_seen describes s_near[i], so an index chosen from the
        /// readings maps straight back to a character.
        /// </summary>
        private static readonly List<Character> s_near = new List<Character>();
        private static readonly List<TargetNear> s_seen = new List<TargetNear>();
        /// <summary>
        /// Frame the cached answers belong to; a new frame empties the cache before any lookup.
        /// </summary>
        private static int s_frame = -1;
        /// <summary>
        /// Keyed by the monster's instance ID shifted left one bit, with the low bit holding
        /// KnockOutHooks.AsIfUp, so one monster can hold two cached answers in a frame.
        /// </summary>
        private static readonly Dictionary<long, Character> s_answers = new Dictionary<long, Character>();

        // The owner knows the target; any other client works the answer out from what is near,
        // once per monster per frame.
        internal static Character Of(Character monster)
        {
            MonsterAI ai = monster != null ? monster.GetComponent<MonsterAI>() : null;
            ZNetView nview = ai != null ? monster.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return null;
            if (nview.IsOwner()) return ai.GetTargetCreature();                  // the owner's own word
            // A non-owner that sees no target returns here without scanning or caching.
            if (!ai.HaveTarget()) return null;
            if (s_frame != Time.frameCount) { s_frame = Time.frameCount; s_answers.Clear(); }
            // Example: instance ID 5 gives key 10, or 11 while AsIfUp is set.
            long key = ((long)monster.GetInstanceID() << 1) | (KnockOutHooks.AsIfUp ? 1L : 0L);
            if (s_answers.TryGetValue(key, out Character cached)) return cached;
            ZDOID id = nview.GetZDO().m_uid;
            // Gather overwrites the shared lists, so they are read right after it and not kept.
            Gather(monster, id, outsiders: true);
            TargetPick pick = TargetRules.Pick(false, true, s_seen);
            // An index of -1 means nobody, and null is cached for that too, so a miss is not
            // scanned again in the same frame.
            Character found = pick.Index >= 0 ? s_near[pick.Index] : null;
            s_answers[key] = found;
            return found;
        }

        internal static bool Hunts(Character monster)
        {
            MonsterAI ai = monster != null ? monster.GetComponent<MonsterAI>() : null;
            ZNetView nview = ai != null ? monster.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return false;
            // Follows the same split as Of: the owner needs an actual target creature, while other
            // clients go by the AI's have-target flag.
            return nview.IsOwner() ? ai.GetTargetCreature() != null : ai.HaveTarget();
        }

        // Seconds since this attacker last bit anybody near it, as far as this client can tell.
        internal static double SinceBit(Character attacker)
        {
            ZNetView mine = attacker != null ? attacker.GetComponent<ZNetView>() : null;
            // Without a view there is nothing to read, which is reported as an endlessly long
            // time.
            if (mine == null || !mine.IsValid()) return double.PositiveInfinity;
            // Outsiders are left out because they would only add infinite bite readings.
            Gather(attacker, mine.GetZDO().m_uid, outsiders: false);
            double least = double.PositiveInfinity;
            foreach (TargetNear seen in s_seen)
                if (seen.SinceBitten < least) least = seen.SinceBitten;
            return least;
        }

        internal static void NoteBite(Character victim, Character attacker)
        {
            ZNetView nview = victim != null ? victim.GetComponent<ZNetView>() : null;
            ZNetView attackerView = attacker != null ? attacker.GetComponent<ZNetView>() : null;
            // Only the victim's owner writes, so the stamp comes from one client and reaches the
            // others through the ZDO.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()
                || attackerView == null || !attackerView.IsValid()
                || ZNet.instance == null) return;
            ZDO z = nview.GetZDO();
            z.Set("vc_hurt_by", attackerView.GetZDO().m_uid);
            // Stored as raw ticks of network time; Seconds converts them into the same unit as the
            // current time in Gather.
            z.Set("vc_hurt_at", ZNet.instance.GetTime().Ticks);
        }

        // Players and settlers first; with outsiders, then every other enemy of the monster
        // within 30 metres.
        private static void Gather(Character monster, ZDOID id, bool outsiders)
        {
            s_near.Clear();
            s_seen.Clear();

            Vector3 at = monster.transform.position;
            // Without a network instance, the current time is taken as zero.
            double now = ZNet.instance != null ? Seconds(ZNet.instance.GetTime().Ticks) : 0;

            // The outsiders flag doubles as enemiesOnly, so Of counts only the monster's enemies
            // among players and settlers, while SinceBit counts them all.
            foreach (Player p in Player.GetAllPlayers()) Add(monster, p, at, id, now, outsiders);
            foreach (Citizen c in Citizen.All) if (c != null) Add(monster, c.Body, at, id, now, outsiders);
            if (!outsiders) return;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == monster || other.IsDead()) continue;
                float distance = Vector3.Distance(other.transform.position, at);
                // Outsiders use a 30-metre reach, tighter than ScanReach. Players, settlers and
                // characters flagged to be skipped as targets are handled above or left out.
                if (distance > 30f || other.IsPlayer() || other.m_aiSkipTarget
                    || other.GetComponent<Citizen>() != null) continue;
                BaseAI hers = other.GetBaseAI();
                if (hers != null && hers.IsSleeping()) continue;
                if (!BaseAI.IsEnemy(monster, other)) continue;
                s_near.Add(other);
                // Outsiders never carry a bite time, so only their distance counts.
                s_seen.Add(new TargetNear { Distance = distance, SinceBitten = double.PositiveInfinity, Outsider = true });
            }
        }

        private static void Add(Character monster, Character who, Vector3 at, ZDOID id, double now, bool enemiesOnly)
        {
            if (who == null || who.IsDead() || (enemiesOnly && !BaseAI.IsEnemy(monster, who))) return;
            float distance = Vector3.Distance(who.transform.position, at);
            if (distance > ScanReach) return;
            ZNetView nview = who.GetComponent<ZNetView>();
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // A missing stamp reads as 0 ticks; TargetRules.SinceBitten decides what a matching
            // biter and that time mean.
            double bit = z == null ? double.PositiveInfinity
                : TargetRules.SinceBitten(z.GetZDOID("vc_hurt_by") == id, Seconds(z.GetLong("vc_hurt_at", 0L)), now);
            s_near.Add(who);
            s_seen.Add(new TargetNear { Distance = distance, SinceBitten = bit });
        }

        /// <summary>
        /// Example: 25,000,000 ticks at 10,000,000 per second is 2.5 seconds.
        /// </summary>
        private static double Seconds(long ticks) => ticks / (double)System.TimeSpan.TicksPerSecond;
    }
}
