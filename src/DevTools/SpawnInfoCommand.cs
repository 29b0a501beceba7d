/*
 * Gathers a snapshot of spawn-related game state into text lines and prints each one through
 * BuildCommand.Print. It reads private members of ZoneSystem and Game by name through Harmony's
 * Traverse and only reports them, changing nothing. The zone part gives the start location's icon,
 * the generation flag, every location instance with its placed and icon flags, and readiness at
 * the marker. The game part gives the respawn request, the time waited and the profile's spawn
 * points.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// What a newly made character waits for before it appears, and what the
    /// spawn marker looks like to the game right now: the start location, the
    /// location instances the ZoneSystem holds (with the icon flags), whether
    /// the area is ready there, and the respawn state Game is in.
    /// </summary>
    internal sealed class SpawnInfoCommand : ConsoleCommand
    {
        public override string Name => "vc_spawninfo";

        public override string Help =>
            "VikingColonies (test tools): 'vc_spawninfo' says what a player " +
            "waiting to appear waits for";

        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            List<string> lines = new List<string>();
            ZoneSystem zone = ZoneSystem.instance;
            // Falls back to "?" when no Game exists, so the icon lookup below still receives a
            // name.
            string start = Game.instance != null
                ? Game.instance.m_StartLocation
                : "?";
            if (zone == null)
            {
                lines.Add("no ZoneSystem");
            }
            else
            {
                var traverse = Traverse.Create(zone);
                // found is false when the zone has no icon for the start location. The marker then
                // prints as none and the readiness line is skipped.
                bool found = zone.GetLocationIcon(start, out Vector3 marker);
                // A missing dictionary gives a null count, which prints as empty text.
                lines.Add(
                    $"start '{start}': marker {(found ? marker.ToString() : "none")}; " +
                    $"locations generated {traverse.Property("LocationsGenerated").GetValue<bool>()}; " +
                    $"instances {traverse.Field("m_locationInstances").GetValue<System.Collections.IDictionary>()?.Count}; " +
                    $"icons {traverse.Field("m_locationIcons").GetValue<System.Collections.IDictionary>()?.Count}");
                // Falls back to an empty array when the instances dictionary is missing, so the
                // loop adds no lines.
                foreach (object instance in traverse
                    .Field("m_locationInstances")
                    .GetValue<System.Collections.IDictionary>()?.Values ?? new object[0])
                {
                    var inner = Traverse.Create(instance);
                    // Each instance's fields are also read by name. A null location leaves its
                    // prefab name and icon flags blank.
                    ZoneSystem.ZoneLocation location = inner
                        .Field("m_location")
                        .GetValue<ZoneSystem.ZoneLocation>();
                    lines.Add(
                        $"  {location?.m_prefabName} at {inner.Field("m_position").GetValue<Vector3>()}, " +
                        $"placed {inner.Field("m_placed").GetValue<bool>()}, " +
                        $"icon always {location?.m_iconAlways}, " +
                        $"icon when placed {location?.m_iconPlaced}");
                }
                if (found && ZNetScene.instance != null)
                {
                    // Area readiness is checked 2 m above the marker, and zone loading at the
                    // marker itself.
                    lines.Add(
                        $"area ready at the marker: {ZNetScene.instance.IsAreaReady(marker + Vector3.up * 2f)}; " +
                        $"zone loaded: {zone.IsZoneLoaded(marker)}");
                }
            }
            if (Game.instance != null)
            {
                var traverse = Traverse.Create(Game.instance);
                // The profile may be null, and its spawn point flags then print blank.
                PlayerProfile profile = traverse
                    .Field("m_playerProfile")
                    .GetValue<PlayerProfile>();
                lines.Add(
                    $"request respawn {traverse.Field("m_requestRespawn").GetValue<bool>()}, " +
                    $"waited {traverse.Field("m_respawnWait").GetValue<float>():0} s, " +
                    $"logout point {profile?.HaveLogoutPoint()}, custom spawn {profile?.HaveCustomSpawnPoint()}, " +
                    $"player {Player.m_localPlayer != null}");
            }
            foreach (string l in lines)
            {
                // Every line is printed with the command name as a prefix.
                Construction.BuildCommand.Print("vc_spawninfo: " + l);
            }
        }
    }
}
