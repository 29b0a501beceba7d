using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// vc_watch, for investigating test worlds: prints what a settler is doing, in the log, on a clock:
    /// where it is, its status, its job and how it's walking. Only ever printed when what it says has
    /// changed since the last line (WatchRules), so an idle settler left watching doesn't bury what it's
    /// watching someone else do.
    internal sealed class WatchCommand : ConsoleCommand
    {
        public override string Name => "vc_watch";
        public override string Help => "VikingColonies (test worlds): 'vc_watch <settler|nearest> [seconds] "
                                      + "(0 stops that watch), or vc_watch off': a settler's place, status, path, goal and the "
                                      + "door near them in the log every 0.5 s while it changes (else every 5 s); up to 4 at once";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var r = WatchRequest.Parse(args);
            // A request that didn't parse prints its error and changes no watch.
            BuildCommand.Print(r.Valid ? Watcher.Apply(r, Player.m_localPlayer) : r.Error);
        }
    }

    /// The watcher behind vc_watch: one coroutine for every open watch at once, so watching two settlers
    /// for a minute is one running loop, not two.
    internal static class Watcher
    {
        /// <summary>
        /// A fifth watch is refused rather than replacing one, so open watches are never silently
        /// dropped.
        /// </summary>
        private const int MaxWatches = 4;
        private const float EverySeconds = 0.5f;

        private sealed class Watch
        {
            public Citizen Settler;
            public string Name;
            public float Start;
            public float End;
            public float LastAt;
            public string Last;
            public int Lines;
        }

        private static readonly List<Watch> s_watches = new List<Watch>();
        private static bool s_running;

        /// What vc_watch does once the request has parsed: opens (or stops) the watch and says so.
        public static string Apply(WatchRequest request, Player player)
        {
            if (request.StopAll)
            {
                // Counted before clearing so the reply says how many were stopped; the coroutine
                // ends by itself once the list is empty.
                var n = s_watches.Count;
                s_watches.Clear();
                return $"vc_watch: stopped {n} watch{(n == 1 ? "" : "es")}";
            }
            var settler = Find(request.Target, player);
            // Only decides the wording of the reply; Find does the choosing.
            var asked = string.Equals(request.Target, "nearest", StringComparison.OrdinalIgnoreCase);
            if (settler == null)
                return "vc_watch: no settler " + (asked ? "loaded near you" : "named " + request.Target + " loaded here");
            var already = s_watches.FirstOrDefault(w => w.Settler == settler);
            if (request.Stop)
            {
                s_watches.RemoveAll(w => w.Settler == settler);
                return "vc_watch: " + (already != null ? "stopped watching" : "wasn't watching") + " " + settler.CitizenName;
            }
            // Real time, so pausing or speeding the game doesn't change how long a watch runs.
            var now = Time.realtimeSinceStartup;
            if (already != null)
            {
                // The new end counts from now, not from the old end, so it can also shorten a
                // watch.
                already.End = now + request.Seconds;       // again: just a longer watch, no second line of output
                return $"vc_watch: watching {settler.CitizenName} for {request.Seconds:0} s more";
            }
            if (s_watches.Count >= MaxWatches)
                return $"vc_watch: already watching {MaxWatches} settlers ('vc_watch off' stops them)";
            s_watches.Add(new Watch { Settler = settler, Name = settler.CitizenName, Start = now,
                                      End = now + request.Seconds, LastAt = now });
            // One loop serves every watch; the flag stops a second one starting while it runs.
            if (!s_running) Plugin.Instance.StartCoroutine(Run());
            return $"vc_watch: watching {settler.CitizenName} for {request.Seconds:0} s "
                   + "(a line every 0.5 s while something changes, else every 5 s)";
        }

        /// The loaded settler a name (any case) means, else the nearest one to the player.
        private static Citizen Find(string target, Player player)
        {
            // With no player, distances are measured from the world origin.
            var me = player != null ? player.transform.position : Vector3.zero;
            var nearest = string.Equals(target, "nearest", StringComparison.OrdinalIgnoreCase);
            // Several settlers with the same name: the nearest of them is taken.
            return Citizen.All.Where(c => c != null && (nearest
                        || string.Equals(c.CitizenName, target, StringComparison.OrdinalIgnoreCase)))
                   .OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault();
        }

        private static IEnumerator Run()
        {
            s_running = true;
            while (s_watches.Count > 0)
            {
                var now = Time.realtimeSinceStartup;
                // Walked backwards so RemoveAt doesn't skip the watch after the one removed.
                for (var i = s_watches.Count - 1; i >= 0; i--)
                {
                    var w = s_watches[i];
                    // Unity's overloaded null is also true once the settler's object is destroyed,
                    // so unloaded or dead settlers end here.
                    if (w.Settler == null)
                    {
                        Log.Event($"vc_watch: {w.Name}: gone (unloaded or dead) after {now - w.Start:0.0} s");
                        s_watches.RemoveAt(i);
                        continue;
                    }
                    if (now >= w.End)
                    {
                        Log.Event($"vc_watch: {w.Name}: done ({w.Lines} lines in {now - w.Start:0} s)");
                        s_watches.RemoveAt(i);
                        continue;
                    }
                    string said;
                    try { said = Describe(w.Settler); }
                    catch (Exception e) { said = "can't be described: " + e.Message; }
                    if (WatchRules.ShouldLog(said, w.Last, now - w.LastAt))
                    {
                        Log.Event($"vc_watch: {w.Name} {(now - w.Start):0.0} s: {said}");
                        w.Last = said; w.LastAt = now; w.Lines++;
                    }
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Set after the loop ends, so the next watch opened starts a new one.
            s_running = false;
        }

        /// One settler as one line: place, status, job, and its AI's own state (CitizenAI.WatchState).
        private static string Describe(Citizen c)
        {
            var p = c.transform.position;
            // Left unlocalised, with the common prefix cut, to keep lines short and the same in
            // any language.
            var status = (c.Status ?? "").Replace("$vc_status_", "");
            var job = c.Record != null && !string.IsNullOrEmpty(c.Record.Job) ? c.Record.Job : "none";
            var ai = c.GetComponent<CitizenAI>();
            return $"at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}), status {(status.Length > 0 ? status : "none")}, job {job}"
                   + (ai != null ? ", " + ai.WatchState() : "");
        }
    }
}
