/*
 * Runs a woodcutter gear test on a test world. The console command only checks the world and
 * starts the coroutine on the plugin, so the test can wait in game time. The coroutine founds a
 * Town Hall, places a level-2 Lumberjack's Hut and plants birches behind it. It then puts a flint
 * axe and later a bronze axe into the hall's chest and records four numbered checks in the static
 * pass and fail counters. Every later step needs the hall founded, and checks 2 to 4 need a
 * lumberjack. The finally block restores settings and destroys everything spawned, including the
 * colony's citizens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
    // vc_axetrees: a camp with a level-2 Lumberjack's Hut whose lumberjack owns the camp's flint axe, and only birches round it.
    // The status says a birch needs a better axe, a bronze axe put in the camp's chest becomes the lumberjack's own (the flint one
    // goes back to a chest) and a birch is felled. Test worlds only; removes everything it made.
    internal sealed class AxeTreesCommand : ConsoleCommand
    {
        public override string Name => "vc_axetrees";
        public override string Help =>
            "VikingColonies (test worlds): a camp here with a level-2 Lumberjack's Hut, a flint axe its lumberjack's own and only birches round it; the status asks for a better axe; a bronze axe put in the camp's chest becomes theirs (the flint one back in a chest) and they fell a birch. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Refuses without a local player or network, or on any world that TestWorlds does not
            // accept.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_axetrees: test worlds only");
                return;
            }

            Plugin.Instance.StartCoroutine(AxeTreesTest.Run(player));
        }
    }

    internal static class AxeTreesTest
    {
        /// <summary>
        /// Prefab names for the two axes. The status key is compared with Citizen.Status as a raw
        /// key, before localisation.
        /// </summary>
        private const string Flint = "AxeFlint";
        private const string Bronze = "AxeBronze";
        private const string NeedsBetterAxe = "$vc_status_trees_need_axe";

        /// <summary>
        /// Used three ways: the spawn loop alternates between the two names, StandingBirches
        /// matches on them, and the tier bounds take their minimum and maximum.
        /// </summary>
        private static readonly string[] Birches = { "Birch1", "Birch2" };

        /// <summary>
        /// Reset at the start of Run and read by the summary in the finally block, so they only
        /// hold the latest run's results.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// A null citizen counts as owning nothing, so checks on a missing lumberjack fail instead
        /// of throwing.
        /// </summary>
        private static bool Owns(Citizen citizen, string prefab) =>
            citizen != null && citizen.Record.Gear.Any(g => g.Prefab == prefab);

        /// <summary>
        /// Unity's overloaded == makes a destroyed object equal null. A felled birch therefore
        /// drops out of this count, as does one that has lost its TreeBase.
        /// </summary>
        private static int StandingBirches(List<UnityEngine.GameObject> made) =>
            made.Count(g => g != null && Birches.Contains(Utils.GetPrefabName(g)) && g.GetComponent<TreeBase>() != null);

        /// <summary>
        /// The number only labels the log line. Several checks may share a number.
        /// </summary>
        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_axetrees: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }

        public static IEnumerator Run(Player player)
        {
            // Stays empty until the hall is founded. The finally block uses its length to decide
            // whether to gather the colony's citizens for removal.
            string colony = "";
            s_pass = s_fail = 0;
            Log.Event("vc_axetrees: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 centre = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            // Flattening both vectors keeps the layout offsets level however far the camera is
            // pitched.
            forward.y = right.y = 0;
            forward.Normalize();
            right.Normalize();
            Quaternion rot = Quaternion.LookRotation(forward);

            var made = new List<UnityEngine.GameObject>();
            // Saved so the finally block can restore it. It is switched off only for the length of
            // the test.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(centre, 90f);

                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, centre + forward * 8f, rot, player.GetPlayerID());
                if (hall != null) made.Add(hall.gameObject);
                DevHelpers.KeepNothing(hall);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every 0.5 s for up to 20 s. A null TownHallModule ends the loop at once
                // and falls into the failure branch.
                for (float t = 0; townHall != null && !townHall.Founded && t < 20f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                // On this branch only check 1 is recorded (as a fail), and control goes straight
                // to cleanup.
                if (townHall == null || !townHall.Founded)
                {
                    Check(1, "A Town Hall is founded", false);
                }
                else
                {
                    colony = hall.ColonyId;
                    Vector3 hut = hall.transform.position;
                    // Null when the hall has no Container. GearTest.Put receives it unchanged.
                    Inventory inventory = hall.GetComponent<Container>()?.GetInventory();

                    // The hall stands 8 m ahead of the player, so the hut at 16 m back from the
                    // hall lands about 8 m behind the player.
                    ColonyBuilding lumberHut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, GearTest.OnGround(hut - forward * 16f), rot, player.GetPlayerID(), 0f, true);
                    if (lumberHut != null) made.Add(lumberHut.gameObject);
                    GearTest.RemoveAxes(colony);
                    yield return GearTest.Finish(lumberHut);

                    // level 2, then birches only round it
                    lumberHut?.SetLevel(2);
                    // Repeated after the hut is finished and levelled, so no axe is left in the
                    // colony before the flint one is put in.
                    GearTest.RemoveAxes(colony);
                    Vector3 spot = lumberHut != null ? lumberHut.transform.position : hut;
                    // Clears a 60 m radius first, so the four birches spawned next are the only
                    // trees near the hut.
                    GearTest.ClearAround(spot, 60f);
                    for (int i = 0; i < 4; i++)
                    {
                        // For i = 0..3 the offsets behind the hut are 12, 15, 12 and 15 m, and
                        // sideways -9, -3, +3 and +9 m. That makes a staggered row of Birch1 and
                        // Birch2.
                        var tree = DevHelpers.Spawn(Birches[i % 2], GearTest.OnGround(spot - forward * (12f + 3f * (i % 2)) + right * (6f * i - 9f)));
                        if (tree != null) made.Add(tree);
                    }

                    int minBirch = Birches.Min(b => TreeCatalogBuilder.Catalog.TierOf(b));
                    int maxBirch = Birches.Max(b => TreeCatalogBuilder.Catalog.TierOf(b));
                    // Falls back to -1 when the prefab or its ItemDrop is missing. A flint of -1
                    // still satisfies minBirch > flintTier, but a bronze of -1 fails maxBirch <=
                    // bronzeTier.
                    int flintTier = ObjectDB.instance.GetItemPrefab(Flint)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_toolTier ?? -1;
                    int bronzeTier = ObjectDB.instance.GetItemPrefab(Bronze)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_toolTier ?? -1;
                    // Uses the hut's actual level, or 0 when no hut was placed.
                    int bronzeCap = HutLevels.ToolTierCap(ToolKind.Axe, lumberHut?.Level ?? 0);
                    Log.Event($"vc_axetrees: a birch needs tier {minBirch}; flint {flintTier}, bronze {bronzeTier}; the hut's level {lumberHut?.Level ?? 0} allows {bronzeCap}");
                    Log.Event($"vc_axetrees: a {Flint} put in the camp's chest: {GearTest.Put(inventory, Flint, 1f)}");

                    Citizen lumberjack = null;
                    // Waits up to 60 s for the hut to have a worker who owns the flint axe. Once
                    // found, the worker is kept, and the loop only waits for ownership.
                    for (float t = 0; (lumberjack == null || !Owns(lumberjack, Flint)) && t < 60f; t += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        lumberjack = lumberjack ?? GearTest.WorkerOf(lumberHut);
                    }

                    Check(1, "A level-2 Lumberjack's Hut hires a lumberjack who takes the camp's flint axe as their own, and a birch needs more than " +
                             $"flint and no more than the level allows ({lumberjack?.CitizenName ?? "nobody"}, owns flint {Owns(lumberjack, Flint)}; birch {minBirch}, " +
                             $"flint {flintTier}, bronze {bronzeTier}, cap {bronzeCap})",
                        lumberjack != null && Owns(lumberjack, Flint) && minBirch > flintTier && maxBirch <= bronzeTier && bronzeTier <= bronzeCap);
                    // Leaving here still runs the finally block, because yield break inside a try
                    // in an iterator triggers it.
                    if (lumberjack == null) yield break;

                    for (float t = 0; lumberjack.Status != NeedsBetterAxe && t < 60f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                    Check(2, $"With only birches round, {lumberjack.CitizenName}'s status asks for a better axe " +
                             $"('{Localization.instance.Localize(lumberjack.Status ?? "")}')",
                        lumberjack.Status == NeedsBetterAxe);

                    Log.Event($"vc_axetrees: a {Bronze} put in the camp's chest: {GearTest.Put(inventory, Bronze, 1f)}");
                    // Waits up to 45 s until bronze is owned and exactly one flint axe sits in the
                    // colony's chests. Check 3 also requires that no bronze is left in the chests.
                    for (float t = 0; (!Owns(lumberjack, Bronze) || GearTest.CountIn(colony, Flint) != 1) && t < 45f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                    Check(3, $"The bronze axe the status asked for becomes {lumberjack.CitizenName}'s own within 45 s and the flint one goes back to a chest " +
                             $"(owns bronze {Owns(lumberjack, Bronze)}, owns flint {Owns(lumberjack, Flint)}; in the chests: bronze {GearTest.CountIn(colony, Bronze)}, " +
                             $"flint {GearTest.CountIn(colony, Flint)}; status '{Localization.instance.Localize(lumberjack.Status ?? "")}')",
                        Owns(lumberjack, Bronze) && !Owns(lumberjack, Flint) && GearTest.CountIn(colony, Bronze) == 0 && GearTest.CountIn(colony, Flint) == 1);

                    // Snapshot of standing birches. The loop polls once a second, for up to 120 s,
                    // until the count drops below it.
                    int before = StandingBirches(made);
                    for (float t = 0; StandingBirches(made) >= before && t < 120f; t += 1f) yield return new WaitForSeconds(1f);
                    Check(4, $"{lumberjack.CitizenName} fells a birch within 120 s ({before - StandingBirches(made)} felled of {before}; status " +
                             $"'{Localization.instance.Localize(lumberjack.Status ?? "")}')",
                        StandingBirches(made) < before);
                }
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                EnvMan.instance.m_debugTimeOfDay = false;
                DevHelpers.ClearLogs(centre, 80f);
                // Adds the colony's citizens so the hired lumberjack is removed along with the
                // buildings and trees.
                if (colony.Length > 0) made.AddRange(Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Select(c => c.gameObject));
                // Distinct keeps an object from being destroyed twice. Only objects with a valid
                // ZNetView are destroyed, and this client takes ownership first.
                foreach (var g in made.Where(g => g != null).Distinct())
                {
                    var view = g.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        if (!view.IsOwner()) view.ClaimOwnership();
                        ZNetScene.instance.Destroy(g);
                    }
                }
                Log.Event($"vc_axetrees: done — {s_pass} passed, {s_fail} failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"vc_axetrees: {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
