using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using BepInEx.Configuration;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using HarmonyLib;

namespace VikingColonies.DevTools
{
    internal static class DevHelpers
    {
        /// <summary>
        /// Reads the scene's private instance map directly, so an object can be dropped from it
        /// without going through the scene's own destroy path.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        // What the player named, as the building type: the words a colony carries, then any type by its prefab name.
        public static BuildingType TypeByWord(string word)
        {
            // A null word reads as empty, and case and surrounding spaces are ignored, so " Hall "
            // and "TOWNHALL" both give the town hall.
            var w = (word ?? "").Trim().ToLowerInvariant();
            return w == "townhall" || w == "hall" ? BuildingTypes.TownHall
                 : w    == "builder"     ? BuildingTypes.BuilderHut
                 : w    == "lumberjack"  ? BuildingTypes.LumberjackHut
                 : w    == "forager"     ? BuildingTypes.ForagerHut
                 : w    == "farm" || w == "farmer" ? BuildingTypes.Farm
                 : BuildingTypes.Get(w);
        }

        // Setting a config entry without writing the file.
        internal static void SetUnsaved<T>(ConfigEntry<T> entry, T value)
        {
            var file = entry.ConfigFile;
            // The old setting is put back in the finally block, so a setter that throws still
            // leaves the file saving as before.
            var was = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { entry.Value = value; } finally { file.SaveOnConfigSet = was; }
        }

        // The verdict on a place, with what the survey found written to the log: what would be cleared, dug, raised, the stone, and whether anything stops it.
        public static SiteVerdict Judge(BuildingType type, Vector3 at, Quaternion rotation)
        {
            var file = BlueprintLibrary.For(type, out _);
            // No blueprint, or a plan that cannot be placed here, gives null rather than a
            // verdict.
            if (file == null || !BlueprintPlan.TryPlace(file, type.PrefabName, at.V(), rotation.Q(), out var plan, out _)) return null;
            // The survey runs with no exclusions and empty lists, so everything standing on the
            // site counts against it.
            var findings = SiteSurvey.Look(plan, at, rotation, null, null, p => false, GroundShaper.StonePerCubicMetre,
                new List<SiteThing>(), new List<Piece>(), false, type);
            Log.Info($"Site check for a {type.Id} at {at}: clear [{string.Join(", ", findings.Clear.Select(c => c.Value + " " + c.Key))}], "
                + $"dig {findings.Dig}, raise {findings.Raise}, {findings.Stone} stone, red [{string.Join(", ", findings.Red)}]"
                + (findings.Unbreakable.Count > 0 ? $", nothing breaks [{string.Join("; ", findings.Unbreakable)}]" : ""));
            // The verdict uses the builder level and tools found near this place, so the same site
            // can pass in one colony and fail in another.
            return SiteCheck.Judge(findings, SiteScanner.BuilderLevelFor(at), SiteScanner.ToolsAtHandFor(at));
        }

        // One building by prefab name at a place, owned by a player when one is given. The caller finishes what it needs.
        public static ColonyBuilding Place(string prefabName, Vector3 position, Quaternion rotation, long creator = 0L, float raise = 0f)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            // The height given is replaced by the ground height here, so raise is measured from
            // the terrain, not from the position passed in.
            position.y = ZoneSystem.instance.GetGroundHeight(position) + raise;
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var piece = go.GetComponent<Piece>();
            // A creator of zero leaves the piece with no owner.
            if (piece != null && creator != 0L) piece.SetCreator(creator, new PlatformUserID());
            return go.GetComponent<ColonyBuilding>();
        }

        // A building that keeps nothing in stock.
        public static void KeepNothing(ColonyBuilding building)
        {
            var view = building?.View;
            // Only the owner writes the list; on any other game this does nothing.
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set("vc_keep", new StockList().Encode());
        }

        // A stack of blocks outside a door, so nothing walks in through it.
        public static List<GameObject> BlockDoor(Door door, Vector3 inside)
        {
            var made = new List<GameObject>();
            var block = ZNetScene.instance.GetPrefab("stone_floor_2x2");
            if (block == null) return made;
            var a = door.transform.position + door.transform.forward * 1.2f;
            var b = door.transform.position - door.transform.forward * 1.2f;
            // Of the two spots 1.2 m either side of the door, the one farther from the inside
            // point is taken, so the blocks go outside.
            var beside = Utils.DistanceXZ(a, inside) > Utils.DistanceXZ(b, inside) ? a : b;
            var rise = ZoneSystem.instance.GetGroundHeight(beside);
            // Blocks start half a metre above the ground and go up one metre per layer, so with a
            // ground height of 30 the first three sit at 30.5, 31.5 and 32.5.
            for (int layers = TestDoorBlock.Layers(rise, door.transform.position.y), i = 0; i < layers; i++)
                made.Add(UnityEngine.Object.Instantiate(block, new Vector3(beside.x, rise + 0.5f + i, beside.z), door.transform.rotation));
            return made;
        }

        // Unload a place's object the way the game does, so it loads again: take it out of the scene's list, reset its view, destroy it.
        public static void UnloadAndReload(ZNetView view)
        {
            if (view == null || !view.IsValid() || ZNetScene.instance == null) return;
            // Removing the entry first keeps the scene from holding a destroyed view under this
            // ZDO, so the ZDO gets a new instance when the place loads again.
            s_instances(ZNetScene.instance).Remove(view.GetZDO());
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }

        // An object by prefab name on the ground near a place.
        public static GameObject Spawn(string prefabName, Vector3 position)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }

        // A planting field of a farm, at a place: the field marker, with the farm for the work there and the size and crop a player would set.
        public static FieldMarker PlaceField(ColonyBuilding farm, Vector3 at, int size = 5, string crop = "")
        {
            var prefab = ZNetScene.instance.GetPrefab("vc_field_marker");
            if (prefab == null || farm == null) return null;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var go = UnityEngine.Object.Instantiate(prefab, at, farm.transform.rotation);
            var view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                var zdo = view.GetZDO();
                zdo.Set("vc_colony_id", farm.ColonyId);
                zdo.Set("vc_field_farm", farm.Id);
                // The size goes through FieldSizes.Valid, so an out-of-range size is not stored as
                // given.
                zdo.Set("vc_field_size", FieldSizes.Valid(size));
                // A null crop is stored as an empty string.
                zdo.Set("vc_field_crop", crop ?? "");
            }
            return go.GetComponent<FieldMarker>();
        }

        // Where a building's site would be centred at a place, or the place itself when there is no plan for it.
        public static Vector3 SiteCentre(BuildingType type, Vector3 at, Quaternion rotation)
        {
            var file = BlueprintLibrary.For(type, out _);
            return file != null && BlueprintPlan.TryPlace(file, type.PrefabName, at.V(), rotation.Q(), out var plan, out _)
                ? SiteSurvey.SiteFootprint(plan, at, rotation).Centre.U()
                : at;
        }

        // The door of a building site.
        public static Door DoorOf(ConstructionModule site)
        {
            return HutDoors.DoorOf(site);
        }

        // Put an item (its prefab name) in a container's saved items, as another player's game would.
        public static void WriteRemoteChange(Container container, string item, int amount)
        {
            var inventory = container.GetInventory();
            // Works on a copy loaded from the saved bytes, and writes only to the ZDO; the live
            // inventory is not touched, so the change reaches it the way one from another game
            // would.
            var had = new ZPackage();
            inventory.Save(had);
            var copy = new Inventory("remote", null, inventory.GetWidth(), inventory.GetHeight());
            copy.Load(new ZPackage(had.GetArray()));
            copy.AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
            var put = new ZPackage();
            copy.Save(put);
            container.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, put.GetArray());
        }

        // The developer commands run only in a test world, so a world people play in does not get a seeded colony.
        public static bool RefuseOutsideTestWorld(string command)
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            if (TestWorlds.IsTestWorld(world)) return false;
            BuildCommand.Print(command + ": only in a test world (its name must start with VCTest); this is " + world);
            return true;
        }

        // Remove the mod's objects in a radius of a place, in a test world only: settlers, settler cairns, field markers, building site pieces and cost chests, and buildings.
        public static string WipeColonies(Vector3 centre, float radius)
        {
            // Checked here as well, so a caller that skips RefuseOutsideTestWorld still wipes
            // nothing in a played world.
            if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName())) return "nothing: not a test world";
            int settlers = 0, buildings = 0, pieces = 0, cairns = 0, fields = 0;
            // Each list is copied with ToList before removing, because destroying objects can
            // change the collection being walked.
            foreach (var c in Citizen.All.Where(c => c != null && Vector3.Distance(c.transform.position, centre) <= radius).ToList())
                if (Wipe(c.gameObject)) settlers++;
            foreach (var go in SettlerCairn.All.Where(c => c != null && Vector3.Distance(c.transform.position, centre) <= radius).ToList())
                if (Wipe(go.gameObject)) cairns++;
            foreach (var m in FieldMarker.All.Where(m => m != null && Vector3.Distance(m.transform.position, centre) <= radius).ToList())
                if (Wipe(m.gameObject)) fields++;
            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(centre, radius, nearby);
            // Only pieces that carry a site id, or are cost chests, are taken; other pieces in the
            // radius stay.
            foreach (var p in nearby.Where(p => p != null && (PiecePlacer.SiteOf(p.gameObject).Length > 0 || BuildCommand.IsCostChestPiece(p))).ToList())
                if (Wipe(p.gameObject)) pieces++;
            // Buildings go last, after their pieces, settlers and fields.
            foreach (var b in ColonyBuilding.All.Where(b => b != null && Vector3.Distance(b.transform.position, centre) <= radius).ToList())
                if (Wipe(b.gameObject)) buildings++;
            return $"{buildings} colony buildings, {pieces} building pieces, {settlers} settlers, {cairns} cairns, {fields} field markers";
        }

        // Whether a placed piece belongs to a building site that no longer exists in the world, matched by the site's id.
        public static bool IsOrphanPiece(Piece piece)
        {
            string site = piece != null ? PiecePlacer.SiteOf(piece.gameObject) : "";
            // A piece with no site id is never an orphan, whether or not a building exists.
            return site.Length > 0 && ColonyBuilding.FindById(site) == null;
        }

        // Remove the orphaned pieces of building sites in a radius of a place; returns the count removed.
        public static int RemoveOrphanPieces(Vector3 centre, float radius)
        {
            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(centre, radius, nearby);
            int pieces = 0;
            foreach (var p in nearby.Where(IsOrphanPiece).ToList()) if (Wipe(p.gameObject)) pieces++;
            return pieces;
        }

        // Remove an object for good, claiming it first when another game owns it.
        private static bool Wipe(GameObject go)
        {
            var view = go.GetComponent<ZNetView>();
            // Objects with no valid view are skipped and not counted.
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            return true;
        }

        /// <summary>
        /// Removes the logs within a radius of a place and returns how many; this one does not
        /// check for a test world.
        /// </summary>
        public static int ClearLogs(Vector3 centre, float radius)
        {
            int cleared = 0;
            foreach (var log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            {
                if (log == null || Vector3.Distance(log.transform.position, centre) > radius) continue;
                if (Wipe(log.gameObject)) cleared++;
            }
            return cleared;
        }

        // Remove the monsters (not the animals, and never a citizen) in a radius of a place, taking each one's ownership first so a server that does not own it still removes it.
        public static int ClearMonsters(Vector3 centre, float radius, bool animalsToo = false)
        {
            int cleared = 0;
            foreach (var character in Character.GetAllCharacters().ToList())
            {
                // Players and tamed creatures are never removed.
                if (character == null || character.IsPlayer() || character.IsTamed()) continue;
                if (character.GetComponent<Citizen>() != null) continue;
                // Animals stay unless animalsToo is set.
                if (character.m_faction == Character.Faction.AnimalsVeg && !animalsToo) continue;
                if (Vector3.Distance(character.transform.position, centre) > radius) continue;
                var view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(character.gameObject);
                cleared++;
            }
            return cleared;
        }

        // Text without its rich-text tags.
        public static string Plain(string text) =>
            System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "");

        // Turn a player to face a place, for the tests to stand there.
        public static void Face(Player player, Vector3 target)
        {
            var direction = target - player.GetEyePoint();
            // A target within 0.1 m of the eyes leaves the player as they are.
            if (direction.sqrMagnitude < 0.01f) return;
            var flat = new Vector3(direction.x, 0f, direction.z);
            // The body turns only on the flat part of the direction, so looking straight up or
            // down does not tip the player; the look direction keeps the full angle.
            if (flat.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(flat);
            player.SetLookDir(direction.normalized, 0f);
        }
    }
}
