/*
 * Builds the settler body once at start-up by cloning the player prefab, stripping the player-only
 * components and swapping the Player component for a plain Humanoid with the same field values.
 * The AI and settler components are then added, and the result is registered with Jotunn's
 * PrefabManager. Spawn instantiates that prefab; when it is missing or hidden, it returns null
 * and, at most once a minute, tells nearby players and the log. ColonyDeaths keeps a set of dead
 * settler ids, merged once from each local player object's custom data and written back to it on
 * every new death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// The settler: a clone of the player body made into a Humanoid, so it walks, swims and
    /// fights with everything the game already knows about players. The player-only parts
    /// are stripped off it.
    /// </summary>
    internal static class CitizenPrefab
    {
        /// <summary>The settler's registered prefab name.</summary>
        public const string PrefabName = "vc_citizen";

        /// <summary>The axe a settler is given when it has none, not yet earned a proper one.</summary>
        public const string StartingAxe = "AxeFlint";

        /// <summary>The hammer a settler is given when it has none, not yet earned a proper one.</summary>
        public const string StartingHammer = "Hammer";

        /// <summary>Test-only: hide the prefab (polish test - the settler-less branches).</summary>
        internal static bool HideForTest;
        /// <summary>
        /// How many times TellMissing has run this session.
        /// </summary>
        internal static int MissingTold;

        private static bool s_loggedMissing;
        /// <summary>
        /// Starting at negative infinity makes the first failed Spawn always report, since
        /// Time.time minus it is infinite and so past 60 seconds.
        /// </summary>
        private static float s_toldAt = float.NegativeInfinity;

        /// <summary>The registered citizen prefab, available after Jotunn's EarlyInit.</summary>
        public static GameObject Prefab { get; private set; }

        /// <summary>Clones the player prefab and reshapes the clone into a settler.</summary>
        public static void Register()
        {
            // A null clone leaves Prefab unset, so Available stays false and every Spawn returns
            // null.
            GameObject citizen = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Player");
            if (citizen == null)
            {
                Log.Error("Could not clone the Player prefab; settlers are disabled.");
                return;
            }

            // Components are removed by type name, and names absent from the clone are simply
            // skipped.
            foreach (string typeName in PlayerOnlyComponents)
            {
                Component existing = citizen.GetComponent(typeName);
                if (existing != null)
                {
                    UnityEngine.Object.DestroyImmediate(existing);
                }
            }

            // The components are stripped before the swap, so the Humanoid copy is taken from a
            // clone that no longer has them.
            Humanoid humanoid = ReplacePlayerWithHumanoid(citizen);
            humanoid.m_name = "$vc_lumberjack";
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_health = 100f;
            // Emptying the default and random gear arrays means a spawned settler starts with no
            // items of its own.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            citizen.layer = LayerMask.NameToLayer("character");
            // A persistent network view makes the game save the settler and restore it with the
            // world.
            citizen.GetComponent<ZNetView>().m_persistent = true;

            // AI first; the settler's own components are added after it.
            CitizenAI ai = citizen.AddComponent<CitizenAI>();
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_viewRange = 30f;
            ai.m_viewAngle = 90f;
            ai.m_hearRange = 30f;
            ai.m_avoidFire = true;
            ai.m_avoidWater = true;
            ai.m_moveMinAngle = 90f;

            citizen.AddComponent<Citizen>();
            citizen.AddComponent<SettlerPose>();

            // Logs the component list once, so the stripped and added parts can be checked in the
            // log.
            Log.Info("Settler prefab parts: " + string.Join(", ",
                citizen.GetComponents<Component>().Select(c => c.GetType().Name)));
            PrefabManager.Instance.AddPrefab(citizen);
            Prefab = citizen;
        }

        /// <summary>
        /// Whether settlers can come at all: the body is registered and not hidden for a test.
        /// </summary>
        public static bool Available => Prefab != null && !HideForTest;

        /// <summary>
        /// Reports that a settler should have come but the body is not there to spawn: once as a
        /// clear log line, and to whoever is near each time it is called.
        /// </summary>
        public static void TellMissing(Vector3 near)
        {
            if (HideForTest)
            {
                Log.Event("The settler body is hidden by the polish test: no settlers can come meanwhile.");
            }
            else if (!s_loggedMissing)
            {
                Log.Error("The settler body didn't load (see the errors at start-up): no settlers can come.");
                s_loggedMissing = true;
            }

            s_toldAt = Time.time;
            MissingTold++;
            NewcomerMessages.SendNoBody(near);
        }

        /// <summary>
        /// Instantiates the citizen prefab at a world pose. Null while there is no prefab to spawn.
        /// </summary>
        public static Citizen Spawn(Vector3 position, Quaternion rotation)
        {
            // While unavailable, a spawn only reports again once 60 seconds have passed since the
            // last report, e.g. a report at 100 s and a try at 150 s say nothing; with HideForTest
            // every call reports.
            if (!Available)
            {
                // Said now, and again a minute later if it is still missing (test seam: HideForTest).
                if (Time.time - s_toldAt >= 60f || HideForTest)
                {
                    TellMissing(position);
                }
                return null;
            }
            // The Citizen is taken from the new instance, since the Citizen component was added to
            // the prefab itself.
            return UnityEngine.Object.Instantiate(Prefab, position, rotation).GetComponent<Citizen>();
        }

        // Converts a clone's Player component into a Humanoid, preserving Character/Humanoid
        // field values.
        private static Humanoid ReplacePlayerWithHumanoid(GameObject go)
        {
            Player player = go.GetComponent<Player>();

            List<KeyValuePair<FieldInfo, object>> savedFieldValues =
                new List<KeyValuePair<FieldInfo, object>>();
            // DeclaredOnly takes each class's own fields in turn, so both Character's and
            // Humanoid's fields are saved and the Player-only ones are left behind.
            foreach (Type baseType in new Type[] { typeof(Character), typeof(Humanoid) })
            {
                FieldInfo[] fields = baseType.GetFields(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (FieldInfo field in fields)
                {
                    savedFieldValues.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(player)));
                }
            }

            Humanoid humanoid = go.AddComponent<Humanoid>();
            // If the Humanoid cannot be added while the Player is still on the object, the Player
            // is removed first and the add is tried again.
            if (humanoid == null)
            {
                UnityEngine.Object.DestroyImmediate(player);
                humanoid = go.AddComponent<Humanoid>();
            }
            foreach (KeyValuePair<FieldInfo, object> saved in savedFieldValues)
            {
                // The saved values are written onto the new Humanoid, so health, movement and
                // visual settings from the player body carry over.
                saved.Key.SetValue(humanoid, saved.Value);
            }

            // Unity's overloaded null check makes a Player already destroyed above compare equal
            // to null, so it is not destroyed twice.
            if (player != null)
            {
                UnityEngine.Object.DestroyImmediate(player);
            }
            return humanoid;
        }

        // The player-only parts taken off the clone before it is made a Humanoid.
        private static readonly string[] PlayerOnlyComponents =
        {
            "PlayerController", "Talker", "Skills"
        };
    }

    /// <summary>
    /// Which settlers are known dead: kept in memory and in the local player's custom data,
    /// loaded from it once for each player object.
    /// </summary>
    internal static class ColonyDeaths
    {
        private const string CustomKey = "vc_dead";

        /// <summary>
        /// Never cleared, so ids loaded from an earlier local player stay known after a new one
        /// appears.
        /// </summary>
        private static readonly HashSet<string> s_dead = new HashSet<string>();
        private static Player s_loadedFor;

        /// <summary>
        /// Whether this settler is known dead, remembered here or in the local player's data.
        /// </summary>
        public static bool IsDead(string citizenId)
        {
            LoadFromPlayer();
            // An empty or null id is never dead, even if such an entry were stored.
            return !string.IsNullOrEmpty(citizenId) && s_dead.Contains(citizenId);
        }

        /// <summary>
        /// Remembers this settler as dead, and writes it into the local player's data.
        /// </summary>
        public static void Remember(string citizenId)
        {
            if (string.IsNullOrEmpty(citizenId))
            {
                return;
            }
            LoadFromPlayer();
            // The id is kept in memory even when no local player exists yet, and it is merged with
            // the stored list when one appears.
            s_dead.Add(citizenId);
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            player.m_customData.TryGetValue(CustomKey, out string stored);
            // A missing key leaves stored null, and DeathList.Add builds the new stored string
            // from it and this id.
            player.m_customData[CustomKey] = DeathList.Add(stored, citizenId);
        }

        private static void LoadFromPlayer()
        {
            Player player = Player.m_localPlayer;
            // ReferenceEquals makes the load run once per player object, and again when a new
            // local player object appears.
            if (player == null || ReferenceEquals(player, s_loadedFor))
            {
                return;
            }
            s_loadedFor = player;
            if (player.m_customData.TryGetValue(CustomKey, out string stored))
            {
                foreach (string id in DeathList.Parse(stored))
                {
                    s_dead.Add(id);
                }
            }
        }
    }
}
