/*
 * Finds settlers held in a seat pose within 40 m (XZ) of where the player stood, scanning once a
 * second, and records each one's Id and seat point. It then reloads each one, waits four seconds
 * and looks each up again by Id. A settler counts as left on the seat if it is missing, or if it
 * is within 0.5 m of the seat point horizontally while no longer held; one PASS or FAIL line is
 * logged with a note per settler.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // ---------------------------------------------------------------------
    //  A settler resting in a seat, unloaded and loaded again, must get up off it.
    // ---------------------------------------------------------------------
    /// <summary>
    /// Unloads and reloads every citizen seated within 40 m of the player, then checks after a few
    /// seconds that none of them is left on its seat's point without being seated. Test worlds only.
    /// </summary>
    internal sealed class SeatReloadCommand : ConsoleCommand
    {
        /// <summary>
        /// Horizontal distance in metres below which a settler that is not held counts as still on
        /// its seat.
        /// </summary>
        private const float OffTheSeat = 0.5f;

        public override string Name => "vc_seatreload";
        public override string Help =>
            "VikingColonies (test worlds): settlers seated within 40 m are unloaded and loaded again; " +
            "each must get up off the seat.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var who = Player.m_localPlayer;
            // The command needs a local player and a network instance on a world that TestWorlds
            // accepts; otherwise it prints a notice and starts nothing.
            if (who == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_seatreload: test worlds only");
                return;
            }
            // Starts the static overload as a coroutine on the plugin with the player's position
            // at the moment of the command, so the search centre does not follow the player
            // afterwards.
            Plugin.Instance.StartCoroutine(Run(who.transform.position));
        }

        private static IEnumerator Run(Vector3 near)
        {
            Log.Event("vc_seatreload: starting");

            var seated = new List<KeyValuePair<string, Vector3>>();   // id, its seat's own point
            // t counts scans, and each empty scan waits one second, so the search gives up after
            // 90 empty scans; the loop ends as soon as one scan finds anyone.
            for (float t = 0; seated.Count == 0 && t < 90f; t++)
            {
                foreach (var citizen in Citizen.All)
                {
                    var pose = citizen != null ? citizen.GetComponent<SettlerPose>() : null;
                    if (pose == null || !pose.Held || pose.Current != SettlerPose.Kind.Seat ||
                        pose.Point == null || Utils.DistanceXZ(citizen.transform.position, near) > 40f)
                        continue;
                    // Remember the seat's own point: where the citizen must come back to.
                    seated.Add(new KeyValuePair<string, Vector3>(citizen.Id, pose.Point.position));
                }
                if (seated.Count == 0) yield return new WaitForSeconds(1f);
            }
            if (seated.Count == 0)
            {
                Log.Event("vc_seatreload: FAIL nobody seated within 40 m in 90 s");
                Log.Event("vc_seatreload: done");
                yield break;
            }

            foreach (var kv in seated)
            {
                var c = Citizen.All.FirstOrDefault(x => x != null && x.Id == kv.Key);
                if (c != null)
                    DevHelpers.UnloadAndReload(c.GetComponent<ZNetView>());
            }
            // Loaded, then given time to be settled.
            yield return new WaitForSeconds(4f);

            int stuck = 0;
            var lines = new List<string>();
            foreach (var kv in seated)
            {
                var c = Citizen.All.FirstOrDefault(x => x != null && x.Id == kv.Key);
                // A settler that can no longer be found by its Id counts as stuck.
                if (c == null) { stuck++; lines.Add(kv.Key + " not back"); continue; }
                var at = c.transform.position;
                float off = Utils.DistanceXZ(at, kv.Value);
                bool heldNow = c.GetComponent<SettlerPose>() is { Held: true };
                // Example: a settler 0.3 m off and not held counts as stuck, while one 0.3 m off
                // but held again, or one 0.6 m off, does not.
                if (off < OffTheSeat && !heldNow) stuck++;
                lines.Add($"{c.CitizenName} {off:0.0} m from the seat's point, {at.y - kv.Value.y:0.0} m above it" +
                          (heldNow ? ", seated again" : ""));
            }
            Log.Event("vc_seatreload: " + (stuck == 0 ? "PASS" : "FAIL") +
                      " settlers loaded again while seated get up off the seat " +
                      $"({seated.Count} reloaded, {stuck} left on it: {string.Join("; ", lines)})");
            Log.Event("vc_seatreload: done");
        }

    }
}
