/*
 * Sets up, checks and clears ground for tests of colony huts, mostly through the game's network
 * objects: whatever is removed is first claimed for this computer if needed, then destroyed
 * through the network scene so every computer loses it. Placing a hut clears the wild ground its
 * real plan covers before the prefab is instanced. Objects the test puts down itself are recorded
 * by network id in one shared set, so later clearing passes leave them. The verdict, the site
 * clearing and the site centre all lay the plan out the same way, so they measure the same ground.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using VC = VikingColonies.Buildings.ColonyBuilding;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>Helpers for setting up, checking and clearing test sites.</summary>
    internal static class DevHelpers
    {
        /// <summary>The axe a test lumberjack hut is stocked with.</summary>
        public const string TestAxe = "AxeStone";

        /// <summary>
        /// Turns a typed word into a building type. The word is trimmed and lowercased first, so "
        /// Hall " and "TOWNHALL" both give the town hall, and null becomes an empty string instead
        /// of throwing. A few short words and aliases map to fixed types; any other word is passed
        /// on unchanged to BuildingTypes.Get as an id.
        /// </summary>
        public static BuildingType TypeByWord(string word)
        {
            string w = (word ?? "").Trim().ToLowerInvariant();
            if (w == "townhall" || w == "hall") return BuildingTypes.TownHall;
            if (w == "builder") return BuildingTypes.BuilderHut;
            if (w == "lumberjack") return BuildingTypes.LumberjackHut;
            if (w == "forager") return BuildingTypes.ForagerHut;
            if (w == "farm" || w == "farmer") return BuildingTypes.Farm;
            if (w == "miner" || w == "mine") return BuildingTypes.MinerHut;
            if (w == "smelter" || w == "stoker") return BuildingTypes.SmelterHut;
            return BuildingTypes.Get(w);
        }

        /// <summary>Sets a config entry without writing the file: changing the setting writes the whole file, and that would put a test setting in the file somebody has worked to tune.</summary>
        internal static void SetUnsaved<T>(ConfigEntry<T> entry, T value)
        {
            var file = entry.ConfigFile;
            // The flag is restored in a finally, so a setter that throws still leaves the file
            // saving as before; without the restore, later changes to any entry of that file would
            // stop being written.
            bool keep = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { entry.Value = value; } finally { file.SaveOnConfigSet = keep; }
        }

        /// <summary>Ends a colony's first days, through its town hall.</summary>
        public static void EndFirstDays(string colonyId)
        {
            // Either lookup may come back null, and then the call is skipped without a word: a
            // colony with no town hall, or a hall without the module, is left as it was.
            ColonyBuilding.FindTownHall(colonyId)?.GetComponent<TownHallModule>()?.EndFirstDays("a test that kills on purpose");
        }

        /// <summary>Lays a hut's real plan out somewhere and reads the verdict on its ground. The pieces are not placed, so nothing is changed; no piece counts as already built.</summary>
        public static SiteVerdict Judge(BuildingType type, Vector3 at, Quaternion rotation)
        {
            var file = BlueprintLibrary.For(type, out _);
            // No blueprint file, or a plan that can't be laid out at this spot and turn, gives a
            // null verdict rather than a failing one, so callers must check for null.
            if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(at), CoreVectors.Q(rotation), out var plan, out _)) return null;
            // The survey gets a piece test that always answers false and fresh empty lists, so no
            // existing piece is taken as part of the hut and the findings describe the bare
            // ground.
            var findings = SiteSurvey.Look(plan, at, rotation, null, null, piece => false, GroundShaper.StonePerCubicMetre, new List<SiteThing>(), new List<Piece>(), false, type);
            // Each entry is written value first; an entry with key "Tree" and value 3 shows as "3
            // Tree".
            var clear = string.Join(", ", findings.Clear.Select(c => c.Value + " " + c.Key));
            // The findings are logged before judging, so a red verdict can be traced back to its
            // numbers; the unbreakable list is added only when it has entries.
            Log.Info($"Site check for a {type.Id} at {at}: clear [{clear}], dig {findings.Dig}, raise {findings.Raise}, {findings.Stone} stone, red [{string.Join(", ", findings.Red)}]"
                + (findings.Unbreakable.Count > 0 ? ", nothing breaks [" + string.Join("; ", findings.Unbreakable) + "]" : ""));
            // The verdict depends not just on the ground but on the builder level and tools the
            // scanner finds for this position.
            return SiteCheck.Judge(findings, SiteScanner.BuilderLevelFor(at), SiteScanner.ToolsAtHandFor(at));
        }

        /// <summary>Takes down a site's hut the way the hammer would, claiming its network object first if another computer owns it.</summary>
        public static string TakeDown(ConstructionModule site)
        {
            var building = site.Building;
            // Failures come back as reply text rather than exceptions; every reply starts with the
            // command's name.
            if (building == null) return "vc_build down: no hut there";
            // Type, colony and position are read before removal, because the reply needs them
            // after the object is gone.
            string type = building.TypeId, colony = building.ColonyId;
            var at = building.transform.position;
            var view = building.GetComponent<ZNetView>();
            // Without a valid network object there is no way to remove the hut for every computer,
            // so it is left standing.
            if (view == null || !view.IsValid()) return "vc_build down: " + type + " has no network object: nothing taken down";
            bool own = view.IsOwner();
            // Ownership is taken when another computer holds it, so the removal is made as owner;
            // the reply then notes the claim.
            if (!own) view.ClaimOwnership();
            var wnt = building.GetComponent<WearNTear>();       // the same call the hammer's deconstruction makes
            // A hut without WearNTear falls back to a plain network destroy.
            if (wnt != null) wnt.Remove();
            else ZNetScene.instance.Destroy(building.gameObject);
            // Position is rounded to whole metres, e.g. (12.6, -3.4) shows as (13, -3).
            return $"vc_build down: {type} of colony {colony} at ({at.x:0}, {at.z:0}) taken down{(own ? "" : ", claimed first: another computer ran it")}";
        }

        /// <summary>
        /// Places a colony prefab on the ground and returns its colony building component, or null
        /// when the prefab is unknown or has none. For a colony building type the wild ground is
        /// cleared first, unless keepWildFor gives a reason to keep it, which is logged. A nonzero
        /// creator is set on both the building and its piece; raise lifts it above the ground; a
        /// lumberjack hut gets one test axe unless noTools is set.
        /// </summary>
        public static ColonyBuilding Place(string prefabName, Vector3 position, Quaternion rotation, long creator = 0, float raise = 0f,
            bool noTools = false, string keepWildFor = null)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            var type = BuildingTypes.ByPrefab(prefabName);
            if (type != null)
            {
                // Clearing runs before the hut exists, so the new hut can't be caught by its own
                // clearing.
                if (keepWildFor == null) ClearSite(type, position, rotation);
                else Log.Event("Test site of " + type.Id + ": the wild kept (" + keepWildFor + ")");
            }
            // Any height passed in is dropped: the hut sits at the ground height of its x and z
            // plus raise, e.g. ground 31.2 with raise 0.5 puts it at 31.7.
            position.y = ZoneSystem.instance.GetGroundHeight(position) + raise;
            VC.PlacingFor = creator;
            GameObject go;
            // PlacingFor holds the creator only for the span of Instantiate; the finally puts it
            // back to 0 even if Instantiate throws, so a later placement isn't credited to this
            // creator.
            try { go = Object.Instantiate(prefab, position, rotation); } finally { VC.PlacingFor = 0; }
            var piece = go.GetComponent<Piece>();
            // With creator 0 the piece keeps whatever creator the prefab gives it.
            if (piece != null && creator != 0) piece.SetCreator(creator, default(PlatformUserID));
            var building = go.GetComponent<VC>();
            // Matched by type id, so only the lumberjack hut is stocked; a missing axe prefab or
            // container inventory leaves the hut empty rather than failing.
            if (!noTools && building != null && building.TypeId == "lumberjack_hut")
            {
                var axe = ObjectDB.instance.GetItemPrefab(TestAxe);
                var inv = go.GetComponent<Container>()?.GetInventory();
                if (axe != null && inv != null) inv.AddItem(axe, 1);
            }
            return building;
        }

        /// <summary>Notes a placed object as the test's own, so the site clearing can tell it from a wild one.</summary>
        public static GameObject Planted(GameObject go)
        {
            // Only objects with a valid network object can be recorded, since the set holds ZDO
            // ids; anything else is returned unrecorded and will look wild to the clearing.
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid()) s_planted.Add(view.GetZDO().m_uid);
            return go;
        }

        /// <summary>Clears the wild trees, stumps, logs and rocks off a hut's site in a test world, measured by the hut's real plan at its place; says what went and how many.</summary>
        public static int ClearSite(BuildingType type, Vector3 at, Quaternion rotation)
        {
            // Returns 0 without touching anything for a null type, no network, or a world that
            // isn't a test world, so placing a hut elsewhere never strips the ground.
            if (type == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) return 0;
            var file = BlueprintLibrary.For(type, out _);
            // A hut whose plan can't be laid out is logged and left uncleared rather than cleared
            // by a guess.
            if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(at), CoreVectors.Q(rotation), out var plan, out _))
            {
                Log.Event($"Test site of {type.Id} at ({at.x:0.0}, {at.z:0.0}): not cleared (its design can't be laid out)");
                return 0;
            }
            // The area comes from the plan's footprint at this spot and turn, so it follows the
            // real design rather than the prefab's size.
            var area = TestSiteClearing.Area(SiteSurvey.SiteFootprint(plan, at, rotation));
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            // The box is centred 10 m above the ground at the hut's spot with a half height of 20
            // m, so it spans from 10 m below the ground to 30 m above, catching tall trees and
            // buried rock alike; all layers are searched and triggers ignored.
            int n = Physics.OverlapBoxNonAlloc(new Vector3(area.Centre.X, ground + 10f, area.Centre.Z), new Vector3(area.HalfX, 20f, area.HalfZ), s_wildHits, CoreVectors.U(area.Rotation), ~0, QueryTriggerInteraction.Ignore);
            // A full buffer means there may have been more hits than fit; those are skipped, so
            // the log says so.
            if (n == s_wildHits.Length) Log.Event($"Test site of {type.Id} at ({at.x:0.0}, {at.z:0.0}): {n} colliders or more; only the first {n} are looked at");
            var handled = new HashSet<GameObject>();
            // One counter per WildKind value, indexed by the enum, so it needs a slot for each
            // kind.
            var wiped = new int[5];
            for (int k = 0; k < n; k++)
            {
                // The hit collider may sit on a child, so the network object is looked up through
                // the parent chain; many colliders share one object, which is then handled only
                // once.
                var view = s_wildHits[k] != null ? s_wildHits[k].GetComponentInParent<ZNetView>() : null;
                if (view == null || !view.IsValid() || !handled.Add(view.gameObject)) continue;
                var go = view.gameObject;
                var kind = WildKindOf(go);
                // Pieces, creatures and anything that isn't a tree, stump, log or rock come back
                // as Other and are never cleared here.
                if (kind == WildKind.Other) continue;
                var bounds = BoundsOf(go);
                // TestSiteClearing decides from the kind, the object's measured box against the
                // area, and whether the test planted it.
                if (!TestSiteClearing.Clears(kind, area, CoreVectors.V(bounds.center), bounds.extents.x, bounds.extents.z, s_planted.Contains(view.GetZDO().m_uid))) continue;
                // Only objects actually destroyed are counted.
                if (WipeNow(go)) wiped[(int)kind]++;
            }
            var said = TestSiteClearing.Said(wiped, $"{type.Id} at ({at.x:0.0}, {at.z:0.0})");
            // Only a non-empty summary is logged.
            if (said.Length > 0) Log.Event("Test site: " + said);
            return wiped.Sum();
        }

        /// <summary>Destroys one object for every computer, hiding it at once.</summary>
        private static bool WipeNow(GameObject go)
        {
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            // The object is deactivated here ahead of the network destroy; Wipe does the same
            // without this step.
            go.SetActive(false);
            ZNetScene.instance.Destroy(go);
            return true;
        }

        /// <summary>
        /// Sorts a network object's root into a wild kind by the components it carries, in a fixed
        /// order: pieces and creatures are never wild, then come rocks, trees, logs and finally
        /// plain destructibles. An object carrying several of these takes the first match, so the
        /// order decides the kind.
        /// </summary>
        private static WildKind WildKindOf(GameObject root)
        {
            if (root.GetComponent<Piece>() != null || root.GetComponent<Character>() != null) return WildKind.Other;
            if (root.GetComponent<MineRock5>() != null || root.GetComponent<MineRock>() != null) return WildKind.Rock;
            if (root.GetComponent<TreeBase>() != null) return WildKind.Tree;
            if (root.GetComponent<TreeLog>() != null) return WildKind.Log;
            var destructible = root.GetComponent<Destructible>();
            if (destructible == null) return WildKind.Other;
            // a stump counts as a stump, whatever the tools can do to it
            if (destructible.GetDestructibleType() == DestructibleType.Tree) return WildKind.Stump;
            bool pick = destructible.m_damages.m_pickaxe != HitData.DamageModifier.Immune && destructible.m_damages.m_pickaxe != HitData.DamageModifier.Ignore;
            bool chop = destructible.m_damages.m_chop != HitData.DamageModifier.Immune && destructible.m_damages.m_chop != HitData.DamageModifier.Ignore;
            // A destructible that is not a tree counts as rock only when a pickaxe can hurt it and
            // an axe can't; one immune to chopping but normal to the pickaxe is Rock, one both
            // tools damage is Other.
            if (!pick || chop) return WildKind.Other;
            return WildKind.Rock;
        }

        /// <summary>Everything a collider covers, its children's as well, as one box to measure a thing by.</summary>
        private static Bounds BoundsOf(GameObject root)
        {
            // Starts as an empty box at the root's position, which is what comes back when no
            // enabled solid collider is found.
            var bounds = new Bounds(root.transform.position, Vector3.zero);
            bool any = false;
            foreach (var collider in root.GetComponentsInChildren<Collider>(false))
            {
                // Disabled colliders and triggers are left out, matching the physics queries that
                // ignore triggers.
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                // The first collider replaces the empty start box instead of joining it, so the
                // root's position isn't pulled into the bounds.
                if (any) bounds.Encapsulate(collider.bounds);
                else bounds = collider.bounds;
                any = true;
            }
            return bounds;
        }

        /// <summary>
        /// Nothing in this class removes entries, so ids gathered over a session keep protecting
        /// their objects.
        /// </summary>
        private static readonly HashSet<ZDOID> s_planted = new HashSet<ZDOID>();     // the test's own wild objects, so the clearing leaves them
        /// <summary>
        /// Shared by ClearSite and ClearTouching; a query that fills all 2048 slots has dropped the
        /// rest.
        /// </summary>
        private static readonly Collider[] s_wildHits = new Collider[2048];         // OverlapBox's answer, reused
        /// <summary>
        /// Reaches the network scene's private table of live instances by ZDO, so UnloadAndReload
        /// can drop an object's entry.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>Sets a hut's keep list to empty, on the computer that owns it.</summary>
        public static void KeepNothing(ColonyBuilding building)
        {
            var view = building != null ? building.View : null;
            // Only the owner writes, so on any other computer this does nothing; the empty list is
            // stored in StockList's encoded form under the vc_keep key.
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set("vc_keep", new StockList().Encode());
        }

        /// <summary>Blocks a door with stacked stone floor pieces on its side away from the given inside point; returns the pieces it placed.</summary>
        public static List<GameObject> BlockDoor(Door door, Vector3 inside)
        {
            var made = new List<GameObject>();
            var prefab = ZNetScene.instance.GetPrefab("stone_floor_2x2");
            if (prefab == null) return made;
            var step = door.transform.position + door.transform.forward * 1.2f;
            var other = door.transform.position - door.transform.forward * 1.2f;
            // Spots 1.2 m in front of and behind the door are compared, and the one farther from
            // the inside point wins: with the inside point 0.5 m behind the door, the front spot
            // at 1.7 m beats the back spot at 0.7 m. A tie picks the back spot.
            var spot = Utils.DistanceXZ(step, inside) > Utils.DistanceXZ(other, inside) ? step : other;
            float ground = ZoneSystem.instance.GetGroundHeight(spot);
            int layers = TestDoorBlock.Layers(ground, door.transform.position.y);
            // Layers stack 1 m apart from 0.5 m above the ground at the chosen spot, turned like
            // the door; how many comes from TestDoorBlock, given the ground and the door's height.
            for (int i = 0; i < layers; i++) made.Add(Object.Instantiate(prefab, new Vector3(spot.x, ground + 0.5f + i, spot.z), door.transform.rotation));
            return made;
        }

        /// <summary>Drops an object's instance while keeping its saved data, so the scene builds it afresh from the save, as on a later visit.</summary>
        public static void UnloadAndReload(ZNetView view)
        {
            if (view == null || !view.IsValid() || ZNetScene.instance == null) return;
            // The scene's entry for the ZDO goes first, then the ZDO is detached from the view, so
            // destroying the GameObject takes only the instance and not the saved data.
            s_instances.Invoke(ZNetScene.instance).Remove(view.GetZDO());
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }

        /// <summary>Puts a prefab down on the ground and notes it as the test's own, so a wild thing is never taken for one.</summary>
        public static GameObject Spawn(string prefabName, Vector3 position)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            // The prefab's height is dropped for the ground height, and it stands unturned; the
            // result goes through Planted, so ClearSite and ClearTouching leave it.
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            return Planted(Object.Instantiate(prefab, position, Quaternion.identity));
        }

        /// <summary>Puts a field marker for a farm down on the ground, with its size and crop.</summary>
        public static FieldMarker PlaceField(VC farm, Vector3 at, int size = 5, string crop = "")
        {
            var prefab = ZNetScene.instance.GetPrefab("vc_field_marker");
            if (prefab == null || farm == null) return null;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            // The marker is turned like the farm.
            var go = Object.Instantiate(prefab, at, farm.transform.rotation);
            var view = go.GetComponent<ZNetView>();
            // Colony, farm, size and crop are written straight to the marker's saved data; the
            // size passes through FieldSizes.Valid first, and a null crop is stored as an empty
            // string.
            if (view != null && view.IsValid())
            {
                var zdo = view.GetZDO();
                zdo.Set("vc_colony_id", farm.ColonyId);
                zdo.Set("vc_field_farm", farm.Id);
                zdo.Set("vc_field_size", FieldSizes.Valid(size));
                zdo.Set("vc_field_crop", crop ?? "");
            }
            return go.GetComponent<FieldMarker>();
        }

        /// <summary>The centre of a hut's site as its real plan lays it out at this place and turn; the place itself if the plan can't be laid out.</summary>
        public static Vector3 SiteCentre(BuildingType type, Vector3 at, Quaternion rotation)
        {
            var file = BlueprintLibrary.For(type, out _);
            if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(at), CoreVectors.Q(rotation), out var plan, out _)) return at;
            // Uses the same footprint as ClearSite, so a test can stand at the centre of the
            // ground that was cleared.
            return CoreVectors.U(SiteSurvey.SiteFootprint(plan, at, rotation).Centre);
        }

        /// <summary>The door of a site's hut.</summary>
        public static Door DoorOf(ConstructionModule site)
        {
            return HutDoors.DoorOf(site);
        }

        /// <summary>Adds a stack of something to a container the way another computer's write of it would land: through its saved data, not through this computer's own copy of the inventory.</summary>
        public static void WriteRemoteChange(Container container, string item, int amount)
        {
            var inv = container.GetInventory();
            var before = new ZPackage();
            inv.Save(before);
            var other = new Inventory("remote", null, inv.GetWidth(), inv.GetHeight());
            // The current contents are saved and loaded into a separate inventory of the same
            // width and height, so the item is added to that copy and this computer's own
            // inventory object is untouched.
            other.Load(new ZPackage(before.GetArray()));
            other.AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
            var after = new ZPackage();
            other.Save(after);
            // Only the container's saved items change here; the local Inventory object is left as
            // it was.
            container.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, after.GetArray());
        }

        /// <summary>Refuses a chat command outside a test world, saying why.</summary>
        public static bool RefuseOutsideTestWorld(string command)
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            if (TestWorlds.IsTestWorld(world)) return false;
            // Returns true to mean the caller must stop; the reply names the current world.
            BuildCommand.Print(command + ": only in a test world (its name must start with VCTest); this is " + world);
            return true;
        }

        /// <summary>Takes down the settlers, cairns, field markers, site pieces, cost chests and colony buildings within a circle, in a test world only, and says how many of each.</summary>
        public static string WipeColonies(Vector3 centre, float radius)
        {
            // Returns a reason instead of counts outside a test world, and removes nothing.
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) return "nothing: not a test world";
            int settlers = 0, pieces = 0, buildings = 0, cairns = 0, fields = 0;
            // Distance is measured in full 3D, so things far above or below the centre stay. Each
            // list is copied before the loop, so the walk doesn't run over a collection that the
            // destroying may change.
            foreach (var citizen in Citizen.All.Where(c => c != null && Vector3.Distance(c.transform.position, centre) <= radius).ToList()) if (Wipe(citizen.gameObject)) settlers++;
            foreach (var cairn in SettlerCairn.All.Where(c => c != null && Vector3.Distance(c.transform.position, centre) <= radius).ToList()) if (Wipe(cairn.gameObject)) cairns++;
            foreach (var marker in FieldMarker.All.Where(m => m != null && Vector3.Distance(m.transform.position, centre) <= radius).ToList()) if (Wipe(marker.gameObject)) fields++;
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(centre, radius, near);
            // Only pieces that belong to a site, or are cost chests, are taken; other pieces
            // within the circle stay.
            foreach (var piece in near.Where(p => p != null && (PiecePlacer.SiteOf(p.gameObject).Length > 0 || BuildCommand.IsCostChestPiece(p))).ToList()) if (Wipe(piece.gameObject)) pieces++;
            // Counts are of objects actually destroyed; ones without a valid network object are
            // skipped and not counted.
            foreach (var building in ColonyBuilding.All.Where(b => b != null && Vector3.Distance(b.transform.position, centre) <= radius).ToList()) if (Wipe(building.gameObject)) buildings++;
            return $"{buildings} colony buildings, {pieces} building pieces, {settlers} settlers, {cairns} cairns, {fields} field markers";
        }

        /// <summary>A piece placed for a site whose building no longer stands.</summary>
        public static bool IsOrphanPiece(Piece piece)
        {
            var id = piece != null ? PiecePlacer.SiteOf(piece.gameObject) : "";
            // A piece with no site id is not an orphan; one whose site id no longer finds a
            // building is. A null piece gives an empty id, and so false.
            return id.Length > 0 && ColonyBuilding.FindById(id) == null;
        }

        /// <summary>Takes down the orphan pieces within a circle and says how many there were.</summary>
        public static int RemoveOrphanPieces(Vector3 centre, float radius = 60f)
        {
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(centre, radius, near);
            int pieces = 0;
            foreach (var piece in near.Where(IsOrphanPiece).ToList())
                if (Wipe(piece.gameObject)) pieces++;
            return pieces;
        }

        /// <summary>Takes down the loose pieces within a circle and says how many there were.</summary>
        public static int RemoveLoosePieces(Vector3 centre, float radius)
        {
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(centre, radius, near);
            int pieces = 0;
            // Gathering the houses once keeps the sweep from rebuilding the lookup for every
            // piece.
            var houses = HouseGather.HouseLookup();     // once for the sweep, asked of each piece after
            foreach (var piece in near.Where(p => IsLoosePiece(p, houses)).ToList())
                if (Wipe(piece.gameObject)) pieces++;
            return pieces;
        }

        /// <summary>A piece that is no colony building, cost chest, wild plant or house part, and belongs to no standing site.</summary>
        private static bool IsLoosePiece(Piece piece, Dictionary<string, List<HousePiece>> houses)
        {
            if (piece == null || piece.GetComponent<ColonyBuilding>() != null || BuildCommand.IsCostChestPiece(piece) || PiecePlacer.IsWildVegetation(piece) || HouseGather.InAHouse(piece, houses)) return false;
            var site = PiecePlacer.SiteOf(piece.gameObject);
            // Unlike IsOrphanPiece, a piece with no site at all also counts as loose.
            return site.Length == 0 || ColonyBuilding.FindById(site) == null;
        }

        /// <summary>
        /// Destroys an object for every computer through the network scene, claiming it first if
        /// another computer owns it. An object with no valid network object is left alone and gives
        /// false, so callers count only real removals.
        /// </summary>
        private static bool Wipe(GameObject go)
        {
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            return true;
        }

        /// <summary>Removes the wild rocks touching a circle, in a test world only.</summary>
        public static int ClearRocks(Vector3 centre, float radius)
        {
            return ClearTouching(centre, radius, WildKind.Rock);
        }

        /// <summary>Removes the wild objects of the given kinds touching a circle, in a test world only, leaving the test's own.</summary>
        public static int ClearTouching(Vector3 centre, float radius, params WildKind[] kinds)
        {
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) return 0;
            // A sphere query catches anything whose collider touches the ball, so a large rock
            // reaching in from outside the radius is cleared too.
            int n = Physics.OverlapSphereNonAlloc(centre, radius, s_wildHits, ~0, QueryTriggerInteraction.Ignore);
            var handled = new HashSet<GameObject>();
            int wiped = 0;
            for (int k = 0; k < n; k++)
            {
                var view = s_wildHits[k] != null ? s_wildHits[k].GetComponentInParent<ZNetView>() : null;
                if (view == null || !view.IsValid() || !handled.Add(view.gameObject)) continue;
                var go = view.gameObject;
                if (s_planted.Contains(view.GetZDO().m_uid)) continue;      // the test's own placements aren't wild ground
                // With no kinds given nothing matches, so nothing is cleared.
                if (kinds.Contains(WildKindOf(go)) && WipeNow(go)) wiped++;
            }
            return wiped;
        }

        /// <summary>Removes the felled trees' logs within a circle.</summary>
        public static int ClearLogs(Vector3 centre, float radius = 60f)
        {
            int logs = 0;
            // Every TreeLog in the scene is checked, and the log's position, not its colliders, is
            // measured against the radius.
            foreach (var log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            {
                if (log == null || Vector3.Distance(log.transform.position, centre) > radius) continue;
                if (Wipe(log.gameObject)) logs++;
            }
            return logs;
        }

        /// <summary>
        /// Removes the growing plants within a circle that would grow into a tree, those with any
        /// grown prefab carrying TreeBase; other crops and plants stay. Each plant is measured by
        /// its position in 3D.
        /// </summary>
        public static int ClearSaplings(Vector3 centre, float radius)
        {
            int saplings = 0;
            foreach (var plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                if (plant == null || plant.m_grownPrefabs == null) continue;
                if (!plant.m_grownPrefabs.Any(g => g != null && g.GetComponent<TreeBase>() != null)) continue;
                if (Vector3.Distance(plant.transform.position, centre) > radius) continue;
                if (Wipe(plant.gameObject)) saplings++;
            }
            return saplings;
        }

        /// <summary>
        /// Removes every destructible within a circle that is neither a built piece nor a log,
        /// measured by its position. Any Destructible qualifies, including the stumps and breakable
        /// rocks that WildKindOf sorts out of Destructible.
        /// </summary>
        public static int ClearUndergrowth(Vector3 centre, float radius)
        {
            int plants = 0;
            foreach (var dest in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (dest == null || dest.GetComponent<Piece>() != null || dest.GetComponent<TreeLog>() != null) continue;
                if (Vector3.Distance(dest.transform.position, centre) > radius) continue;
                if (Wipe(dest.gameObject)) plants++;
            }
            return plants;
        }

        /// <summary>Removes the creatures within a circle that are no player, tame or settler; animals only when asked.</summary>
        public static int ClearMonsters(Vector3 centre, float radius = 60f, bool animalsToo = false)
        {
            int monsters = 0;
            // The character list is copied first, so the walk doesn't run over the live list while
            // characters are destroyed.
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.GetComponent<VikingColonies.Citizens.Citizen>() != null) continue;
                // Animals are told by faction: AnimalsVeg creatures stay unless animalsToo is set.
                if (c.m_faction == Character.Faction.AnimalsVeg && !animalsToo) continue;
                if (Vector3.Distance(c.transform.position, centre) > radius) continue;
                var view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Claimed first when another computer owns the creature, so the destroy is made as
                // owner.
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                monsters++;
            }
            return monsters;
        }

        /// <summary>Strips the game's rich text tags, so a message can be compared as plain words.</summary>
        public static string Plain(string text)
        {
            // Any text between angle brackets is removed, e.g. "<color=red>Stop</color> now"
            // becomes "Stop now"; null gives an empty string, and a lone < with no closing >
            // stays.
            return System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "");
        }

        /// <summary>Points a player at a spot (body yaw and look direction; the camera too when asked).</summary>
        public static void Face(Player player, Vector3 target, bool camera = false)
        {
            var at = target - player.GetEyePoint();
            // A target within 0.1 m of the eyes gives no usable direction, so the player is left
            // as is.
            if (at.sqrMagnitude < 0.01f) return;
            var flat = new Vector3(at.x, 0f, at.z);
            // Body yaw uses only the flat part of the direction; a target almost straight above or
            // below leaves the body's turn unchanged but still sets the look.
            if (flat.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(flat);
            player.SetLookDir(at.normalized, 0f);
            if (!camera) return;
            // The camera fields are private and set by reflection only when found with the
            // expected type; if one is missing or of another type, that part is skipped.
            if (flat.sqrMagnitude > 0.01f && s_lookYaw != null && s_lookYaw.FieldType == typeof(Quaternion)) s_lookYaw.SetValue(player, Quaternion.LookRotation(flat));
            // Pitch is the negated elevation angle: a target 1 m up and 1 m away on the flat gives
            // -45 degrees.
            if (s_lookPitch != null && s_lookPitch.FieldType == typeof(float)) s_lookPitch.SetValue(player, -Mathf.Atan2(at.y, flat.magnitude) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Looked up once, when the class is first used; either may be null, which Face checks
        /// before use.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_lookYaw = AccessTools.Field(typeof(Player), "m_lookYaw");
        private static readonly System.Reflection.FieldInfo s_lookPitch = AccessTools.Field(typeof(Player), "m_lookPitch");
    }
}
