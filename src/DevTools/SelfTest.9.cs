/*
 * Runs colony self-tests in a live game world and tallies each result as a pass or a fail.
 * DeathChecks is a coroutine that hurts and kills test settlers. It first checks the
 * SettlersSafeFromTrees setting, then the console's kill blow, then what a monster kill leaves
 * behind: log lines, the roster, the saga, and the cairn with its map pin. The remaining helpers
 * build blows, despawn objects, inspect building sites, doorways, beds and farm plots, and set
 * piece health. Every result goes through Check, which bumps the shared s_pass and s_fail counters
 * and writes one log line per step.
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
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>The colony, checked in a live world.</summary>
    internal static partial class SelfTest
    {
        /// <summary>
        /// Tallies that Check bumps; nothing here resets them, so they keep counting across every
        /// check made until something else clears them.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        private const float DoorwayHalfWidth = 1.5f;
        /// <summary>
        /// Besides its name, this value serves as the 30 m search radius in OldPiecesLeft.
        /// </summary>
        private const float WalkingMapSeconds = 30f;

        /// <summary>SettlersSafeFromTrees guards one thing and one thing only: an assailant that is a tree. A monster still kills, and a dead man's cairn keeps what he carried.</summary>
        private static IEnumerator DeathChecks(Citizen victim, TownHallModule townHall, Vector3 origin)
        {
            // Read up front so the checks after the killing blow can still name and find the
            // settler without relying on his object.
            Character body = victim.Body;
            string name = victim.CitizenName;
            string id = victim.Id;
            string colonyId = victim.Record.ColonyId;

            // The configured value is saved so it can be put back once both tree hits have been
            // tried.
            bool safe = ColonyConfig.SettlersSafeFromTrees.Value;
            ColonyConfig.SettlersSafeFromTrees.Value = true;
            float before = body.GetHealth();
            body.Damage(TreeHit(victim));
            // Half a second lets the hit land before health and LastCloseCall are read.
            yield return new WaitForSeconds(0.5f);
            Check($"A falling tree doesn't hurt a settler while SettlersSafeFromTrees is on (health {before:0} -> {body.GetHealth():0}; '{SettlerDeaths.LastCloseCall}')",
                Mathf.Approximately(body.GetHealth(), before) && SettlerDeaths.LastCloseCall.Contains("blocked"));

            ColonyConfig.SettlersSafeFromTrees.Value = false;
            body.Damage(TreeHit(victim));
            yield return new WaitForSeconds(0.5f);
            // Restored straight after the second hit, before its check runs, so a failing check
            // cannot leave the setting changed.
            ColonyConfig.SettlersSafeFromTrees.Value = safe;
            Check($"With it off the tree hurts him (health {before:0} -> {body.GetHealth():0}; '{SettlerDeaths.LastCloseCall}')",
                body.GetHealth() < before && SettlerDeaths.LastCloseCall.Contains("health left"));

            // Runs while the victim is still alive, since the cheat-kill check needs a living
            // settler to spare.
            CheckCheatKillSpares(victim);

            // The Greydwarf stands 20 m east on the ground to be named as the killer; if the
            // prefab is missing, monster stays null and KillHit strikes with no attacker.
            GameObject prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            Vector3 monsterAt = origin + Vector3.right * 20f;
            monsterAt.y = ZoneSystem.instance.GetGroundHeight(monsterAt);
            Character monster = prefab != null ? UnityEngine.Object.Instantiate(prefab, monsterAt, Quaternion.identity).GetComponent<Character>() : null;

            // Counts are taken before adding, so the cairn must hold the old load plus the new: a
            // settler already carrying 2 wood must leave 9 wood.
            int woodBefore = victim.Carry.Count("Wood");
            int resinBefore = victim.Carry.Count("Resin");
            victim.Carry.Add("Wood", 7);
            victim.Carry.Add("Resin", 3);
            // The added load is saved before the blow so the death handling sees it.
            victim.SaveCarry();
            Vector3 fell = victim.transform.position;

            body.Damage(KillHit(victim, monster));
            // Two seconds give the death time to be logged, announced, dropped from the roster and
            // turned into a cairn.
            yield return new WaitForSeconds(2f);

            Check($"A settler's death is logged with its cause ('{SettlerDeaths.LastReport}')",
                SettlerDeaths.LastReport.Contains(name) && SettlerDeaths.LastReport.Contains("killed by"));
            Check($"Players near the colony are told ('{DeathMessages.LastShown}')", DeathMessages.LastShown.Contains(name));
            Check("The roster dropped the dead settler", townHall.Roster.Get(id) == null);
            // Only ColonyDeaths.IsDead decides the check; the keepsake lookup is printed for
            // information.
            Check($"Every computer remembers he died, so he can never be brought back (dead: {ColonyDeaths.IsDead(id)}, kept: {townHall.Keepsakes.Get(id) != null})",
                ColonyDeaths.IsDead(id));
            ColonyBuilding hall = townHall.GetComponent<ColonyBuilding>();
            Check($"The saga tells of his death ({SagaLines(hall)})", SagaHas(hall, "died", name));

            // The cairn is matched by the settler's name and must lie within 3 m, measured flat,
            // of where he stood.
            SettlerCairn cairn = SettlerCairn.All.FirstOrDefault(c => c != null && c.SettlerName == name && Utils.DistanceXZ(c.transform.position, fell) < 3f);
            Dictionary<string, int> left = new Dictionary<string, int>();
            if (cairn != null)
            {
                // Items are tallied by their drop prefab name, so several stacks of the same item
                // add up; items without a drop prefab are left out.
                foreach (ItemDrop.ItemData item in cairn.Container.GetInventory().GetAllItems())
                {
                    if (item.m_dropPrefab != null)
                        left[item.m_dropPrefab.name] = Stored(left, item.m_dropPrefab.name) + item.m_stack;
                }
            }
            int wood = Stored(left, "Wood");
            int resin = Stored(left, "Resin");
            // Only the first line of the hover text is kept, and it stays empty when no cairn was
            // found.
            string hover = cairn != null ? cairn.Container.GetHoverText().Split('\n')[0] : "";
            Minimap.PinData pin = SettlerCairn.PinNear(fell, name);

            Check($"A settler who dies carrying things leaves a cairn with them, his name on it and a pin on the map (cairn: {cairn != null}, " +
                  $"wood {wood}, resin {resin}, hover '{hover}', pin: {pin != null})",
                cairn != null && wood == woodBefore + 7 && resin == resinBefore + 3 && hover.Contains(name) && pin != null);
            // The pin is removed so it doesn't stay on the map after the test.
            if (pin != null) Minimap.instance.RemovePin(pin);

            if (cairn != null)
            {
                // The container is marked in use while it is emptied, then released, so the cairn
                // can react to being empty.
                cairn.Container.SetInUse(true);
                cairn.Container.GetInventory().RemoveAll();
                yield return new WaitForSeconds(0.5f);
                cairn.Container.SetInUse(false);
                // Waits up to 5 s in half-second steps; Unity's overloaded == makes a destroyed
                // cairn compare equal to null, which ends the loop early.
                for (float waited = 0f; cairn != null && waited < 5f; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                Check("Emptied, the cairn crumbles away", cairn == null);
            }

            // The second victim must belong to the same colony, must not be the first victim, and
            // must have no job and nothing carried; if no such settler exists, the check fails
            // outright.
            Citizen bare = Citizen.All.FirstOrDefault(c => c != null && c.Id != id && c.Record.ColonyId == colonyId && !c.Record.IsEmployed && c.Carry.Total == 0);
            if (bare == null)
            {
                Check("A second jobless test settler for the no-cairn check", false);
            }
            else
            {
                string bareName = bare.CitizenName;
                Vector3 bareFell = bare.transform.position;
                bare.Body.Damage(KillHit(bare, monster));
                yield return new WaitForSeconds(2f);

                // The search radius is 5 m here rather than 3 m.
                SettlerCairn bareCairn = SettlerCairn.All.FirstOrDefault(c => c != null && c.SettlerName == bareName && Utils.DistanceXZ(c.transform.position, bareFell) < 5f);
                Check($"A settler who carried nothing leaves no cairn ({bareName} died: {SettlerDeaths.LastReport.Contains(bareName)}, cairn where he fell: " +
                      (bareCairn != null ? bareCairn.transform.position.ToString() : "none") + ")",
                    bareCairn == null && SettlerDeaths.LastReport.Contains(bareName));
            }

            // The spawned monster is despawned through Remove.
            if (monster != null) Remove(monster.gameObject);
        }

        /// <summary>The console's kill blow has no attacker and boundless damage; a settler is spared from it.</summary>
        private static void CheckCheatKillSpares(Citizen settler)
        {
            // A missing settler or body is recorded as a failure instead of throwing.
            if (settler == null || settler.Body == null) { Check("The console's kill blow spares a settler (nobody to test with)", false); return; }
            float health = settler.Body.GetHealth();
            // The counter is snapshotted here; the check then requires that it went up.
            int spared = CitizenPatches.CheatKillsSparedForTest;

            HitData blow = new HitData();             // the console's kill blow: no attacker, a boundless blow
            // Generic damage of 1e10 with no attacker is the blow being imitated.
            blow.m_damage.m_damage = 1e10f;
            settler.Body.Damage(blow);

            // Passes only if the settler is alive, his health did not drop, and the spared counter
            // rose.
            Check($"The console's kill blow (killall, killenemies, debug mode's K) spares a settler ({settler.CitizenName}: " +
                  $"health {health:0} -> {settler.Body.GetHealth():0}, dead {settler.Body.IsDead()}, " +
                  $"spared {CitizenPatches.CheatKillsSparedForTest - spared})",
                !settler.Body.IsDead() && settler.Body.GetHealth() >= health && CitizenPatches.CheatKillsSparedForTest > spared);
        }

        /// <summary>A blow that kills, as a monster's would: enough for any settler, and it knows who struck it.</summary>
        private static HitData KillHit(Citizen victim, Character monster)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = 10000f;
            // The blow is marked as an enemy hit; the attacker is set only when a monster exists,
            // so a null monster gives a killing blow with no attacker.
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_point = victim.transform.position;
            if (monster != null) hit.SetAttacker(monster);

            return hit;
        }

        /// <summary>A blow struck by a falling tree.</summary>
        private static HitData TreeHit(Citizen victim)
        {
            HitData hit = new HitData();
            // A 20-point blunt hit typed as Tree, with no attacker.
            hit.m_damage.m_blunt = 20f;
            hit.m_hitType = HitData.HitType.Tree;
            hit.m_point = victim.transform.position;

            return hit;
        }

        private static void Remove(GameObject go)
        {
            ZNetView netView = go.GetComponent<ZNetView>();
            // When another peer owns the object, ownership is claimed first so this client is the
            // owner when the scene destroys it.
            if (netView != null && netView.IsValid() && !netView.IsOwner()) netView.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>Whether the builder holds the site and it waits on a level-2 builder's hut.</summary>
        private static bool WaitsForLevel2(ConstructionModule site, Citizen builder)
        {
            // The need is matched against the untranslated token text with level 2, exactly as
            // written.
            return ClaimedBy(site, builder) && site.Order.Needs.Contains("$vc_builder_hut_level 2");
        }

        /// <summary>Forgets that the player has been shown this tutorial tip.</summary>
        internal static void ForgetTipForTest(Player player, string tip)
        {
            // The Harmony field reference reaches the player's private shown-tutorials set; a null
            // set is skipped, and any exception is swallowed so the test goes on.
            try { s_shownTutorials(player)?.Remove(tip); }
            catch (Exception) { }
        }

        /// <summary>
        /// Records one walk toward a door: whether the walker arrived, whether he passed through,
        /// and how far from the door's middle he crossed its line. A NaN distance means he never
        /// crossed it.
        /// </summary>
        private sealed class DoorWalk
        {
            public bool Arrived;
            public bool Through;
            public float Along = float.NaN;

            public override string ToString()
            {
                if (!Arrived) return "didn't get there";

                return Through ? $"through the doorway ({Along:0.0} m off its middle)"
                    : float.IsNaN(Along) ? "never crossed the door's line"
                        : $"crossed the door's line {Along:0.0} m off its middle";
            }
        }

        private static bool ClaimedBy(ConstructionModule site, Citizen builder)
        {
            // The property pattern binds the order only when it is not null; the claim must also
            // still be live at ConstructionModule.Now().
            return site != null && site.IsValid && builder != null
                && site.Order is { } order && order.Builder == builder.Id && order.HasLiveClaim(ConstructionModule.Now());
        }

        /// <summary>How many of the site's own pieces within 30 m don't match its plan.</summary>
        private static int OldPiecesLeft(ConstructionModule site)
        {
            List<Piece> pieces = new List<Piece>();
            // Gathers pieces within 30 m of the site and counts those tagged with this site's
            // building id that fail MatchesPlan.
            Piece.GetAllPiecesInRadius(site.transform.position, WalkingMapSeconds, pieces);

            return pieces.Count(p => p != null && PiecePlacer.SiteOf(p.gameObject) == site.Building.Id && !site.MatchesPlan(p));
        }

        /// <summary>Whether the lumberjack hut's piece still wears when it has no support.</summary>
        private static bool HutChestFloats()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(BuildingTypes.LumberjackHut.PrefabName);
            WearNTear wnt = prefab != null ? prefab.GetComponent<WearNTear>() : null;

            // False when the prefab or its WearNTear is missing.
            return wnt != null && !wnt.m_noSupportWear;
        }

        /// <summary>Every bed in the house walked to from its own door.</summary>
        private static void CheckBedsReachable(ResidenceModule residence)
        {
            if (residence == null) return;

            var beds = residence.Beds();
            var stranded = UnreachableBeds(residence);
            // Passes only when there is at least one bed and none are stranded.
            Check($"Every bed in the level-{residence.Building.Level} Longhouse can be walked to from its door " +
                  $"({beds.Count} beds" + (stranded.Count > 0 ? "; not: " + string.Join(", ", stranded) : "") + ")",
                beds.Count > 0 && stranded.Count == 0);
        }

        /// <summary>The beds a settler walking from the inside door cannot reach, with how far each is from him.</summary>
        private static List<string> UnreachableBeds(ResidenceModule residence)
        {
            // Borrows the first live settler's AI as the walker; with no settler at all, every bed
            // comes out as "no way".
            CitizenAI walker = Citizen.All.Where(c => c != null).Select(c => c.GetComponent<CitizenAI>()).FirstOrDefault(a => a != null);
            Vector3 inside = residence.InsideDoor();
            List<string> stranded = new List<string>();
            foreach (HomeBed bed in residence.Beds())
            {
                Vector3? spot = residence.SleepSpot(bed.Id, walker);
                // The gap is float.MaxValue when there is no sleep spot or no walker. A gap of 0.4
                // m counts as reached, while 2.3 m is listed as "2.3 m short". Anything above 1000
                // m is printed as "no way".
                float short_ = spot.HasValue && walker != null ? walker.WayEndGap(inside, spot.Value) : float.MaxValue;
                if (short_ >= 0.6f)
                    stranded.Add(bed.Id.Substring(bed.Id.IndexOf('#')) + " (" + (short_ > 1e3f ? "no way" : short_.ToString("0.0") + " m short") + ")");
            }
            return stranded;
        }

        /// <summary>Nothing standing in a door's way: not a prop his own hut left, not a stone, not a stranger's timber.</summary>
        private static void CheckDoorways(string what, ConstructionModule site)
        {
            if (site == null) return;
            List<Door> doors = DoorClearance.DoorsOf(site);
            // A site without doors only logs an event and records neither a pass nor a fail.
            if (doors.Count == 0) Log.Event($"vc_selftest: the {what} has no door to look at");
            foreach (Door door in doors)
            {
                List<string> blockedBy = DoorClearance.Obstacles(door, site.Building);
                // The step heights come back as text for the message; the out value is discarded.
                string outsideAndInside = DoorClearance.Steps(door, out _);
                Vector3 at = door.transform.position;

                Check($"Nothing stands in the {what}'s doorway at ({at.x:0}, {at.z:0}) " +
                      $"(in the way: {(blockedBy.Count == 0 ? "nothing" : string.Join(", ", blockedBy))}; " +
                      $"ground 1 m out on each side against the door's foot: {outsideAndInside} m)",
                    blockedBy.Count == 0);
            }
        }

        /// <summary>Whether the hall's saga holds an entry of this kind carrying these words, read the way the book prints it.</summary>
        private static bool SagaHas(ColonyBuilding hall, string kind, params string[] words)
        {
            TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Reads the entries Page(0, 60) returns and needs one of the given kind whose Args
            // contain every one of the words.
            return townHall != null && townHall.Saga.Page(0, 60).Any(e => e.Kind == kind && words.All(e.Args.Contains));
        }

        private static string SagaLines(ColonyBuilding hall)
        {
            TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Shows the entries from Page(0, 3), each worded by Gui.SagaText.Line and joined with
            // " / ", for failure messages.
            return townHall == null ? "no Town Hall" : string.Join(" / ", townHall.Saga.Page(0, 3).Select(Gui.SagaText.Line));
        }

        private static void Check(string step, bool ok)
        {
            // A pass is logged as an event and a fail as a warning, both under the vc_selftest
            // prefix.
            if (ok) s_pass++; else s_fail++;
            if (ok) Log.Event("vc_selftest: PASS " + step);
            else Log.Warn("vc_selftest: FAIL " + step);
        }

        private static bool s_walkInWas = true;

        // Player's own record of the tutorials it has shown.
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> s_shownTutorials =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_shownTutorials");

        /// <summary>
        /// Returns the first candidate at least 12 m away, measured flat, from awayFrom whose
        /// lumberjack hut verdict is not red. If none qualifies, it falls back to the first spot
        /// even when that one is too close or red.
        /// </summary>
        internal static Vector3 Spot(Vector3? awayFrom, params Vector3[] spots)
        {
            foreach (Vector3 spot in spots)
            {
                if (awayFrom.HasValue && Utils.DistanceXZ(spot, awayFrom.Value) < 12f) continue;

                SiteVerdict verdict = DevHelpers.Judge(BuildingTypes.LumberjackHut, spot, Quaternion.identity);
                if (verdict != null && verdict.Colour != SiteColour.Red) return spot;
            }

            return spots[0];
        }

        /// <summary>A translation key as the game words it.</summary>
        internal static string Tr(string token) { return Localization.instance.Localize(token); }

        /// <summary>How many of an item a tally holds.</summary>
        internal static int Stored(Dictionary<string, int> items, string item) { return items.TryGetValue(item, out int count) ? count : 0; }

        /// <summary>Every spot a farm has set aside for a crop.</summary>
        internal static List<Vector3> Plots(ColonyBuilding farm)
        {
            // A null farm gives an empty list; otherwise each farmer rule's position is converted
            // through CoreVectors.U.
            return farm == null ? new List<Vector3>() : FarmerJob.RulesOf(farm).Select(r => CoreVectors.U(r.At)).ToList();
        }

        /// <summary>Whether the game itself has dug this spot into the ground.</summary>
        internal static bool Worked(Vector3 at)
        {
            Heightmap field = Heightmap.FindHeightmap(at);
            return field != null && field.IsCultivated(at);
        }

        /// <summary>Sets a piece's health to a share of its full hit points.</summary>
        internal static void Wear(WearNTear w, float share)
        {
            // Ownership is claimed before the health is written to the ZDO, then the RPC tells
            // every peer. For example, a piece with m_health 400 and share 0.5 is set to 200.
            ZNetView netView = w.GetComponent<ZNetView>();
            if (!netView.IsOwner()) netView.ClaimOwnership();
            netView.GetZDO().Set(ZDOVars.s_health, w.m_health * share);
            netView.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", w.m_health * share);
        }
    }
}
