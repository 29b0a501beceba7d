/*
 * Registers a cheat console command that, on test worlds only, starts a coroutine that works
 * across many frames. The coroutine places a Town Hall and a Builder's Hut near the player and
 * waits for the hall to be founded and for the hut to join the colony and be built. It checks the
 * hut's upgrade preview before and after the colony's area is shrunk below the hut's distance,
 * then asks for the upgrade. Pass and fail counts are kept in static counters that are reset at
 * the start of each run. A finally block restores the changed settings and removes what was
 * placed, whichever way the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_outsidetest — a colony building standing outside its colony's area may be upgraded.
    ///
    /// Town Hall at 2 and a Builder's Hut 32 m from it, built; then the colony's area made 20 m
    /// with no growth per level, so the hut stands outside it, and its upgrade to level 2 asked:
    /// it isn't refused as outside its colony. It removes what it made.
    /// </summary>
    internal sealed class OutsideUpgradeTestCommand : ConsoleCommand
    {
        public override string Name => "vc_outsidetest";
        public override string Help => "VikingColonies (test worlds): a Town Hall at level 2 and a Builder's Hut " +
            "32 m from it, built; then the colony's area made 20 m (Colony.ColonyRadius 20, its least, and Town " +
            "Hall.RadiusPerLevel 0, put back after), so the hut stands outside it, and its upgrade to level 2 " +
            "asked: it isn't refused for standing outside the colony. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player human = Player.m_localPlayer;
            // The null checks come first, so GetWorldName is only called once a network instance
            // exists. If any check fails, nothing is started.
            if (human == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_outsidetest: test worlds only");
                return;
            }

            // Run returns at once, and the results arrive later through the log and a
            // centre-screen message.
            Plugin.Instance.StartCoroutine(OutsideUpgradeTest.Run(human));
        }
    }

    internal static class OutsideUpgradeTest
    {
        private const string Name = "vc_outsidetest";
        private static int s_pass;
        private static int s_fail;

        /// <summary>
        /// Gives "no next level" for a null preview and only the colour when there are no findings.
        /// Otherwise it gives the colour followed by the red reasons, or "none", as in "Green, red:
        /// none".
        /// </summary>
        private static string Describe(UpgradePreview preview)
        {
            if (preview == null) return "no next level";
            return preview.Findings == null
                ? $"{preview.Site.Colour}"
                : $"{preview.Site.Colour}, red: {(preview.Findings.Red.Count == 0 ? "none" : string.Join(", ", preview.Findings.Red.Select(r => r.ToString()).ToArray()))}";
        }

        /// <summary>
        /// Counts the result and logs one line, e.g. Check(3, "x", false) logs "vc_outsidetest:
        /// check 3 FAIL x".
        /// </summary>
        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"{Name}: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event($"{Name}: starting");

            // God mode is switched on here and is not switched off in the finally block.
            if (!player.InGodMode()) player.SetGodMode(true);
            // Placement and both cleanup radii are centred on where the player stood when the run
            // began.
            Vector3 patch = player.transform.position;
            Quaternion any = Quaternion.identity;
            long owner = player.GetPlayerID();
            var placed = new List<GameObject>();

            // These are read before the try block so the finally block can restore them after a
            // yield break or an exception.
            float savedRadius = ColonyConfig.ColonyRadius.Value;
            float savedGrowth = ColonyConfig.HallRadiusPerLevel.Value;
            bool savedWalkIn = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                // No newcomers walk in while the test runs.
                ColonyConfig.NewcomersWalkIn.Value = false;

                DevHelpers.ClearMonsters(patch, 80f, true);

                // Vector3.back is −z, so the hall sits 10 m behind the patch and the hut, placed
                // 22 m along +z, ends up about 32 m away.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, patch + Vector3.back * 10f, any, owner);
                if (hall != null) placed.Add(hall.gameObject);
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every 0.5 s for up to 20 s, which is at most 40 waits, and stops early
                // once the hall is founded.
                for (float t = 0f; townHall != null && !townHall.Founded && t < 20f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);

                if (hall == null || townHall == null || !townHall.Founded)
                {
                    // Returning with yield break still runs the finally block, so the cleanup and
                    // the summary happen on failure too.
                    Check(1, $"A Town Hall is founded (hall {hall != null})", false);
                    yield break;
                }

                // The hall at level 2
                hall.SetLevel(2);

                // A hall still under construction is finished first.
                var hallSite = hall.GetComponent<ConstructionModule>();
                // This is a fixed 6 s wait whenever the hall has a construction module, because
                // the loop never looks at the order's state.
                for (float t = 0f; hallSite != null && t < 6f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (hallSite != null && hallSite.Order != null && hallSite.Order.State != BuildState.Done)
                    yield return OwnPieceTest.Finish(hallSite);

                // A Builder's Hut (which can be upgraded), 22 m ahead on the ground — 32 m from the hall.
                Vector3 hutAt = OwnPieceTest.OnGround(patch + Vector3.forward * 22f);
                ColonyBuilding hut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, hutAt, any, owner);
                if (hut != null) placed.Add(hut.gameObject);
                // Waits up to 15 s for the hut's ColonyId to match the hall's.
                for (float t = 0f; hut != null && hut.ColonyId != hall.ColonyId && t < 15f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                var hutSite = hut != null ? hut.GetComponent<ConstructionModule>() : null;

                // If hut is null then hutSite is null too, so the short-circuit means hut.ColonyId
                // is never read on a null hut.
                if (hutSite == null || hut.ColonyId != hall.ColonyId)
                {
                    Check(1, $"A Builder's Hut is placed in the colony (hut {hut != null})", false);
                    yield break;
                }

                yield return OwnPieceTest.Finish(hutSite);

                yield return new WaitForSeconds(2f);
                hutSite.MendNow(); // tidied first, so the site check is about the area alone

                // The upgrade isn't refused for the area while the hut stands in the colony...
                UpgradePreview preview = hutSite.PreviewUpgrade();
                // A null preview (no next level) or a preview without findings fails this check,
                // just as an OutsideColony red reason does.
                Check(1, $"The Builder's Hut is built at level {hut.Level} in the colony, and its upgrade " +
                    $"there is not refused for the area (site {Describe(preview)})",
                    hutSite.IsBuilt && preview != null && preview.Findings != null
                    && !preview.Findings.Red.Contains(RedReason.OutsideColony));

                // ...then the colony keeps only 20 m of ground and no level adds any, so the hut
                // built is outside it.
                ColonyConfig.ColonyRadius.Value = 20f;
                ColonyConfig.HallRadiusPerLevel.Value = 0f;
                // Waits one frame before the area circles are read again.
                yield return null;

                // Make the reason plain: the colony's area no longer holds the hut.
                List<AreaCircle> keeps = ColonyAreas.CirclesOf(hall.ColonyId);
                // Check 2 needs both conditions: the hut is outside every circle of the area and
                // still belongs to the hall's colony.
                bool outside = !ColonyArea.Contains(keeps, ColonyAreas.Ground(hut.transform.position));
                Check(2, $"With Colony.ColonyRadius {ColonyConfig.ColonyRadius.Value:0} the hut stands outside the " +
                    $"colony's area ({string.Join(", ", keeps.Select(c => $"{c.Radius:0} m").ToArray())}, " +
                    $"the hut {Utils.DistanceXZ(hut.transform.position, hall.transform.position):0.0} m from the " +
                    $"hall, still the colony's {hut.ColonyId == hall.ColonyId})", outside && hut.ColonyId == hall.ColonyId);

                UpgradePreview outsidePreview = hutSite.PreviewUpgrade();
                Check(3, $"Its upgrade's site check doesn't say it stands outside the colony (site {Describe(outsidePreview)})",
                    outsidePreview != null && outsidePreview.Findings != null && !outsidePreview.Findings.Red.Contains(RedReason.OutsideColony));

                hutSite.RequestUpgrade();
                // Polls every 0.5 s for up to 10 s for the upgrade to start.
                for (float t = 0f; !hutSite.IsUpgrading && t < 10f; t += 0.5f) yield return new WaitForSeconds(0.5f);

                Check(4, $"The upgrade asked is taken up (upgrading {hutSite.IsUpgrading}, the order " +
                    $"{(hutSite.Order != null ? hutSite.Order.State.ToString() : "none")})", hutSite.IsUpgrading);
            }
            finally
            {
                // The settings are restored on every exit path.
                ColonyConfig.ColonyRadius.Value = savedRadius;
                ColonyConfig.HallRadiusPerLevel.Value = savedGrowth;
                ColonyConfig.NewcomersWalkIn.Value = savedWalkIn;

                // The Where clause skips objects already destroyed, because Unity's null
                // comparison is true for them. After that, whatever colonies remain within 60 m
                // are wiped.
                foreach (GameObject go in placed.Where(g => g != null)) OwnPieceTest.Remove(go);
                Log.Event($"{Name}: removed what it made: " + DevHelpers.WipeColonies(patch, 60f));

                Log.Event($"{Name}: done — {s_pass} passed, {s_fail} failed");
                // The null-conditional covers the case where the local player is gone by the time
                // the run ends.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"{Name}: {s_pass} passed, {s_fail} failed");
            }
        }
    }
}
