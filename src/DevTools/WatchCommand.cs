/*
 * Logs what chosen settlers are doing while a test run plays. The command parses its words and
 * hands them to Watcher.Apply, which finds the settler and then adds, extends or drops an entry in
 * a shared static list of watches. One coroutine on the plugin walks that list every half second
 * of real time. For each watch it builds a one-line description and logs it when
 * WatchRules.ShouldLog allows, and it retires watches whose settler is gone or whose time is up.
 * Apply starts the coroutine only when s_running says none is going, and the coroutine clears that
 * flag as it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_watch: one settler's place, status, walking and goal into the log, so a
    /// picture run can be followed over its second rather than over five seconds.
    /// It logs only when something changed, at most twice a second - a run stays
    /// short - and up to four settlers are watched at once.
    /// </summary>
    internal sealed class WatchCommand : ConsoleCommand
    {
        public override string Name => "vc_watch";

        public override string Help => "VikingColonies (test worlds): 'vc_watch <settler|nearest> [seconds] (0 stops that watch), or vc_watch off': a settler's place, status, path, goal and the door near them in the "
            + "log every 0.5 s while it changes (else every 5 s); up to 4 at once";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name))
            {
                return;
            }
            var request = WatchRequest.Parse(args);
            // An invalid request prints WatchRequest's own error and leaves every watch as it was.
            if (request.Valid)
            {
                BuildCommand.Print(Watcher.Apply(request, Player.m_localPlayer));
            }
            else
            {
                BuildCommand.Print(request.Error);
            }
        }
    }

    /// <summary>
    /// The watches running, and the loop telling on each. The loop stops when they
    /// all have, so the log records no empty passes between runs.
    /// </summary>
    internal static class Watcher
    {
        /// <summary>
        /// Counts all watches together, so a new fifth settler is refused while four are running.
        /// </summary>
        const int MaxWatches = 4;
        /// <summary>
        /// Seconds between passes in real time, so a paused or slowed game still gets its lines.
        /// </summary>
        const float EverySeconds = 0.5f;

        static readonly List<Watch> s_watches = new List<Watch>();
        /// <summary>
        /// True from the coroutine's first step until its loop ends; it keeps a second loop from
        /// starting.
        /// </summary>
        static bool s_running;

        public static string Apply(WatchRequest request, Player player)
        {
            if (request.StopAll)
            {
                // The list is cleared at once, and the loop finds it empty after its next wait and
                // ends, so cleared watches get no 'done' line.
                var count = s_watches.Count;
                s_watches.Clear();
                return "vc_watch: stopped " + count + " watch" + (count == 1 ? "" : "es");
            }
            // The settler is looked up even for a stop, so stopping someone who isn't loaded here
            // answers 'no settler'.
            var settler = Find(request.Target, player);
            var nearest = string.Equals(request.Target, "nearest", StringComparison.OrdinalIgnoreCase);
            if (settler == null)
            {
                return "vc_watch: no settler " + (nearest ? "loaded near you" : "named " + request.Target + " loaded here");
            }
            // Watches are matched by the settler object, not by name.
            var existing = s_watches.FirstOrDefault(w => w.Settler == settler);
            if (request.Stop)
            {
                s_watches.RemoveAll(w => w.Settler == settler);
                return "vc_watch: " + (existing != null ? "stopped watching" : "wasn't watching") + " " + settler.CitizenName;
            }
            var now = Time.realtimeSinceStartup;
            if (existing != null)
            {
                // The end is reset, not lengthened: a watch with 3 s left that is given 20 ends 20
                // s from now, not 23.
                existing.End = now + request.Seconds;
                return "vc_watch: watching " + settler.CitizenName + " for " + request.Seconds.ToString("0") + " s more";
            }
            // The limit counts every watch, but is named rather than a number in the
            // message, so raising it is one place and the message never lies.
            if (s_watches.Count >= MaxWatches)
            {
                return "vc_watch: already watching " + MaxWatches + " settlers ('vc_watch off' stops them)";
            }
            // Last starts null and LastAt starts now; how the first description compares with that
            // is up to WatchRules.ShouldLog.
            s_watches.Add(new Watch { Settler = settler, Name = settler.CitizenName, Start = now, End = now + request.Seconds, LastAt = now });
            // StartCoroutine runs Run up to its first yield before it returns, so s_running is
            // already true when the next Apply comes.
            if (!s_running)
            {
                Plugin.Instance.StartCoroutine(Run());
            }
            return "vc_watch: watching " + settler.CitizenName + " for " + request.Seconds.ToString("0")
                + " s (a line every 0.5 s while something changes, else every 5 s)";
        }

        // Over every settler loaded, the nearest one first.
        static Citizen Find(string target, Player player)
        {
            // With no local player, distances are measured from the world's origin.
            var me = player != null ? player.transform.position : Vector3.zero;
            var nearest = string.Equals(target, "nearest", StringComparison.OrdinalIgnoreCase);
            // A name matches case-insensitively, and when several loaded settlers share it the
            // nearest wins; 'nearest' lets every settler through, so the closest of all is taken.
            // An empty roster gives null.
            return Citizen.All.Where(c => c != null && (nearest || string.Equals(c.CitizenName, target, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault();
        }

        // Every half second while a watch has been changed in that time, every five
        // otherwise, so a run reads as one story.
        static IEnumerator Run()
        {
            s_running = true;
            // The count is checked after each wait, so a watch added just as the list emptied
            // keeps this loop going.
            while (s_watches.Count > 0)
            {
                var now = Time.realtimeSinceStartup;
                // Walked backwards so that RemoveAt never shifts an unvisited entry into an index
                // already passed.
                for (var i = s_watches.Count - 1; i >= 0; i--)
                {
                    var w = s_watches[i];
                    // Unity's null test is also true for a destroyed component, which is how a
                    // settler whose object is gone shows here.
                    if (w.Settler == null)
                    {
                        Log.Event("vc_watch: " + w.Name + ": gone (unloaded or dead) after " + (now - w.Start).ToString("0.0") + " s");
                        s_watches.RemoveAt(i);
                        continue;
                    }
                    // The end is checked before describing, so no line is logged at or after a
                    // watch's end.
                    if (now >= w.End)
                    {
                        Log.Event("vc_watch: " + w.Name + ": done (" + w.Lines + " lines in " + (now - w.Start).ToString("0") + " s)");
                        s_watches.RemoveAt(i);
                        continue;
                    }
                    string description;
                    // A throw while describing becomes the line itself, so one broken settler
                    // stops neither the loop nor the other watches.
                    try
                    {
                        description = Describe(w.Settler);
                    }
                    catch (Exception e)
                    {
                        description = "can't be described: " + e.Message;
                    }
                    // ShouldLog gets the new line, the last one logged and the seconds since then;
                    // when it says no, nothing about the watch changes.
                    if (!WatchRules.ShouldLog(description, w.Last, now - w.LastAt))
                    {
                        continue;
                    }
                    Log.Event("vc_watch: " + w.Name + " " + (now - w.Start).ToString("0.0") + " s: " + description);
                    w.Last = description;
                    w.LastAt = now;
                    w.Lines++;
                }
                yield return new WaitForSecondsRealtime(EverySeconds);
            }
            s_running = false;
        }

        // Place, status, job and, when the settler has one, what their AI says of itself.
        static string Describe(Citizen c)
        {
            var pos = c.transform.position;
            // The prefix is removed wherever it appears, so '$vc_status_heading_to_work' reads
            // 'heading_to_work'; a null or empty status reads 'none'.
            var status = (c.Status ?? "").Replace("$vc_status_", "");
            var job = c.Record != null && !string.IsNullOrEmpty(c.Record.Job) ? c.Record.Job : "none";
            // A settler without the AI component gets no AI part in the line, not an error.
            var ai = c.GetComponent<AI.CitizenAI>();
            return "at (" + pos.x.ToString("0.0") + ", " + pos.y.ToString("0.0") + ", " + pos.z.ToString("0.0") + "), status "
                + (status.Length > 0 ? status : "none") + ", job " + job
                + (ai != null ? ", " + ai.WatchState() : "");
        }

        sealed class Watch
        {
            public Citizen Settler;
            /// <summary>
            /// Name is kept apart from Settler so the 'gone' line can still name a settler whose
            /// object was destroyed.
            /// </summary>
            public string Name;
            /// <summary>
            /// Start and End are realtimeSinceStartup seconds, and End is when the loop retires the
            /// watch.
            /// </summary>
            public float Start;
            public float End;
            /// <summary>
            /// LastAt and Last are the time and text of the last logged line, which ShouldLog
            /// judges the next one against.
            /// </summary>
            public float LastAt;
            public string Last;
            public int Lines;
        }
    }
}
