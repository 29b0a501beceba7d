/*
 * Three coroutines place a fire pit next to a spot where settlers are expected to wait: a guard's
 * post, just outside a construction site's corner, or beside a freshly tamed boar. Each then
 * samples settler positions every quarter second and writes PASS or FAIL lines through Log.Event,
 * ending with pass and fail totals. A sample counts as standing still when the settler moved less
 * than StoodStill since the previous sample. It is flagged when that still position lies closer to
 * the fire than the pit's reach plus 1.5 m. The Expect helpers share the pass and fail counters by
 * ref, and Post and Tame restore what they changed in finally blocks, which also run on an early
 * yield break.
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
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// A guard on watch, a builder at a site and a settler petting a tame animal never stand still
    /// within a fire's reach.
    /// </summary>
    internal static class StandFireTest
    {
        /// <summary>
        /// Look is the sampling interval in seconds, FireOutside the metres the pit is set past the
        /// post or corner, Near the radius within which a still settler is counted, StoodStill the
        /// largest move in metres between two samples that still counts as standing, and
        /// GiveUpSeconds the cap on waiting for a build.
        /// </summary>
        private const float Look = 0.25f, FireOutside = 1f, Near = 20f, StoodStill = 0.02f, GiveUpSeconds = 1200f;

        /// <summary>
        /// Records one check: bumps the matching counter and logs PASS or FAIL with the
        /// description; ExpectTame and ExpectPost differ only in the tag added to the log line.
        /// </summary>
        private static void Expect(string what, bool ok, ref int pass, ref int fail)
        {
            if (ok) pass++; else fail++;
            Log.Event("vc_standfire: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        private static void ExpectTame(string what, bool ok, ref int pass, ref int fail)
        {
            if (ok) pass++; else fail++;
            Log.Event("vc_standfire: " + (ok ? "PASS" : "FAIL") + " (tame) " + what);
        }

        private static void ExpectPost(string what, bool ok, ref int pass, ref int fail)
        {
            if (ok) pass++; else fail++;
            Log.Event("vc_standfire: " + (ok ? "PASS" : "FAIL") + " (post) " + what);
        }

        /// <summary>
        /// Looks the job up from the guard's CitizenAI on every call, so it reflects the current
        /// job; null when there is no guard, no CitizenAI, or the job is not a GuardJob.
        /// </summary>
        private static GuardJob Guard(ref GuardState g)
        {
            if (g.guard == null) return null;
            return g.guard.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
        }

        /// <summary>
        /// True only when the guard has a GuardJob and stands within 2.5 m, measured on the ground
        /// plane, of that job's PostSpot.
        /// </summary>
        private static bool OnPost(ref GuardState g)
        {
            return Guard(ref g) != null
                && Utils.DistanceXZ(g.guard.transform.position, Guard(ref g).PostSpot) <= 2.5f;
        }

        /// <summary>
        /// A watchtower's guard holds a post in front of it; a fire pit is built beside the post, and the post
        /// should step out of the fire's reach.
        /// </summary>
        public static IEnumerator Post(ColonyBuilding tower)
        {
            Log.Event("vc_standfire: starting (post)");
            int pass = 0, fail = 0;
            var watch = tower.GetComponent<WatchtowerModule>();
            var workers = tower.GetComponent<WorkerModule>();
            GameObject fire = null;

            try
            {
                // Wait for the tower to recruit its guard.
                List<Citizen> diag = new List<Citizen>();
                // Polls once a second for up to 40 s; if the tower has no WorkerModule or nobody
                // is recruited, diag stays empty and the guard below is null.
                for (float w = 0f; workers != null && diag.Count == 0 && w < 40f; w += 1f)
                {
                    workers.Workers(out diag, out _);
                    if (diag.Count == 0) yield return new WaitForSeconds(1f);
                }
                GuardState g;
                g.guard = diag.FirstOrDefault();

                Vector3 tp = tower.transform.position;
                Vector3 forward = tower.transform.forward;
                // Flattening before normalising keeps the post 9 m away horizontally even if the
                // tower is tilted.
                forward.y = 0f;
                forward.Normalize();
                Vector3 post = tp + forward * 9f;
                post.y = ZoneSystem.instance.GetGroundHeight(post);
                watch.RequestSetOrders(GuardOrders.HoldPost);
                watch.RequestSetPost(post);
                float w2 = 0f;
                // Gives the tower up to 5 s to take the orders and post, then up to 70 s for the
                // guard to walk there; both waits fall through on timeout and leave the checks to
                // fail.
                while ((watch.PostAt == null || watch.Orders != GuardOrders.HoldPost) && w2 < 5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    w2 += 0.5f;
                }
                w2 = 0f;
                while (!OnPost(ref g) && w2 < 70f)
                {
                    yield return new WaitForSeconds(1f);
                    w2 += 1f;
                }

                // gp is the spot the guard's job actually uses, which can differ from the
                // requested post; the log reports that gap.
                Vector3 gp = Guard(ref g) != null ? Guard(ref g).PostSpot : Vector3.zero;
                ExpectPost($"The tower's guard holds a post in front of it ({(g.guard != null ? g.guard.CitizenName : "no guard")}, there {OnPost(ref g)}, " +
                       $"post {(Utils.DistanceXZ(gp, post)):0.0} m from where it was set)",
                       g.guard != null && OnPost(ref g), ref pass, ref fail);

                Vector3 site = Vector3.zero;
                float reach = 0f, keepOut = 0f;
                // The fire is only placed once a guard job exists, so later code can read g.guard
                // without a null check.
                if (g.guard != null && Guard(ref g) != null)
                {
                    // A fire pit 1 m to the side of the post.
                    site = gp + tower.transform.right * FireOutside;
                    fire = DevHelpers.Spawn("fire_pit", site);
                    reach = fire != null && fire.GetComponent<Piece>() != null ? ColonyPlaces.Reach(fire.GetComponent<Piece>()) : 0f;
                    // Distances are measured from where the pit really ended up, not from where it
                    // was asked for.
                    if (fire != null) site = fire.transform.position;
                    // The margin is the pit's reach plus 1.5 m; for example, a reach of 3 m gives
                    // a keep-out of 4.5 m.
                    keepOut = reach + 1.5f;
                    ColonyPlaces.Forget();
                    ExpectPost($"A fire pit stands 1 m from the post, reaching {reach:0.0} m",
                               fire != null && reach > 0f, ref pass, ref fail);
                }

                // Leaving here still runs the finally block, which clears the fire and returns the
                // tower to patrol.
                if (fire == null || reach <= 0f) { yield break; }

                // Give the guard time to move the post away from the fire.
                yield return new WaitForSeconds(35f);
                // Compares the guard's PostSpot after the wait with the fire position; it passes
                // only if the post now lies at least keepOut away.
                Vector3 moved = Guard(ref g) != null ? Guard(ref g).PostSpot : Vector3.zero;
                ExpectPost($"The post steps out of the fire's reach and margin ({Utils.DistanceXZ(moved, site):0.0} m from the fire, {keepOut:0.0} m needed; " +
                           $"{Utils.DistanceXZ(moved, gp):0.0} m from where it was)",
                           Utils.DistanceXZ(moved, site) >= keepOut, ref pass, ref fail);

                Vector3 last = g.guard.transform.position;
                int seen = 0, near = 0;
                float nearest = float.MaxValue;
                // Watches for 60 s, which is 240 samples at 0.25 s; samples taken while the guard
                // is moving, or more than Near from the fire, are skipped.
                for (float t = 0f; t < 60f && g.guard != null; t += Look)
                {
                    yield return new WaitForSeconds(Look);
                    if (g.guard == null) break;
                    Vector3 here = g.guard.transform.position;
                    // A still guard moves under 0.02 m between two samples taken 0.25 s apart.
                    bool settled = Utils.DistanceXZ(last, here) < StoodStill;
                    last = here;
                    if (!settled || Utils.DistanceXZ(here, site) > Near) continue;
                    seen++;
                    float d = Utils.DistanceXZ(here, site);
                    nearest = Mathf.Min(nearest, d);
                    if (d < keepOut)
                    {
                        near++;
                        Log.Event($"vc_standfire: {g.guard.CitizenName} stands still {d:0.0} m from the fire, nearer than {keepOut:0.0} m, at {here}");
                    }
                }
                // Requiring seen above zero makes sure the second check judged at least one still
                // sample instead of passing on an empty watch.
                ExpectPost($"The guard stood still near the fire on watch ({seen} looks, the nearest {(seen > 0 ? nearest.ToString("0.0") : "none")} m)",
                           seen > 0, ref pass, ref fail);
                ExpectPost($"On watch they never stand still within the fire's reach and margin ({near} of {seen} looks inside {keepOut:0.0} m)",
                           seen > 0 && near == 0, ref pass, ref fail);
            }
            finally
            {
                if (fire != null) ZNetScene.instance.Destroy(fire);
                // Puts the tower back on patrol so the HoldPost order set above does not outlive
                // the test.
                if (watch != null) watch.RequestSetOrders(GuardOrders.Patrol);
                ColonyPlaces.Forget();
                Log.Event($"vc_standfire: done — {pass} passed, {fail} failed");
            }
        }

        /// <summary>
        /// A fire pit just outside a construction site's corner: the builders get the site built without ever
        /// standing still within the fire's reach.
        /// </summary>
        public static IEnumerator Run(ConstructionModule site)
        {
            Log.Event("vc_standfire: starting");
            int pass = 0, fail = 0;
            Footprint f = site.SiteFootprint;
            // Without a footprint or build order there is no corner to place the fire at, so the
            // test records one failure and stops.
            if (f == null || site.Order == null)
            {
                Expect("The site has a plan and a build order", false, ref pass, ref fail);
                Log.Event($"vc_standfire: done — {pass} passed, {fail} failed");
                yield break;
            }

            // The fire goes 1 m beyond corner 2 along the line from the centre through that
            // corner; for example, centre (0,0) and corner (3,4) give len 5 and a fire at (3.6,
            // 4.8).
            Vec3 c = f.Corners()[2];
            var centre = f.Centre;
            float dx = c.X - centre.X, dz = c.Z - centre.Z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            // The height is left at 0; only the spawned object's position read back below is used,
            // and every distance is measured on the ground plane.
            Vector3 firePos = new Vector3(c.X + dx / len * FireOutside, 0, c.Z + dz / len * FireOutside);
            GameObject fire = DevHelpers.Spawn("fire_pit", firePos);
            float reach = fire != null && fire.GetComponent<Piece>() != null ? ColonyPlaces.Reach(fire.GetComponent<Piece>()) : 0f;
            Expect($"A fire pit stands 1 m outside the site's corner, reaching {reach:0.0} m",
                   fire != null && reach > 0f, ref pass, ref fail);
            if (fire != null) firePos = fire.transform.position;

            float keepOut = reach + 1.5f;
            // Last positions are keyed by citizen Id, so a builder's first sample has nothing to
            // compare with and never counts as standing still.
            Dictionary<string, Vector3> last = new Dictionary<string, Vector3>();
            int seen = 0, near = 0;
            float nearest = float.MaxValue, elapsed = 0f;
            // Runs until the order is done, the site becomes invalid or loses its order, or 1200 s
            // pass, which is 4800 samples.
            while (elapsed < GiveUpSeconds && site != null && site.IsValid && site.Order != null && site.Order.State != BuildState.Done)
            {
                yield return new WaitForSeconds(Look);

                // Every citizen whose job is "builder" is sampled, whichever site they serve.
                foreach (var cit in Citizen.All.Where(b =>
                    b != null && b.Record.Job == "builder"))
                {
                    Vector3 here = cit.transform.position;
                    bool settled = last.TryGetValue(cit.Id, out Vector3 before) && Utils.DistanceXZ(before, here) < StoodStill;
                    last[cit.Id] = here;
                    if (!settled || Utils.DistanceXZ(here, firePos) > Near) continue;
                    seen++;
                    float d = Utils.DistanceXZ(here, firePos);
                    nearest = Mathf.Min(nearest, d);
                    if (d < keepOut)
                    {
                        near++;
                        Log.Event($"vc_standfire: {cit.CitizenName} stands still {d:0.0} m from the fire, nearer than {keepOut:0.0} m, at {here}");
                    }
                }

                elapsed += Look;
            }

            // A site whose order is gone but which is still valid counts as built.
            bool built = site != null && site.IsValid && (site.Order == null || site.Order.State == BuildState.Done);
            Expect($"The site was built (built {built})", built, ref pass, ref fail);
            Expect($"A builder stood still near the fire to look at ({seen} looks, the nearest {(seen > 0 ? nearest.ToString("0.0") : "none")} m)",
                   seen > 0, ref pass, ref fail);
            Expect($"A builder never stands still within the fire's reach and margin at the site's corner " +
                   $"({near} of {seen} looks inside {keepOut:0.0} m)", near == 0, ref pass, ref fail);

            if (fire != null) ZNetScene.instance.Destroy(fire);
            Log.Event($"vc_standfire: done — {pass} passed, {fail} failed");
        }

        /// <summary>
        /// A tame Boar with a fire pit beside it: a settler sent off in their free time to pet it never stands
        /// still within the fire's reach.
        /// </summary>
        public static IEnumerator Tame(Player player)
        {
            Log.Event("vc_standfire: starting (tame)");
            int pass = 0, fail = 0;
            // The two config flags are saved here and written back in the finally block, whatever
            // way the test ends.
            bool saveFreeTime = ColonyConfig.FreeTime.Value, savePastimes = ColonyConfig.Pastimes.Value;
            ColonyConfig.FreeTime.Value = true;
            ColonyConfig.Pastimes.Value = true;

            // What we spawn, so the finally block clears it whatever stops us first.
            List<GameObject> planted = new List<GameObject>();

            try
            {
                Vector3 me = player.transform.position;
                ColonyBuilding tow = ColonyBuilding.All
                    .Where(b => b != null && b.IsValid && b.TypeId == BuildingTypes.TownHall.Id)
                    .OrderBy(b => Utils.DistanceXZ(b.transform.position, me)).FirstOrDefault();
                // The boar goes 14 m from the nearest town hall on the side the player stands;
                // with no town hall it goes 6 m ahead of the player.
                Vector3 dir = tow != null ? me - tow.transform.position : player.transform.forward;
                dir.y = 0f;
                // If the player stands almost on the hall's centre the direction is near zero, so
                // world forward is used to avoid normalising a zero vector.
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                dir.Normalize();
                // Cross with up gives a horizontal direction at right angles to dir, so the pit
                // sits beside the boar rather than between it and the camp.
                Vector3 cross = Vector3.Cross(Vector3.up, dir);
                Vector3 boarAt = tow != null ? tow.transform.position + dir * 14f : me + dir * 6f;
                boarAt.y = ZoneSystem.instance.GetGroundHeight(boarAt);

                GameObject boarGo = DevHelpers.Spawn("Boar", boarAt);
                if (boarGo != null) planted.Add(boarGo);
                Character boar = boarGo != null ? boarGo.GetComponent<Character>() : null;
                Tameable tame = boarGo != null ? boarGo.GetComponent<Tameable>() : null;
                MonsterAI brain = boarGo != null ? boarGo.GetComponent<MonsterAI>() : null;
                // Tame it at once, reaching Tameable.Tame through reflection.
                if (tame != null) AccessTools.Method(typeof(Tameable), "Tame")?.Invoke(tame, null);
                // Limits random movement to 0.5 m and sets a patrol point so the boar stays close
                // to the fire placed next to it.
                if (brain != null) { brain.m_randomMoveRange = 0.5f; brain.SetPatrolPoint(); }
                yield return new WaitForSeconds(1f);

                // The pit goes 1.6 m to the side of where the boar was spawned.
                Vector3 firePos = boarAt + cross * 1.6f;
                GameObject fire = DevHelpers.Spawn("fire_pit", firePos);
                if (fire != null) planted.Add(fire);
                float reach = fire != null && fire.GetComponent<Piece>() != null ? ColonyPlaces.Reach(fire.GetComponent<Piece>()) : 0f;
                if (fire != null) firePos = fire.transform.position;
                float keepOut = reach + 1.5f;
                ColonyPlaces.Forget();
                bool tamed = boar != null && boar.IsTamed();
                ExpectTame($"A tame Boar stands 14 m from the camp with a fire pit 1.6 m beside it, reaching {reach:0.0} m " +
                           $"(tame {tamed})", tamed && reach > 0f, ref pass, ref fail);
                // Without a tame boar or a pit with reach there is nothing to pet near a fire, so
                // the test stops and the finally block cleans up.
                if (!tamed || reach <= 0f) yield break;

                // Chooses the closest living, owned citizen who belongs to a colony, has no job,
                // and has a free-time routine.
                Citizen petter = Citizen.All
                    .Where(c => c != null && c.IsOwner && c.Body != null && !c.Body.IsDead()
                        && !string.IsNullOrEmpty(c.Record.ColonyId) && string.IsNullOrEmpty(c.Record.Job)
                        && c.GetComponent<CitizenAI>()?.FreeTimeState != null)
                    .OrderBy(c => Utils.DistanceXZ(c.transform.position, boarAt)).FirstOrDefault();
                FreeTimeRoutine petterChoice = petter != null ? petter.GetComponent<CitizenAI>().FreeTimeState : null;
                float pushed = 0f;
                while (petterChoice != null && petterChoice.CurrentPastime != Pastime.PetTame && pushed < 120f)
                {
                    // Forces the pastime at 0 s, 5 s, 10 s and so on, giving the routine time to
                    // act between pushes for up to 120 s.
                    if ((int)pushed % 5 == 0) petterChoice.ForceForTest(Pastime.PetTame);
                    yield return new WaitForSeconds(1f);
                    pushed += 1f;
                }
                bool going = petterChoice != null && petterChoice.CurrentPastime == Pastime.PetTame;
                ExpectTame($"A settler sets off to pet it ({(petter != null ? petter.CitizenName : "nobody")}, petting {going})", going, ref pass, ref fail);
                if (!going) yield break;

                Vector3 last = petter.transform.position;
                int seen = 0, near = 0;
                float nearest = float.MaxValue, elapsed = 0f;
                // Stops after 60 s, or as soon as the boar or settler is gone or the settler drops
                // the petting pastime.
                while (elapsed < 60f && boar != null && petter != null && petterChoice.CurrentPastime == Pastime.PetTame)
                {
                    yield return new WaitForSeconds(Look);
                    if (petter == null || boar == null) break;
                    elapsed += Look;
                    Vector3 here = petter.transform.position;
                    bool settled = Utils.DistanceXZ(last, here) < StoodStill;
                    last = here;
                    // Only still samples within 3 m of the boar count, since that is where the
                    // settler stops to pet it; the distance that is judged is to the fire.
                    if (!settled || Utils.DistanceXZ(here, boar.transform.position) > 3f) continue;
                    seen++;
                    float d = Utils.DistanceXZ(here, firePos);
                    nearest = Mathf.Min(nearest, d);
                    if (d < keepOut)
                    {
                        near++;
                        Log.Event($"vc_standfire: {petter.CitizenName} pets the Boar {d:0.0} m from the fire, nearer than {keepOut:0.0} m, at {here}");
                    }
                }
                ExpectTame($"They stood still by the Boar to pet it ({seen} looks, the nearest to the fire {(seen > 0 ? nearest.ToString("0.0") : "none")} m)",
                           seen > 0, ref pass, ref fail);
                ExpectTame($"Petting, they never stand within the fire's reach and margin ({near} of {seen} looks inside {keepOut:0.0} m)",
                           seen > 0 && near == 0, ref pass, ref fail);
            }
            finally
            {
                ColonyConfig.FreeTime.Value = saveFreeTime;
                ColonyConfig.Pastimes.Value = savePastimes;
                // Destroys everything spawned, including the boar and the fire, skipping objects
                // already gone.
                foreach (var g in planted.Where(g => g != null)) ZNetScene.instance.Destroy(g);
                ColonyPlaces.Forget();
                Log.Event($"vc_standfire: done — {pass} passed, {fail} failed");
            }
        }

        /// <summary>
        /// Holds the guard so the helpers above can read it through a ref parameter.
        /// </summary>
        private struct GuardState
        {
            public Citizen guard;
        }
    }
}
