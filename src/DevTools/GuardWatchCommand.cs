/*
 * Runs the 'vc_guardwatch' console command in test worlds. A plain call logs every guard near the
 * player. 'test' starts a coroutine that checks the nearest tower's guards step by step, and
 * 'near' starts one that moves the player out from a tower's middle guard. Both coroutines find
 * guards through NearestTower and OnWatchAt, and use MoveTo to teleport the player and wait until
 * they land. Check counts passes and fails in two static counters, which Test zeroes at its start
 * and Done prints at its end. Every run shares those counters, so their totals hold for one run at
 * a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Guard watch tools, for test worlds.
    ///
    /// 'vc_guardwatch' prints each guard within 40 m of the player, drawn
    /// to their own tower: its place, whether on watch, the heading they face
    /// drawn from straight out from the tower, and whether they are looking
    /// at a player.
    ///
    /// 'vc_guardwatch test' runs the checks for the nearest tower's guards:
    /// each on watch faces where they mean to and glances round. The player
    /// is then stood 3 m from the guard nearest straight out, 60 degrees round
    /// from their look: the head turns to the player and the body holds. Once
    /// the player goes, the head comes back with no new glance. Last, the
    /// player stands right behind the guard, who must not turn to them. The
    /// game's head look values are printed first, to match the look in-game
    /// to the numbers.
    ///
    /// 'vc_guardwatch near &lt;m&gt;' moves the player out to that many metres in front
    /// of the tower's middle guard and faces them, for a look.
    /// </summary>
    internal sealed class GuardWatchCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_guardwatch"; } }

        public override string Help
        {
            get
            {
                return "VikingColonies (test worlds): "
                    + "'vc_guardwatch' prints each guard within 40 m: place, on watch, heading "
                    + "from straight out, at a player, head turned; "
                    + "'vc_guardwatch test' checks the guards of the nearest tower keep watch (a look where they mean to, a glance "
                    + "round, the head to you in front and back with no new glance, no turn to you behind); "
                    + "'vc_guardwatch near <m>' stands you that far out from its middle guard, facing them";
            }
        }

        public override bool IsCheat { get { return true; } }

        /// <summary>
        /// Invariant culture, so numbers parse and print with a dot whatever the player's locale:
        /// 'near 2.5' reads as 2.5 m.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Pass and fail tallies of the current test run: Check adds to them, Test resets them and
        /// Done reports them.
        /// </summary>
        private static int s_pass, s_fail;

        /// <summary>
        /// Picks the mode from the first argument. 'test' and 'near' hand off to coroutines on the
        /// plugin so their waits can span frames. Anything else falls through to the listing,
        /// including no arguments or a 'near' whose metres don't parse, such as 'near abc'.
        /// </summary>
        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            // Stops when there is no local player or network object, or when TestWorlds does not
            // accept the world's name.
            if (p == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_guardwatch: test worlds only");
                return;
            }
            if (args.Length > 0 && args[0] == "test")
            {
                Plugin.Instance.StartCoroutine(Test(p));
                return;
            }
            float metres;
            // Needs both words: 'near' alone has Length 1 and gets the listing instead.
            if (args.Length > 1 && args[0] == "near" && float.TryParse(args[1], NumberStyles.Float, Inv, out metres))
            {
                Plugin.Instance.StartCoroutine(Near(p, metres));
                return;
            }
            // A guard here is a citizen within 40 m whose AI job is a GuardJob. The
            // null-conditional leaves out a citizen with no CitizenAI rather than throwing.
            // Ordinal name order keeps the listing stable from run to run.
            List<KeyValuePair<Citizen, GuardJob>> guards = Citizen.All
                .Where(delegate (Citizen c) { return c != null && Vector3.Distance(c.transform.position, p.transform.position) <= 40f; })
                .Select(delegate (Citizen c) { return new KeyValuePair<Citizen, GuardJob>(c, c.GetComponent<CitizenAI>()?.JobForTest as GuardJob); })
                .Where(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Value != null; })
                .OrderBy(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key.CitizenName; }, StringComparer.Ordinal).ToList();
            foreach (KeyValuePair<Citizen, GuardJob> g in guards)
            {
                bool atPlayer;
                int place;
                // Returns the heading and fills in, through the out parameters, whether the guard
                // looks at a player and their place number.
                float heading = g.Value.WatchHeadingForTest(out atPlayer, out place);
                float dist = Vector3.Distance(g.Key.transform.position, p.transform.position);
                // Heading and means print with no decimals. Watch, atplayer and head print as 1 or
                // 0, with head being 1 whenever HeadLookForTest is set.
                Log.Event(string.Format(Inv, "vc_guardwatch: {0} place={1} watch={2} heading={3:0} means={4:0} glances={5} atplayer={6} head={7} player={8:0.0} m",
                    g.Key.CitizenName, place, g.Value.OnWatchForTest ? 1 : 0, heading,
                    g.Value.WatchTargetForTest, g.Value.GlanceDrawsForTest, atPlayer ? 1 : 0, g.Value.HeadLookForTest != null ? 1 : 0, dist));
            }
            Log.Event(string.Format("vc_guardwatch: {0} guards", guards.Count));
        }

        // The nearest watchtower.
        private static ColonyBuilding NearestTower(Player player)
        {
            // Skips null and invalid buildings and matches the type id exactly. Returns null when
            // no watchtower exists, which both Test and Near check before going on.
            return ColonyBuilding.All
                .Where(delegate (ColonyBuilding b) { return b != null && b.IsValid && b.TypeId == "watchtower"; })
                .OrderBy(delegate (ColonyBuilding b) { return Vector3.Distance(b.transform.position, player.transform.position); })
                .FirstOrDefault();
        }

        // The guards on watch at a tower.
        private static List<KeyValuePair<Citizen, GuardJob>> OnWatchAt(ColonyBuilding tower)
        {
            // Scans every citizen, not only those near, and keeps the guards whose job names this
            // tower and who are on watch right now. Ordinal name order gives callers a stable
            // first guard, which Test relies on for guards[0].
            return Citizen.All
                .Where(delegate (Citizen c) { return c != null; })
                .Select(delegate (Citizen c) { return new KeyValuePair<Citizen, GuardJob>(c, c.GetComponent<CitizenAI>()?.JobForTest as GuardJob); })
                .Where(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Value != null && g.Value.TowerForTest == tower && g.Value.OnWatchForTest; })
                .OrderBy(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key.CitizenName; }, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Drops the height and normalises, so every direction lies on the ground plane. A vector
        /// that is zero or nearly vertical (squared length under 0.0001 once flattened) gives world
        /// forward rather than a zero direction, for example for a guard stood exactly over the
        /// tower's origin.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// The head bone's rotation relative to the guard's body, so turning the whole guard does
        /// not read as a head turn.
        /// </summary>
        private static Quaternion HeadInBody(Citizen c, Transform headBone)
        {
            return Quaternion.Inverse(c.transform.rotation) * headBone.rotation;
        }

        /// <summary>
        /// The yaw in degrees of the change from before to now. The difference rotation is applied
        /// to forward, and Atan2 of x over z gives the angle, positive toward +x. For a pure 30
        /// degree yaw about up, forward becomes about (0.5, 0, 0.87), which gives 30.
        /// </summary>
        private static float HeadYaw(Quaternion now, Quaternion before)
        {
            Vector3 drawn = now * Quaternion.Inverse(before) * Vector3.forward;
            return Mathf.Atan2(drawn.x, drawn.z) * Mathf.Rad2Deg;
        }

        // Teleports the player and waits to land on the spot.
        private static IEnumerator MoveTo(Player player, Vector3 at, Quaternion turn, Action<bool> done)
        {
            // Puts the target half a metre above the ground there. Without a ZoneSystem, the given
            // height stands.
            if (ZoneSystem.instance != null)
            {
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
            }
            bool taken = false;
            // Tries up to 20 times, half a real second apart (about 10 s in all), while TeleportTo
            // refuses the move. Realtime waits keep counting even when game time is scaled.
            for (int tries = 0; tries < 20 && player != null; tries++)
            {
                if (player.TeleportTo(at, turn, false))
                {
                    taken = true;
                    break;
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Then waits in quarter seconds, up to 20 s, while the teleport is still under way.
            // This is skipped when no try was taken.
            for (float waited = 0f; taken && player != null && player.IsTeleporting() && waited < 20f; waited += 0.25f)
            {
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // Half a second of game time lets the player settle before the position is judged.
            yield return new WaitForSeconds(0.5f);
            // Reports success only if a try was taken and the player ended within 2 m of the spot
            // across the ground; height is not compared. The callback carries the result, since a
            // coroutine returns nothing to its caller.
            done(taken && player != null && Utils.DistanceXZ(player.transform.position, at) < 2f);
        }

        // Stands the player out in front of a tower's middle guard and faces them.
        private static IEnumerator Near(Player player, float metres)
        {
            // The tower is chosen once. Guards are then polled once a second for up to 30 s, since
            // the middle guard may not be on watch yet.
            ColonyBuilding tower = NearestTower(player);
            KeyValuePair<Citizen, GuardJob> middle = default(KeyValuePair<Citizen, GuardJob>);
            for (float t = 0f; t < 30f && tower != null && middle.Key == null; t += 1f)
            {
                middle = OnWatchAt(tower).FirstOrDefault(delegate (KeyValuePair<Citizen, GuardJob> g)
                {
                    int place;
                    bool atPlayer;
                    g.Value.WatchHeadingForTest(out atPlayer, out place);
                    // Place 0 is taken as the middle guard; the heading itself is not used here.
                    return place == 0;
                });
                if (middle.Key == null)
                {
                    yield return new WaitForSeconds(1f);
                }
            }
            if (middle.Key == null)
            {
                Log.Event("vc_guardwatch: near: no middle guard on watch at a tower");
                yield break;
            }
            // Straight out runs from the tower's origin through the guard. Positive metres go away
            // from the tower, so 5 puts the player 5 m beyond the guard, while a negative value
            // puts them on the tower side.
            Vector3 outward = Flat(middle.Key.transform.position - tower.transform.position);
            Vector3 spot = middle.Key.transform.position + outward * metres;
            bool there = false;
            // Faces back along that line, toward the guard. Yielding the nested enumerator makes
            // this coroutine wait until MoveTo finishes and reports.
            yield return MoveTo(player, spot, Quaternion.LookRotation(-outward), delegate (bool ok) { there = ok; });
            Log.Event(string.Format(Inv, "vc_guardwatch: near: the player {0:0.0} m out from {1}{2}",
                metres, middle.Key.CitizenName, there ? "" : " (the move wasn't taken)"));
        }

        /// <summary>
        /// Every check goes through here, so the tallies always match the PASS and FAIL lines
        /// logged.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) { s_pass++; } else { s_fail++; }
            Log.Event("vc_guardwatch: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        private static void Done()
        {
            Log.Event(string.Format("vc_guardwatch: done, {0} passed, {1} failed", s_pass, s_fail));
        }

        private static IEnumerator Test(Player player)
        {
            bool go = false;
            // Zeroed at the start so a run's totals cover only its own checks.
            s_pass = s_fail = 0;
            Log.Event("vc_guardwatch: starting");

            ColonyBuilding tower = NearestTower(player);
            if (tower == null)
            {
                Check("a tower near", false);
                Done();
                yield break;
            }
            // GuardLevels gives how many guards the tower's level is for. Gathering stops early
            // once that many are steady.
            int want = GuardLevels.Guards(tower.Level);
            List<KeyValuePair<Citizen, GuardJob>> guards = new List<KeyValuePair<Citizen, GuardJob>>();
            // A guard counts as steady when on watch in 16 of 20 looks, half a
            // second apart; two steady guards after a minute are enough.
            for (float elapsed = 0f; elapsed < 240f && guards.Count < want; elapsed += 10f)
            {
                // Each round takes 20 samples half a second apart, 10 s in all, which is why
                // elapsed steps by 10. The 240 s cap allows 24 rounds.
                Dictionary<Citizen, int> counts = new Dictionary<Citizen, int>();
                var jobs = new Dictionary<Citizen, GuardJob>();
                for (int pass = 0; pass < 20; pass++)
                {
                    yield return new WaitForSeconds(0.5f);
                    foreach (KeyValuePair<Citizen, GuardJob> g in OnWatchAt(tower))
                    {
                        // counts tallies the samples that saw each citizen on watch, and jobs
                        // keeps the job from the latest sample.
                        counts[g.Key] = counts.TryGetValue(g.Key, out int n) ? n + 1 : 1;
                        jobs[g.Key] = g.Value;
                    }
                }
                // With 20 samples, 16 means on watch in at least four fifths of them: a guard seen
                // 15 times is left out this round.
                List<KeyValuePair<Citizen, GuardJob>> steady = counts
                    .Where(delegate (KeyValuePair<Citizen, int> kv) { return kv.Key != null && kv.Value >= 16; })
                    .Select(delegate (KeyValuePair<Citizen, int> kv) { return new KeyValuePair<Citizen, GuardJob>(kv.Key, jobs[kv.Key]); })
                    .OrderBy(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key.CitizenName; }, StringComparer.Ordinal).ToList();
                // A round replaces the list only when it is at least as long. One poor round, say
                // 1 steady where 3 were before, keeps the earlier 3.
                if (steady.Count >= guards.Count)
                {
                    guards = steady;
                }
                // Two steady guards end the gathering only from the round where elapsed reads 60,
                // the seventh, unless the full count for the level is reached first.
                if (guards.Count >= 2 && elapsed >= 60f)
                {
                    break;
                }
            }
            Check(string.Format("two guards or more steady on watch at the level {0} tower ({1} of {2})", tower.Level, guards.Count, want), guards.Count >= 2);
            // Fewer than two steady guards leaves nothing for the later checks to compare, so the
            // run ends here.
            if (guards.Count < 2)
            {
                Done();
                yield break;
            }

            // Set up, far from the guards so they do not turn to the player.
            Vector3 direction = Flat(guards[0].Key.transform.position - tower.transform.position);
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = Vector3.forward;
            }
            // Sends the player 25 m from the tower's origin, on the far side from the first guard,
            // keeping their facing. The result is ignored, so the checks below run even if the
            // move fails.
            yield return MoveTo(player, tower.transform.position - direction.normalized * 25f, player.transform.rotation,
                delegate (bool ok) { });

            // Each guard on watch glances round, and once a glance has held
            // for 4 s faces where they mean to.
            Dictionary<Citizen, int> glanceDraws = guards.ToDictionary(
                delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key; },
                delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Value.GlanceDrawsForTest; });
            // glanceDraws holds each guard's last seen glance count, heldFor how long that count
            // has stayed the same, and watchedFor how long the guard has been on watch without a
            // break. The keys cannot repeat, since the steady list was built from dictionary keys.
            Dictionary<Citizen, float> heldFor = guards.ToDictionary(
                delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key; },
                delegate (KeyValuePair<Citizen, GuardJob> g) { return 0f; });
            Dictionary<Citizen, float> watchedFor = guards.ToDictionary(
                delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key; },
                delegate (KeyValuePair<Citizen, GuardJob> g) { return 0f; });
            // A guard counts toward ending the loop once in glancesSeen or timedOut; one in
            // glancesSeen keeps it going until in facedIt or its glance has held 4 s.
            HashSet<Citizen> glancesSeen = new HashSet<Citizen>();
            HashSet<Citizen> timedOut = new HashSet<Citizen>();
            HashSet<Citizen> facedIt = new HashSet<Citizen>();
            int leftWatch = 0;
            float worstAim = 0f;
            // Samples every half second for up to 120 s, ending early once every guard has glanced
            // or been marked timed out, and every guard that glanced has held it 4 s or faced it.
            for (float elapsed = 0f; elapsed < 120f && (glancesSeen.Count + timedOut.Count < guards.Count
                || guards.Any(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Key != null && glancesSeen.Contains(g.Key) && !facedIt.Contains(g.Key) && heldFor[g.Key] < 4f; })); elapsed += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                foreach (KeyValuePair<Citizen, GuardJob> g in guards)
                {
                    if (g.Key == null)
                    {
                        continue;
                    }
                    // Read once, so every comparison in this pass uses the same count.
                    int draws = g.Value.GlanceDrawsForTest;
                    if (!g.Value.OnWatchForTest)
                    {
                        // A guard let go and took it up again while they walked.
                        if (watchedFor[g.Key] > 0f)
                        {
                            leftWatch++;
                        }
                        // Leaving watch resets both timers and takes the current count as the
                        // baseline. A glance drawn while off watch is then not counted when the
                        // guard comes back.
                        watchedFor[g.Key] = heldFor[g.Key] = 0f;
                        glanceDraws[g.Key] = draws;
                        continue;
                    }
                    watchedFor[g.Key] += 0.5f;
                    // A change in the count means a new glance was drawn.
                    if (draws != glanceDraws[g.Key])
                    {
                        glancesSeen.Add(g.Key);
                    }
                    else if (watchedFor[g.Key] >= 30f && !glancesSeen.Contains(g.Key))
                    {
                        // Marks a guard that has stayed on watch for 30 s without a change in the
                        // count since the loop began.
                        timedOut.Add(g.Key);
                    }
                    // heldFor restarts at zero on a new glance and otherwise grows by the step: a
                    // glance drawn at 10 s reaches 4 s held at 14 s.
                    heldFor[g.Key] = draws != glanceDraws[g.Key] ? 0f : heldFor[g.Key] + 0.5f;
                    glanceDraws[g.Key] = draws;
                    // The aim is checked once a glance has held 4 s. A guard passes at most once
                    // and is not checked again, while worstAim keeps the largest miss from every
                    // check made.
                    if (heldFor[g.Key] >= 4f && !facedIt.Contains(g.Key))
                    {
                        bool atPlayer;
                        int at;
                        // DeltaAngle wraps the difference into -180..180, so 350 against 10 counts
                        // as 20 degrees, not 340.
                        float off = Mathf.Abs(Mathf.DeltaAngle(g.Value.WatchHeadingForTest(out atPlayer, out at), g.Value.WatchTargetForTest));
                        worstAim = Mathf.Max(worstAim, off);
                        if (off <= 15f)
                        {
                            facedIt.Add(g.Key);
                        }
                    }
                }
            }
            string means = string.Join(", ", guards.Select(delegate (KeyValuePair<Citizen, GuardJob> g) { return g.Value.WatchTargetForTest.ToString("0", Inv); }));
            Check(string.Format("each faces where they mean to, within 15 degrees once a glance has held ({0} of {1}, worst {2:0}; means {3})", facedIt.Count, guards.Count, worstAim, means), facedIt.Count == guards.Count);
            int glanced = glancesSeen.Count;
            Check(string.Format("each glanced round within 30 s on watch ({0} of {1}; left watch meanwhile {2} time{3})",
                glanced, guards.Count, leftWatch, leftWatch == 1 ? "" : "s"), glanced == guards.Count);

            // The head turn: the guard nearest straight out, just after a
            // fresh glance.
            KeyValuePair<Citizen, GuardJob> gs = guards.OrderBy(delegate (KeyValuePair<Citizen, GuardJob> g)
            {
                bool a;
                int i;
                g.Value.WatchHeadingForTest(out a, out i);
                return Mathf.Abs(WatchLook.SideAngle(i));
            }).First();
            Citizen guard = gs.Key;
            GuardJob gjob = gs.Value;
            Animator animator = guard.GetComponentInChildren<Animator>();
            // A head bone is looked up only on a humanoid rig. Without it the head turn check
            // below cannot pass.
            Transform headBone = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            CharacterAnimEvent anim = guard.GetComponentInChildren<CharacterAnimEvent>();
            if (anim != null)
            {
                Log.Event(string.Format(Inv, "vc_guardwatch: the game's head look on {0}: weight {1:0.00}, body {2:0.00}, head {3:0.00}, clamp {4:0.00}, head bone {5}",
                    guard.CitizenName, anim.m_lookWeight, anim.m_bodyLookWeight, anim.m_headLookWeight, anim.m_lookClamp, headBone != null ? "found" : "missing"));
            }
            else
            {
                Log.Event("vc_guardwatch: " + guard.CitizenName + " has no CharacterAnimEvent: no head look");
            }
            int drawn = gjob.GlanceDrawsForTest;
            // Waits up to 30 s for a new glance, then 1.5 s more, so the test begins just after a
            // glance has started.
            for (float elapsed = 0f; elapsed < 30f && gjob.GlanceDrawsForTest == drawn; elapsed += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(1.5f);

            // Stand 3 m out from the guard, 60 degrees round from where they
            // mean to look, facing them: the head turns to the player while
            // the body holds its look.
            Vector3 here = player.transform.position;
            float mean = gjob.WatchTargetForTest;
            // The player goes to the other side of the mean: at or above 0 takes -60, so with a
            // mean of 20 the line is drawn at -40.
            float toward = mean >= 0f ? -60f : 60f;
            Vector3 across = Flat(gjob.WatchLineForTest(mean + toward));
            // The head's pose in the body is taken before the move, to measure the turn against.
            // Without a bone it is identity.
            Quaternion before = headBone != null ? HeadInBody(guard, headBone) : Quaternion.identity;
            Vector3 spot = guard.transform.position + across * 3f;
            go = false;
            yield return MoveTo(player, spot, Quaternion.LookRotation(-across), delegate (bool ok) { go = ok; });
            // Rebased after the move, so the glances logged count only those drawn while the
            // player stands there.
            drawn = gjob.GlanceDrawsForTest;
            bool headed = false;
            bool bodyHeld = true;
            float turn = 0f;
            float worstOff = 0f;
            mean = gjob.WatchTargetForTest;
            float held = 0f;
            // Watches for 6 s in half-second steps. If the move failed this is skipped entirely,
            // and headed stays false.
            for (float elapsed = 0f; elapsed < 6f && go; elapsed += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                // The head counts as on the player only when its look target is the player's eye
                // transform.
                bool atPlayer = gjob.HeadLookForTest != null && gjob.HeadLookForTest == player.m_eye;
                if (atPlayer && !headed)
                {
                    // mean is retaken at the first sample on the player, so the body is judged
                    // against where it meant to look when the head turned.
                    mean = gjob.WatchTargetForTest;
                }
                headed |= atPlayer;
                if (atPlayer)
                {
                    held += 0.5f;
                    bool a;
                    int i;
                    float off = Mathf.Abs(Mathf.DeltaAngle(gjob.WatchHeadingForTest(out a, out i), mean));
                    worstOff = Mathf.Max(worstOff, off);
                    // The body fails to hold if its heading strays past 15 degrees or its target
                    // changes while the head is on the player.
                    if (off > 15f || gjob.WatchTargetForTest != mean)
                    {
                        bodyHeld = false;
                    }
                    // Head yaw is read only after 1.5 s on the player. Sign(toward) flips it so a
                    // turn toward the player is positive on either side, and the largest value is
                    // kept.
                    if (headBone != null && held >= 1.5f)
                    {
                        turn = Mathf.Max(turn, Mathf.Sign(toward) * HeadYaw(HeadInBody(guard, headBone), before));
                    }
                }
            }
            float bodyOff = Vector3.Angle(Flat(guard.transform.forward), Flat(player.transform.position - guard.transform.position));
            // Passes only with the move taken, the look on the player, a head bone present and a
            // turn of at least 12 degrees toward them.
            Check(string.Format(Inv, "{0}'s head turns to a player 3 m off to their side, 60 degrees round (head on them {1}, {2}{3})",
                guard.CitizenName, headed ? "yes" : "no",
                headBone != null ? string.Format(Inv, "the head bone {0:0} degrees their way", turn) : "the head bone missing, so no proof the head turned",
                go ? "" : "; the move wasn't taken"),
                go && headed && headBone != null && turn >= 12f);
            // Also needs the body at least 40 degrees away from the player; a body holding its
            // watch has the player about 60 degrees round.
            Check(string.Format(Inv, "{0}'s body holds its watch meanwhile (at most {1:0} degrees off where they mean to look, {2} glances drawn, {3:0} degrees from the player)",
                guard.CitizenName, worstOff, gjob.GlanceDrawsForTest - drawn, bodyOff), go && headed && bodyHeld && bodyOff >= 40f);

            // The head goes back once the player has gone, and the body is on
            // the glance it had.
            Vector3 outward = Flat(guard.transform.position - tower.transform.position);
            // The glance count and target before the player leaves; the head must let go without
            // either changing.
            int drawsBefore = gjob.GlanceDrawsForTest;
            mean = gjob.WatchTargetForTest;
            // 18 m from the tower's origin on the far side from this guard.
            yield return MoveTo(player, tower.transform.position - outward * 18f, player.transform.rotation, delegate (bool ok) { go = ok; });
            bool headBack = false;
            bool back = false;
            // Ends at the first sample where the head has let go, or after 5 s.
            for (float elapsed = 0f; elapsed < 5f && !headBack && go; elapsed += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                bool atPlayer;
                int at;
                gjob.WatchHeadingForTest(out atPlayer, out at);
                headBack = !atPlayer && gjob.HeadLookForTest == null;
                if (headBack)
                {
                    // back is judged at the sample where the head lets go: no new glance drawn and
                    // the same target.
                    back = gjob.GlanceDrawsForTest == drawsBefore && gjob.WatchTargetForTest == mean;
                }
            }
            Check(string.Format(Inv, "{0}'s head comes back once the player has gone, the body on the glance it had ({1} glances drawn as the head let go){2}",
                guard.CitizenName, gjob.GlanceDrawsForTest - drawsBefore, go ? "" : "; the move wasn't taken"),
                go && headBack && back);

            // A player right behind the guard: no turn of the head or body.
            bool atGuard;
            int place;
            gjob.WatchHeadingForTest(out atGuard, out place);
            // side is the flat line at the guard's place angle. The player goes 1.5 m the opposite
            // way and faces along that line, toward the guard's back.
            Vector3 side = Flat(gjob.WatchLineForTest(WatchLook.SideAngle(place)));
            yield return MoveTo(player, guard.transform.position - side * 1.5f, Quaternion.LookRotation(side),
                delegate (bool ok) { go = ok; });
            bool turned = false;
            float nearest = 180f;
            float farthest = 0f;
            int looks = 0;
            int seen = 0;
            for (float elapsed = 0f; elapsed < 5f && go; elapsed += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                bool atPlayer;
                int at;
                gjob.WatchHeadingForTest(out atPlayer, out at);
                // The angle between the guard's flat facing and the direction to the player. Under
                // 90 degrees means the player is in the guard's front half.
                float offSafe = Vector3.Angle(Flat(guard.transform.forward), Flat(player.transform.position - guard.transform.position));
                nearest = Mathf.Min(nearest, offSafe);
                if (atPlayer || gjob.HeadLookForTest != null || offSafe < 90f)
                {
                    turned = true;
                }
                looks++;
                float d;
                // The distance comes back through d whatever SeesForTest returns, and the largest
                // value over all samples is kept.
                if (gjob.SeesForTest(player, out d))
                {
                    seen++;
                }
                farthest = Mathf.Max(farthest, d);
            }
            // The guard must have seen the player at least once and never put them past 6 m, so
            // the check is about not turning to a player within reach of sight.
            bool inSight = seen > 0 && farthest <= 6f;
            Check(string.Format(Inv, "{0} keeps watch with a player right behind them, no turn of the head or body ({1:0} degrees from facing them at the nearest; seen in {2} of {3} looks, {4:0.0} m at the farthest{5})",
                guard.CitizenName, nearest, seen, looks, farthest, go ? "" : "; the move wasn't taken"),
                go && inSight && !turned);
            // Returns the player to where the head turn setup began, ignoring whether the move was
            // taken, and then reports the totals.
            yield return MoveTo(player, here, player.transform.rotation, delegate (bool ok) { });
            Done();
        }
    }
}
