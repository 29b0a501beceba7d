/*
 * Builds each colony's refuge list from its buildings. A built, valid, ordered construction module
 * gives the door point and facing of its first hut door; otherwise the building's own position is
 * used with no facing. A room figure is computed from IndoorRules for each building that has a
 * door. Lists are kept three seconds per colony, and room figures are kept per building until its
 * level, door or position changes.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.AI
{
    /// <summary>
    /// A colony's buildings as places to take refuge in - each with its door, the side the door
    /// faces and the room inside. Read again after a few seconds.
    /// </summary>
    internal static class Refuges
    {
        private const float MaxAgeSeconds = 3f;

        public static List<Refuge> For(string colonyId)
        {
            // A null or empty colony gets one shared empty list, which callers must leave empty.
            if (string.IsNullOrEmpty(colonyId)) return s_none;
            KeyValuePair<float, List<Refuge>> kept;
            // For example, a list built at 20.0 is reused until 22.99 and rebuilt from 23.0.
            if (s_byColony.TryGetValue(colonyId, out kept) && Time.time - kept.Key < MaxAgeSeconds)
                return kept.Value;

            List<Refuge> refuges = new List<Refuge>();
            foreach (ColonyBuilding building in ColonyBuilding.All)
            {
                if (building == null || building.ColonyId != colonyId) continue;
                ConstructionModule module = building.GetComponent<ConstructionModule>();
                // The door is read only from a module that is valid, has an order and is built.
                HutDoor? door = module != null && module.IsValid && module.Order != null && module.IsBuilt
                    ? HutDoors.First(module)
                    : null;
                bool hasDoor = door.HasValue;
                Vector3 chest = building.transform.position;
                // Without a door, the door point is the building's position and the facing is
                // zero.
                Vector3 at = hasDoor ? door.Value.At : chest;
                Vector3 facing = hasDoor ? door.Value.Forward : Vector3.zero;
                facing.y = 0f;
                facing = facing.normalized;
                // Anything but a house: the door faces toward the building's centre.
                if ((module == null || !module.IsHouse) && Vector3.Dot(facing, chest - at) < 0f)
                    facing = -facing;
                GroundPoint chestAt = new GroundPoint(chest.x, chest.z);
                GroundPoint doorAt = new GroundPoint(at.x, at.z);
                // A building without a door gets a room of 0.
                int room = hasDoor ? RoomOf(building, chestAt, doorAt, chest) : 0;
                refuges.Add(new Refuge(building.Id, chestAt, hasDoor, doorAt,
                    new GroundPoint(facing.x, facing.z), room));
            }
            s_byColony[colonyId] = new KeyValuePair<float, List<Refuge>>(Time.time, refuges);
            return refuges;
        }

        private static int RoomOf(ColonyBuilding building, GroundPoint chestAt, GroundPoint door, Vector3 chest)
        {
            // The key rounds positions to 0.1 m, so small shifts reuse the kept room, while a
            // level change or a larger move makes it be computed again.
            string key = string.Format("{0}|{1:0.0}|{2:0.0}|{3:0.0}|{4:0.0}",
                building.Level, door.X, door.Z, chestAt.X, chestAt.Z);
            KeyValuePair<string, int> kept;
            if (s_room.TryGetValue(building.Id, out kept) && kept.Key == key) return kept.Value;
            List<FireRing> fires = StandWorld.Fires(building.ColonyId);
            // Takes the room from IndoorRules, testing each point at the chest's height against
            // the colony's current fire rings.
            int room = IndoorRules.Room(chestAt, door,
                p => CitizenAI.HutTakes(new Vector3(p.X, chest.y, p.Z), chest, fires));
            // Kept only once the area around the building is loaded.
            if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(chest))
                s_room[building.Id] = new KeyValuePair<string, int>(key, room);
            return room;
        }

        private static readonly Dictionary<string, KeyValuePair<float, List<Refuge>>> s_byColony
            = new Dictionary<string, KeyValuePair<float, List<Refuge>>>();
        private static readonly List<Refuge> s_none = new List<Refuge>();
        private static readonly Dictionary<string, KeyValuePair<string, int>> s_room
            = new Dictionary<string, KeyValuePair<string, int>>();
    }
}
