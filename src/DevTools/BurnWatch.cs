/*
 * Logs, over a span of seconds, each lit fire on a built piece and each citizen's spell of
 * burning. Every quarter-second tick records newly seen fires once, then compares each citizen's
 * burning status with a dictionary of who was burning. From that it logs catching fire, a
 * once-a-second heartbeat and going out, then counts entries whose citizen or body is gone or dead
 * as deaths. A last line totals catches, deaths and distinct fires.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Dev tool only (vc_burnwatch). Watches the burn end to end: every lit fire, and every citizen
    /// from the moment they catch fire to the moment they are out of it, logged for the log file.
    /// </summary>
    internal static class BurnWatch
    {
        /// <summary>
        /// t counts 0.25 s ticks instead of reading a clock, so 10 seconds means 40 ticks.
        /// </summary>
        public static IEnumerator Run(float seconds)
        {
            Log.Event($"vc_burnwatch: starting, {seconds:0} s");
            var burning = new Dictionary<Citizen, float>();      // citizen -> next report time
            var fires = new HashSet<EffectArea>();
            int caught = 0, died = 0;

            for (float t = 0f; t < seconds; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);

                foreach (var area in EffectArea.GetAllAreas())
                {
                    // Add returns false for a fire already seen, so each fire is described once
                    // and fires.Count ends as the number of distinct fires.
                    if (IsLitFire(area) && fires.Add(area)) SayFire(area);
                }

                foreach (var c in Citizen.All.ToList())
                {
                    // A skipped citizen keeps any entry it had, and the sweep below then counts
                    // that entry as a death.
                    if (c == null || c.Body == null) continue;
                    var se = c.Body.GetSEMan();
                    bool on = se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning);
                    // Caught at t = 2.0 sets next to 3.0: ticks 2.25 to 2.75 log nothing, and 3.0
                    // logs a heartbeat and moves next to 4.0.
                    bool known = burning.TryGetValue(c, out var next);
                    if (on && !known)
                    {
                        caught++;
                        burning[c] = t + 1f;
                        Log.Event($"vc_burnwatch: {c.CitizenName} catches fire {Where(c)}");
                    }
                    else if (on && t >= next)
                    {
                        burning[c] = t + 1f;                        // heartbeat: still on fire
                        Log.Event($"vc_burnwatch: {c.CitizenName} still burning {Where(c)}");
                    }
                    else if (!on && known)
                    {
                        burning.Remove(c);
                        Log.Event($"vc_burnwatch: {c.CitizenName} is out {Where(c)}");
                    }
                }

                // Runs after the status pass, so a citizen whose burning ended on the tick they
                // died is logged as out and not counted here. ToList is needed because removing
                // from a Dictionary while enumerating its Keys throws.
                foreach (var gone in burning.Keys.Where(c => c == null || c.Body == null || c.Body.IsDead()).ToList())
                {
                    burning.Remove(gone);
                    died++;
                    Log.Event("vc_burnwatch: someone who was burning has died");
                }
            }
            Log.Event($"vc_burnwatch: done, {caught} caught fire, {died} of them died, {fires.Count} fires lit");
        }

        /// <summary>
        /// Only burning areas that are active and enabled and sit under a Piece count as fires;
        /// other burning areas are ignored.
        /// </summary>
        private static bool IsLitFire(EffectArea area) =>
            area != null && (area.m_type & EffectArea.Type.Burning) != 0 && area.isActiveAndEnabled &&
            area.GetComponentInParent<Piece>() != null;

        private static Vector3 Middle(EffectArea area)
        {
            var c = area.GetComponent<Collider>();
            return c != null ? c.bounds.center : area.transform.position;
        }

        /// <summary>Where a citizen is, and the fire nearest them (or that there is no fire).</summary>
        private static string Where(Citizen c)
        {
            var p = c.transform.position;
            EffectArea nearest = null;
            // The first lit fire always beats float.MaxValue; with none, nearest stays null and
            // the text says there is no fire.
            var best = float.MaxValue;
            foreach (var area in EffectArea.GetAllAreas())
            {
                if (!IsLitFire(area)) continue;
                float d = Utils.DistanceXZ(Middle(area), p);
                if (d < best)
                {
                    best = d;
                    nearest = area;
                }
            }
            string fire = nearest != null ? $"{best:0.00} m from the {nearest.GetComponentInParent<Piece>().name}" : "no lit fire";
            return $"at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}), health {c.Body.GetHealth():0.0} of {c.Body.GetMaxHealth():0.0}, {fire}, status {c.Status}";
        }

        /// <summary>The burning volume of a fire, and every piece of burn damage on that piece with its colliders.</summary>
        private static void SayFire(EffectArea area)
        {
            var piece = area.GetComponentInParent<Piece>();
            var mid = Middle(area);
            var col = area.GetComponent<Collider>();
            // Reach is the larger horizontal half-extent, so extents (1.2, 0.5, 0.8) give 1.20;
            // without a collider the area's radius is used.
            string volume = col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z).ToString("0.00") : area.GetRadius().ToString("0.00");
            // The true arguments include inactive parts and colliders; DefaultIfEmpty gives one
            // line when the piece has no Aoe at all.
            var burns = piece.GetComponentsInChildren<Aoe>(true)
                .Select(a => $"{a.name}: on {a.gameObject.activeInHierarchy}, radius {a.m_radius:0.00}, fire damage {a.m_damage.m_fire:0.0}, " +
                             $"every {a.m_hitInterval:0.00} s, triggers {a.m_useTriggers}, its shape {(a.m_useCollider != null ? Mathf.Max(a.m_useCollider.bounds.extents.x, a.m_useCollider.bounds.extents.z).ToString("0.00") : "none")}, " +
                             $"colliders [{string.Join(", ", a.GetComponentsInChildren<Collider>(true).Select(k => $"{k.GetType().Name} trigger {k.isTrigger}, reaches {Mathf.Max(k.bounds.extents.x, k.bounds.extents.z):0.00}"))}]")
                .DefaultIfEmpty("no burn damage part");
            Log.Event($"vc_burnwatch: fire {piece.name.Replace("(Clone)", "")} lit at ({mid.x:0.00}, {mid.z:0.00}): burning area reaches {volume}; {string.Join("; ", burns)}");
        }
    }
}
