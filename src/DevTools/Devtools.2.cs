/*
 * Three developer console commands: two refuse to run unless there is a local player, a network
 * instance and a test world, then start a coroutine on the plugin; the third logs prefabs,
 * location parts and meshes whose names match a text. The mend test is one coroutine. It founds a
 * Town Hall, finishes and levels a Lumberjack's Hut, waits for a hired worker, gives them a bronze
 * axe, breaks it, then spawns a forge and polls until the axe is mended and the spare returned.
 * Each stage waits in fixed steps with its own limit; on giving up it records a failure and stops.
 * Its finally block restores the walk-in setting and removes every new citizen and every object
 * the test made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Owned gear lost to work or to being put off only comes back with a Forge in the colony, and a
    /// broken tool is resharpened then or put away until one comes: the kit's test that both hold.
    /// </summary>
    internal sealed class MendTestCommand : ConsoleCommand
    {
        public override string Name => "vc_mendtest";
        public override string Help => "VikingColonies (test worlds): a broken bronze axe put back for a flint " +
                                       "spare with no Forge; a Forge built, is it mended and the spare put " +
                                       "back? Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// The guard prints to the console and returns when there is no local player, no network
        /// instance, or the world name is not a test world.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null ||
                !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_mendtest: test worlds only");
                return;
            }
            // StartCoroutine returns at once, so this command finishes before the test does;
            // results arrive in the log over the following minutes.
            Plugin.Instance.StartCoroutine(MendTest.Run(player));
        }
    }

    internal static class MendTest
    {
        /// <summary>
        /// Prefab names compared against an item's drop prefab name in Is.
        /// </summary>
        private const string Bronze = "AxeBronze";
        private const string Flint = "AxeFlint";
        /// Seconds the mend is waited for.
        private const float MendSeconds = 120f;

        /// <summary>
        /// Pass and fail counts shared across the coroutine's checks; reset at the start of each
        /// run and logged from the finally block.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_mendtest: starting");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            // Pins the time of day at 0.4 of the day cycle for the whole test.
            bool debugTimeWas = EnvMan.instance.m_debugTimeOfDay;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            // Dropping the vertical parts before normalising keeps every placement level even when
            // the player looks up or down, and LookRotation of the flattened vector gives a facing
            // that only turns about the vertical axis.
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();
            Quaternion facing = Quaternion.LookRotation(forward);

            // Ids of the citizens that already exist; the finally block removes every citizen
            // whose Id is not in this set, so only settlers that arrived during the test are
            // removed.
            HashSet<string> before = new HashSet<string>(
                Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> made = new List<GameObject>();
            // The setting's value is saved here so the finally block can put it back after it is
            // switched off below.
            bool walkInWas = Config.ColonyConfig.NewcomersWalkIn.Value;

            try
            {
                Config.ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, 90f, true);
                // The Town Hall goes 8 m ahead of the player; it is added to made only when
                // placement succeeded, so cleanup never receives null.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    origin + forward * 8f, facing, player.GetPlayerID(), 0f, false);
                if (hall != null)
                {
                    made.Add(hall.gameObject);
                }
                DevHelpers.KeepNothing(hall);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;

                // Waits up to 20 s in half-second steps for the hall to be founded; a null module
                // skips the loop and fails the check below.
                float waited = 0f;
                while (townHall != null && townHall.Founded == false && waited < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                if (townHall == null || townHall.Founded == false)
                {
                    Check("A Town Hall is founded", false);
                    yield break;
                }
                // The colony id scopes the forge and axe removals below to this colony.
                string colony = hall.ColonyId;
                DevHelpers.EndFirstDays(colony);
                Vector3 hallAt = hall.transform.position;

                // Forges near the hall are removed first so the first phase really runs with no
                // Forge in the colony.
                RemoveForges(hall, colony);
                // The hut is placed 16 m behind the hall and 9 m to its left, snapped to the
                // ground height.
                ColonyBuilding hut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName,
                    OnGround(hallAt - forward * 16f - right * 9f), facing, player.GetPlayerID(), 0f, true);
                if (hut != null)
                {
                    made.Add(hut.gameObject);
                }
                // Axes are cleared before the hut is finished and again after it is set to level
                // 2, so the only axes the lumberjack can get are the two this test puts in.
                RemoveAxes(colony);
                // Yielding a nested IEnumerator makes Unity run Finish to its end before this
                // coroutine continues.
                yield return Finish(hut);
                hut?.SetLevel(2);
                RemoveAxes(colony);
                // Six beeches behind the hall in a staggered row: even i stands 26 m back and odd
                // i 29 m back, stepping 3 m from 15 m left (i = 0) to 0 m (i = 5).
                for (int i = 0; i < 6; i++)
                {
                    GameObject tree = DevHelpers.Spawn("Beech1",
                        OnGround(hallAt - forward * (26f + (i % 2) * 3f) - right * (15f - i * 3f)));
                    if (tree != null)
                    {
                        made.Add(tree);
                    }
                }

                Citizen lumberjack = null;
                waited = 0f;
                // Polls every half second for up to 40 s until the hut's worker module reports a
                // loaded worker.
                while (lumberjack == null && waited < 40f)
                {
                    yield return new WaitForSeconds(0.5f);
                    lumberjack = WorkerOf(hut);
                    waited += 0.5f;
                }
                if (lumberjack == null)
                {
                    Check("A Lumberjack's Hut hires a lumberjack", false);
                    yield break;
                }
                PutIn(hut, Bronze);
                ItemDrop.ItemData axe = null;
                waited = 0f;
                // Waits up to 30 s for the bronze axe in the chest to appear among the
                // lumberjack's owned axes.
                while (axe == null && waited < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    axe = lumberjack.Gear.Owned(GearKind.Axe).FirstOrDefault(i => Is(i, Bronze));
                    waited += 0.5f;
                }
                if (axe == null)
                {
                    Check("The lumberjack takes the bronze axe as their own", false);
                    yield break;
                }
                // The flint spare goes into the chest before the break, so a spare is already
                // there when the broken axe is swapped out.
                PutIn(hut, Flint);
                Break(lumberjack, axe);
                // The chest may be null; In then returns -1 and BrokenIn returns false, so the
                // checks fail instead of throwing.
                Inventory chest = hut.Storage?.GetComponent<Container>()?.GetInventory();
                waited = 0f;
                // Waits up to 45 s for both conditions; the check below evaluates them again, so a
                // timeout is logged as a fail along with what is held and stored.
                while ((Is(lumberjack.Gear.Held(GearKind.Axe), Flint) == false || BrokenIn(chest, Bronze) == false)
                    && waited < 45f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                Check("A broken bronze axe with no Forge: the flint spare is theirs and the broken axe " +
                      "goes into the hut's chest (" + lumberjack.CitizenName + " holds " +
                      Name(lumberjack.Gear.Held(GearKind.Axe)) + "; the chest: " + Contents(chest) + ")",
                    Is(lumberjack.Gear.Held(GearKind.Axe), Flint) && BrokenIn(chest, Bronze));

                GameObject forge = DevHelpers.Spawn("forge", OnGround(hallAt + right * 7f));
                if (forge != null)
                {
                    made.Add(forge);
                }
                bool mended = false;
                float took = 0f;
                // Polls once a second up to MendSeconds; took counts those seconds so the check
                // can report how long the mend took.
                while (mended == false && took < MendSeconds)
                {
                    yield return new WaitForSeconds(1f);
                    ItemDrop.ItemData held = lumberjack.Gear.Held(GearKind.Axe);
                    // Mended means the held axe is bronze and at full durability within 0.01, the
                    // chest has exactly one flint and no bronze axe, and only one axe is owned;
                    // with a maximum of 200, 199.995 passes and 199.9 does not.
                    mended = Is(held, Bronze) && held.m_durability >= held.GetMaxDurability() - 0.01f &&
                             In(chest, Flint) == 1 && In(chest, Bronze) == 0 &&
                             lumberjack.Gear.Owned(GearKind.Axe).Count == 1;
                    took += 1f;
                }
                Check("A Forge built: the lumberjack takes the broken bronze axe back, mends it and puts " +
                      "the flint spare back (" + (mended ? $"in {took:0} s" : $"not in {MendSeconds:0} s") +
                      "; " + lumberjack.CitizenName + " holds " + Name(lumberjack.Gear.Held(GearKind.Axe)) +
                      ", owns " + string.Join(", ", lumberjack.Gear.Owned(GearKind.Axe).Select(Name)) +
                      "; the chest: " + Contents(chest) + "; status '" +
                      Localization.instance.Localize(lumberjack.Status ?? "") + "')", mended);
            }
            finally
            {
                // Runs on normal completion and after each yield break above, so every early
                // failure still cleans up.
                Config.ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = debugTimeWas;
                }
                // The new citizens are copied to a list before any is removed, so the removals do
                // not change the sequence being enumerated.
                foreach (Citizen citizen in Citizen.All.Where(c => c != null && before.Contains(c.Id) == false)
                    .ToList())
                {
                    Remove(citizen.gameObject);
                }
                foreach (GameObject go in made.Where(g => g != null))
                {
                    Remove(go);
                }
                Log.Event($"vc_mendtest: done {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>
        /// A null item, or one with no drop prefab, never matches.
        /// </summary>
        private static bool Is(ItemDrop.ItemData item, string prefab) =>
            item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;

        /// <summary>
        /// Falls back to the shared name when there is no drop prefab; durability is rounded to
        /// whole numbers, for example "AxeBronze at 0 of 200".
        /// </summary>
        private static string Name(ItemDrop.ItemData item) =>
            item == null
                ? "none"
                : $"{(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name)} at " +
                  $"{item.m_durability:0} of {item.GetMaxDurability():0}";

        /// <summary>
        /// Returns -1 for a missing chest, so callers can tell it apart from an empty one.
        /// </summary>
        private static int In(Inventory chest, string prefab) =>
            chest == null ? -1 : chest.GetAllItems().Count(i => Is(i, prefab));

        private static bool BrokenIn(Inventory chest, string prefab) =>
            chest != null && chest.GetAllItems().Any(i => Is(i, prefab) && GearItems.IsBroken(i));

        /// <summary>
        /// Lists only items with a gear kind and prints "no tools" when there are none.
        /// </summary>
        private static string Contents(Inventory chest) =>
            chest == null
                ? "none"
                : string.Join(", ", chest.GetAllItems().Where(i => GearItems.KindOf(i) != GearKind.None)
                    .Select(Name).DefaultIfEmpty("no tools"));

        /// A settler's own tool broken in their hands, as a day's work would: it (and their record).
        private static void Break(Citizen c, ItemDrop.ItemData item)
        {
            // Both the live item and the citizen's record, matched by the item's tag, are zeroed
            // and then saved, so the two agree on the break.
            item.m_durability = 0f;
            string tag = GearItems.TagOf(item);
            GearItem record = c.Record.Gear.FirstOrDefault(g => g.Id == tag);
            if (record != null)
            {
                record.Durability = 0f;
            }
            c.Save();
            Log.Event($"vc_mendtest: {c.CitizenName}'s {Name(item)} broken");
        }

        private static void PutIn(ColonyBuilding hut, string prefab)
        {
            GameObject prefabGo = ObjectDB.instance.GetItemPrefab(prefab);
            // The prefab's item data is cloned, so the prefab itself is left unchanged; the clone
            // is then set to a single, first-quality axe at full durability.
            ItemDrop.ItemData item = prefabGo != null
                ? prefabGo.GetComponent<ItemDrop>().m_itemData.Clone()
                : null;
            if (item != null)
            {
                // The drop prefab is set so that Is and Name recognise the item by its prefab
                // name.
                item.m_dropPrefab = prefabGo;
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_durability = item.GetMaxDurability();
            }
            Inventory chest = hut?.Storage?.GetComponent<Container>()?.GetInventory();
            // A missing hut, chest or prefab, or a full chest, leaves stored false; this is only
            // logged, and the later waits then time out.
            bool stored = chest != null && item != null && chest.AddItem(item);
            Log.Event($"vc_mendtest: a {prefab} put in the {hut?.TypeId ?? "missing hut"}'s chest: {stored}");
        }

        private static void RemoveForges(ColonyBuilding hall, string colony)
        {
            // Forges within the colony radius plus 10 m of the hall are removed; DistanceXZ
            // ignores height.
            float radius = HallRules.RadiusOf(colony);
            foreach (CraftingStation station in UnityEngine.Object.FindObjectsByType<CraftingStation>(
                         FindObjectsSortMode.None).Where(f => f != null && f.m_name == "$piece_forge" &&
                         Utils.DistanceXZ(f.transform.position, hall.transform.position) <= radius + 10f)
                         .ToList())
            {
                Remove(station.gameObject);
            }
        }

        /// Every axe in the colony's storages.
        private static void RemoveAxes(string colony)
        {
            // Only valid buildings of this colony that carry a Container are searched; items match
            // by the Axes skill type, so every axe goes, flint and bronze alike.
            foreach (ColonyBuilding b in ColonyBuilding.All.Where(b =>
                         b != null && b.IsValid && b.ColonyId == colony))
            {
                Inventory inv = b.GetComponent<Container>()?.GetInventory();
                if (inv == null)
                {
                    continue;
                }
                // Copied to a list first, because items are removed from the same inventory inside
                // the loop.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i =>
                             i.m_shared.m_skillType == Skills.SkillType.Axes).ToList())
                {
                    inv.RemoveItem(item);
                }
            }
        }

        private static Citizen WorkerOf(ColonyBuilding hut)
        {
            WorkerModule worker = hut != null ? hut.GetComponent<WorkerModule>() : null;
            // A worker counts only when FindWorker reports the Loaded state; any other state
            // returns null, and the caller keeps polling.
            return worker != null && worker.FindWorker(out Citizen found, out _) == WorkerModule.WorkerState.Loaded
                ? found
                : null;
        }

        /// <summary>
        /// Waits up to 15 s for the site to get a construction order, forces it to finish, then
        /// waits up to 40 s for IsBuilt; a timeout ends the wait without reporting anything.
        /// </summary>
        private static IEnumerator Finish(ColonyBuilding building)
        {
            ConstructionModule site = building != null ? building.GetComponent<ConstructionModule>() : null;
            float waited = 0f;
            while (site != null && site.Order == null && waited < 15f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            if (site != null && site.Order != null)
            {
                site.FinishNow();
            }
            waited = 0f;
            while (site != null && site.IsBuilt == false && waited < 40f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
        }

        private static Vector3 OnGround(Vector3 at)
        {
            // Replaces only the height with the ground height at that x and z.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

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
            Log.Event("vc_mendtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }
    }

    /// <summary>
    /// Lists the game's meshes (and the place prefabs' parts) named like the string, and every runestone's.
    /// </summary>
    internal sealed class MeshFindCommand : ConsoleCommand
    {
        public override string Name => "vc_meshfind";
        public override string Help => "VikingColonies (design tools): 'vc_meshfind <text> [places]' " +
                                       "lists the game's prefabs (and with 'places' the locations' parts) " +
                                       "and meshes named <text>, and every runestone";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // Defaults to "rune"; both sides are lowercased, so matching ignores case.
            string text = args.Length > 0 ? args[0].ToLowerInvariant() : "rune";
            int found = 0;
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(p => p != null))
                {
                    // A prefab is listed when its name matches or when any child, inactive ones
                    // included, holds a RuneStone, so every runestone prefab appears whatever the
                    // text.
                    if (prefab.name.ToLowerInvariant().Contains(text) ||
                        prefab.GetComponentInChildren<RuneStone>(true) != null)
                    {
                        Describe("prefab " + prefab.name, prefab);
                        found++;
                    }
                }
            }
            // Location parts are searched only when the second argument is "places".
            if (args.Length > 1 && args[1].ToLowerInvariant() == "places" && ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                {
                    if (location == null || location.m_prefab.IsValid == false)
                    {
                        continue;
                    }
                    try
                    {
                        // Each location asset is loaded for the search; the finally block releases
                        // it whenever it is loaded, even after an exception.
                        location.m_prefab.Load();
                        GameObject loaded = location.m_prefab.Asset;
                        if (loaded == null)
                        {
                            continue;
                        }
                        foreach (Transform t in loaded.GetComponentsInChildren<Transform>(true))
                        {
                            // Each transform is matched by name or by a RuneStone on that
                            // transform itself.
                            if (t.name.ToLowerInvariant().Contains(text) ||
                                t.GetComponent<RuneStone>() != null)
                            {
                                Describe("location " + location.m_prefabName + " / " +
                                         Path(t, loaded.transform), t.gameObject);
                                found++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn("vc_meshfind: location " + location.m_prefabName + ": " + e.Message);
                    }
                    finally
                    {
                        if (location.m_prefab.IsLoaded)
                        {
                            location.m_prefab.Release();
                        }
                    }
                }
            }
            // FindObjectsOfTypeAll includes meshes that are loaded but not in the scene; these
            // also count towards found.
            foreach (Mesh mesh in Resources.FindObjectsOfTypeAll<Mesh>().Where(m => m != null &&
                         m.name.ToLowerInvariant().Contains(text)))
            {
                Log.Event($"vc_meshfind: mesh {mesh.name} ({mesh.vertexCount} vertices, size {mesh.bounds.size})");
                found++;
            }
            Log.Event($"vc_meshfind: {found} found for '{text}'");
        }

        private static void Describe(string what, GameObject obj)
        {
            // Logs the first runestone among the children and the collider count, then one line
            // for each mesh filter with its path, mesh size, world scale and materials.
            RuneStone stone = obj.GetComponentInChildren<RuneStone>(true);
            Log.Event("vc_meshfind: " + what +
                      (stone != null ? " (runestone '" + stone.m_name + "' on " + stone.gameObject.name + ")" : "") +
                      $", colliders {obj.GetComponentsInChildren<Collider>(true).Length}");
            foreach (MeshFilter mf in obj.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                string mats = mr != null
                    ? string.Join(", ", mr.sharedMaterials.Select(m =>
                        m != null ? m.name + " (" + m.shader.name + ")" : "none"))
                    : "no renderer";
                Log.Event("vc_meshfind:   " + Path(mf.transform, obj.transform) + ": mesh " +
                          (mesh != null ? mesh.name + " " + mesh.vertexCount + " vertices, size " +
                              mesh.bounds.size : "none") +
                          $", scale {mf.transform.lossyScale}, materials {mats}");
            }
        }

        /// <summary>
        /// Builds the path from the part upward and stops at root's parent, so the root's own name
        /// leads: a part "Stone" under "Ruin" under root "Loc" gives "Loc/Ruin/Stone".
        /// </summary>
        private static string Path(Transform part, Transform root)
        {
            string path = part.name;
            for (Transform p = part.parent; p != null && p != root.parent; p = p.parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }
    }

    /// <summary>
    /// The daylight moments: dawn, the evening, going in for the night and a raid's end, each
    /// deferred to a settler's own moment within a window, and a raid's start never waiting.
    /// </summary>
    internal sealed class MomentTestCommand : ConsoleCommand
    {
        public override string Name => "vc_momenttest";
        public override string Help => "VikingColonies (test worlds): a Town Hall and a Longhouse here, " +
                                       "its first settlers; then dawn, the evening, going in for the night " +
                                       "and a raid's end, each settler's moment timed: spread out, within " +
                                       "each window, and a raid's start never waits. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Returns with a console message when there is no local player or network instance, or
            // when the world is not a test world.
            if (player == null || ZNet.instance == null ||
                !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Construction.BuildCommand.Print("vc_momenttest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(MomentTest.Run(player));
        }
    }
}
