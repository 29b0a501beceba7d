// Stand-in for Jotunn.Managers.PrefabManager: the mods' own prefabs, clones of the game's, and the cache of the game's prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;

        public static PrefabManager Instance => s_instance ??= new PrefabManager();

        /// <summary>Raised once the game's prefabs (ZNetScene's and ObjectDB's) can be read and cloned.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The mods' prefabs by name, in the order they were added.</summary>
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>
        /// The inactive object prefabs are kept under: a prefab's scripts get no Awake; copies made of it with
        /// Instantiate are active and do.
        /// </summary>
        internal GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container;
            }
        }

        /// <summary>A mod's prefab or a game prefab of that name; null when there is none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>A copy, named <paramref name="name"/>, of the prefab named <paramref name="baseName"/>; null when there is none.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var baseObject = GetPrefab(baseName);
            if (baseObject == null)
            {
                Logger.LogWarning("Failed to clone " + baseName + " as " + name + ": there is no prefab " + baseName);
                return null;
            }
            return CreateClonedPrefab(name, baseObject);
        }

        /// <summary>A copy of <paramref name="baseObject"/> named <paramref name="name"/>, kept where its scripts don't wake.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name) || baseObject == null)
            {
                Logger.LogWarning("Failed to clone a prefab: a name and a base object are needed");
                return null;
            }
            var clone = Object.Instantiate(baseObject, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Adds a mod's prefab, which the game's object table (ZNetScene) then knows by name.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (_prefabs.ContainsKey(prefab.name))
            {
                Logger.LogWarning("Prefab " + prefab.name + " is already added");
                return;
            }
            _prefabs.Add(prefab.name, prefab);
            Cache.Add(prefab);
            RegisterToZNetScene(prefab);
        }

        private static void RegisterToZNetScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene != null && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        // ---- The host's part. ----

        /// <summary>
        /// The host calls this once the game's ZNetScene and ObjectDB are up: the mods' prefabs go into ZNetScene, the
        /// OnVanillaPrefabsAvailable is raised.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (var prefab in Instance._prefabs.Values) RegisterToZNetScene(prefab);
            EventRaiser.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        /// <summary>The game's prefabs by name and the components on them (ZNetScene's prefabs, ObjectDB's items and the mods' prefabs).</summary>
        public static class Cache
        {
            private static readonly Dictionary<string, GameObject> s_added = new Dictionary<string, GameObject>();

            /// <summary>The object named <paramref name="name"/>: a prefab, or a component of type <typeparamref name="T"/> on a prefab.</summary>
            public static T GetPrefab<T>(string name) where T : Object => (T)GetPrefab(typeof(T), name);

            private static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                foreach (var prefab in Candidates(name))
                {
                    if (prefab == null || prefab.name != name) continue;
                    if (type.IsAssignableFrom(typeof(GameObject))) return prefab;
                    var component = prefab.GetComponent(type);
                    if (component != null) return component;
                }
                return null;
            }

            internal static void Add(GameObject prefab)
            {
                if (prefab != null) s_added[prefab.name] = prefab;
            }

            private static IEnumerable<GameObject> Candidates(string name)
            {
                if (s_added.TryGetValue(name, out var added)) yield return added;
                foreach (var prefab in All()) yield return prefab;
            }

            private static IEnumerable<GameObject> All()
            {
                if (ZNetScene.instance != null)
                {
                    foreach (var prefab in ZNetScene.instance.m_prefabs) yield return prefab;
                    foreach (var prefab in ZNetScene.instance.m_nonNetViewPrefabs) yield return prefab;
                }
                if (ObjectDB.instance != null)
                    foreach (var item in ObjectDB.instance.m_items) yield return item;
                foreach (var prefab in s_added.Values) yield return prefab;
            }
        }
    }
}
