/*
 * Runs the colony's rule checks on a timer in test worlds and controls them from the console. The
 * command turns on/off, rule switches, pin and unpin into calls on WatchdogRunner's static state,
 * then always prints Describe. WatchdogRunner.Update does the work: every five seconds it confirms
 * the world is still a test world. While On, it pins a wanted settler, gathers SettlerFacts and
 * HutFacts, passes them to the shared Watchdog's Look and logs each line returned, with a summary
 * every ten minutes. Only Start sets On, and it resets the Watchdog and every counter first.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using VikingColonies.Buildings;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_watchdog: the colony's rules checked every five seconds for the rest of a
    /// run, in a test world only, a break logged once with where it broke. Rules can
    /// be switched off and on one by one, and a settler on their way can be pinned
    /// so the watchdog's verdict on them is logged.
    /// </summary>
    internal sealed class WatchdogCommand : ConsoleCommand
    {
        public override string Name => "vc_watchdog";

        public override string Help => "VikingColonies (test worlds): 'vc_watchdog on|off': the colony's rules checked every 5 s, a break logged as 'vc_watchdog: FAIL rule (...)'; "
            + "'vc_watchdog off RULE [RULE ...]' / 'on RULE' switch rules (" + string.Join(", ", Watchdog.Rules) + "); 'vc_watchdog' says what's on and what it saw; 'vc_watchdog pin [name]' holds the first settler on their way "
            + "somewhere where they stand, their AI left running, and logs the watchdog's verdict on them as 'vc_watchdog: pinned NAME judged: ...' (a proof, not a break); 'unpin'";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_watchdog: test worlds only");
                return;
            }
            // No words, or a first word not handled below, only prints the state.
            var command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // 'on' or 'off' followed by names switches just those rules and leaves the watchdog
            // itself running or stopped as it was.
            if ((command == "on" || command == "off") && args.Length > 1)
            {
                var unknown = new List<string>();
                foreach (var rule in args.Skip(1))
                {
                    // Names are lowercased before SetRule; the ones it rejects are gathered and
                    // reported together, and the rest are still switched.
                    if (!WatchdogRunner.Dog.SetRule(rule.ToLowerInvariant(), command == "on"))
                    {
                        unknown.Add(rule);
                    }
                }
                Log.Event($"vc_watchdog: rules {command}: {string.Join(" ", args.Skip(1))}" + (unknown.Count > 0 ? $" (no such rule: {string.Join(", ", unknown)})" : ""));
            }
            else if (command == "pin")
            {
                // Any further words, joined by spaces, make one name; with none, "" asks for the
                // first settler on their way. The pin is made at the watchdog's next look, and
                // only while it is on.
                WatchdogRunner.PinWanted = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "";
                Log.Event("vc_watchdog: pin wanted: " + (WatchdogRunner.PinWanted.Length > 0 ? WatchdogRunner.PinWanted : "the first settler on their way somewhere"));
            }
            else if (command == "unpin")
            {
                WatchdogRunner.Unpin();
            }
            else if (command == "on")
            {
                // 'on' restarts from scratch even when the watchdog is already on, so counts,
                // failures seen and any pin are cleared.
                WatchdogRunner.Start();
                Log.Event("vc_watchdog: on (" + string.Join(", ", Watchdog.Rules) + ")");
            }
            else if (command == "off")
            {
                // Off only stops the looks; counts and any pin stay, so Describe still reports
                // them.
                WatchdogRunner.On = false;
                Log.Event("vc_watchdog: off");
            }
            // Printed after every form of the command, so each answer ends with the full state.
            BuildCommand.Print(WatchdogRunner.Describe());
        }
    }

    /// <summary>Checks the colony every five seconds while <see cref="On"/>, in a test world only.</summary>
    internal sealed class WatchdogRunner : MonoBehaviour
    {
        /// <summary>
        /// Update reads this every frame; it is cleared by 'off' or when the world stops being a
        /// test world.
        /// </summary>
        internal static bool On;

        /// <summary>
        /// One Watchdog for the whole game, shared by the command's rule switches and by the looks.
        /// </summary>
        internal static readonly Watchdog Dog = new Watchdog();

        // The build-piece layer, for telling whether a settler stands inside a solid.
        static int s_pieceMask;
        /// <summary>
        /// Time.time of the next look; Start sets it to 0 so the next frame looks at once.
        /// </summary>
        static float s_nextLook;
        /// <summary>
        /// An instance field, unlike the rest, so each runner keeps its own five-second world
        /// check.
        /// </summary>
        float _nextWorldCheck;

        /// <summary>How often the running watchdog's account comes: long enough not to be a flood, short enough that a run reads as held together.</summary>
        const float SummarySeconds = 600f;

        /// <summary>
        /// Counters for Summary and Describe, zeroed by Start.
        /// </summary>
        internal static int Looks;
        internal static int LastSettlers;
        internal static int LastHuts;
        internal static int Handovers;
        /// <summary>
        /// Time.time of the next summary; Start sets it to now so the first look logs one.
        /// </summary>
        static float s_nextSummary;

        /// <summary>
        /// Kinds of look failure already logged as a break, keyed by exception type and message;
        /// Start clears it.
        /// </summary>
        static readonly HashSet<string> s_lookFailures = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The words every description of the watchdog carries.</summary>
        internal const string FirstLookPromise = "says working at its first look";

        /// <summary>
        /// The wanted settler's name when one is, "" for the first settler found on
        /// their way, and null while nobody is wanted.
        /// </summary>
        internal static string PinWanted;

        /// <summary>
        /// The pin component on the held settler, the time the pin was made, and the last 'held'
        /// text logged for them.
        /// </summary>
        static SettlerPin s_pinned;
        static float s_pinnedAt;
        static string s_pinnedSeen;

        internal static void Start()
        {
            Dog.Reset();
            PinWanted = null;
            if (s_pinned != null)
            {
                // Destroy removes only the SettlerPin component, not the settler.
                Destroy(s_pinned);
            }
            s_pinned = null;
            s_pinnedSeen = null;
            Handovers = LastHuts = LastSettlers = Looks = 0;
            s_nextSummary = Time.time;
            s_nextLook = 0f;
            s_lookFailures.Clear();
            On = true;
        }

        internal static void Unpin()
        {
            if (s_pinned != null)
            {
                Log.Event("vc_watchdog: unpinned " + s_pinned.Name);
                Destroy(s_pinned);
            }
            s_pinned = null;
            s_pinnedSeen = null;
            PinWanted = null;
        }

        // What holds the pinned settler, logged each time it changes.
        static void PinnedSeen(List<SettlerFacts> settlers)
        {
            if (s_pinned == null)
            {
                return;
            }
            // Matched by name, so when two settlers share the name, the first in the list is
            // reported.
            var f = settlers.FirstOrDefault(v => v.Name == s_pinned.Name);
            if (f == null)
            {
                return;
            }
            var held = string.IsNullOrEmpty(f.HeldBy) ? "held: no" : "held: " + f.HeldBy;
            // s_pinnedSeen starts null, so the first look after a pin always logs a line; after
            // that, only changes do.
            if (held == s_pinnedSeen)
            {
                return;
            }
            s_pinnedSeen = held;
            Log.Event("vc_watchdog: pinned " + s_pinned.Name + " seen: " + held);
        }

        // The first living settler run here who is on their way, of the wanted name if
        // one was asked for, held where they stand.
        static void PinIfWanted()
        {
            // Nothing happens while no pin is wanted or one is already held, so at most one
            // settler is pinned at a time.
            if (PinWanted == null || s_pinned != null)
            {
                return;
            }
            foreach (var c in Citizen.All)
            {
                // Only living settlers with a body that this computer owns are pinned.
                if (c == null || c.Body == null || c.Body.IsDead() || !c.IsOwner)
                {
                    continue;
                }
                if (PinWanted.Length > 0 && !string.Equals(c.CitizenName, PinWanted, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var status = c.Status ?? "";
                var first = status.IndexOf(' ');
                // The status's first word is its key, so '$vc_status_heading_to_work X' is checked
                // as '$vc_status_heading_to_work'.
                var key = first < 0 ? status : status.Substring(0, first);
                if (!Watchdog.OnTheWay.Contains(key))
                {
                    continue;
                }
                // PinWanted stays set after pinning, and a non-null s_pinned is what stops a
                // second pin.
                s_pinned = c.gameObject.AddComponent<SettlerPin>();
                s_pinned.Name = c.CitizenName;
                s_pinned.At = c.transform.position;
                s_pinnedAt = Time.time;
                Log.Event($"vc_watchdog: pinned {c.CitizenName} ({status}) at ({s_pinned.At.x:0}, {s_pinned.At.z:0})");
                return;
            }
        }

        // A stuck verdict on the pinned settler is quoted as their judgement, with how
        // long after the pin it came; every other line is left as it is.
        static string Pinned(string line)
        {
            // Only a stuck failure naming the pinned settler, starting 'vc_watchdog: FAIL stuck
            // (NAME:', is rewritten.
            if (s_pinned == null || !line.StartsWith("vc_watchdog: FAIL stuck (" + s_pinned.Name + ":"))
            {
                return line;
            }
            // For example, 'vc_watchdog: FAIL stuck (A: ...)' arriving 40 s after the pin becomes
            // 'vc_watchdog: pinned A judged: stuck (A: ...), 40 s after the pin'.
            return $"vc_watchdog: pinned {s_pinned.Name} judged: {line.Substring("vc_watchdog: FAIL ".Length)}, {Time.time - s_pinnedAt:0} s after the pin";
        }

        // The running watchdog's account: how many looks, what the last one saw, and
        // how many breaks in all.
        static string Summary()
        {
            var failed = 0;
            // Breaks are totalled over the per-rule counts that Dog keeps.
            foreach (var seen in Dog.Seen.Values)
            {
                failed += seen;
            }
            return $"vc_watchdog: working: {Looks} looks, {LastSettlers} settlers and {LastHuts} huts at the last, {Handovers} hand-overs compared, "
                + $"{failed} breaks";
        }

        /// <summary>
        /// Each rule shows its count of breaks, with '(off)' when it is switched off; the summary
        /// is reused with its prefix cut, and the seed shown is Core.ColonyRandom's.
        /// </summary>
        internal static string Describe() => $"vc_watchdog: {(On ? "on" : "off")}; rules "
            + string.Join(", ", Watchdog.Rules.Select(r => r + (Dog.IsOn(r) ? "" : " (off)") + " " + Dog.Seen[r]))
            + $"; seed {(Core.ColonyRandom.Seed.HasValue ? Core.ColonyRandom.Seed.Value.ToString() : "none")}; {FirstLookPromise}; {Summary().Substring("vc_watchdog: ".Length)}";

        void Update()
        {
            // The world check runs whether or not the watchdog is on, but acts only when it is on
            // or a seed is set.
            if (Time.time >= _nextWorldCheck)
            {
                _nextWorldCheck = Time.time + 5f;
                // Off a test world the watchdog switches off and the seed is cleared, so
                // a seed never carries over into another world.
                if (On || Core.ColonyRandom.Seed != null)
                {
                    if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                    {
                        On = false;
                        Core.ColonyRandom.SetSeed(null);
                    }
                }
            }
            // Time.time is game time, so a paused game takes no looks; ZoneSystem must exist for
            // the ground heights gathered below.
            if (!On || Time.time < s_nextLook || ZoneSystem.instance == null)
            {
                return;
            }
            s_nextLook = Time.time + 5f;
            try
            {
                // Pinning comes before gathering, so a settler pinned in this look is already
                // reported by PinnedSeen below.
                PinIfWanted();
                var settlers = Settlers();
                var huts = Huts();
                PinnedSeen(settlers);
                // Looks is counted before Dog.Look, so a look that throws inside Look still
                // counts.
                Looks++;
                LastSettlers = settlers.Count;
                LastHuts = huts.Count;
                foreach (var failure in Dog.Look(Time.time, settlers, huts))
                {
                    // Each line from Look is logged, and a stuck verdict on the pinned settler is
                    // rewritten by Pinned.
                    Log.Event(Pinned(failure));
                }
                if (Time.time >= s_nextSummary)
                {
                    s_nextSummary = Time.time + SummarySeconds;
                    Log.Event(Summary());
                }
            }
            catch (Exception e)
            {
                // Each kind of failure is logged as a break once; repeats only warn.
                var what = e.GetType().Name + ": " + e.Message;
                if (s_lookFailures.Add(what))
                {
                    Log.Event("vc_watchdog: FAIL look (" + what + ")");
                }
                else
                {
                    Log.Warn("vc_watchdog: a look failed again (" + what + ")");
                }
            }
        }

        // The facts on every living settler loaded that the rules are judged on.
        static List<SettlerFacts> Settlers()
        {
            // 0 means the mask hasn't been looked up yet; if the layer were missing, the mask
            // would stay 0 and be asked for again at each look.
            if (s_pieceMask == 0)
            {
                s_pieceMask = LayerMask.GetMask("piece");
            }
            var settlers = new List<SettlerFacts>();
            foreach (var c in Citizen.All)
            {
                if (c == null || c.Body == null || c.Body.IsDead())
                {
                    continue;
                }
                var at = c.transform.position;
                var ai = c.GetComponent<AI.CitizenAI>();
                var pose = c.GetComponent<SettlerPose>();
                // Any pose other than Standing counts as resting.
                var resting = pose != null && pose.Current != SettlerPose.Kind.None;
                var mid = c.Body.GetCenterPoint();
                // Ground and InsideSolid are guarded by Finite, giving NaN and false for a settler
                // whose position isn't a real point.
                settlers.Add(new SettlerFacts
                {
                    Id = c.Id, Name = c.CitizenName,
                    X = at.x, Y = at.y, Z = at.z,
                    Ground = Finite(at) ? ZoneSystem.instance.GetGroundHeight(at) : float.NaN,
                    Status = c.Status ?? "",
                    Paused = ai == null || !ai.enabled || ai.HeldForTest,
                    Resting = resting,
                    InsideSolid = Finite(mid) && Physics.CheckSphere(mid, 0.1f, s_pieceMask, QueryTriggerInteraction.Ignore),
                    OnSeat = SeatUnder(at, pose),
                    HeldBy = HeldBy(c, at)
                });
            }
            return settlers;
        }

        // The seat piece under a settler, "" when there is none or the settler is held
        // seated.
        internal static string SeatUnder(Vector3 at, SettlerPose pose)
        {
            // With a NaN or infinite position, no seat is looked for.
            if (!Finite(at) || (pose != null && pose.Current == SettlerPose.Kind.Seat && pose.Held))
            {
                return "";
            }
            var seat = AI.StandWorld.SeatPieceUnder(at);
            return seat == null ? "" : Utils.GetPrefabName(seat.gameObject);
        }

        // Why a settler may not be stuck though they don't move: outside the land the
        // game runs, run by another computer, or walking toward ground that isn't
        // loaded while their own isn't either. "" when nothing holds them.
        static string HeldBy(Citizen c, Vector3 at)
        {
            // The checks run in order and the first reason found is given: outside the active
            // area, then not owned here, then an unloaded goal.
            if (ZNetScene.instance != null && ZNetScene.instance.OutsideActiveArea(at))
            {
                return "outside the land the game runs (no player near): frozen, not stuck";
            }
            if (!c.IsOwner)
            {
                return "another computer runs them (or nobody yet): not this one's to judge";
            }
            var record = c.Record;
            var status = c.Status ?? "";
            float[] toward;
            string target;
            // Only these two statuses have a goal to judge, and any other status gets "".
            if (status.StartsWith("$vc_status_heading_to_work"))
            {
                toward = record.WorkplacePos;
                target = "their workplace";
            }
            else if (status.StartsWith("$vc_status_on_way"))
            {
                toward = record.ColonyPos;
                target = "their camp";
            }
            else
            {
                return "";
            }
            // A missing goal, or one that isn't three numbers, gives "" rather than a guess.
            if (toward == null || toward.Length != 3 || ZNetScene.instance == null)
            {
                return "";
            }
            var goal = Citizen.ToVector3(toward);
            // A settler counts as held only when both the goal's area and their own are unloaded;
            // if either one is loaded, the answer is "".
            if (ZNetScene.instance.IsAreaReady(goal) || ZNetScene.instance.IsAreaReady(at))
            {
                return "";
            }
            return $"{target} at ({goal.x:0}, {goal.z:0}) isn't loaded and nor is the ground all round them: they wait at the loaded ground's edge";
        }

        // Every hut with an id and a worker module that can name its workers.
        static List<HutFacts> Huts()
        {
            var huts = new List<HutFacts>();
            foreach (var b in ColonyBuilding.All)
            {
                if (b == null || string.IsNullOrEmpty(b.Id))
                {
                    continue;
                }
                var work = b.GetComponent<WorkerModule>();
                // Huts whose module can't name its workers are left out entirely, not counted as
                // having none.
                if (work == null || !work.Workers(out var here, out var away))
                {
                    continue;
                }
                huts.Add(new HutFacts
                {
                    Id = b.Id, Name = b.TypeId + " " + Short(b.Id),
                    // Workers here and away alike, bar those the module says wait.
                    Workers = here.Where(c => !work.Waits(c.Id)).Select(c => c.CitizenName)
                        .Concat(away.Where(e => !work.Waits(e.CitizenId)).Select(e => e.Name)).ToList(),
                    Places = work.Capacity
                });
            }
            return huts;
        }

        /// <summary>
        /// Gives the first eight characters of the id, or all of a shorter one (a five-character id
        /// is shown whole), and '?' for null or empty.
        /// </summary>
        internal static string Short(string id) => string.IsNullOrEmpty(id) ? "?" : id.Substring(0, Math.Min(8, id.Length));

        // No coordinate NaN or infinite.
        static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
