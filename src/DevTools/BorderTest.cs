/*
 * Checks the Watchtower placement preview against a colony border. The command refuses outside
 * test worlds and while a run is in progress, then starts RunTest on the plugin. RunTest sets the
 * colony radius to 48 m, founds a Town Hall and equips the hammer with the Watchtower selected. It
 * then visits four spots one after another. At each spot Spot sets MaxReach, walks the player up
 * and aims for 1.5 s, then reads the placement ghost through a Harmony field ref. It compares
 * ColonyAreas' rule, the preview text and the AreaRings values, and takes two screenshots.
 * Settings, camera, hall, hammer and the busy flag are restored in finally.
 */
using System;
using System.Collections;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Visuals;

namespace VikingColonies.DevTools
{
    /// vc_bordertest: a Town Hall founded here and the hammer with a Watchtower chosen, aimed at four spots round it — by the
    /// hall (no new land), by its border (the full circle), across its border (the cut), and where nothing fits. At each one
    /// it checks what the rule says would be added, that the line under the crosshair and the shown rings say the same, and
    /// takes a picture of the spot and of it from above.
    internal sealed class BorderTest : ConsoleCommand
    {
        /// <summary>
        /// Harmony field reference to Player's private placement ghost. It is read once per spot,
        /// after aiming.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// Stands in for ColonyRadius during the test, so the spot distances of 12, 30, 36 and 43 m
        /// are measured against a 48 m border.
        /// </summary>
        private const float HallRadius = 48f;
        private static int s_pass, s_fail;
        /// <summary>
        /// Set before the coroutine starts and cleared only in RunTest's finally block, so a second
        /// command is ignored until a run ends.
        /// </summary>
        private static bool s_busy;

        public override string Name => "vc_bordertest";
        public override string Help =>
            "VikingColonies (test worlds): a Town Hall here and a Watchtower's outline aimed at four spots round it; " +
            "checks the land each would add (its amber ring and the line under the crosshair) and takes a picture of each";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_bordertest: test worlds only");
                return;
            }
            var player = Player.m_localPlayer;
            // A busy or missing player returns silently, without the test-world message.
            if (player == null || s_busy) return;
            s_busy = true;
            Plugin.Instance.StartCoroutine(RunTest(player));
        }

        private static IEnumerator RunTest(Player p)
        {
            s_pass = s_fail = 0;
            // Reset here and again at every spot, so the tint check only sees colour taken during
            // that spot.
            AreaRings.TintedWith = "";
            Log.Event("vc_bordertest: starting");
            float radiusWas = Config.ColonyConfig.ColonyRadius.Value;
            float reachWas = Config.ColonyConfig.MaxReach.Value;
            var basePos = p.transform.position;
            var forward = new Vector3(p.transform.forward.x, 0f, p.transform.forward.z).normalized;
            // Looking straight up or down flattens forward to near zero. In that case world
            // forward is used instead, so the spot offsets stay defined.
            if (forward.sqrMagnitude < 0.5f) forward = Vector3.forward;
            ColonyBuilding hall = null;
            try
            {
                Config.ColonyConfig.ColonyRadius.Value = HallRadius;
                DevHelpers.ClearMonsters(basePos, 90f);
                hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, basePos + forward * 8f, Quaternion.LookRotation(forward), p.GetPlayerID());
                DevHelpers.KeepNothing(hall);
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every 0.5 s for up to 20 s for the hall to be founded.
                for (float t = 0; townHall != null && !townHall.Founded && t < 20f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                if (hall == null || townHall == null || !townHall.Founded)
                {
                    Check("A Town Hall founded for the test", false);
                    // These early exits still run the finally block, which restores config and
                    // destroys the hall.
                    yield break;
                }
                if (!ChooseTower(p))
                {
                    Check("The hammer in hand with the Watchtower chosen", false);
                    yield break;
                }
                var centre = hall.transform.position;
                // (name, where the crosshair points, the reach allowed, and how its circle comes out there)
                yield return Spot(p, "by-the-hall",   centre + forward * 12f, forward, 150f, TowerAdds.NoNewLand);
                yield return Spot(p, "by-the-border", centre + forward * 30f, forward, 150f, TowerAdds.Full);
                yield return Spot(p, "cut",           centre + forward * 36f, forward,  50f, TowerAdds.Cut);
                yield return Spot(p, "none-fits",     centre + forward * 43f, forward,  50f, TowerAdds.NoneFits);
            }
            finally
            {
                // Turns off any overhead camera left on if a spot was interrupted between its two
                // screenshots.
                CamCommand.Off();
                Config.ColonyConfig.ColonyRadius.Value = radiusWas;
                Config.ColonyConfig.MaxReach.Value = reachWas;
                if (hall != null) ZNetScene.instance.Destroy(hall.gameObject);
                if (p != null)
                {
                    // Unequips whichever hammer is in the inventory if it is equipped, whether it
                    // was added here or already held.
                    var item = p.GetInventory().GetItem("$item_hammer", -1, false);
                    if (item != null && p.IsItemEquiped(item)) p.UnequipItem(item, false);
                }
                Log.Event($"vc_bordertest: done — {s_pass} passed, {s_fail} failed");
                s_busy = false;
            }
        }

        /// The Watchtower chosen for placing, the hammer in hand.
        private static bool ChooseTower(Player p)
        {
            // Returns false when either prefab is missing, when no hammer can be found or added,
            // or when SetSelectedPiece rejects the tower.
            var tower = ZNetScene.instance.GetPrefab(BuildingTypes.Watchtower.PrefabName);
            var hammer = ZNetScene.instance.GetPrefab("Hammer");
            if (tower == null || hammer == null) return false;
            var inventory = p.GetInventory();
            ItemDrop.ItemData item = inventory.GetItem("$item_hammer", -1, false);
            // A hammer is added only when none is held, then fetched again so the inventory's own
            // item is equipped.
            if (item == null && inventory.AddItem(hammer, 1)) item = inventory.GetItem("$item_hammer", -1, false);
            if (item == null) return false;
            if (!p.IsItemEquiped(item)) p.EquipItem(item, true);
            return p.SetSelectedPiece(tower.GetComponent<Piece>());
        }

        private static IEnumerator Spot(Player p, string name, Vector3 target, Vector3 forward, float maxReach, TowerAdds expected)
        {
            // Set per spot, and read back for the expected text on the line that builds it.
            Config.ColonyConfig.MaxReach.Value = maxReach;
            AreaRings.TintedWith = "";
            // The player stands 7 m short of the target, 0.2 m above the ground, facing along
            // forward.
            var stand = target - forward * 7f;
            stand.y = SiteSurvey.GroundAt(stand.x, stand.z) + 0.2f;
            yield return HoeCommand.MoveTo(p, stand, Quaternion.LookRotation(forward));
            target.y = SiteSurvey.GroundAt(target.x, target.z);
            // Re-aims at the end of every frame for 1.5 s of real time, so the ghost, the rings
            // and the preview text have settled before they are read.
            float started = Time.realtimeSinceStartup;
            while (p != null && Time.realtimeSinceStartup - started < 1.5f)
            {
                HoeCommand.AimAt(p, target);
                yield return new WaitForEndOfFrame();
            }
            if (p == null) yield break;
            var ghost = s_ghost(p);
            // Without an active ghost, only this failure is recorded, and the remaining checks and
            // screenshots for the spot are skipped.
            if (ghost == null || !ghost.activeSelf)
            {
                Check($"{name}: the Watchtower's outline shows (aimed at {Fmt(target)})", false);
                yield break;
            }
            var tower = ColonyAreas.TowerAt(ghost.transform.position);
            // Empty when no tower case is found, so the next check then fails on the empty line.
            string line = tower != null ? SiteText.TowerAdds(tower, Config.ColonyConfig.MaxReach.Value) : "";
            string on = SitePreview.Text ?? "";
            Check($"{name}: the colony's rule says {expected} (got {(tower != null ? tower.Case.ToString() : "no colony")}; the outline at {Fmt(ghost.transform.position)}, " +
                  $"its circle {(tower != null && tower.Now.HasValue ? tower.Now.Value.Radius.ToString("0.0") + " m" : "none")})",
                  tower != null && tower.Case == expected);
            // Compared with markup stripped only in the log text. The containment test itself uses
            // the raw strings.
            Check($"{name}: the line under the crosshair says it ('{Plain(line)}' in '{Plain(on)}')", line.Length > 0 && on.Contains(line));
            float? shown = tower != null && tower.Now.HasValue ? tower.Now.Value.Radius : (float?)null;
            // Passes when both the rule and the shown ring are absent, or when both are present
            // within 0.05 m of each other.
            Check($"{name}: the land ring is the circle it adds ({(AreaRings.ShownTowerRing.HasValue ? AreaRings.ShownTowerRing.Value.ToString("0.0") + " m" : "none")}, the rule's {(shown.HasValue ? shown.Value.ToString("0.0") + " m" : "none")})",
                  shown.HasValue == AreaRings.ShownTowerRing.HasValue && (!shown.HasValue || Mathf.Abs(shown.Value - AreaRings.ShownTowerRing.Value) < 0.05f));
            // The watch radius comes from the current creative placing level. TowerPreview decides
            // from it and the land radius whether a separate watch ring should appear.
            float watchRadius = GuardLevels.Radius(CreativePlacing.Level);
            bool watchShown = TowerPreview.WatchRingShows(shown, watchRadius);
            Check($"{name}: the watch ring shows {(watchShown ? "beside the land ring" : "only as the land ring")} ({(AreaRings.ShownWatchRing.HasValue ? AreaRings.ShownWatchRing.Value.ToString("0.0") + " m" : "none")})",
                  watchShown == AreaRings.ShownWatchRing.HasValue);
            Check($"{name}: the watch is named ('{Plain(SiteText.TowerWatch(watchRadius))}')",
                  on.Contains(SiteText.TowerWatch(watchRadius)));
            // The tint is only checked when a separate watch ring is expected.
            if (watchShown)
                Check($"{name}: the watch ring is tinted ({(AreaRings.TintedWith.Length > 0 ? AreaRings.TintedWith : "nothing took the colour")})",
                      AreaRings.TintedWith.Length > 0);

            ShotCommand.Save($"border-{name}");
            yield return new WaitForSecondsRealtime(0.6f);
            if (p == null) yield break;
            // The second shot is taken from 20 m back and 24 m up, looking at the target, after a
            // 1.2 s wait for the camera.
            CamCommand.LookFrom(target - forward * 20f + Vector3.up * 24f, target);
            yield return new WaitForSecondsRealtime(1.2f);
            ShotCommand.Save($"border-{name}-above");
            yield return new WaitForSecondsRealtime(0.6f);
            CamCommand.Off();
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Removes tags of the form &lt;...&gt; and turns newlines into " / ", keeping each log
        /// entry on one line.
        /// </summary>
        private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "").Replace("\n", " / ");
        /// <summary>
        /// Shows only x and z, since the heights come from the ground.
        /// </summary>
        private static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.z:0.0})";

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_bordertest: {(ok ? "PASS" : "FAIL")} {what}");
        }
    }
}
