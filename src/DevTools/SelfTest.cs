/*
 * Runs a scripted self-test of the colony add-on inside a live game, as a coroutine. Run binds a
 * new SelfTest to the player and the keep flag and hands back its All sequence, which something
 * must then step. The instance fields hold what the steps build and measure, such as the origin
 * frame, halls, huts, sites, settlers and the settler ids present before, so that later steps and
 * Closing can reach them. The static pass and fail tallies are shared by every check. DeathChecks
 * stages deaths and inspects the log, roster, saga and cairn, and the bed and doorway helpers test
 * paths. Closing reports the tally, restores the test settings and, unless keep is set, removes
 * what the run added.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // `vc_selftest` — plays a colony through, checking each step, then clears away what it
    // raised unless asked to keep it.
    internal sealed partial class SelfTest
    {
        /// <summary>
        /// Running tallies of passed and failed checks; being static, every check adds to the same
        /// counts, which Closing prints to the log and the screen.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        private const float DoorwayHalfWidth = 1.5f;

        /// <summary>
        /// Also serves as the 30 m search radius in OldPiecesLeft.
        /// </summary>
        private const float WalkingMapSeconds = 30f;

        private const int DoorRounds = 8;

        private const float StillSeconds = 6f;

        /// <summary>
        /// Receives the closing summary as a centre-screen message.
        /// </summary>
        private readonly Player player;
        /// <summary>
        /// When true, Closing stops after the summary and everything built stays in the world.
        /// </summary>
        private readonly bool keep;
        /// <summary>
        /// Origin plus the forward and right axes form the frame Around measures spots in; cleanup
        /// also searches 45 m around origin.
        /// </summary>
        private UnityEngine.Vector3 origin;
        private UnityEngine.Vector3 forward;
        private UnityEngine.Vector3 right;
        private Citizens.Citizen builder;
        private ColonyBuilding builderHut;
        private ConstructionModule builderSite;
        /// <summary>
        /// Site ids that Closing matches against each piece's site tag when lifting the test's
        /// building pieces.
        /// </summary>
        private string builderSiteId;
        private int citizensBefore;
        /// <summary>
        /// Set only when keep is true, at the end of Closing.
        /// </summary>
        private bool _stopped;
        private string colony;
        private ColonyBuilding farm;
        private ConstructionModule farmSite;
        private ColonyBuilding foragerHut;
        private UnityEngine.Vector3 foragerSpot;
        private ColonyBuilding hall;
        private ColonyBuilding hut;
        private string hutSiteId;
        private UnityEngine.Vector3 hutSpot;
        /// <summary>
        /// Settler ids that existed before the run; Closing removes every settler whose id is not
        /// in this set.
        /// </summary>
        private HashSet<string> idsBefore;
        private Container larder;
        private ColonyBuilding longhouse;
        private ConstructionModule longhouseSite;
        private Citizens.Citizen rehired;
        private ResidenceModule residence;
        private ConstructionModule site;
        private TownHallModule townHall;
        private WorkerModule worker;
        
        /// <summary>
        /// Only builds the coroutine and doesn't start it; a coroutine runner must step it, and
        /// each call gets its own fresh instance state.
        /// </summary>
        public static IEnumerator Run(Player player, bool keep)
        {
            return new SelfTest(player, keep).All();
        }

        private SelfTest(Player player, bool keep)
        {
            this.player = player;
            this.keep = keep;
        }

        /// <summary>
        /// The steps in order, each run to its end before the next; once a step cannot go on
        /// (_stopped) the rest are skipped, and Closing always runs last.
        /// </summary>
        private IEnumerator All()
        {
            IEnumerator[] steps =
            {
                Opening(), FoundTheColony(), BuilderOrders(), LumberjackHut(), LevelsAndChests(), Forager(),
                Longhouse(), Eating(), NewcomersCome(), Repair(), Deaths(), HallLost(),
            };
            foreach (IEnumerator step in steps)
            {
                if (_stopped) break;
                yield return step;
            }
            yield return Closing();
        }

        /// <summary>
        /// A point ahead metres along forward and aside metres along right from origin, dropped
        /// onto the terrain; e.g. ahead 10, aside -5 gives origin + 10·forward − 5·right with y
        /// replaced by the ground height there, so origin's own height never matters.
        /// </summary>
        private Vector3 Around(float ahead, float aside)
        {
            var p = origin + forward * ahead + right * aside;
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            return p;
        }

        // The first of several spots that lies 12 m clear of awayFrom and where a Lumberjack's
        // Hut is judged not red; failing that, the first spot.
        private Vector3 Usable(Vector3? awayFrom,
            params Vector3[] spots)
        {
            foreach (var s in spots)
            {
                // Distance is horizontal only; with awayFrom null no spot is skipped for
                // closeness.
                if (awayFrom.HasValue &&
                    Utils.DistanceXZ(s, awayFrom.Value) < 12f) continue;
                // Every spot is judged as an unrotated Lumberjack's Hut, whatever will really be
                // built there; a null verdict is treated like red and the spot is passed over.
                var v = DevHelpers.Judge(BuildingTypes.LumberjackHut, s, Quaternion.identity);
                if (v != null && v.Colour != SiteColour.Red) return s;
            }
            // The fallback ignores both the distance and the colour tests; at least one spot must
            // be given, or indexing spots[0] throws.
            return spots[0];
        }

        /// <summary>
        /// A missing item reads as 0, so callers can compare counts without checking for the key.
        /// </summary>
        private static int Count(Dictionary<string, int> items, string item)
        {
            return items.TryGetValue(item, out var n) ? n : 0;
        }

        // The colony's deeds, as counted on the Town Hall piece. Then the place goes back to
        // the way it is played: the time of day, the weather, the settlers' tuning.
        private IEnumerator Closing()
        {
            // The deeds are read from a string stored on the hall's networked object; with no hall
            // or an invalid view, Decode is handed an empty string instead.
            var hallObj = hall != null ? hall.GetComponent<ZNetView>() : null;
            var deeds = ColonyDeeds.Decode(
                hallObj != null && hallObj.IsValid()
                    ? hallObj.GetZDO().GetString("vc_colony_deeds", "") : "");
            // Passes only if the all-time built and mended counts are both above zero; felled and
            // gathered appear in the message but are not required.
            Check($"The colony's deeds are counted on its camp (built {deeds.AllTime("built")}, mended {deeds.AllTime("mended")}, " +
                  $"felled {deeds.AllTime("felled")}, gathered {deeds.AllTime("gathered")})",
                deeds.AllTime("built") > 0 && deeds.AllTime("mended") > 0);

            // Undoes the test's overrides: the time-of-day debug switch off, the forced
            // environment set to an empty name, NewcomersWalkIn written back from s_walkInWas, and
            // mood tracking no longer held.
            EnvMan.instance.m_debugTimeOfDay = false;
            EnvMan.instance.SetForceEnvironment("");
            ColonyConfig.NewcomersWalkIn.Value = s_walkInWas;
            MoodTracker.HoldForTest = false;
            // The summary comes before the keep test, so it is shown whether or not the world is
            // cleaned.
            Log.Event($"vc_selftest: done — {s_pass} passed, {s_fail} failed");
            player.Message(MessageHud.MessageType.Center,
                $"vc_selftest: {s_pass} passed, {s_fail} failed (details in the log)");

            if (keep)
            {
                _stopped = true;
                yield break;
            }

            // The settler list is copied with ToList first, so the enumeration isn't running while
            // objects are being removed.
            var cleared = 0;
            foreach (var c in Citizens.Citizen.All.Where(
                         c => c != null && !idsBefore.Contains(c.Id))
                         .ToList())
            {
                Remove(c.gameObject);
                cleared++;
            }

            // Buildings that were never made are null and skipped; their site pieces are handled
            // separately below.
            if (hall != null) Remove(hall.gameObject);
            if (builderHut != null) Remove(builderHut.gameObject);
            if (longhouse != null) Remove(longhouse.gameObject);
            if (foragerHut != null) Remove(foragerHut.gameObject);
            if (farm != null) Remove(farm.gameObject);

            // And the pieces the test's sites raised, with any orphaned piece near them that
            // belongs to no colony.
            var siteIds = new HashSet<string> { builderSiteId, hutSiteId,
                longhouse != null ? longhouse.Id : "-",
                foragerHut != null ? foragerHut.Id : "-",
                farm != null ? farm.Id : "-" };
            var pieces = new List<Piece>();
            // Only pieces within 45 m of origin are considered; anything the test raised further
            // out is left standing.
            Piece.GetAllPiecesInRadius(origin, 45f, pieces);
            var lifted = 0;
            // Copied to a list before removal for the same reason as the settlers; each removed
            // piece bumps the lifted count for the log.
            foreach (var p in
                     pieces.Where(p => p != null &&
                                       (siteIds.Contains(PiecePlacer.SiteOf(p.gameObject)) ||
                                        DevHelpers.IsOrphanPiece(p)))
                         .ToList())
            {
                Remove(p.gameObject);
                lifted++;
            }

            Log.Event($"vc_selftest: cleaned up (the test Town Hall, the Builder's Hut, {lifted} building pieces and {cleared} settlers removed)");
            yield break;
        }

        /// <summary>
        /// Drops the height so directions are taken on the ground plane, as for the victim's stand
        /// spot, where a height difference would otherwise tilt and shorten the step.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>
        /// Reads the chest's contents on every call, so before and after readings can differ; a
        /// null chest or an absent item gives 0.
        /// </summary>
        private static int Held(StorageModule chest, string item)
        {
            return chest != null && chest.Contents().TryGetValue(item, out var n) ? n : 0;
        }

        // Pauses the settler's AI for a few seconds, so he stays where the blow finds him.
        private static void HoldThroughDeath(Citizen settler)
        {
            // Only pauses when a CitizenAI is present; the 5 s pause outlasts the 2 s wait after
            // each kill blow.
            settler.GetComponent<CitizenAI>()
                ?.PauseForTest(5f);
        }

        // A settler's death, end to end: the tree-safety setting, the console's kill blow, then a
        // kill by a monster's blow and what follows it — the log, the roster, the saga and the cairn.
        private static IEnumerator DeathChecks(Citizens.Citizen victim,
            TownHallModule townHall, Vector3 origin)
        {
            // Name, id and colony are taken before any blow, so every later check compares against
            // these values.
            var body = victim.Body;
            var name = victim.CitizenName;
            var id = victim.Id;
            var colonyId = victim.Record.ColonyId;
            // The user's own setting, restored once the two tree checks are done.
            var safe = ColonyConfig.SettlersSafeFromTrees.Value;

            // With safety on, health must stay equal (compared approximately, as floats) and the
            // close-call note must mention "blocked".
            ColonyConfig.SettlersSafeFromTrees.Value = true;
            var before = body.GetHealth();
            body.Damage(TreeHit(victim));
            yield return new WaitForSeconds(0.5f);
            Check($"A falling tree doesn't hurt a settler while SettlersSafeFromTrees is on (health {before:0} -> {body.GetHealth():0}; '{SettlerDeaths.LastCloseCall}')",
                Mathf.Approximately(body.GetHealth(), before) &&
                SettlerDeaths.LastCloseCall.Contains("blocked"));

            // Safety off: the same 20 blunt must lower health below the first reading, which still
            // holds as the baseline because the first hit changed nothing; the note must say
            // "health left", so he must survive it.
            ColonyConfig.SettlersSafeFromTrees.Value = false;
            body.Damage(TreeHit(victim));
            yield return new WaitForSeconds(0.5f);
            // Restored straight away, so the rest of the run plays with the user's choice.
            ColonyConfig.SettlersSafeFromTrees.Value = safe;
            Check($"With it off the tree hurts him (health {before:0} -> {body.GetHealth():0}; '{SettlerDeaths.LastCloseCall}')",
                body.GetHealth() < before && SettlerDeaths.LastCloseCall.Contains("health left"));

            // ...and the console's kill blow spares him.
            CheckCheatKillSpares(victim);

            // A monster twenty metres off, to be named as the killer.
            var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            // 20 m along world +x from origin, on the ground; if the prefab isn't found, monster
            // stays null and both kill hits carry no attacker.
            var mAt = origin + Vector3.right * 20f;
            mAt.y = ZoneSystem.instance.GetGroundHeight(mAt);
            var monster = prefab != null
                ? UnityEngine.Object.Instantiate(prefab, mAt, Quaternion.identity).GetComponent<Character>()
                : null;

            // He stands four metres out from the origin, away from the Town Hall, for the blow;
            // the Town Hall chest's counts before and after are logged with the death.
            var hallAt = townHall.transform.position;
            // E.g. with the hall 10 m due north of origin, the flattened origin − hall points
            // south, so he stands 4 m south of origin, further from the hall; if the hall sits
            // right over origin, the zero vector normalizes to zero and the spot is origin itself.
            var spot = origin + Flat(origin - hallAt).normalized * 4.0f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            victim.GetComponent<CitizenAI>()
                ?.StandForTest(spot, 0f, 0.5f);
            // One second to walk there before the AI is held in place for the blow.
            yield return new WaitForSeconds(1.0f);
            HoldThroughDeath(victim);
            // The chest counts only feed the logged note; no check depends on them.
            var hallChest = townHall.GetComponent<ColonyBuilding>().Storage;
            var hallWood = Held(hallChest, "Wood");
            var hallResin = Held(hallChest, "Resin");
            var carriedAtDeath = -1;
            var diedAt = Vector3.zero;
            // Records his load and position at the moment of death for the note; a -1 load in the
            // log means the event never fired for him.
            Action<Citizens.Citizen> atDeath = c =>
            {
                if (c == victim)
                {
                    carriedAtDeath = c.Carry.Total;
                    diedAt = c.transform.position;
                }
            };
            ColonyEvents.CitizenDied += atDeath;
            // His own wood and resin before the added 7 and 3, so the cairn must hold exactly
            // before + 7 and before + 3; e.g. 2 wood before means 9 wood expected.
            var woodBefore = victim.Carry.Count("Wood");
            var resinBefore = victim.Carry.Count("Resin");
            victim.Carry.Add("Wood", 7);
            victim.Carry.Add("Resin", 3);
            victim.SaveCarry();
            var fell = victim.transform.position;
            var fromHall = Utils.DistanceXZ(fell, hallAt);
            DevHelpers.EndFirstDays(victim.ColonyId);
            // 10000 slash typed as an enemy hit, with the monster as attacker when there is one,
            // so the report can name a killer.
            body.Damage(KillHit(victim, monster));
            yield return new WaitForSeconds(2.0f);
            // Unsubscribed after the two-second wait, by which time the death has had time to
            // fire.
            ColonyEvents.CitizenDied -= atDeath;
            var note = $"at the blow {fromHall:0.0} m from the Town Hall's chest, carrying {carriedAtDeath} as he died " +
                       $"{Utils.DistanceXZ(diedAt, fell):0.0} m from where the blow found him, that chest's wood " +
                       $"{hallWood} -> {Held(hallChest, "Wood")}, resin {hallResin} -> {Held(hallChest, "Resin")}";
            Log.Info($"vc_selftest: the death's load: {note}");
            Check($"A settler's death is logged with its cause ('{SettlerDeaths.LastReport}')",
                SettlerDeaths.LastReport.Contains(name) &&
                SettlerDeaths.LastReport.Contains("killed by"));
            Check($"Players near the colony are told ('{DeathMessages.LastShown}')",
                DeathMessages.LastShown.Contains(name));
            // Passes when the roster no longer returns an entry for his id.
            Check("The roster dropped the dead settler", townHall.Roster.Get(id) == null);
            // Only IsDead decides the check; whether a keepsake exists is printed but not
            // required.
            Check("Every computer remembers he died, so he can never be brought back " +
                  $"(dead: {ColonyDeaths.IsDead(id)}, kept: {townHall.Keepsakes.Get(id) != null})",
                ColonyDeaths.IsDead(id));
            Check("The saga tells of his death (" + SagaLines(townHall.GetComponent<ColonyBuilding>()) + ")",
                SagaHas(townHall.GetComponent<ColonyBuilding>(), "died", name));

            // The cairn: a settler who dies still carrying things leaves them in a container
            // where he fell, with his name on it and a map pin, gone once it's emptied.
            var cairn = SettlerCairn.All.FirstOrDefault(c => c != null &&
                                                             c.SettlerName == name &&
                                                             Utils.DistanceXZ(
                                                                 c.transform.position, fell) <
                                                             3f);
            // Stacks are summed by drop prefab name, so two stacks of Wood count together; items
            // with no drop prefab are ignored.
            var carried = new Dictionary<string, int>();
            if (cairn != null)
                foreach (var it in cairn.Container.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null)
                        carried[it.m_dropPrefab.name] = (carried.TryGetValue(it.m_dropPrefab.name, out var cn) ? cn : 0) + it.m_stack;
            var openedWood = carried.TryGetValue("Wood", out var w) ? w : 0;
            var openedResin = carried.TryGetValue("Resin", out var r) ? r : 0;
            // Only the first line of the hover text is checked for his name.
            var hover = cairn != null ? cairn.Container.GetHoverText().Split('\n')[0] : "";
            var pin = SettlerCairn.PinNear(fell, name);
            Check($"A settler who dies carrying things leaves a cairn with them, his name on it and a pin on the map " +
                  $"(cairn: {cairn != null}, wood {openedWood}, resin {openedResin}, hover '{hover}', pin: {pin != null}; {note})",
                cairn != null && openedWood == woodBefore + 7 && openedResin == resinBefore + 3 &&
                hover.Contains(name) && pin != null);
            // The pin is taken off the map so the run leaves no marker behind.
            if (pin != null) Minimap.instance.RemovePin(pin);
            if (cairn != null)
            {
                // Emptied while in use, as a player empties it, then let go; it has five
                // seconds to crumble away.
                cairn.Container.SetInUse(true);
                cairn.Container.GetInventory().RemoveAll();
                yield return new WaitForSeconds(0.5f);
                cairn.Container.SetInUse(false);
                // Polls every half second for up to five seconds; Unity's == null becomes true
                // once the cairn object is destroyed, ending the loop early.
                for (var waited = 0f; cairn != null && waited < 5f; waited += 0.5f) yield return new WaitForSeconds(0.5f);
                Check("Emptied, the cairn crumbles away", cairn == null);
            }

            // And a settler with nothing on him leaves none: a jobless one of the same colony,
            // carrying nothing.
            var bare = Citizens.Citizen.All.FirstOrDefault(c => c != null &&
                                                                c.Id != id &&
                                                                c.Record.ColonyId == colonyId &&
                                                                !c.Record.IsEmployed &&
                                                                c.Carry.Total == 0);
            if (bare == null)
                Check("A second jobless test settler for the no-cairn check", false);
            else
            {
                var bareName = bare.CitizenName;
                var bareFell = bare.transform.position;
                DevHelpers.EndFirstDays(bare.ColonyId);
                HoldThroughDeath(bare);
                bare.Body.Damage(KillHit(bare, monster));
                yield return new WaitForSeconds(2.0f);
                // The search is 5 m wide here, wider than the 3 m used to find the first cairn, so
                // a cairn dropped slightly off his spot still counts against him.
                var none = SettlerCairn.All.FirstOrDefault(c => c != null &&
                                                                c.SettlerName == bareName &&
                                                                Utils.DistanceXZ(
                                                                    c.transform.position,
                                                                    bareFell) <
                                                                5f);
                // Passes only if his death was reported and no cairn bearing his name lies near
                // where he stood.
                Check($"A settler who carried nothing leaves no cairn ({bareName} died: {SettlerDeaths.LastReport.Contains(bareName)}, cairn where he fell: {(none != null ? none.transform.position.ToString() : "none")})",
                    none == null && SettlerDeaths.LastReport.Contains(bareName));
            }

            // The monster stays until both kills are done, so each can name it as the attacker.
            if (monster != null) Remove(monster.gameObject);
        }

        // The console's kill blow — a hit of enormous raw damage, as killall, killenemies and
        // debug mode's K deal — must leave a settler alive and be counted as spared.
        private static void CheckCheatKillSpares(Citizens.Citizen settler)
        {
            // With no settler or body, the check is recorded as a failure rather than skipped.
            if (settler == null || settler.Body == null)
            {
                Check("The console's kill blow spares a settler (nobody to test with)", false);
                return;
            }
            var before = settler.Body.GetHealth();
            // The counter before the blow; the check wants it to have risen, proving the spare
            // came from this hit.
            var before2 = CitizenPatches.CheatKillsSparedForTest;
            var cheat = new HitData();
            // Raw m_damage only, with no damage type, hit type or attacker.
            cheat.m_damage.m_damage = 1e10f;
            settler.Body.Damage(cheat);
            // Passes only if he is alive, his health hasn't dropped and the spared counter grew.
            Check($"The console's kill blow (killall, killenemies, debug mode's K) spares a settler ({settler.CitizenName}: health {before:0} -> {settler.Body.GetHealth():0}, " +
                  $"dead {settler.Body.IsDead()}, spared {CitizenPatches.CheatKillsSparedForTest - before2})",
                !settler.Body.IsDead() && settler.Body.GetHealth() >= before &&
                CitizenPatches.CheatKillsSparedForTest > before2);
        }

        private static HitData KillHit(Citizens.Citizen victim, Character monster)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = 10000f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_point = victim.transform.position;
            if (monster != null) hit.SetAttacker(monster);
            return hit;
        }

        // A tree hit: the damage blunt, the hit type a Tree, no attacker at all.
        private static HitData TreeHit(Citizens.Citizen victim)
        {
            var hit = new HitData();
            // Blunt damage typed as Tree and with no attacker, for the tree-safety setting to act
            // on.
            hit.m_damage.m_blunt = 20f;
            hit.m_hitType = HitData.HitType.Tree;
            hit.m_point = victim.transform.position;
            return hit;
        }

        private static void Remove(UnityEngine.GameObject go)
        {
            TestKit.Remove(go);
        }

        // —— small checks ——

        private static bool WaitsForLevel2(ConstructionModule site, Citizens.Citizen builder)
        {
            // True only when this builder holds a live claim and the order's needs list the
            // "$vc_builder_hut_level 2" token, matched as that exact string.
            return ClaimedBy(site, builder) &&
                   site.Order.Needs.Contains("$vc_builder_hut_level 2");
        }

        /// <summary>
        /// Takes a tip back out of the player's memory, so that it can be shown again.
        /// </summary>
        internal static void ForgetTipForTest(Player player, string tip)
        {
            // Any failure, such as an unreachable field, is swallowed so a test step never throws
            // here; ?. skips the removal when the accessor yields null.
            try
            {
                s_shownTutorials.Invoke(player)
                    ?.Remove(tip);
            }
            catch (Exception)
            {
                // If the field can't be reached, the tip stays shown.
            }
        }

        private static bool ClaimedBy(ConstructionModule site, Citizens.Citizen builder)
        {
            // Checked left to right: the site must exist and be valid, a builder must be given, an
            // order must be present, its Builder must be this builder's id, and its claim must be
            // live at ConstructionModule.Now().
            return site != null && site.IsValid && builder != null && site.Order is { } o &&
                   o.Builder == builder.Id && o.HasLiveClaim(ConstructionModule.Now());
        }

        // How many pieces of an earlier building's plan are still standing near its site — the
        // question behind "the old house isn't raised before the new one stands".
        private static int OldPiecesLeft(ConstructionModule site)
        {
            // Counts pieces tagged with this site's building id that no longer match the current
            // plan; e.g. three walls left from level 1 that the new plan lacks give 3.
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(site.transform.position, SelfTest.WalkingMapSeconds, pieces);
            return pieces.Count(p => p != null &&
                                     PiecePlacer.SiteOf(p.gameObject) == site.Building.Id &&
                                     !site.MatchesPlan(p));
        }

        private static bool HutChestFloats()
        {
            // True when the Lumberjack's Hut prefab has WearNTear with m_noSupportWear off; a
            // missing prefab or component gives false.
            var prefab = ZNetScene.instance.GetPrefab(BuildingTypes.LumberjackHut.PrefabName);
            var wear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            return wear != null && !wear.m_noSupportWear;
        }

        /// <summary>
        /// Every bed of a Longhouse can be walked to from its door, and says so for each bed
        /// that has no such way rather than just counting them.
        /// </summary>
        private static void CheckBedsReachable(ResidenceModule residence)
        {
            // Without a residence nothing is checked and nothing is counted as failed.
            if (residence == null) return;
            var beds = residence.Beds();
            var left = UnreachableBeds(residence);
            // Passes only with at least one bed and none unreachable, so an empty Longhouse fails.
            Check($"Every bed in the level-{residence.Building.Level} Longhouse can be walked to from its door " +
                  $"({beds.Count} beds" +
                  (left.Count > 0 ? "; not: " + string.Join(", ", left) : "") + ")",
                beds.Count > 0 && left.Count == 0);
            // The detailed per-bed log is written only when some bed can't be reached.
            if (left.Count > 0) LogShortWays(residence);
        }

        /// <summary>
        /// For each bed the way from inside the door does not reach, logs where the way ends
        /// and what stands around the bed's spot.</summary>
        private static void LogShortWays(ResidenceModule residence)
        {
            // The first live settler's AI serves as the pathfinder; with none, nothing is logged.
            var walker = Citizens.Citizen.All.Where(c => c != null)
                                .Select(c => c.GetComponent<CitizenAI>())
                                .FirstOrDefault(a => a != null);
            if (walker == null) return;
            var inside = residence.InsideDoor();
            foreach (var bed in residence.Beds())
            {
                // Beds with no sleep spot are skipped here, though UnreachableBeds reports them.
                var spot = residence.SleepSpot(bed.Id, walker);
                if (!spot.HasValue) continue;
                var way = walker.WayForTest(inside, spot.Value);
                // A way that ends within 0.6 m of the spot counts as reaching it, the same
                // threshold UnreachableBeds uses, so only the beds it reported are described.
                if (way.Count > 0 && Utils.DistanceXZ(way[way.Count - 1], spot.Value) < 0.6f) continue;
                var end = way.Count > 0 ? $"{way[way.Count - 1]:F2} after {way.Count} corners" : "no way";
                var here = new List<string>();
                // Over the bed's own spot rather than the way's end: this names what stands
                // where the bed does.
                foreach (var col in Physics.OverlapSphere(spot.Value + Vector3.up * 0.9f,
                             1.2f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Named by the piece it belongs to where there is one.
                    var piece = col.GetComponentInParent<Piece>();
                    var what = piece != null ? Utils.GetPrefabName(piece.gameObject) : col.name;
                    // Each entry gives the object, its physics layer and its vertical extent, to
                    // show whether it reaches the height a walker needs.
                    here.Add($"{what} [{LayerMask.LayerToName(col.gameObject.layer)}] {col.bounds.min.y:F2}..{col.bounds.max.y:F2}");
                }
                // Only the part of the bed id from '#' on is printed; Distinct drops repeated
                // entries from colliders that describe alike.
                Log.Event($"vc_selftest: the way to bed {bed.Id.Substring(bed.Id.IndexOf('#'))} from inside the door {inside:F2} to its spot {spot.Value:F2} " +
                          $"ends at {end}; the ground there {ZoneSystem.instance.GetGroundHeight(spot.Value):F2}; " +
                          "within 1,2 m: " + (here.Count == 0 ? "nothing" : string.Join(", ", here.Distinct())));
            }
        }

        /// <summary>
        /// The beds a Longhouse's doorway does not lead to, each named with how far the
        /// way stops from its spot.
        /// </summary>
        internal static List<string> UnreachableBeds(ResidenceModule residence)
        {
            // If no settler has an AI, walker is null and every bed gets float.MaxValue, so each
            // is reported as having no way.
            var walker = Citizens.Citizen.All.Where(c => c != null)
                                .Select(c => c.GetComponent<CitizenAI>())
                                .FirstOrDefault(a => a != null);
            var inside = residence.InsideDoor();
            var left = new List<string>();
            foreach (var bed in residence.Beds())
            {
                var spot = residence.SleepSpot(bed.Id, walker);
                var gap = spot.HasValue && walker != null
                    ? walker.WayEndGap(inside, spot.Value)
                    : float.MaxValue;
                // A gap of 0.6 m or more counts as unreachable; gaps over 1000 m, including
                // MaxValue, print "no way", and e.g. a 2.34 m gap prints "(2.3 m short)".
                if (gap >= 0.6f)
                    left.Add(bed.Id.Substring(bed.Id.IndexOf('#')) +
                             " (" + (gap > 1000f ? "no way" : $"{gap:0.0} m short") + ")");
            }

            return left;
        }

        /// <summary>
        /// Nothing stands in any doorway of a site, checked door by door, with the ground a
        /// metre out on each side against the door's foot logged alongside.
        /// </summary>
        private static void CheckDoorways(string what, ConstructionModule site)
        {
            // A null site is skipped silently; a site with no doors only logs that and records no
            // check.
            if (site == null) return;
            var doors = DoorClearance.DoorsOf(site);
            if (doors.Count == 0) Log.Event("vc_selftest: the " + what + " has no door to look at");
            foreach (var door in doors)
            {
                // Each door passes only with no obstacles; the step heights from Steps appear in
                // the message but don't decide it.
                var blockers = DoorClearance.Obstacles(door, site.Building);
                var steps = DoorClearance.Steps(door, out var ledge);
                var p = door.transform.position;
                Check($"Nothing stands in the {what}'s doorway at ({p.x:0}, {p.z:0}) (in the way: {(blockers.Count == 0 ? "nothing" : string.Join(", ", blockers))}; " +
                      "ground 1 m out on each side against the door's foot: " + steps + " m)",
                    blockers.Count == 0);
            }
        }

        private static bool SagaHas(ColonyBuilding hall, string kind, params string[] words)
        {
            // A hall without a TownHallModule gives false.
            var town = hall != null ? hall.GetComponent<TownHallModule>() : null;
            if (town == null) return false;
            // Only the entries returned by Saga.Page(0, 60) are searched; an entry matches when
            // its Kind equals kind and its Args contain every given word.
            return town.Saga.Page(0, 60).Any(e => e.Kind == kind &&
                                                  words.All(w => e.Args.Contains(w)));
        }
    }
}
