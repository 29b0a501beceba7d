/*
 * Runs an in-game scenario as one Unity coroutine. Run founds a Town Hall and hires a lumberjack
 * through a stocked hut, then stages fights against spawned monsters one after another; Check adds
 * each outcome to static pass/fail counters. Watch is the shared sampler: every quarter second it
 * re-aims the monsters at the citizen and folds the citizen's status strings into a Seen record,
 * while optional callbacks deal blows or move things. Between checks Calm clears monsters and
 * heals, and ToArena returns the subject to a fixed spot, so each check starts from the state the
 * one before left. A Harmony postfix in PoleHits counts the settler's blows on one building piece,
 * and a finally block always puts back the trait, settings, time of day and spawned objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using HarmonyLib;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Walks the fighting-back checks: a settler fights off a Neck and doesn't hide after; a blow of
    /// theirs on anything but what they fight does nothing; a builder's blows land; a blow under way
    /// when the fight ends lands on neither a Boar nor a piece in its arc; a Neck out of reach is
    /// left alone; a hurt settler runs; a Troll sends even a brave one running; two Necks at once are
    /// fought, then run from; a hurt settler heals; a guard drives off a Greyling; and with the
    /// setting off a settler runs again, as before.
    ///
    /// Nothing is destroyed: monsters and spawns are removed, the time of day is put back, the trait
    /// and the settings are put back. Not a test framework.
    /// </summary>
    internal static class WeakTest
    {
        /// <summary>
        /// Only Check changes these tallies. Run zeroes them at its start and reports them in its
        /// finally block, so they describe the latest run only.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        // Undo data — the lumberjack's trait is put back at the end, whatever the outcome.
        private static Citizen s_traitOf;
        /// <summary>
        /// Null means there is nothing to restore. GiveTraitBack writes the value back only when
        /// both this and s_traitOf are set, then clears both, so a second call does nothing.
        /// </summary>
        private static string s_traitWas;

        /// <summary>
        /// The class is marked for Harmony so its annotated method can be applied as a patch. The
        /// watch is global static state, so only one piece can be watched at a time; Run switches
        /// it off with Watch(null, null) once the pole check is scored.
        /// </summary>
        [HarmonyPatch]
        private static class PoleHits
        {
            // Counts the settler's own blows on one piece once told to; anyone else's hits there
            // are only named.
            private static GameObject s_piece;
            /// <summary>
            /// Compared by reference with the attacker Character resolved from the hit, so this
            /// must be the settler's Body, which is what Run passes.
            /// </summary>
            private static Character s_settler;
            /// <summary>
            /// Watch leaves this false, so the settler's earlier blows in a try are ignored.
            /// FromNow sets it at the moment the fight is ended mid-swing.
            /// </summary>
            private static bool s_counting;

            /// <summary>
            /// Landed counts counted blows whose latest SwingLog entry does not mark a stop on this
            /// piece. Stopped counts those whose entry does.
            /// </summary>
            internal static int Landed;
            internal static int Stopped;
            /// <summary>
            /// Holds the names of other attackers, or "no one" when a hit has none. These are
            /// recorded whether counting is on or not, and Run only prints them.
            /// </summary>
            internal static readonly List<string> Others = new List<string>();

            /// <summary>
            /// Re-arms the watch for a new piece and settler, resets the counts and leaves counting
            /// off. Passing nulls disables the watch, because Seen returns at once while s_piece is
            /// null.
            /// </summary>
            internal static void Watch(GameObject piece, Character settler)
            {
                s_piece = piece;
                s_settler = settler;
                s_counting = false;
                Landed = Stopped = 0;
                Others.Clear();
            }

            /// <summary>
            /// Once on, counting stays on until the next Watch call, so every later blow of the
            /// settler's on the piece is counted.
            /// </summary>
            internal static void FromNow()
            {
                s_counting = true;
            }

            /// <summary>
            /// The postfix runs after every WearNTear.Damage call in the game, so it first filters
            /// out everything except the watched piece.
            /// </summary>
            [HarmonyPatch(typeof(WearNTear), "Damage")]
            [HarmonyPostfix]
            private static void Seen(WearNTear __instance, HitData hit)
            {
                // Unity's overloaded comparison makes a destroyed piece equal null, which also
                // ends the watch for that piece.
                if (s_piece == null || hit == null || __instance.gameObject != s_piece)
                {
                    return;
                }
                // A hit whose attacker cannot be resolved is filed under "no one" in Others and is
                // never counted.
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker != s_settler)
                {
                    Others.Add(attacker != null ? attacker.m_name : "no one");
                    return;
                }
                // The settler's blows from before FromNow are dropped outright and are not filed
                // as others.
                if (!s_counting)
                {
                    return;
                }
                // The settler's last SwingLog entry decides the bucket. A blow counts as Stopped
                // only when that entry targets this same piece and is marked Stopped. A missing
                // worker, an empty log, or a last entry about anything else makes it Landed; for
                // example, a last entry naming a Boar makes a hit here Landed.
                Citizen worker = attacker.GetComponent<Citizen>();
                var swing = worker != null ? SwingLog.Peek(worker) : null;
                if (swing != null && swing.Count > 0 && swing[swing.Count - 1].Target == s_piece && swing[swing.Count - 1].Stopped)
                {
                    Stopped++;
                }
                else
                {
                    Landed++;
                }
            }
        }
        /// <summary>
        /// These are built once. s_target reads and writes MonsterAI.m_targetCreature, which Watch
        /// and PinOn overwrite to force a monster onto the citizen.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// s_currentAttack reads Humanoid.m_currentAttack, the Attack object behind a swing. The
        /// mid-blow checks compare its identity to tell when a new swing begins.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> s_currentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// The method is looked up by name with a single bool parameter. Callers use ?.Invoke, so a
        /// failed lookup simply skips the alert.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_setAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });

        /// <summary>What a watch over a fight saw.</summary>
        private sealed class Seen
        {
            /// <summary>
            /// Fought latches the first time the status starts with the fighting-off key and is
            /// never cleared, so each check makes a fresh Seen.
            /// </summary>
            public bool Fought;
            public bool Fled;
            /// <summary>
            /// Set only while the citizen is fighting with health below half of max.
            /// </summary>
            public bool FoughtBelowHalf;
            /// <summary>
            /// Holds the shortest distance to a living monster on the first beat Fled is set. It
            /// stays -1 when the citizen never flees or no monster is alive then.
            /// </summary>
            public float FledAt = -1f;
        }

        /// <summary>Watches a citizen and the monsters about it for a while: what it does as they close, whether it does as told.</summary>
        private static IEnumerator Watch(Citizen who, List<Character> monsters, float seconds, Seen seen, Func<bool> done, Action<float> each = null)
        {
            // Time is counted by adding 0.25 per beat rather than reading a clock, so the limit
            // works in beats: 20 seconds is 80 beats, and the first is sampled at once, before any
            // wait.
            float t = 0f;
            // Unity's null check ends the watch if the citizen object is destroyed.
            while (t < seconds && who != null)
            {
                // Each beat every living monster with an AI is pointed back at the citizen.
                foreach (Character monster in monsters)
                {
                    if (monster != null && !monster.IsDead())
                    {
                        MonsterAI ai = monster.GetComponent<MonsterAI>();
                        if (ai != null)
                        {
                            // Writing the field on every beat overrides whatever target the
                            // monster's own AI chose in between.
                            s_target(ai) = who.Body;
                        }
                    }
                }
                // A null status is treated as empty so the string tests below cannot throw.
                string status = who.Status ?? "";
                if (status.StartsWith("$vc_status_fighting_off"))
                {
                    seen.Fought = true;
                    if (who.Body.GetHealthPercentage() < 0.5f)
                    {
                        seen.FoughtBelowHalf = true;
                    }
                }
                // Fleeing and sheltering both count as running. Only the first beat of it records
                // FledAt.
                if (status == "$vc_status_fleeing" || status == "$vc_status_sheltering")
                {
                    if (!seen.Fled)
                    {
                        seen.Fled = true;
                        // Distances are measured to living monsters only. DefaultIfEmpty(-1) keeps
                        // Min from throwing when none is alive, for example when the Neck has just
                        // died.
                        seen.FledAt = monsters.Where(m => m != null && !m.IsDead()).Select(m => Vector3.Distance(m.transform.position, who.transform.position)).DefaultIfEmpty(-1f).Min();
                    }
                }
                // The callback runs after this beat's status is sampled, so it sees current Seen
                // values; it receives the elapsed beat time t.
                if (each != null)
                {
                    each(t);
                }
                // done is tested after the callback and before the wait, so a callback's action
                // and an early finish can both happen on the same beat.
                if (done != null && done())
                {
                    yield break;
                }
                yield return new WaitForSeconds(0.25f);
                t += 0.25f;
            }
        }

        /// <summary>Puts back the trait the lumberjack had before the run.</summary>
        private static void GiveTraitBack()
        {
            if (s_traitOf != null && s_traitWas != null)
            {
                s_traitOf.Record.Trait = s_traitWas;
            }
            s_traitOf = null;
            s_traitWas = null;
        }

        /// <summary>Clears away the monsters, waits for things to settle, then brings a citizen round and heals them.</summary>
        private static IEnumerator Calm(Vector3 origin, Citizen who)
        {
            // Monsters are cleared with the same origin and 90-unit radius Run uses at its start
            // and in finally. A fixed 17 seconds then pass before the citizen's knock-out is ended
            // and they are healed.
            DevHelpers.ClearMonsters(origin, 90f, true);
            yield return new WaitForSeconds(17f);
            if (who != null)
            {
                // Both null checks come after the wait, because the citizen can be destroyed
                // during it. The knock-out is ended before the heal.
                who.GetComponent<CitizenAI>()?.EndKnockOutForTest();
            }
            if (who != null)
            {
                Heal(who, 1f);
            }
        }

        /// <summary>Gives a citizen back the fraction of their health.</summary>
        private static void Heal(Citizen who, float fraction)
        {
            if (who == null || who.Body == null)
            {
                return;
            }
            // Health is set outright, not added. Heal(who, 0.4f) on a citizen with 200 max health
            // leaves exactly 80, even if they had more, which is how Run puts a settler at a
            // chosen level before a check.
            who.Body.SetHealth(who.Body.GetMaxHealth() * fraction);
        }

        /// <summary>Freezes a character: its AI off, and when held, its body kinematic too.</summary>
        private static void Freeze(Character c, bool hold = false)
        {
            if (c == null)
            {
                return;
            }
            // Turning the AI component off stops its decisions but not physics. With hold, the
            // rigidbody is also made kinematic so the character cannot be pushed or fall; Run uses
            // this for the Boar kept in a swing arc and the Neck held in the air.
            BaseAI ai = c.GetBaseAI();
            if (ai != null)
            {
                ai.enabled = false;
            }
            Rigidbody body = hold ? c.GetComponent<Rigidbody>() : null;
            if (body != null)
            {
                body.isKinematic = true;
            }
        }

        /// <summary>Deals a blunt blow to a character as if from another.</summary>
        private static void Hit(Character who, Character by, float damage)
        {
            if (who == null || by == null)
            {
                return;
            }
            // Only blunt damage is set. The direction runs from by toward who, and m_attacker
            // carries by's network id, which is how the receiving side attributes the hit to by.
            var data = new HitData();
            data.m_damage.m_blunt = damage;
            data.m_point = who.GetCenterPoint();
            data.m_dir = (who.transform.position - by.transform.position).normalized;
            data.m_attacker = by.GetZDOID();
            who.Damage(data);
        }

        /// <summary>Puts a character just ahead of the worker, on the ground, where a swing sweeps.</summary>
        private static void Keep(Character inArc, Citizen fighter)
        {
            if (inArc == null || fighter == null)
            {
                return;
            }
            // The spot is 0.9 ahead and 0.35 to the right of the worker, dropped to ground height.
            // It is called every physics frame while fighting, so the Boar stays in front as the
            // worker turns.
            inArc.transform.position = OnGround(fighter.transform.position + fighter.transform.forward * 0.9f + fighter.transform.right * 0.35f);
        }

        /// <summary>Puts a piece just ahead of the worker, where a swing sweeps, and tells the network where it is.</summary>
        private static void KeepPiece(GameObject piece, Citizen fighter)
        {
            if (piece == null || fighter == null)
            {
                return;
            }
            // This uses the same offset as Keep. The piece's ZDO position is set as well as its
            // transform so the stored position matches where it now stands.
            Vector3 at = OnGround(fighter.transform.position + fighter.transform.forward * 0.9f + fighter.transform.right * 0.35f);
            piece.transform.position = at;
            ZNetView net = piece.GetComponent<ZNetView>();
            if (net != null && net.GetZDO() != null)
            {
                net.GetZDO().SetPosition(at);
            }
        }

        /// <summary>Points a beast at a settler, to bring the fight on.</summary>
        private static void PinOn(Character neck, Citizen who)
        {
            // This is the same forced-target write that Watch does, for one monster. A null beast,
            // a beast without MonsterAI, or a null citizen does nothing.
            MonsterAI ai = neck != null ? neck.GetComponent<MonsterAI>() : null;
            if (ai != null && who != null)
            {
                s_target(ai) = who.Body;
            }
        }

        /// <summary>Waits while a citizen is running or hiding, then puts them where they were fought.</summary>
        private static IEnumerator Settled(Citizen who, Vector3 arena)
        {
            // Polls every half second for at most 30 seconds (60 polls) and stops at the first
            // status that is neither fleeing nor sheltering. The citizen is then placed back on
            // the arena whatever happened.
            for (float t = 0f; t < 30f && who != null; t += 0.5f)
            {
                string status = who.Status ?? "";
                if (status != "$vc_status_fleeing" && status != "$vc_status_sheltering")
                {
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            ToArena(who, arena);
        }

        /// <summary>Moves a citizen to a spot and leaves their AI where it put them.</summary>
        private static Vector3 ToArena(Citizen who, Vector3 arena)
        {
            // Returns the same point so callers can write arena = ToArena(...) and keep the spot;
            // the AI's PlaceForTest does the move.
            who.GetComponent<CitizenAI>()?.PlaceForTest(arena);
            return arena;
        }

        /// <summary>Puts a point on the ground.</summary>
        private static Vector3 OnGround(Vector3 at)
        {
            // Only y changes: the point keeps its x and z and takes the ground height there from
            // ZoneSystem.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>An item prefab, by name.</summary>
        private static GameObject Prefab(string name)
        {
            return ObjectDB.instance.GetItemPrefab(name);
        }

        /// <summary>
        /// Returns the Character on the spawned object, or null if nothing spawned. Every spawned
        /// object goes into made, so the finally block removes it even if it has no Character.
        /// </summary>
        private static Character Spawn(string prefabName, Vector3 at, List<GameObject> made)
        {
            GameObject go = DevHelpers.Spawn(prefabName, at);
            if (go == null)
            {
                return null;
            }
            made.Add(go);
            return go.GetComponent<Character>();
        }

        /// <summary>Waits for a building's construction order, finishes it at once, then waits until it stands.</summary>
        private static IEnumerator Finish(ColonyBuilding building)
        {
            // Works in three phases: wait up to 15 seconds for an order to appear, complete it at
            // once, then wait up to 40 seconds for IsBuilt. Nothing is returned, so a building
            // that never finishes just runs out the waits, and the caller's hiring loop reports
            // the failure.
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            for (float t = 0f; site != null && site.Order == null && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (site != null && site.Order != null)
            {
                site.FinishNow();
            }
            for (float t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
        }

        private static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        /// <summary>
        /// Every outcome passes through here, both for the count and for a log line prefixed
        /// vc_weaktest. A failed check does not stop the run unless the caller yields break after
        /// it.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok)
            {
                s_pass++;
            }
            else
            {
                s_fail++;
            }
            Log.Event("vc_weaktest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        /// <summary>
        /// An IEnumerator driven as a Unity coroutine. Each check depends on the state left by the
        /// one before (the same lumberjack, arena and settings), so the order matters. An early
        /// yield break skips the remaining checks but still runs the finally block.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_weaktest: starting");

            // God mode is switched on so the spawned monsters cannot hurt the player.
            bool godWas = player.InGodMode();
            if (!godWas)
            {
                player.SetGodMode(true);
            }
            // The time of day is pinned through the environment's debug fields; the finally block
            // turns the debug flag off again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.40f;

            // Flattening forward and right to the horizontal and renormalising keeps every offset
            // below level even when the player looks up or down. For example, a view tilted down
            // still puts the Town Hall 8 units ahead on the flat.
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            forward.y = 0f;
            right.y = 0f;
            forward.Normalize();
            right.Normalize();
            Quaternion rotation = Quaternion.LookRotation(forward);

            // Holds the ids of citizens that existed before the run. In finally, every citizen
            // whose id is not here is removed, which takes away everyone hired during the run.
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(x => x != null).Select(x => x.Id));
            List<GameObject> made = new List<GameObject>();
            // The SettlersFightBack entry is looked up by section and key. If it is absent the
            // variable stays null and its old value is taken as true; the last check then fails
            // with a message instead of running.
            BepInEx.Configuration.ConfigEntry<bool> racesFifty = null;
            Plugin.Instance.Config.TryGetEntry(new BepInEx.Configuration.ConfigDefinition("Colony", "SettlersFightBack"), out racesFifty);
            bool raceFityWas = racesFifty != null ? racesFifty.Value : true;
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                // NewcomersWalkIn is turned off for the run, and finally puts its saved value
                // back.
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, 90f, true);

                // The hall is placed 8 units ahead. Founding is polled every half second for up to
                // 20 seconds; without a founded hall there is no colony id, so the run ends here.
                ColonyBuilding towerOfHall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, rotation, player.GetPlayerID());
                if (towerOfHall != null)
                {
                    made.Add(towerOfHall.gameObject);
                }
                DevHelpers.KeepNothing(towerOfHall);
                TownHallModule hall = towerOfHall != null ? towerOfHall.GetComponent<TownHallModule>() : null;
                float founding = 0f;
                while (hall != null && !hall.Founded && founding < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    founding += 0.5f;
                }
                if (hall == null || !hall.Founded)
                {
                    Check("A Town Hall is founded", false);
                    yield break;
                }
                // hallAt and colony anchor everything after: huts and parked settlers are placed
                // relative to the hall, and only settlers with this colony id are set aside.
                Vector3 hallAt = towerOfHall.transform.position;
                string colony = towerOfHall.ColonyId;

                // A Lumberjack's Hut, stocked with an axe, hires the settler the fights are put to.
                ColonyBuilding hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(hallAt - forward * 16f), rotation, player.GetPlayerID());
                if (hut != null)
                {
                    made.Add(hut.gameObject);
                }
                yield return Finish(hut);
                // The axe goes into the hut's container only after the hut is finished. Hiring
                // then polls FindWorker every half second for up to 30 seconds until it reports
                // Loaded, and the citizen returned then is the subject of most later checks.
                hut?.GetComponent<Container>()?.GetInventory()?.AddItem(Prefab("AxeStone"), 1);
                Citizen lumber = null;
                WorkerModule worker = hut != null ? hut.GetComponent<WorkerModule>() : null;
                float hired = 0f;
                while (worker != null && lumber == null && hired < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    hired += 0.5f;
                    if (worker.FindWorker(out Citizen hired2, out RosterEntry seat) == WorkerModule.WorkerState.Loaded)
                    {
                        lumber = hired2;
                    }
                }
                if (lumber == null)
                {
                    Check("A Lumberjack's Hut is put up and hires a worker (hut " + (hut != null) + ")", false);
                    yield break;
                }
                yield return new WaitForSeconds(3f);

                // The lumberjack is made hardworking; the colony's other settlers are put aside and paused.
                s_traitOf = lumber;
                // The old trait is recorded before it changes, so GiveTraitBack in finally can
                // undo it even if a later step ends the run.
                s_traitWas = lumber.Record.Trait;
                lumber.Record.Trait = Traits.Name(Trait.Hardworking);
                // The colony's other settlers are lined up 30 units to the hall's side, 2 units
                // apart (i=0 at 0, i=1 at 2, and so on), and paused for 600 seconds.
                List<Citizen> settlers = Citizen.All.Where(x => x != null && x != lumber && x.ColonyId == colony).ToList();
                for (int i = 0; i < settlers.Count; i++)
                {
                    CitizenAI steady = settlers[i].GetComponent<CitizenAI>();
                    steady?.PlaceForTest(OnGround(hallAt - right * 30f + forward * (2f * i)));
                    steady?.PauseForTest(600f);
                }
                // ground is a fixed spot 12 units to the player's right; each check begins by
                // putting the lumberjack back on it.
                Vector3 ground = OnGround(origin + right * 12f);
                Vector3 arena = ToArena(lumber, ground);
                Heal(lumber, 1f);

                // A Neck going for a settler is fought off, and they don't hide after.
                Character neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                // Recorded now, because the Neck may be gone by the time the check is scored.
                bool neckMade = neck != null;
                var seen = new Seen();
                int bites = 0;
                float nextBite = 0f;
                // The watch ends early once the Neck is dead or gone. Bites start only after
                // Fought is seen: with t stepping by 0.25, a first bite at t=3.0 sets nextBite to
                // 4.0, so bites fall one second apart, 1 damage each, up to five.
                yield return Watch(lumber, new List<Character> { neck }, 20f, seen, () => neck == null || neck.IsDead(), delegate (float t)
                {
                    // A bite a second once the settler is on the fight, five at most.
                    if (!seen.Fought || t < nextBite || bites >= 5 || neck == null || neck.IsDead())
                    {
                        return;
                    }
                    bites++;
                    nextBite = t + 1f;
                    Hit(lumber.Body, neck, 1f);
                });
                // The Neck counts as dealt with if it is dead, destroyed, or more than 12 units
                // away on the flat.
                bool returned = neck == null || neck.IsDead() || Utils.DistanceXZ(neck.transform.position, lumber.transform.position) > 12f;
                // A second 8-second watch with no monsters catches a settler who runs or shelters
                // after the fight is over.
                var noWork = new Seen();
                yield return Watch(lumber, new List<Character>(), 8f, noWork, null);
                Check("A Neck going for a settler is fought off, not run from, and they don't hide after (" + lumber.CitizenName + ": fought " + seen.Fought + ", ran " + seen.Fled + ", bitten " + bites + ", the Neck dead or off " + returned + ", ran after " + noWork.Fled + ", health " + lumber.Body.GetHealthPercentage().ToString("0.00") + ")",
                    neckMade && seen.Fought && !seen.Fled && returned && !noWork.Fled);
                yield return Calm(origin, lumber);

                // A blow of theirs on a Boar, mid-fight, does nothing.
                arena = ToArena(lumber, ground);
                Heal(lumber, 1f);
                // The Boar is frozen without hold, so only its AI is off. Its health is read
                // before the fight as the baseline.
                Character boar = Spawn("Boar", OnGround(arena + right * 10f), made);
                Freeze(boar);
                float boarWas = boar != null ? boar.GetHealth() : 0f;
                neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                seen = new Seen();
                bool boarHit = false;
                // On the first beat the settler is seen fighting, one 2-damage blow is dealt to
                // the Boar in the settler's name. The check passes if, a second after the watch,
                // the Boar's health has not dropped by more than 0.01.
                yield return Watch(lumber, new List<Character> { neck }, 20f, seen, () => neck == null || neck.IsDead(), delegate (float t)
                {
                    if (!seen.Fought || boarHit || boar == null)
                    {
                        return;
                    }
                    boarHit = true;
                    Hit(boar, lumber.Body, 2f);
                });
                yield return new WaitForSeconds(1f);
                float boarNow = boar != null ? boar.GetHealth() : 0f;
                Check("A blow of theirs on anything but what they fight does nothing (a Boar hit mid-fight " + boarHit + ": " + boarWas.ToString("0.0") + " then " + boarNow.ToString("0.0") + ")",
                    boarHit && boar != null && boarNow >= boarWas - 0.01f);
                yield return Calm(origin, lumber);

                // A builder's blows land when they fight off a Neck.
                ColonyBuilding builders = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, OnGround(hallAt + right * 18f), rotation, player.GetPlayerID());
                if (builders != null)
                {
                    made.Add(builders.gameObject);
                }
                // The Builder's Hut goes on the hall's other side and is hired the same way as the
                // lumberjack's hut. Its building is removed right after this check, whether or not
                // a builder was hired.
                yield return Finish(builders);
                Citizen builder = null;
                WorkerModule hut2 = builders != null ? builders.GetComponent<WorkerModule>() : null;
                for (float hiredBuilder = 0f; hut2 != null && builder == null && hiredBuilder < 30f; hiredBuilder += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (hut2.FindWorker(out Citizen found, out RosterEntry seat) == WorkerModule.WorkerState.Loaded)
                    {
                        builder = found;
                    }
                }
                if (builder != null)
                {
                    // The builder's trait is saved in a local and put back right after its check,
                    // not through GiveTraitBack. PauseForTest(0f) lets the builder move; after
                    // Calm it is parked beside the other settlers and paused again.
                    string traitOfBuilder = builder.Record.Trait;
                    builder.Record.Trait = Traits.Name(Trait.Hardworking);
                    builder.GetComponent<CitizenAI>()?.PauseForTest(0f);
                    arena = ToArena(builder, ground);
                    Heal(builder, 1f);
                    neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                    // neckLeast tracks the lowest health seen while the Neck is alive. The
                    // builder's blows count as landing if the Neck died or dropped more than 0.01
                    // from its start.
                    float neckWas = neck != null ? neck.GetHealth() : 0f;
                    float neckLeast = neckWas;
                    seen = new Seen();
                    yield return Watch(builder, new List<Character> { neck }, 20f, seen, () => neck == null || neck.IsDead(), delegate (float t)
                    {
                        if (neck != null && !neck.IsDead())
                        {
                            neckLeast = Mathf.Min(neckLeast, neck.GetHealth());
                        }
                    });
                    bool neckHurt = neck == null || neck.IsDead() || neckLeast < neckWas - 0.01f;
                    Check("A builder's blows land when they fight off a Neck (" + builder.CitizenName + ": fought " + seen.Fought + ", the Neck " + neckWas.ToString("0.0") + " then " + (neck != null && !neck.IsDead() ? neckLeast.ToString("0.0") : "dead") + ")",
                        seen.Fought && neckHurt);
                    builder.Record.Trait = traitOfBuilder;
                    yield return Calm(origin, builder);
                    builder.GetComponent<CitizenAI>()?.PlaceForTest(OnGround(hallAt - right * 30f - forward * 4f));
                    builder.GetComponent<CitizenAI>()?.PauseForTest(600f);
                }
                else
                {
                    Check("A Builder's Hut is put up and hires a builder (hut " + (builders != null) + ")", false);
                }
                if (builders != null)
                {
                    made.Remove(builders.gameObject);
                    Remove(builders.gameObject);
                }

                // A blow under way when the fight ends doesn't land on a Boar held in its arc.
                arena = ToArena(lumber, ground);
                Heal(lumber, 1f);
                // The frozen, held Boar sits 12 units off until the fight starts, then is kept in
                // the swing arc every physics frame. Up to five tries are made, each with a fresh
                // Neck.
                CitizenAI aiOfLumber = lumber.GetComponent<CitizenAI>();
                Character boarInArc = Spawn("Boar", OnGround(arena + right * 12f), made);
                Freeze(boarInArc, true);
                float boarAtStart = boarInArc != null ? boarInArc.GetHealth() : 0f;
                // StrayFightHitsForTest is read before the tries; the check needs it to have
                // risen, meaning at least one blow counted by CitizenPatches as stray.
                int strayBefore = CitizenPatches.StrayFightHitsForTest;
                bool endedMidBlow = false;
                bool reached = false;
                for (int tries = 0; tries < 5 && !reached && boarInArc != null; tries++)
                {
                    endedMidBlow = false;
                    // Per-try baselines decide whether this try's blow reached the Boar at all,
                    // either by damage or by a newly counted stray hit.
                    int strayAtTry = CitizenPatches.StrayFightHitsForTest;
                    float boarAtTry = boarInArc.GetHealth();
                    boarInArc.transform.position = OnGround(arena + right * 12f);
                    // Each try starts with the lumberjack calm and back on the spot.
                    yield return Settled(lumber, ground);
                    neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                    // The Attack held before the fight is the baseline. It is updated every frame
                    // until fighting starts, so only an Attack object begun during the fight
                    // counts as a new swing.
                    Attack attackBefore = s_currentAttack(lumber.Body);
                    int fighting = 0;
                    int swinging = 0;
                    int newSwings = 0;
                    Attack lastSwing = null;
                    float held = 0f;
                    // Steps once per physics frame for up to 20 seconds of fixed time, until a
                    // swing is caught, the Neck dies, or the Boar is gone.
                    while (held < 20f && !endedMidBlow && neck != null && !neck.IsDead() && boarInArc != null)
                    {
                        // Fighting is judged by the AI having a FightTarget; until it does, the
                        // Neck is re-aimed at the settler every frame.
                        bool onIt = aiOfLumber != null && aiOfLumber.FightTarget != null;
                        if (!onIt)
                        {
                            PinOn(neck, lumber);
                        }
                        if (onIt)
                        {
                            Keep(boarInArc, lumber);
                        }
                        Attack now = s_currentAttack(lumber.Body);
                        if (onIt)
                        {
                            fighting++;
                        }
                        if (onIt && lumber.Body.InAttack())
                        {
                            swinging++;
                        }
                        // fighting, swinging and newSwings only feed the log line written for a
                        // missed try.
                        if (onIt && now != null && now != attackBefore && now != lastSwing)
                        {
                            newSwings++;
                            lastSwing = now;
                        }
                        // The fight is ended on the first frame a new Attack is both present and
                        // in progress, which is the mid-blow moment under test.
                        if (onIt && now != null && now != attackBefore && lumber.Body.InAttack())
                        {
                            aiOfLumber.EndFightForTest();
                            endedMidBlow = true;
                        }
                        if (!onIt)
                        {
                            attackBefore = now;
                        }
                        yield return new WaitForFixedUpdate();
                        held += Time.fixedDeltaTime;
                    }
                    if (!endedMidBlow)
                    {
                        Log.Event("vc_weaktest: mid-blow try " + (tries + 1) + " missed (fighting " + fighting + " frames, swinging " + swinging + ", new swings " + newSwings + ", the Neck " + (neck != null ? (neck.IsDead() ? "dead" : "alive") : "gone") + " " + (neck != null ? Vector3.Distance(neck.transform.position, lumber.transform.position).ToString("0.0") : "-") + " m; " +
                            "their status '" + (lumber.Status ?? "") + "', lying " + (aiOfLumber != null && aiOfLumber.LyingForTest) + ", in attack " + lumber.Body.InAttack() + ", " +
                            "the Neck's target " + (neck != null && neck.GetComponent<MonsterAI>() != null && neck.GetComponent<MonsterAI>().GetTargetCreature() != null ? neck.GetComponent<MonsterAI>().GetTargetCreature().m_name : "none") + ")");
                    }
                    else
                    {
                        // Kept in the arc a moment longer, for the blow to reach it if it is going to.
                        held = 0f;
                        // After the fight is ended, the Boar is held in the arc for 1.5 seconds of
                        // fixed time so the swing can run its course.
                        while (held < 1.5f && boarInArc != null)
                        {
                            Keep(boarInArc, lumber);
                            yield return new WaitForFixedUpdate();
                            held += Time.fixedDeltaTime;
                        }
                        // A try counts as reached when the Boar lost health, died or vanished, or
                        // a new stray hit was counted. Any of these stops further tries, while the
                        // check itself then demands no health loss and at least one counted stray.
                        reached = boarInArc == null || boarInArc.IsDead() || boarInArc.GetHealth() < boarAtTry - 0.01f || CitizenPatches.StrayFightHitsForTest > strayAtTry;
                        if (!reached)
                        {
                            Log.Event("vc_weaktest: mid-blow try " + (tries + 1) + " ended mid-blow, but the blow reached nothing");
                        }
                    }
                    // An unreached try's Neck is removed before the next try; a reached try's Neck
                    // is left for Calm to clear.
                    if (!reached && neck != null)
                    {
                        Remove(neck.gameObject);
                    }
                }
                // strayStopped covers all tries, not only the last one.
                float boarAtEnd = boarInArc != null ? boarInArc.GetHealth() : 0f;
                int strayStopped = CitizenPatches.StrayFightHitsForTest - strayBefore;
                Check("A blow under way when the fight ends doesn't land on a Boar in its arc (" + lumber.CitizenName + " ended mid-blow " + endedMidBlow + "; " +
                    "the Boar " + boarAtStart.ToString("0.0") + " then " + (boarInArc != null ? boarAtEnd.ToString("0.0") : "gone") + "; blows stopped " + strayStopped + ")",
                    endedMidBlow && boarInArc != null && boarAtEnd >= boarAtStart - 0.01f && strayStopped > 0);
                if (boarInArc != null)
                {
                    Remove(boarInArc.gameObject);
                }
                yield return Calm(origin, lumber);

                // A blow under way when the fight ends doesn't land on a piece held in its arc.
                arena = ToArena(lumber, ground);
                Heal(lumber, 1f);
                aiOfLumber = lumber.GetComponent<CitizenAI>();
                // A wood_pole2 building piece takes the Boar's place, 3 units off at first. Its
                // WearNTear health only appears in the message; PoleHits decides pass or fail.
                GameObject palePiece = DevHelpers.Spawn("wood_pole2", OnGround(arena + right * 3f));
                if (palePiece != null)
                {
                    made.Add(palePiece);
                }
                WearNTear piecePState = palePiece != null ? palePiece.GetComponent<WearNTear>() : null;
                float cap12 = piecePState != null ? piecePState.GetHealthPercentage() : 0f;
                endedMidBlow = false;
                // PoleHits watches the pole for the settler's Body but counts nothing until
                // FromNow is called at the mid-blow moment.
                PoleHits.Watch(palePiece, lumber.Body);
                reached = false;
                for (int tries = 0; tries < 5 && !reached && palePiece != null; tries++)
                {
                    endedMidBlow = false;
                    yield return Settled(lumber, ground);
                    neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                    Attack attackBefore = s_currentAttack(lumber.Body);
                    int fighting = 0;
                    int swinging = 0;
                    int newSwings = 0;
                    Attack lastSwing = null;
                    float held = 0f;
                    while (held < 20f && !endedMidBlow && neck != null && !neck.IsDead() && palePiece != null)
                    {
                        bool onIt = aiOfLumber != null && aiOfLumber.FightTarget != null;
                        if (!onIt)
                        {
                            PinOn(neck, lumber);
                        }
                        if (onIt)
                        {
                            KeepPiece(palePiece, lumber);
                        }
                        Attack now = s_currentAttack(lumber.Body);
                        if (onIt)
                        {
                            fighting++;
                        }
                        if (onIt && lumber.Body.InAttack())
                        {
                            swinging++;
                        }
                        if (onIt && now != null && now != attackBefore && now != lastSwing)
                        {
                            newSwings++;
                            lastSwing = now;
                        }
                        if (onIt && now != null && now != attackBefore && lumber.Body.InAttack())
                        {
                            aiOfLumber.EndFightForTest();
                            endedMidBlow = true;
                            // Counting starts on the same frame the fight is ended, so only the
                            // interrupted swing and any later blows are counted.
                            PoleHits.FromNow();
                        }
                        if (!onIt)
                        {
                            attackBefore = now;
                        }
                        yield return new WaitForFixedUpdate();
                        held += Time.fixedDeltaTime;
                    }
                    if (!endedMidBlow)
                    {
                        Log.Event("vc_weaktest: mid-blow try " + (tries + 1) + " missed (fighting " + fighting + " frames, swinging " + swinging + ", new swings " + newSwings + ", the Neck " + (neck != null ? (neck.IsDead() ? "dead" : "alive") : "gone") + " " + (neck != null ? Vector3.Distance(neck.transform.position, lumber.transform.position).ToString("0.0") : "-") + " m; " +
                            "their status '" + (lumber.Status ?? "") + "', lying " + (aiOfLumber != null && aiOfLumber.LyingForTest) + ", in attack " + lumber.Body.InAttack() + ", " +
                            "the Neck's target " + (neck != null && neck.GetComponent<MonsterAI>() != null && neck.GetComponent<MonsterAI>().GetTargetCreature() != null ? neck.GetComponent<MonsterAI>().GetTargetCreature().m_name : "none") + ")");
                    }
                    else
                    {
                        // Kept in the arc a moment longer, for the blow to reach it if it is going to.
                        held = 0f;
                        while (held < 1.5f && palePiece != null)
                        {
                            KeepPiece(palePiece, lumber);
                            yield return new WaitForFixedUpdate();
                            held += Time.fixedDeltaTime;
                        }
                        // A try counts as reached when any counted blow hit the pole, stopped or
                        // not. The check passes only with at least one Stopped and no Landed.
                        reached = palePiece == null || PoleHits.Landed > 0 || PoleHits.Stopped > 0;
                        if (!reached)
                        {
                            Log.Event("vc_weaktest: mid-blow try " + (tries + 1) + " ended mid-blow, but the blow reached nothing");
                        }
                    }
                    if (!reached && neck != null)
                    {
                        Remove(neck.gameObject);
                    }
                }
                float capAtp6 = piecePState != null ? piecePState.GetHealthPercentage() : 0f;
                // Other attackers' hits on the pole are reported only and never scored.
                var whoOf = PoleHits.Others.Count > 0 ? String.Join(", ", PoleHits.Others.ToArray()) : "none";
                Check("A blow under way when the fight ends doesn't land on a piece in its arc (" + lumber.CitizenName + " ended mid-blow " + endedMidBlow + "; " +
                    "their blows on the pole after it: " + PoleHits.Landed + " landed, " + PoleHits.Stopped + " stopped; others' hits " + whoOf + "; " +
                    "the pole " + cap12.ToString("0.00") + " then " + (palePiece != null ? capAtp6.ToString("0.00") : "gone") + ")",
                    endedMidBlow && palePiece != null && PoleHits.Landed == 0 && PoleHits.Stopped > 0);
                // Switches the Harmony watch off so later hits on any piece are ignored.
                PoleHits.Watch(null, null);
                if (palePiece != null)
                {
                    Remove(palePiece);
                }
                yield return Calm(origin, lumber);

                // A Neck held up out of reach is neither fought nor run from.
                arena = ToArena(lumber, ground);
                Heal(lumber, 1f);
                // The Neck is placed 3.5 units above the ground point, held kinematic, and set
                // back there every beat, so it stays up whatever its physics do.
                Vector3 upAt = OnGround(arena + forward * 4f) + Vector3.up * 3.5f;
                neck = Spawn("Neck", upAt, made);
                Freeze(neck, true);
                seen = new Seen();
                // With no done callback the watch runs its full 10 seconds. The check passes only
                // if neither Fought nor Fled ever latched.
                yield return Watch(lumber, new List<Character> { neck }, 10f, seen, null, delegate (float t)
                {
                    if (neck != null)
                    {
                        neck.transform.position = upAt;
                    }
                });
                Check("A Neck out of reach is neither fought nor run from (" + lumber.CitizenName + ": fought " + seen.Fought + ", ran " + seen.Fled + ")",
                    neck != null && !seen.Fought && !seen.Fled);
                yield return Calm(origin, lumber);

                // At 40% health a settler runs.
                arena = ToArena(lumber, ground);
                // Health is set to 40 percent before the Neck arrives. The watch stops on the
                // first beat Fled is seen, and any fighting before then fails the check.
                Heal(lumber, 0.4f);
                neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                seen = new Seen();
                yield return Watch(lumber, new List<Character> { neck }, 10f, seen, () => seen.Fled, null);
                Check("At 40% health a settler runs from a Neck (" + lumber.CitizenName + ": ran " + seen.Fled + ", fought " + seen.Fought + ")",
                    seen.Fled && !seen.Fought);
                yield return Calm(origin, lumber);

                // A Troll sends even a brave settler running; one that hangs back is brought on.
                arena = ToArena(lumber, ground);
                Heal(lumber, 1f);
                // The trait is Brave for this check only and goes back to Hardworking right after;
                // GiveTraitBack still restores the original at the end.
                lumber.Record.Trait = Traits.Name(Trait.Brave);
                Character troll = Spawn("Troll", OnGround(arena + forward * 14f), made);
                MonsterAI trollAi = troll != null ? troll.GetComponent<MonsterAI>() : null;
                if (trollAi != null)
                {
                    // Calls the AI's non-public SetAlerted(true) on the Troll through reflection.
                    s_setAlerted?.Invoke(trollAi, new object[] { true });
                }
                bool trollMade = troll != null;
                bool broughtOn = false;
                float trollNearest = float.PositiveInfinity;
                string statusLast = "";
                seen = new Seen();
                yield return Watch(lumber, new List<Character> { troll }, 20f, seen, () => seen.Fled, delegate (float t)
                {
                    if (troll == null || troll.IsDead())
                    {
                        return;
                    }
                    float distance = Vector3.Distance(troll.transform.position, lumber.transform.position);
                    trollNearest = Mathf.Min(trollNearest, distance);
                    statusLast = lumber.Status ?? "";
                    // If after 10 seconds the Troll is still more than 12 units away, it is moved
                    // once to 11 units from the settler, along the flat line between them. The
                    // forward fallback covers the two standing at nearly the same spot. For
                    // example, a Troll still 14 units off at t=10 is set down 11 units away.
                    if (broughtOn || t < 10f || distance <= 12f)
                    {
                        return;
                    }
                    broughtOn = true;
                    Vector3 toward = troll.transform.position - lumber.transform.position;
                    toward.y = 0f;
                    Vector3 at = OnGround(lumber.transform.position + (toward.sqrMagnitude > 0.01f ? toward.normalized : forward) * 11f);
                    troll.transform.position = at;
                    Rigidbody body = troll.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position = at;
                    }
                });
                // Four more seconds pass before the settler is checked for being alive, so a Troll
                // that catches them has time to strike.
                yield return new WaitForSeconds(4f);
                bool alive = lumber != null && lumber.Body != null && !lumber.Body.IsDead();
                lumber.Record.Trait = Traits.Name(Trait.Hardworking);
                Check("A Troll sends a settler running, a brave one too, in time (" + (lumber != null ? lumber.CitizenName : "gone") + ": ran " + seen.Fled + " " +
                    "at " + seen.FledAt.ToString("0.0") + " m, fought " + seen.Fought + ", alive " + alive + "; the Troll came " + trollMade + ", nearest " + trollNearest.ToString("0.0") + " m, brought on " + broughtOn + ", " +
                    "their status '" + statusLast + "')",
                    seen.Fled && !seen.Fought && alive);
                // A dead lumberjack ends the run here, since every later check uses them.
                if (!alive)
                {
                    Check("Checks 4, 6, 5 and 8 not run: the lumberjack died in check 3", false);
                    yield break;
                }
                yield return Calm(origin, lumber);

                // Two Necks at once: fought, broken off at half health, run from, and lived through.
                arena = ToArena(lumber, ground);
                // Two Necks flank the settler, 4 units ahead and 4 behind, and the settler starts
                // at 56 percent health.
                Heal(lumber, 0.56f);
                List<Character> pair = new List<Character>
                {
                    Spawn("Neck", OnGround(arena + forward * 4f), made),
                    Spawn("Neck", OnGround(arena - forward * 4f), made)
                };
                seen = new Seen();
                float nextNip = 0f;
                // Once the settler is fighting, every half second the nearest living Neck deals 3
                // percent of max health as blunt damage. From 56 percent, if none is absorbed, the
                // third hit takes them to 47, below half, and FoughtBelowHalf latches if they are
                // still fighting then.
                yield return Watch(lumber, pair, 30f, seen, null, delegate (float t)
                {
                    if (!seen.Fought || seen.Fled || t < nextNip)
                    {
                        return;
                    }
                    Character nearest = pair.Where(n => n != null && !n.IsDead()).OrderBy(n => Vector3.Distance(n.transform.position, lumber.transform.position)).FirstOrDefault();
                    if (nearest == null)
                    {
                        return;
                    }
                    nextNip = t + 0.5f;
                    Hit(lumber.Body, nearest, lumber.Body.GetMaxHealth() * 0.03f);
                });
                // Checked right after the watch; a dead lumberjack ends the run.
                bool lived = lumber != null && lumber.Body != null && !lumber.Body.IsDead();
                Check("Two Necks at once: they fight, break off at half health, run and live (" + lumber?.CitizenName + ": fought " + seen.Fought + ", ran " + seen.Fled + ", " +
                    "fought below half " + seen.FoughtBelowHalf + ", alive " + lived + ")",
                    seen.Fought && seen.Fled && !seen.FoughtBelowHalf && lived);
                if (!lived)
                {
                    yield break;
                }
                yield return Calm(origin, lumber);

                // A hurt settler heals once left alone.
                Heal(lumber, 0.5f);
                // Health is set to half, then sampled again after 30 seconds with nothing near; it
                // must have risen by more than 0.01 of max.
                float healthWas = lumber.Body.GetHealthPercentage();
                yield return new WaitForSeconds(30f);
                float healthNow = lumber.Body.GetHealthPercentage();
                Check("A hurt settler heals once left alone (" + lumber.CitizenName + ": " + healthWas.ToString("0.00") + " then " + healthNow.ToString("0.00") + " after 30 s)",
                    healthNow > healthWas + 0.01f);
                // The parked settlers are released here, before the guard check.
                foreach (Citizen settler in settlers.Where(x => x != null))
                {
                    settler.GetComponent<CitizenAI>()?.PauseForTest(0f);
                }

                // A guard, from a Watchtower stocked with a club, drives off a Greyling beyond the tower's watch.
                ColonyBuilding watchtower = DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, OnGround(hallAt - right * 18f), rotation, player.GetPlayerID());
                if (watchtower != null)
                {
                    made.Add(watchtower.gameObject);
                }
                yield return Finish(watchtower);
                watchtower?.GetComponent<Container>()?.GetInventory()?.AddItem(Prefab("Club"), 1);
                Citizen guard = null;
                // The watchtower, stocked with a club after it is finished, is hired the same way
                // as the huts. A further 5-second pause follows before the Greyling appears.
                WorkerModule watch3 = watchtower != null ? watchtower.GetComponent<WorkerModule>() : null;
                for (float hiredOf = 0f; watch3 != null && guard == null && hiredOf < 30f; hiredOf += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (watch3.FindWorker(out Citizen found, out RosterEntry seat) == WorkerModule.WorkerState.Loaded)
                    {
                        guard = found;
                    }
                }
                yield return new WaitForSeconds(5f);
                // The Greyling is placed 22 units to the hall's right, alerted through SetAlerted,
                // its target cleared and its AI disabled, so it stays where it is spawned.
                Vector3 guardAt = OnGround(hallAt + right * 22f);
                Character greyling = Spawn("Greyling", guardAt, made);
                MonsterAI greylingAi = greyling != null ? greyling.GetComponent<MonsterAI>() : null;
                if (greylingAi != null)
                {
                    s_setAlerted?.Invoke(greylingAi, new object[] { true });
                    s_target(greylingAi) = null;
                    greylingAi.enabled = false;
                }
                bool away = false;
                // Only reported: the Greyling's flat distance from the tower, or 0 when there is
                // no tower.
                float distanceOfGreyling = watchtower != null ? Utils.DistanceXZ(guardAt, watchtower.transform.position) : 0f;
                // Polls the guard's status four times a second for up to 40 seconds; any status
                // beginning with the driving-off key passes.
                for (float watched = 0f; watched < 40f && !away; watched += 0.25f)
                {
                    away = guard != null && (guard.Status ?? "").StartsWith("$vc_status_driving_off");
                    yield return new WaitForSeconds(0.25f);
                }
                Check("A guard drives off a Greyling about in the colony beyond the tower's watch (" + guard?.CitizenName + ", the Greyling " + distanceOfGreyling.ToString("0") + " m from the tower: gone for " + away + "; status '" + (guard != null ? Localization.instance.Localize(guard.Status) : "") + "')",
                    guard != null && away);
                yield return Calm(origin, lumber);

                // With the setting off a settler runs from a Neck, as before.
                if (racesFifty == null)
                {
                    Check("The setting SettlersFightBack exists", false);
                    yield break;
                }
                // The setting is off only for this one watch and is turned on again after it;
                // finally restores the value saved at the start.
                racesFifty.Value = false;
                arena = ToArena(lumber, ground);
                Heal(lumber, 1f);
                neck = Spawn("Neck", OnGround(arena + forward * 4f), made);
                seen = new Seen();
                yield return Watch(lumber, new List<Character> { neck }, 10f, seen, () => seen.Fled, null);
                racesFifty.Value = true;
                Check("With the setting off a settler runs from a Neck, as before (" + lumber.CitizenName + ": ran " + seen.Fled + ", fought " + seen.Fought + ")",
                    seen.Fled && !seen.Fought);
            }
            finally
            {
                // Runs however the coroutine ends, after a yield break or after the last check. It
                // restores the trait, clears monsters, removes new citizens and spawned objects,
                // releases the time of day and puts the settings back.
                GiveTraitBack();
                DevHelpers.ClearMonsters(origin, 90f, true);
                // ToList copies the matches first, so the loop does not run over Citizen.All while
                // objects are being removed.
                foreach (Citizen c in Citizen.All.Where(x => x != null && !before.Contains(x.Id)).ToList())
                {
                    Remove(c.gameObject);
                }
                // made can still hold objects removed earlier; those already destroyed compare
                // equal to null and are skipped.
                foreach (GameObject g in made.Where(x => x != null))
                {
                    Remove(g);
                }
                EnvMan.instance.m_debugTimeOfDay = false;
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                if (racesFifty != null)
                {
                    racesFifty.Value = raceFityWas;
                }
                // Reads the current local player rather than the argument Run was given.
                Player p = Player.m_localPlayer;
                if (p != null && p.InGodMode() != godWas)
                {
                    p.SetGodMode(godWas);
                }
                // The totals go both to the log and to a centre-screen message for the player.
                Log.Event("vc_weaktest: done — " + s_pass + " passed, " + s_fail + " failed");
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "vc_weaktest: " + s_pass + " passed, " + s_fail + " failed");
                }
            }
        }
    }
}
