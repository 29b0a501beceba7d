using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// The settler body: a clone of the Player prefab with the player-only parts removed and
    /// the Player component replaced by a Humanoid that carries the same field values.
    /// </summary>
    internal static class CitizenPrefab
    {
        public const string PrefabName = "vc_citizen";
        public const string StartingAxe = "AxeFlint";
        public const string StartingHammer = "Hammer";

        public static GameObject Prefab { get; private set; }

        // The player-only parts the clone drops: control, speech, skills.
        private static readonly string[] PlayerOnlyComponents = { "PlayerController", "Talker", "Skills" };

        internal static bool HideForTest;  // the polish test can force the missing-body path
        internal static int MissingTold;   // the polish test counts what the player hears
        private static bool s_loggedMissing;

        /// <summary>
        /// Builds and registers the settler prefab. When the Player prefab cannot be cloned,
        /// settlers are disabled and the error is logged.
        /// </summary>
        public static void Register()
        {
            // Cloning the Player prefab gives the settler the player's model, animations and
            // equipment slots.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Player");
            if (prefab == null)
            {
                Log.Error("Could not clone the Player prefab; settlers are disabled.");
                return;
            }
            foreach (var cmp in PlayerOnlyComponents)
            {
                var c = prefab.GetComponent(cmp);
                // Parts that are absent are skipped, so a prefab without one of them still
                // registers.
                if (c != null) { Object.DestroyImmediate(c); }
            }
            // This comes after the player-only parts are gone and before any field on the body is
            // set, since those go onto the new Humanoid.
            var body = ReplacePlayerWithHumanoid(prefab);
            body.m_name = "$vc_lumberjack";
            body.m_faction = Character.Faction.Players;
            body.m_health = 100f;
            // A settler carries nothing by default: her items come with the spawn.
            body.m_defaultItems = new GameObject[0];
            // Emptied so the Humanoid hands out no random gear of its own when spawned.
            body.m_randomWeapon = new GameObject[0];
            body.m_randomArmor = new GameObject[0];
            body.m_randomShield = new GameObject[0];
            body.m_randomSets = new Humanoid.ItemSet[0];
            body.m_randomItems = new Humanoid.RandomItem[0];
            // The "character" layer is the one the game uses for hits and for searches among
            // creatures.
            prefab.layer = LayerMask.NameToLayer("character");
            // Settlers persist in the world.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            var ai = prefab.AddComponent<CitizenAI>();
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_viewRange = 30f;
            ai.m_viewAngle = 90f;
            ai.m_hearRange = 30f;
            ai.m_avoidFire = true;
            ai.m_avoidWater = true;
            ai.m_moveMinAngle = 90f;
            prefab.AddComponent<Citizen>();
            prefab.AddComponent<SettlerPose>();  // a seated settler, drawn where she waits
            // Logs the final part list, so it shows which components the settler body ended up
            // with.
            Log.Info("Settler prefab parts: " + string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name)));
            PrefabManager.Instance.AddPrefab(prefab);
            Prefab = prefab;
        }

        /// <summary>Whether a settler's body exists at all (the mod deployed intact).</summary>
        public static bool Available => Prefab != null && !HideForTest;

        /// <summary>
        /// Reports a missing settler body: the error is logged once, and the nearby players
        /// are told every time.
        /// </summary>
        public static void TellMissing(Vector3 near)
        {
            if (HideForTest) { Log.Event("The settler body is hidden by the polish test: no settlers can come meanwhile."); }
            else if (!s_loggedMissing) { Log.Error("The settler body didn't load (see the errors at start-up): no settlers can come."); s_loggedMissing = true; }
            // Stamped for every report, so Spawn waits a minute from the latest one before telling
            // again.
            s_toldAt = Time.time;
            MissingTold++;
            NewcomerMessages.SendNoBody(near);
        }

        /// <summary>
        /// Spawns the body with its ZNetView and Citizen brain component. Without a body,
        /// returns null and tells about it at most once a minute.
        /// </summary>
        public static Citizen Spawn(Vector3 position, Quaternion rotation)
        {
            if (!Available)
            {
                // The player hears about the missing body at most once in 60 seconds; with the
                // test flag on it is told every time.
                if (Time.time - s_toldAt >= 60f || HideForTest) { TellMissing(position); }
                return null;
            }
            var go = Object.Instantiate(Prefab, position, rotation);
            return go.GetComponent<Citizen>();
        }

        // Swaps the clone's Player component for a Humanoid: the fields Character and Humanoid
        // declare are read off the Player and written onto the new component. If the object
        // refuses a second Character, the Player is removed first.
        private static Humanoid ReplacePlayerWithHumanoid(GameObject go)
        {
            var player = go.GetComponent<Player>();
            var values = new List<KeyValuePair<FieldInfo, object>>();
            foreach (var type in new[] { typeof(Character), typeof(Humanoid) })
            {
                // DeclaredOnly keeps each type to its own fields, so walking Character then
                // Humanoid reads each field exactly once.
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    values.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(player)));
                }
            }
            var body = go.AddComponent<Humanoid>();
            // AddComponent returns null when the object will not hold a second Character, so the
            // Player is removed and the add tried again.
            if (body == null)
            {
                Object.DestroyImmediate(player);
                body = go.AddComponent<Humanoid>();
            }
            // The values were read before any removal, so they still hold the Player's settings.
            foreach (var value in values) { value.Key.SetValue(body, value.Value); }
            // In the retry path the Player is already destroyed; Unity's null check then skips
            // this.
            if (player != null) { Object.DestroyImmediate(player); }
            return body;
        }

        /// <summary>
        /// Starts at negative infinity so the first missing-body spawn always tells.
        /// </summary>
        private static float s_toldAt = float.NegativeInfinity;

    }
}
