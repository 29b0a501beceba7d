/*
 * Supplies cached lists of trees, logs, stumps, dropped items, pickables, doors and growing plants
 * among the loaded network objects. Each list is built by walking ZNetScene's private instance
 * dictionary, read through a Harmony field reference. When that field can't be reached, the build
 * falls back to FindObjectsByType. Per-type dictionaries remember, by prefab hash, whether a
 * prefab carries the wanted component, so each prefab is inspected only once. Every build is timed
 * through Perf.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    internal static class WorldScan
    {
        /// <summary>
        /// Null when the field is missing or access fails, which sends every scan down its fallback
        /// path.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instances = InstancesRef();

        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstancesRef()
        {
            try
            {
                return AccessTools.Field(typeof(ZNetScene), "m_instances") != null
                    ? AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances")
                    : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Per-type memo from prefab hash to whether that prefab has the component. It is never
        /// cleared, so the first instance seen decides for all later instances of that prefab.
        /// </summary>
        private static readonly Dictionary<int, bool> s_isDrop = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_isPickable = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_isChoppable = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_isLog = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_isDoor = new Dictionary<int, bool>();

        public static IReadOnlyList<Plant> Plants() => s_plants.Get(Time.time);

        private static readonly Dictionary<int, bool> s_isPlant = new Dictionary<int, bool>();

        private const float MaxAgeSeconds = 2f;

        /// <summary>
        /// Each cache gets a rebuild function and an age limit in seconds, and is read with
        /// Time.time; logs use 0.5 instead of MaxAgeSeconds.
        /// </summary>
        private static readonly ScanCache<GameObject> s_choppables = new ScanCache<GameObject>(
            () => Timed("world scan: trees, logs, stumps", ScanChoppables), MaxAgeSeconds);

        private static readonly ScanCache<ItemDrop> s_drops = new ScanCache<ItemDrop>(
            () => Timed("world scan: items lying about", () => FromScene(s_isDrop, () => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList())),
            MaxAgeSeconds);

        private static readonly ScanCache<Pickable> s_pickables = new ScanCache<Pickable>(
            () => Timed("world scan: plants", () => FromScene(s_isPickable, () => Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).ToList())),
            MaxAgeSeconds);

        private static readonly ScanCache<TreeLog> s_logs = new ScanCache<TreeLog>(
            () => Timed("world scan: logs", () => FromScene(s_isLog, () => Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).ToList())),
            0.5f);

        private static readonly ScanCache<Door> s_doors = new ScanCache<Door>(
            () => Timed("world scan: doors", () => FromScene(s_isDoor, () => Object.FindObjectsByType<Door>(FindObjectsSortMode.None).ToList())),
            MaxAgeSeconds);

        private static readonly ScanCache<Plant> s_plants = new ScanCache<Plant>(
            () => Timed("world scan: growing plants", () => FromScene(s_isPlant, () => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).ToList())),
            MaxAgeSeconds);

        public static void InvalidatePlants() => s_plants.Invalidate();

        public static IReadOnlyList<GameObject> Choppables() => s_choppables.Get(Time.time);

        public static IReadOnlyList<TreeLog> Logs() => s_logs.Get(Time.time);

        public static IReadOnlyList<Door> Doors() => s_doors.Get(Time.time);

        public static IReadOnlyList<Pickable> Pickables() => s_pickables.Get(Time.time);

        public static IReadOnlyList<ItemDrop> Drops() => s_drops.Get(Time.time);

        public static void InvalidateDrops() => s_drops.Invalidate();

        /// <summary>
        /// Doors and growing plants are left alone here; plants have their own InvalidatePlants.
        /// </summary>
        public static void Invalidate()
        {
            s_choppables.Invalidate();
            s_drops.Invalidate();
            s_pickables.Invalidate();
            s_logs.Invalidate();
        }

        /// <summary>
        /// Checks TreeBase first, then TreeLog, then a Tree-type Destructible, the same order
        /// IsChoppable uses.
        /// </summary>
        private static List<GameObject> ScanChoppables()
        {
            Dictionary<ZDO, ZNetView> all = Instances();

            // Without the instance dictionary, the scene-wide scan also learns unknown trees while
            // they are listed.
            if (all == null)
            {
                return TreeCatalogBuilder.LoadedChoppables().ToList();
            }

            TreeCatalog catalog = TreeCatalogBuilder.Catalog;
            List<GameObject> choppables = new List<GameObject>();

            foreach (KeyValuePair<ZDO, ZNetView> pair in all)
            {
                ZNetView view = pair.Value;

                // Unity's == treats destroyed views as null, so they are skipped along with
                // entries that have no ZDO.
                if (view == null || pair.Key == null)
                {
                    continue;
                }

                if (!Is(s_isChoppable, pair.Key.GetPrefab(), view, IsChoppable))
                {
                    continue;
                }

                GameObject go = view.gameObject;
                TreeBase tree = go.GetComponent<TreeBase>();

                if (tree != null)
                {
                    // KnowsTree compares the ZDO prefab hash with the hashes of names already
                    // registered, so only new tree prefabs reach Learn.
                    if (!TreeCatalogBuilder.KnowsTree(pair.Key.GetPrefab()))
                    {
                        TreeCatalogBuilder.Learn(catalog, go, tree);
                    }

                    choppables.Add(go);
                }
                else if (go.GetComponent<TreeLog>() != null)
                {
                    choppables.Add(go);
                }
                else
                {
                    Destructible stump = go.GetComponent<Destructible>();

                    if (stump != null && stump.GetDestructibleType() == DestructibleType.Tree)
                    {
                        choppables.Add(go);
                    }
                }
            }

            return choppables;
        }

        /// <summary>
        /// Generic version of the same walk for one component type T; fallback supplies the
        /// scene-wide list.
        /// </summary>
        private static List<T> FromScene<T>(Dictionary<int, bool> known, System.Func<List<T>> fallback)
            where T : UnityEngine.Component
        {
            Dictionary<ZDO, ZNetView> all = Instances();

            if (all == null)
            {
                return fallback();
            }

            List<T> found = new List<T>();

            foreach (KeyValuePair<ZDO, ZNetView> pair in all)
            {
                ZNetView view = pair.Value;

                if (view == null || pair.Key == null)
                {
                    continue;
                }

                // The memo only answers whether the prefab has a T, so the component is still
                // fetched for each instance.
                if (Is(known, pair.Key.GetPrefab(), view, v => v.GetComponent<T>() != null))
                {
                    T component = view.GetComponent<T>();

                    if (component != null)
                    {
                        found.Add(component);
                    }
                }
            }

            return found;
        }

        private static bool Is(Dictionary<int, bool> known, int prefab, ZNetView view, System.Func<ZNetView, bool> check)
        {
            // Example: the first view with prefab hash H lacks the component, so false is stored
            // and every later view with hash H is rejected without calling check.
            if (known.TryGetValue(prefab, out bool answer))
            {
                return answer;
            }

            answer = check(view);
            known[prefab] = answer;
            return answer;
        }

        private static bool IsChoppable(ZNetView view)
        {
            if (view.GetComponent<TreeBase>() != null || view.GetComponent<TreeLog>() != null)
            {
                return true;
            }

            Destructible stump = view.GetComponent<Destructible>();

            return stump != null && stump.GetDestructibleType() == DestructibleType.Tree;
        }

        private static Dictionary<ZDO, ZNetView> Instances()
        {
            // Null until both the field reference and a ZNetScene exist.
            return s_instances != null && ZNetScene.instance != null
                ? s_instances(ZNetScene.instance)
                : null;
        }

        /// <summary>
        /// Runs the scan, then passes the label and start mark to Perf.Stop.
        /// </summary>
        private static List<T> Timed<T>(string part, System.Func<List<T>> scan)
        {
            long started = Perf.Start();
            List<T> result = scan();
            Perf.Stop(part, started);
            return result;
        }
    }
}
