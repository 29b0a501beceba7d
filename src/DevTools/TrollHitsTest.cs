/*
 * Runs a scripted combat test as a coroutine: it founds a town hall, builds a watchtower, and has
 * the tower's guard equip each armour case from the tower chest. For each case it spawns one Troll
 * and records the guard's hits. The Harmony probe at the bottom wraps Character.RPC_Damage, but it
 * records a hit only while the static fields Watched and Troll point at the guard and that Troll.
 * Each hit is stored in Hits as the damage taken, the damage with the order fixed, and what a
 * player would take. The coroutine reads these after each case, logs them and counts PASS or FAIL
 * through Check. A finally block restores the global keys and config it changed, then removes
 * every citizen, monster and building the test added.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Console command that only starts the test; all the work and cleanup happen in
    /// TrollHitsTest.Run.
    /// </summary>
    internal sealed class TrollHitsCommand : ConsoleCommand
    {
        public override string Name
        {
            get { return "vc_trollhits"; }
        }

        public override string Help
        {
            get { return "VikingColonies (test worlds): a Watchtower's guard in no armour, bronze and iron against one Troll, each hit logged. Removes what it made."; }
        }

        public override bool IsCheat
        {
            get { return true; }
        }

        /// <summary>
        /// Refuses to run without a local player, a network instance and a world that TestWorlds
        /// accepts. Otherwise it starts the test on the plugin's MonoBehaviour, because the test
        /// waits across many frames.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null
                || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_trollhits: test worlds only");
                return;
            }

            Plugin.Instance.StartCoroutine(TrollHitsTest.Run(player));
        }
    }

    internal static class TrollHitsTest
    {
        /// <summary>
        /// One armour case: the item prefab names to put in the chest, whether to use each piece's
        /// maximum quality instead of quality 1, and the enemy damage key value (100 means the key
        /// is removed).
        /// </summary>
        private sealed class Case
        {
            public string Name;
            public string[] Set;
            public bool Best;
            public float Combat;
        }

        private const int HitsPerCase = 8;
        private const float CaseSeconds = 90;

        private static readonly string[] Bronze = { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" };
        private static readonly string[] Iron = { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" };

        private static readonly Case[] Cases =
        {
            new Case { Name = "no armour, normal", Set = new string[0], Combat = 100 },
            new Case { Name = "bronze q1, normal", Set = Bronze, Combat = 100 },
            new Case { Name = "iron q1, normal", Set = Iron, Combat = 100 },
            new Case { Name = "iron best, normal", Set = Iron, Best = true, Combat = 100 },
            new Case { Name = "iron q1, hard", Set = Iron, Combat = 150 },
            new Case { Name = "iron best, hard", Set = Iron, Best = true, Combat = 150 }
        };

        /// <summary>
        /// One entry per recorded Troll hit, written by Probe.After as {taken, compared, worst};
        /// cleared before each case.
        /// </summary>
        internal static readonly List<float[]> Hits = new List<float[]>();
        /// <summary>
        /// Watched and Troll are non-null only while a case's strike loop runs, so the probe
        /// ignores every other hit in the world.
        /// </summary>
        internal static Character Watched;
        internal static Character Troll;

        /// <summary>
        /// Sum of GetArmor over the pieces placed in the chest for the current case; Probe.After
        /// uses it as the armour a player would count.
        /// </summary>
        internal static float PieceArmour;
        /// <summary>
        /// Per-hit values handed from the prefixes to the postfix; s_raw is reset to 0 after each
        /// logged hit, so a postfix with no matching prefix capture logs nothing.
        /// </summary>
        private static float s_raw;
        private static float s_afterArmour;
        private static bool s_staggering;
        private static bool s_blocking;

        private static int s_pass;
        private static int s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = 0;
            s_fail = 0;
            Log.Event("vc_trollhits: starting");

            bool godWas = player.InGodMode();
            bool debugTimeOfDayWas = EnvMan.instance.m_debugTimeOfDay;
            float debugTimeWas = EnvMan.instance.m_debugTime;

            if (!godWas)
            {
                player.SetGodMode(true);
            }

            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            forward.y = 0;
            right.y = 0;
            forward.Normalize();
            right.Normalize();

            // Citizen ids present before the test; cleanup removes only citizens whose ids are not
            // in this set, which includes the guard the tower hires.
            HashSet<string> before = new HashSet<string>(
                Citizen.All.Where(c => c != null).Select(c => c.Id));

            var spawned = new List<GameObject>();
            var buildings = new List<ColonyBuilding>();
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;

            // Records whether the enemy damage key existed and its value, so the finally block can
            // put it back exactly as it was.
            bool hadCombat = ZoneSystem.instance.GetGlobalKey(GlobalKeys.EnemyDamage, out float combatWas);

            var results = new Dictionary<string, float[]>();
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, CaseSeconds);

                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    origin + forward * 8,
                    Quaternion.LookRotation(forward), player.GetPlayerID(), 0);
                if (hall != null)
                {
                    buildings.Add(hall);
                }

                DevHelpers.KeepNothing(hall);

                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float waited = 0;
                // Waits up to 20 seconds in half-second steps for the hall to be founded, then
                // carries on either way.
                while (townHall != null && !townHall.Founded && waited < 20)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                DevHelpers.EndFirstDays(hall != null ? hall.ColonyId : "");

                ColonyBuilding tower = hall == null ? null
                    : DevHelpers.Place(BuildingTypes.Watchtower.PrefabName,
                        hall.transform.position + forward * 16 + right * 18,
                        hall.transform.rotation, player.GetPlayerID(), 0);
                if (tower != null)
                {
                    buildings.Add(tower);
                }

                ConstructionModule site = tower == null ? null : tower.GetComponent<ConstructionModule>();
                waited = 0;
                // Waits up to 15 seconds for the construction order to appear, finishes it at
                // once, then waits up to 40 seconds for IsBuilt.
                while (site != null && site.Order == null && waited < 15)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                if (site != null && site.Order != null)
                {
                    site.FinishNow();
                }

                waited = 0;
                while (site != null && !site.IsBuilt && waited < 40)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }

                WorkerModule work = tower != null ? tower.GetComponent<WorkerModule>() : null;
                Inventory chest = tower == null ? null : tower.GetComponent<Container>()?.GetInventory();
                // Without a worker module or a chest the cases cannot run; the yield break still
                // runs the finally block, so cleanup happens.
                if (work == null || chest == null)
                {
                    Check("The Watchtower stands with its chest", false);
                    yield break;
                }

                chest.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);

                foreach (Case c in Cases)
                {
                    Citizen guard = null;
                    float t = 0;
                    // Polls for up to 60 seconds for a hired worker whose body is loaded; t
                    // advances on the found pass too, which is harmless because the loop ends
                    // there.
                    while (guard == null && t < 60)
                    {
                        if (work.FindWorker(out Citizen w, out _) == WorkerModule.WorkerState.Loaded
                            && w != null && w.Body != null)
                        {
                            guard = w;
                        }
                        else
                        {
                            yield return new WaitForSeconds(0.5f);
                        }

                        t += 0.5f;
                    }

                    if (guard == null)
                    {
                        Check("The Watchtower has a guard for " + c.Name, false);
                        yield break;
                    }

                    // The key is removed when Combat is 100 and set to 150 otherwise; the log line
                    // below reports the resulting Game.m_enemyDamageRate.
                    if (c.Combat == 100)
                    {
                        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.EnemyDamage);
                    }
                    else
                    {
                        ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemyDamage, c.Combat);
                    }

                    // Clears armour left over from the previous case; ToList copies the matches
                    // first so the inventory is not changed while it is enumerated.
                    foreach (ItemDrop.ItemData old in chest.GetAllItems().Where(IsArmour).ToList())
                    {
                        chest.RemoveItem(old);
                    }

                    PieceArmour = 0;

                    var qualities = new List<int>();
                    var want = new Dictionary<string, int>();
                    foreach (string name in c.Set)
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                        if (prefab == null)
                        {
                            continue;
                        }

                        // Each piece is a clone of the prefab's item data with its quality forced,
                        // for example the best iron cases use m_maxQuality. Durability is then set
                        // to the maximum for that quality.
                        ItemDrop.ItemData piece = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        piece.m_dropPrefab = prefab;
                        piece.m_stack = 1;
                        piece.m_quality = c.Best ? piece.m_shared.m_maxQuality : 1;
                        piece.m_durability = piece.GetMaxDurability();
                        chest.AddItem(piece);
                        PieceArmour += piece.GetArmor();
                        qualities.Add(piece.m_quality);
                        want[name] = piece.m_quality;
                    }

                    // An empty set counts as worn at once. Otherwise every name must be equipped
                    // on the guard at the wanted quality, checked every half second for up to 40
                    // seconds. A name whose prefab was missing can never match, so that loop runs
                    // the full 40 seconds.
                    bool worn = c.Set.Length == 0;
                    t = 0;
                    while (!worn && t < 40)
                    {
                        yield return new WaitForSeconds(0.5f);
                        worn = guard.Body != null && c.Set.All(name =>
                            guard.Body.GetInventory().GetAllItems().Any(i =>
                                i.m_dropPrefab != null && i.m_dropPrefab.name == name
                                    && (!want.TryGetValue(name, out int q) || i.m_quality == q)
                                    && guard.Body.IsItemEquiped(i)));
                        t += 0.5f;
                    }

                    yield return new WaitForSeconds(2);

                    // If the guard's body unloaded during the wait, the case is skipped and leaves
                    // no entry in results.
                    if (guard.Body == null)
                    {
                        continue;
                    }

                    // counted is the guard job's own armour figure, and setWorn sums only the
                    // equipped items from this case's set. The two are compared in the
                    // best-quality check below.
                    float counted = GuardJob.ArmourOf(guard.Body);
                    float setWorn = guard.Body.GetInventory().GetAllItems()
                        .Where(i => i.m_dropPrefab != null
                            && c.Set.Contains(i.m_dropPrefab.name)
                            && guard.Body.IsItemEquiped(i))
                        .Sum(i => i.GetArmor());

                    if (c.Set.Length == 0)
                    {
                        PieceArmour = 0;
                    }

                    float health = guard.Body.GetMaxHealth();
                    guard.Body.SetHealth(health);

                    Log.Event(string.Format(
                        "vc_trollhits: {0}: wears {1}, counted armour {2:0.0}, the pieces at quality {3} give {4:0.0}, "
                            + "max health {5:0}, enemy damage rate {6:0.00}",
                        c.Name, worn ? "the set" : "NOT the set", counted,
                        string.Join("/", qualities.Select(q => q.ToString())), PieceArmour,
                        health, Game.m_enemyDamageRate));

                    // The guard's maximum health must come within 1 point of what
                    // GuardDuty.MaxHealth gives for the base health, the fighting skill and the
                    // armour actually worn.
                    float want_health = GuardDuty.MaxHealth(guard.Body.GetMaxHealthBase(),
                        guard.Record.Fighting, setWorn);
                    Check(string.Format("{0}: the guard's health counts 2 a point of the armour worn (max {1:0}, want {2:0} from armour {3:0.0})",
                        c.Name, health, want_health, setWorn),
                        Mathf.Abs(health - want_health) < 1);

                    Vector3 at = guard.Body.transform.position;
                    // The Troll spawns 7 metres beyond the guard on the side away from the test
                    // origin. If the guard stands within 0.5 metres of the origin (squared length
                    // 0.25), the player's forward direction is used instead.
                    Vector3 from = at - origin;
                    from.y = 0;
                    from = from.sqrMagnitude > 0.25f ? from.normalized : forward;

                    DevHelpers.ClearMonsters(at, 60);

                    Vector3 spot = at + from * 7;
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);

                    Character troll = DevHelpers.Spawn("Troll", spot)?.GetComponent<Character>();
                    if (troll == null)
                    {
                        Check("A Troll stands for " + c.Name, false);
                        continue;
                    }

                    spawned.Add(troll.gameObject);
                    Hits.Clear();
                    Watched = guard.Body;
                    Troll = troll;

                    bool died = false;
                    waited = 0;
                    // Ends after 8 recorded hits, 90 seconds, the guard dying or the Troll dying.
                    // The Troll is healed to full whenever it drops under half health, so the
                    // guard cannot end the case early by winning.
                    while (waited < CaseSeconds && Hits.Count < HitsPerCase)
                    {
                        yield return new WaitForSeconds(0.5f);
                        waited += 0.5f;

                        if (guard == null || guard.Body == null || guard.Body.IsDead())
                        {
                            died = true;
                            break;
                        }

                        if (troll == null || troll.IsDead())
                        {
                            break;
                        }

                        if (troll.GetHealth() < troll.GetMaxHealth() * 0.5f)
                        {
                            troll.SetHealth(troll.GetMaxHealth());
                        }
                    }

                    // Watched and Troll are cleared before the Troll is destroyed, so the probe
                    // stops recording first.
                    Watched = null;
                    Troll = null;
                    if (troll != null)
                    {
                        ZNetScene.instance.Destroy(troll.gameObject);
                    }

                    // Averages fall back to 0 when no hits were recorded.
                    float[] taken = Hits.Select(h => h[0]).ToArray();
                    float[] compared = Hits.Select(h => h[1]).ToArray();
                    float[] playerHits = Hits.Select(h => h[2]).ToArray();
                    float average = taken.Length > 0 ? taken.Average() : 0;
                    float comparedAverage = compared.Length > 0 ? compared.Average() : 0;
                    float playerAverage = playerHits.Length > 0 ? playerHits.Average() : 0;

                    Log.Event($"vc_trollhits: {c.Name} ended: {Hits.Count} hits"
                        + $"{(died ? ", the guard fell outright" : "")}; per hit today {average:0.0}, "
                        + $"with armour where a player's counts {comparedAverage:0.0}, a player {playerAverage:0.0}; falls after {FallsAfter(taken, health)} today, "
                        + $"{FallsAfter(compared, health)} with the order fixed (at {health:0} health), "
                        + $"a player at 100 health after {FallsAfter(playerHits, 100)}");

                    // Layout: counted armour, piece armour, max health, average taken, average
                    // compared, average player, hit count; the iron and bronze comparison reads
                    // index 3.
                    results[c.Name] = new[] { counted, PieceArmour, health, average, comparedAverage, playerAverage, Hits.Count };

                    // At least 3 hits are required for the case to show that the Troll actually
                    // engaged.
                    Check($"{c.Name}: the Troll hits the guard ({Hits.Count} hits)", Hits.Count >= 3);

                    // Only the best-quality cases check quality: the worn set must be within 0.5
                    // of the chest pieces' armour, and counted must not fall more than 0.5 below
                    // it.
                    if (c.Best)
                    {
                        Check($"{c.Name}: the guard's armour counts its quality (the set worn gives {setWorn:0.0}, counted {counted:0.0}, the pieces give {PieceArmour:0.0})",
                            Mathf.Abs(setWorn - PieceArmour) < 0.5f && counted >= PieceArmour - 0.5f);
                    }

                    // Allows 5 percent plus half a point over the player's average; for example, a
                    // player average of 20 allows the guard up to 21.5.
                    if (c.Set.Length > 0 && Hits.Count > 0)
                    {
                        Check($"{c.Name}: a Troll's hit costs the guard no more than a player in the same armour (guard {average:0.0}, player {playerAverage:0.0})",
                            average <= playerAverage * 1.05f + 0.5f);
                    }

                    if (guard != null && guard.Body != null && !guard.Body.IsDead())
                    {
                        guard.Body.SetHealth(guard.Body.GetMaxHealth());
                    }

                    yield return new WaitForSeconds(3);
                }

                // Runs only if both cases produced results. Iron must average at most 85 percent
                // of bronze; for example, 40 per hit in bronze allows at most 34 in iron.
                if (results.TryGetValue("iron q1, normal", out float[] ironN)
                    && results.TryGetValue("bronze q1, normal", out float[] bronzeN))
                {
                    Check($"Iron at normal: the guard takes clearly less per hit than in bronze (iron {ironN[3]:0.0}, bronze {bronzeN[3]:0.0})",
                        ironN[3] <= bronzeN[3] * 0.85f);
                }
            }
            finally
            {
                Watched = null;
                Troll = null;

                // Puts the enemy damage key back to the captured value, or removes it if it did
                // not exist, whichever case ran last.
                if (hadCombat)
                {
                    ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemyDamage, combatWas);
                }
                else
                {
                    ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.EnemyDamage);
                }

                ColonyConfig.NewcomersWalkIn.Value = walkInWas;

                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = debugTimeOfDayWas;
                    EnvMan.instance.m_debugTime = debugTimeWas;
                }

                if (!godWas && player != null)
                {
                    player.SetGodMode(false);
                }

                foreach (Citizen made in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                {
                    Remove(made.gameObject);
                }

                foreach (GameObject go in spawned.Where(g => g != null))
                {
                    Remove(go);
                }

                foreach (ColonyBuilding built in buildings.Where(b => b != null))
                {
                    Remove(built.gameObject);
                }

                Log.Event($"vc_trollhits: done {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>
        /// Adds the hits in order and names the first hit at which the total reaches the given
        /// health. For example, hits {30, 40, 50} against 100 health give totals of 30, 70 and 120,
        /// so the result is "hit 3". If the total never reaches it, the result is "none of N".
        /// </summary>
        private static string FallsAfter(float[] hits, float health)
        {
            float total = 0;
            for (int i = 0; i < hits.Length; i++)
            {
                total += hits[i];
                if (total >= health)
                {
                    return $"hit {i + 1}";
                }
            }

            return $"none of {hits.Length}";
        }

        /// <summary>
        /// Matches on the enum value's name, so helmet, chest, legs and shoulder items count as
        /// armour and the Club left in the chest does not.
        /// </summary>
        private static bool IsArmour(ItemDrop.ItemData item)
        {
            string type = item.m_shared.m_itemType.ToString();
            return type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder";
        }

        private static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        /// <summary>
        /// Counts passes and failures for the final summary line and logs each result as it
        /// happens.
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

            Log.Event("vc_trollhits: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        /// <summary>
        /// Three patches on Character.RPC_Damage. First runs at priority 800, ahead of other
        /// prefixes, to read the untouched hit. Last runs at priority 0, after them, to read the
        /// hit as they left it. After runs once the method has applied the damage.
        /// </summary>
        [HarmonyPatch]
        private static class Probe
        {
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPostfix]
            private static void After(Character __instance, HitData hit, float __state)
            {
                if (!Watching(__instance, hit))
                {
                    return;
                }

                if (s_raw <= 0)
                {
                    return;
                }

                float now = __instance.GetHealth();
                float taken = Mathf.Max(0, __state - now);

                float world = Game.instance.GetDifficultyDamageScalePlayer(__instance.transform.position)
                    * Game.m_enemyDamageRate;
                float worst = HitData.DamageTypes.ApplyArmor(s_raw * world, PieceArmour);

                float raw = s_raw * world;
                if (s_staggering)
                {
                    raw *= 2;
                }

                // d is taken divided by the scaled after-prefix damage, clamped to 0..1. For
                // example, 30 taken against 40 gives 0.75, so a raw 80 becomes 60 before armour.
                // When the scaled after-prefix damage is 0, d is 1.
                float d = s_afterArmour * world * (s_staggering ? 2 : 1) > 0
                    ? Mathf.Clamp01(taken / (s_afterArmour * world
                        * (s_staggering ? 2 : 1)))
                    : 1;

                float compared = HitData.DamageTypes.ApplyArmor(raw * d, PieceArmour);

                Hits.Add(new[] { taken, compared, worst });
                Log.Event($"vc_trollhits: hit {Hits.Count}: raw {s_raw:0.0}, after the guard's armour {s_afterArmour:0.0}, "
                    + $"taken {taken:0.0} (world x{world:0.00}{(s_staggering ? ", staggered x2" : "")}{(s_blocking ? ", blocking" : "")}); "
                    + $"armour where a player's counts {compared:0.0}; "
                    + $"a player {worst:0.0}; health {__instance.GetHealth():0}/{__instance.GetMaxHealth():0}");

                s_raw = 0;

                // Heals the guard to full below half health so the case can reach its hit count;
                // dead guards are left alone so the strike loop can see the death.
                if (!__instance.IsDead() && __instance.GetHealth() < __instance.GetMaxHealth() * 0.5f)
                {
                    __instance.SetHealth(__instance.GetMaxHealth());
                }
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            [HarmonyPriority(800)]
            private static void First(Character __instance, HitData hit, out float __state)
            {
                // __state is set before the Watching test so After always receives a health value;
                // Harmony passes it from this prefix to the postfix.
                __state = __instance != null ? __instance.GetHealth() : 0;

                if (!Watching(__instance, hit))
                {
                    return;
                }

                s_raw = hit.GetTotalDamage();
                s_staggering = __instance.IsStaggering();
                s_blocking = __instance.IsBlocking();
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            [HarmonyPriority(0)]
            private static void Last(Character __instance, HitData hit)
            {
                if (Watching(__instance, hit))
                {
                    s_afterArmour = hit.GetTotalDamage();
                }
            }

            /// <summary>
            /// Matches by reference both the damaged character against Watched and the hit's
            /// attacker against Troll; any null fails the test.
            /// </summary>
            private static bool Watching(Character c, HitData hit)
            {
                return c != null
                    && Watched != null && ReferenceEquals(c, Watched)
                    && hit != null && Troll != null
                    && ReferenceEquals(hit.GetAttacker(), Troll);
            }
        }
    }
}
