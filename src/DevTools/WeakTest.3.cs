/*
 * Runs an in-game test of how a settler reacts to monsters. It founds a colony beside the player,
 * builds a lumberjack hut and later a watchtower, and waits for each to hire a worker. Then it
 * stages one scenario after another, and each follows the same pattern: ToArena, Heal, Spawn,
 * Watch, Check, then Calm. Watch polls the settler's status string every quarter second and
 * records fighting or fleeing into a Seen object that the scenario's lambdas also read. Check
 * tallies static counters that the finally block reports after undoing every change. The counters
 * and the saved trait are static, so two overlapping runs would share them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// What a colony does when a monster is where it works.
    ///
    /// Usage in-game (DEV menu): vc_weaktest
    /// </summary>
    internal static class WeakTest
    {
        /// <summary>
        /// Reset at the start of Run, incremented only by Check, and reported in the finally block.
        /// </summary>
        private static int s_pass, s_fail;

        /// <summary>
        /// A by-ref accessor to MonsterAI's private target field, so it can be assigned through
        /// Invoke. Watch writes it on every tick to keep each spawned monster aimed at the settler,
        /// and the Greyling setup clears it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Reflection handle for BaseAI.SetAlerted(bool). It is always invoked through ?. so a
        /// failed lookup silently skips the alerting step.
        /// </summary>
        private static readonly MethodInfo s_setAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });

        /// <summary>
        /// The citizen whose trait is overwritten during the run. GiveTraitBack uses this and the
        /// saved value below to restore it in the finally block, even after an early yield break.
        /// </summary>
        private static Citizen s_traitOf;
        private static string s_traitWas;

        /// <summary>
        /// Yields Unity wait instructions, so it must be driven as a coroutine. Every yield break
        /// ends the remaining checks but still runs the finally block, which cleans up and reports
        /// the totals.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_weaktest: starting");

            // God mode keeps the spawned monsters from hurting the player. The finally block
            // leaves it switched on.
            if (!player.InGodMode()) { player.SetGodMode(true); }
            // Pins the time of day for the whole run; the finally block switches the override back
            // off.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            // Flattens both axes onto the horizontal plane and renormalizes them. A player looking
            // downward would otherwise shorten every offset below, such as the 8 m to the hall.
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();
            Quaternion rot = Quaternion.LookRotation(forward);

            // Ids of citizens that exist before the run. The finally block removes only citizens
            // whose id is not in this set, which covers everyone hired during the test.
            HashSet<string> before = new HashSet<string>(
                Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> made = new List<GameObject>();

            ConfigEntry<bool> fightBack = null;
            Plugin.Instance.Config.TryGetEntry(
                new ConfigDefinition("Colony", "SettlersFightBack"), out fightBack);
            // A missing SettlersFightBack entry counts as on. In that case the value is never
            // written back, and the last scenario fails.
            bool hadFightBack = fightBack == null || fightBack.Value;
            bool hadWalkIn = ColonyConfig.NewcomersWalkIn.Value;

            try
            {
                // Switched off for the run and restored from hadWalkIn in the finally block.
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin);

                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, rot, player.GetPlayerID());
                if (hall != null) { made.Add(hall.gameObject); }
                DevHelpers.KeepNothing(hall);
                TownHallModule town = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Waits up to 20 s, in 40 half-second steps, for the hall to be founded. Every
                // later step needs the colony id.
                for (float t = 0f; town != null && !town.Founded && t < 20f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                if (town == null || !town.Founded)
                {
                    Check("A Town Hall is founded", false);
                    yield break;
                }

                Vector3 inside = hall.transform.position;
                string colony = hall.ColonyId;

                // Places the hut 16 m behind the hall. OnGround supplies the height, because the
                // offset keeps the hall's y.
                ColonyBuilding wood = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName,
                    OnGround(inside - forward * 16f), rot, player.GetPlayerID());
                if (wood != null) { made.Add(wood.gameObject); }
                // Finish waits for a construction order, completes it at once, and then waits for
                // the building to report it is built.
                yield return Finish(wood);

                // An axe is what the worker goes out with.
                wood?.GetComponent<Container>()?.GetInventory()?.AddItem(Prefab("AxeStone"), 1);

                Citizen lumber = null;
                WorkerModule hut = wood != null ? wood.GetComponent<WorkerModule>() : null;
                // Polls every half second for up to 30 s until the hut reports a loaded worker. A
                // null hut skips the loop and leads straight to the failure below.
                for (float deadline = 0f; hut != null && lumber == null && deadline < 30f;
                    deadline += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (hut.FindWorker(out Citizen found, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                    {
                        lumber = found;
                    }
                }
                if (lumber == null)
                {
                    // The hut flag in the message separates a hut that was never placed from a hut
                    // that was placed but hired nobody.
                    Check(string.Format("A Lumberjack's Hut is put up and hires a worker (hut {0})", wood != null), false);
                    yield break;
                }
                yield return new WaitForSeconds(3f);

                // The citizen is recorded before the trait is changed, so the finally block can
                // restore the trait whatever happens afterwards.
                s_traitOf = lumber;
                s_traitWas = lumber.Record.Trait;
                lumber.Record.Trait = Traits.Name(Trait.Hardworking);

                // Everyone else in the colony is moved aside and paused.
                List<Citizen> others = Citizen.All.Where(x => x != null && x != lumber
                    && x.ColonyId == colony).ToList();
                // Each other colonist is put 30 m to the hall's left, spaced 2 m apart along
                // forward (index 3 lands 6 m ahead), and paused for 600 s. They are unpaused with
                // PauseForTest(0) once the solo scenarios are over.
                for (int home = 0; home < others.Count; home++)
                {
                    CitizenAI ai = others[home].GetComponent<CitizenAI>();
                    ai?.PlaceForTest(OnGround(inside - right * 30f + forward * (2f * home)));
                    ai?.PauseForTest(600f);
                }
                // Every solo scenario is staged 12 m to the right of where the player stood.
                Vector3 arena = OnGround(origin + right * 12f);

                // A Neck going for the settler: fought, not run from.
                Vector3 spot = ToArena(lumber, arena);
                Heal(lumber, 1f);
                // The Neck starts 4 m ahead of the settler, and Watch keeps it targeting them.
                Character neck = Spawn("Neck", OnGround(spot + forward * 4f), made);
                bool necked = neck != null;

                Seen seen = new Seen();
                int bites = 0;
                float nextBite = 0f;
                // Once the settler has been seen fighting, the Neck damages them for 1 point at
                // most once per second and at most five times. Watch ends early when the Neck is
                // dead or gone.
                yield return Watch(lumber, new List<Character> { neck }, 20f, seen, () => neck == null || neck.IsDead(), t =>
                {
                    if (seen.Fought && t >= nextBite && bites < 5 && neck != null && !neck.IsDead())
                    {
                        bites++;
                        nextBite = t + 1f;
                        Hit(lumber.Body, neck, 1f);
                    }
                });
                // Passing here needs the Neck dead, despawned, or more than 12 m away
                // horizontally.
                bool close = neck == null || neck.IsDead() || Utils.DistanceXZ(neck.transform.position, lumber.transform.position) > 12f;
                Seen after = new Seen();
                // An 8 s watch with no monsters, used only to see whether the settler flees after
                // the fight is over.
                yield return Watch(lumber, new List<Character>(), 8f, after, null);
                Check(string.Format("A Neck going for a settler is fought off, not run from, and they don't hide after (" +
                    "{0}: fought {1}, ran {2}, bitten {3}, the Neck dead or off {4}, ran after {5}, health {6:0.00})",
                    lumber.CitizenName, seen.Fought, seen.Fled, bites, close, after.Fled, lumber.Body.GetHealthPercentage()),
                    necked && seen.Fought && !seen.Fled && close && !after.Fled);

                yield return Calm(origin, lumber);

                // A Boar struck by the settler mid-fight must not lose health.
                spot = ToArena(lumber, arena);
                Heal(lumber, 1f);
                // Freeze disables the Boar's AI without making its body kinematic. Its health is
                // read as a baseline before anything happens.
                Character boar = Spawn("Boar", OnGround(spot + right * 10f), made);
                Freeze(boar);
                float boarAt = boar != null ? boar.GetHealth() : 0f;
                neck = Spawn("Neck", OnGround(spot + forward * 4f), made);
                seen = new Seen();
                bool boarHit = false;
                // On the first tick after fighting is seen, the Boar takes 2 damage attributed to
                // the settler. The boarHit flag makes that a single hit. To pass, the Boar's
                // health may drop by no more than 0.01.
                yield return Watch(lumber, new List<Character> { neck }, 20f, seen,
                    () => neck == null || neck.IsDead(), t =>
                    {
                        if (!seen.Fought || boarHit || boar == null) { return; }
                        boarHit = true;
                        Hit(boar, lumber.Body, 2f);
                    });
                // The Boar's health is read again one second after the watch ends.
                yield return new WaitForSeconds(1f);
                float boarNow = boar != null ? boar.GetHealth() : 0f;
                Check(string.Format("A blow of theirs on anything but what they fight does nothing (a Boar hit mid-fight {0}: {1:0.0} then {2:0.0})",
                    boarHit, boarAt, boarNow), boarHit && boar != null && boarNow >= boarAt - 0.01f);

                yield return Calm(origin, lumber);

                // One out of reach.
                spot = ToArena(lumber, arena);
                Heal(lumber, 1f);
                // The Neck is placed 3.5 m above the ground and held kinematic, and the callback
                // puts it back at upAt on every tick, so it cannot come down.
                Vector3 upAt = OnGround(spot + forward * 4f) + Vector3.up * 3.5f;
                neck = Spawn("Neck", upAt, made);
                Freeze(neck, true);
                seen = new Seen();
                yield return Watch(lumber, new List<Character> { neck }, 10f, seen, null,
                    t => { if (neck != null) { neck.transform.position = upAt; } });
                Check(string.Format("A Neck out of reach is neither fought nor run from ({0}: fought {1}, ran {2})",
                    lumber.CitizenName, seen.Fought, seen.Fled), neck != null && !seen.Fought && !seen.Fled);

                yield return Calm(origin, lumber);

                // At 40% health the settler gets out.
                spot = ToArena(lumber, arena);
                // At 40% health the watch stops as soon as fleeing is seen. The check passes only
                // if the settler fled and was never seen fighting.
                Heal(lumber, 0.4f);
                neck = Spawn("Neck", OnGround(spot + forward * 4f), made);
                seen = new Seen();
                yield return Watch(lumber, new List<Character> { neck }, 10f, seen, () => seen.Fled, null);
                Check(string.Format("At 40% health a settler runs from a Neck ({0}: ran {1}, fought {2})",
                    lumber.CitizenName, seen.Fled, seen.Fought), seen.Fled && !seen.Fought);

                yield return Calm(origin, lumber);

                // A Troll sends even a brave settler running; one that stays away is brought back on.
                spot = ToArena(lumber, arena);
                Heal(lumber, 1f);
                // The Brave trait applies only to this scenario and is set back to Hardworking
                // after the watch.
                lumber.Record.Trait = Traits.Name(Trait.Brave);
                // The Troll starts 14 m ahead and is alerted through reflection.
                Character troll = Spawn("Troll", OnGround(spot + forward * 14f), made);
                MonsterAI troller = troll != null ? troll.GetComponent<MonsterAI>() : null;
                if (troller != null) { s_setAlerted?.Invoke(troller, new object[] { true }); }
                bool runIn = troll != null;
                bool broughtOn = false;
                float trollNearest = float.PositiveInfinity;
                string statusLast = "";

                seen = new Seen();
                // Each tick records the Troll's nearest distance and the settler's last status.
                // Once 10 s have passed, if the Troll is more than 12 m away, it is moved once to
                // 11 m from the settler on its own side; forward is used when the two are within
                // 0.1 m horizontally. The Rigidbody position is set together with the transform.
                yield return Watch(lumber, new List<Character> { troll }, 20f, seen, () => seen.Fled,
                    t =>
                    {
                        if (troll == null || troll.IsDead()) { return; }
                        float d = Vector3.Distance(troll.transform.position, lumber.transform.position);
                        trollNearest = Mathf.Min(trollNearest, d);
                        statusLast = lumber.Status ?? "";
                        if (broughtOn || t < 10f || d <= 12f) { return; }
                        broughtOn = true;
                        Vector3 back = troll.transform.position - lumber.transform.position;
                        back.y = 0f;
                        Vector3 carry = OnGround(lumber.transform.position
                            + (back.sqrMagnitude > 0.01f ? back.normalized : forward) * 11f);
                        troll.transform.position = carry;
                        Rigidbody body = troll.GetComponent<Rigidbody>();
                        if (body != null) { body.position = carry; }
                    });
                // Survival is judged 4 s after the watch ends.
                yield return new WaitForSeconds(4f);
                bool day = lumber != null && lumber.Body != null && !lumber.Body.IsDead();
                lumber.Record.Trait = Traits.Name(Trait.Hardworking);
                Check(string.Format("A Troll sends a settler running, a brave one too, in time ({0}: ran {1} " +
                    "at {2:0.0} m, fought {3}, alive {4}; the Troll came {5}, nearest {6:0.0} m, brought on {7}, " +
                    "their status '{8}')",
                    lumber != null ? lumber.CitizenName : "gone", seen.Fled, seen.FledAt, seen.Fought, day, runIn,
                    trollNearest, broughtOn, statusLast), seen.Fled && !seen.Fought && day);
                // The remaining scenarios need the same settler, so a dead settler ends the run.
                if (!day)
                {
                    Check("Checks 4, 6, 5 and 8 not run: the lumberjack died in check 3", false);
                    yield break;
                }

                yield return Calm(origin, lumber);

                // Two at once each side of them: they're broken off at half health and run.
                spot = ToArena(lumber, arena);
                // Starting at 0.56 health, every half second while they fight and have not fled,
                // the nearest live Neck deals 3% of max health. Two nips bring them to 0.50 and a
                // third to 0.47. Fighting still being reported at 0.47 sets FoughtBelowHalf. With
                // no done predicate, the watch runs its full 30 s.
                Heal(lumber, 0.56f);
                List<Character> pair = new List<Character>
                {
                    Spawn("Neck", OnGround(spot + forward * 4f), made),
                    Spawn("Neck", OnGround(spot - forward * 4f), made),
                };
                seen = new Seen();
                float nextNip = 0f;
                yield return Watch(lumber, pair, 30f, seen, null, t =>
                {
                    if (!seen.Fought || seen.Fled || t < nextNip) { return; }
                    Character n = pair.Where(m => m != null && !m.IsDead()).OrderBy(m =>
                        Vector3.Distance(m.transform.position, lumber.transform.position)).FirstOrDefault();
                    if (n == null) { return; }
                    nextNip = t + 0.5f;
                    Hit(lumber.Body, n, lumber.Body.GetMaxHealth() * 0.03f);
                });
                bool alive = lumber != null && lumber.Body != null && !lumber.Body.IsDead();
                Check(string.Format("Two Necks at once: they fight, break off at half health, run and live ({0}: " +
                    "fought {1}, ran {2}, fought below half {3}, alive {4})",
                    lumber != null ? lumber.CitizenName : null, seen.Fought, seen.Fled, seen.FoughtBelowHalf, alive),
                    seen.Fought && seen.Fled && !seen.FoughtBelowHalf && alive);
                if (!alive) { yield break; }

                // A hurt settler left alone heals.
                yield return Calm(origin, lumber);
                // Health is set to half and reread after 30 s. The check passes only if it rose by
                // more than one percentage point.
                Heal(lumber, 0.5f);
                float hurt = lumber.Body.GetHealthPercentage();
                yield return new WaitForSeconds(30f);
                float healed = lumber.Body.GetHealthPercentage();
                Check(string.Format("A hurt settler heals once left alone ({0}: {1:0.00} then {2:0.00} after 30 s)",
                    lumber.CitizenName, hurt, healed), healed > hurt + 0.01f);

                foreach (Citizen c in others.Where(x => x != null))
                {
                    c.GetComponent<CitizenAI>()?.PauseForTest(0f);
                }

                // A guard drives off a Greyling in the colony.
                ColonyBuilding tower = DevHelpers.Place(BuildingTypes.Watchtower.PrefabName,
                    OnGround(inside - right * 18f), rot, player.GetPlayerID());
                if (tower != null) { made.Add(tower.gameObject); }
                yield return Finish(tower);
                tower?.GetComponent<Container>()?.GetInventory()?.AddItem(Prefab("Club"), 1);
                Citizen guard = null;
                WorkerModule watch = tower != null ? tower.GetComponent<WorkerModule>() : null;
                for (float deadline = 0f; watch != null && guard == null && deadline < 30f;
                    deadline += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (watch.FindWorker(out Citizen found, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                    {
                        guard = found;
                    }
                }
                yield return new WaitForSeconds(5f);

                // The Greyling stands 22 m to the hall's right. After alerting it, its target is
                // cleared and its AI disabled, so it stays still and chases no one.
                Vector3 far = OnGround(inside + right * 22f);
                Character grey = Spawn("Greyling", far, made);
                MonsterAI grub = grey != null ? grey.GetComponent<MonsterAI>() : null;
                if (grub != null)
                {
                    s_setAlerted?.Invoke(grub, new object[] { true });
                    s_target.Invoke(grub) = null;
                    grub.enabled = false;
                }
                bool driven = false;
                float greyAt = tower != null ? Utils.DistanceXZ(far, tower.transform.position) : 0f;
                // Polls up to 160 times, a quarter second apart, for a driving-off status. Without
                // a guard the status stays empty and the check fails.
                for (float t = 0f; t < 40f && !driven; t += 0.25f)
                {
                    string status = guard != null ? guard.Status ?? "" : "";
                    driven = status.StartsWith("$vc_status_driving_off");
                    yield return new WaitForSeconds(0.25f);
                }
                Check(string.Format("A guard drives off a Greyling about in the colony beyond the tower's watch ({0}, the Greyling {1:0} m from the tower: gone for {2}; status '{3}')",
                    guard != null ? guard.CitizenName : null, greyAt, driven,
                    guard != null ? Localization.instance.Localize(guard.Status) : ""),
                    guard != null && driven);
                yield return Calm(origin, lumber);

                // With the setting off, the settler runs from the same Neck.
                if (fightBack == null)
                {
                    Check("The setting SettlersFightBack exists", false);
                    yield break;
                }
                // The setting is switched back on right after the watch; the finally block then
                // restores the value from before the run.
                fightBack.Value = false;
                spot = ToArena(lumber, arena);
                Heal(lumber, 1f);
                neck = Spawn("Neck", OnGround(spot + forward * 4f), made);
                seen = new Seen();
                yield return Watch(lumber, new List<Character> { neck }, 10f, seen, () => seen.Fled, null);
                fightBack.Value = true;
                Check(string.Format("With the setting off a settler runs from a Neck, as before ({0}: ran {1}, fought {2})",
                    lumber.CitizenName, seen.Fled, seen.Fought), seen.Fled && !seen.Fought);
            }
            finally
            {
                // The list of new citizens is copied with ToList before Remove destroys them, so
                // the enumeration runs over a fixed set.
                GiveTraitBack();
                DevHelpers.ClearMonsters(origin);
                foreach (Citizen c in Citizen.All.Where(x => x != null && !before.Contains(x.Id)).ToList())
                {
                    Remove(c.gameObject);
                }
                foreach (GameObject go in made.Where(g => g != null))
                {
                    Remove(go);
                }
                EnvMan.instance.m_debugTimeOfDay = false;
                ColonyConfig.NewcomersWalkIn.Value = hadWalkIn;
                if (fightBack != null) { fightBack.Value = hadFightBack; }
                // Reads the current local player fresh rather than reusing the one passed in.
                Player current = Player.m_localPlayer;
                if (current != null && !current.InGodMode()) { current.SetGodMode(true); }

                Log.Event(string.Format("vc_weaktest: done — {0} passed, {1} failed", s_pass, s_fail));
                if (current != null)
                {
                    current.Message(MessageHud.MessageType.Center,
                        string.Format("vc_weaktest: {0} passed, {1} failed", s_pass, s_fail));
                }
            }
        }

        /// <summary>
        /// Each tick counts as 0.25 s of watched time. On every tick it retargets the live
        /// monsters, reads the status, calls each with that time, and then tests done, so the
        /// callback always runs before an early exit. The loop ends at once if who is null.
        /// </summary>
        private static IEnumerator Watch(Citizen who, List<Character> monsters, float seconds,
            Seen seen, Func<bool> done, Action<float> each = null)
        {
            for (float t = 0f; t < seconds && who != null; t += 0.25f)
            {
                foreach (Character c in monsters)
                {
                    if (c == null || c.IsDead()) { continue; }
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai != null) { s_target.Invoke(ai) = who.Body; }
                }
                string status = who.Status ?? "";
                if (status.StartsWith("$vc_status_fighting_off"))
                {
                    seen.Fought = true;
                    // This is set when the settler is still fighting below half health. The
                    // two-Neck check fails if it is ever set.
                    if (who.Body.GetHealthPercentage() < 0.5f) { seen.FoughtBelowHalf = true; }
                }
                // Only the first flee is recorded, together with the distance to the nearest live
                // monster at that moment.
                if (status == "$vc_status_fleeing" || status == "$vc_status_sheltering")
                {
                    if (!seen.Fled)
                    {
                        seen.Fled = true;
                        // DefaultIfEmpty keeps Min from throwing when no monster is alive, leaving
                        // -1. A Troll 9.3 m away yields 9.3.
                        seen.FledAt = monsters
                            .Where(m => m != null && !m.IsDead())
                            .Select(m => Vector3.Distance(m.transform.position, who.transform.position))
                            .DefaultIfEmpty(-1f).Min();
                    }
                }
                each?.Invoke(t);
                if (done != null && done()) { yield break; }
                yield return new WaitForSeconds(0.25f);
            }
        }

        private static void GiveTraitBack()
        {
            // Restores the trait only when both the citizen and the value were saved. Both are
            // then cleared, so a second call does nothing.
            if (s_traitOf != null && s_traitWas != null) { s_traitOf.Record.Trait = s_traitWas; }
            s_traitOf = null;
            s_traitWas = null;
        }

        /// <summary>
        /// Between checks: the area ends quiet and the settler ends healed.
        /// </summary>
        private static IEnumerator Calm(Vector3 origin, Citizen who)
        {
            // Clears the monsters, waits 17 s, and then heals the settler to full.
            DevHelpers.ClearMonsters(origin);
            yield return new WaitForSeconds(17f);
            if (who != null) { Heal(who, 1f); }
        }

        /// <summary>
        /// Sets an absolute value rather than adding to current health: a fraction of 0.4 on 200
        /// max health gives 80. A missing citizen or body is ignored.
        /// </summary>
        private static void Heal(Citizen who, float fraction)
        {
            if (who == null || who.Body == null) { return; }
            who.Body.SetHealth(who.Body.GetMaxHealth() * fraction);
        }

        /// <summary>
        /// A class, so Watch and the scenario lambdas share and update one instance. Each scenario
        /// creates a fresh one. FledAt stays -1 until the first flee.
        /// </summary>
        private sealed class Seen
        {
            public bool Fought, Fled, FoughtBelowHalf;
            public float FledAt = -1f;
        }

        /// <summary>
        /// Disables the AI. With hold set, the body is also made kinematic, so physics does not
        /// move it from where it was placed.
        /// </summary>
        private static void Freeze(Character c, bool hold = false)
        {
            if (c == null) { return; }
            BaseAI ai = c.GetBaseAI();
            if (ai != null) { ai.enabled = false; }
            Rigidbody body = hold ? c.GetComponent<Rigidbody>() : null;
            if (body != null) { body.isKinematic = true; }
        }

        /// <summary>
        /// Builds a blunt hit of the given amount on who, pointed from the attacker toward the
        /// target and credited to the attacker's network id.
        /// </summary>
        private static void Hit(Character who, Character by, float damage)
        {
            if (who == null || by == null) { return; }
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - by.transform.position).normalized;
            hit.m_attacker = by.GetZDOID();
            who.Damage(hit);
        }

        /// <summary>
        /// Moves the settler to the arena and returns the same point, which the caller uses as the
        /// spawn reference.
        /// </summary>
        private static Vector3 ToArena(Citizen who, Vector3 arena)
        {
            who.GetComponent<CitizenAI>()?.PlaceForTest(arena);
            return arena;
        }

        /// <summary>
        /// Keeps x and z and replaces y with the terrain height at that point.
        /// </summary>
        private static Vector3 OnGround(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

        /// <summary>
        /// Every spawned object is added to made so the finally block removes it. A failed spawn
        /// returns null, and the callers treat null as absent.
        /// </summary>
        private static Character Spawn(string prefabName, Vector3 at, List<GameObject> made)
        {
            GameObject go = DevHelpers.Spawn(prefabName, at);
            if (go == null) { return null; }
            made.Add(go);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Waits up to 15 s for a construction order, finishes it at once, and then waits up to 40
        /// s for the building to be built. A timeout is not reported here; it shows up in the later
        /// checks.
        /// </summary>
        private static IEnumerator Finish(ColonyBuilding building)
        {
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            for (float t = 0f; site != null && site.Order == null && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (site != null && site.Order != null) { site.FinishNow(); }
            for (float t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Ownership is claimed before destroying when another peer holds it, so the local peer
        /// owns what it destroys.
        /// </summary>
        private static void Remove(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner()) { view.ClaimOwnership(); }
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Each result is counted and logged as PASS or FAIL, and a failed check does not stop the
        /// run.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) { s_pass++; } else { s_fail++; }
            Log.Event("vc_weaktest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }
}
