/*
 * Builds, on first use once the scene and the zone system exist, a cached list of forage kinds
 * from every prefab that has a Pickable whose item carries an ItemDrop, tagging each with a biome
 * mask gathered from the enabled vegetation entries. The list, the set of item names and the
 * lookup by item are filled together in one pass and kept for the rest of the session. Every
 * public member calls Build first and gets an empty result while the world isn't ready, so early
 * callers don't fail. A hut's unticked items come from its WorkerModule and are handed to
 * ForageChoice to filter kinds or test a single item.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// Every kind of forage that grows in this world, found by reading the biomes from the world's
    /// own zone catalogue. Cached once, while the world is loaded.
    /// </summary>
    internal static class ForageList
    {
        /// <summary>
        /// Doubles as the built flag: Build returns true as soon as this is non-null.
        /// </summary>
        private static List<ForageKind> s_kinds;
        private static HashSet<string> s_items;
        private static Dictionary<string, ForageKind> s_byItem;

        public static IReadOnlyList<ForageKind> Kinds
        {
            // Before the world is loaded, each call gets a fresh empty list and nothing is cached,
            // so a later call still gets the real list.
            get { return Build() ? s_kinds : new List<ForageKind>(); }
        }

        /// <summary>Which items count as forage at all.</summary>
        public static ICollection<string> Items
        {
            get { return Build() ? (ICollection<string>)s_items : new HashSet<string>(); }
        }

        public static List<ForageLine> For(ColonyBuilding hut)
        {
            return ForageChoice.Lines(Kinds, Unticked(hut));
        }

        /// <summary>The kind an item belongs to; null if it isn't a forage.</summary>
        public static ForageKind Kind(string item)
        {
            ForageKind k;
            // Null when the list can't be built yet, when the item is null or empty, or when no
            // kind has that item name.
            return Build() && !string.IsNullOrEmpty(item) && s_byItem.TryGetValue(item, out k) ? k : null;
        }

        /// <summary>True if a forager is allowed to take that item into their carry.</summary>
        public static bool Wants(string item, ICollection<string> saved)
        {
            ForageKind k = Kind(item);
            return k != null && ForageChoice.IsTicked(k, saved);
        }

        public static HashSet<string> Unticked(ColonyBuilding hut)
        {
            WorkerModule hw = hut != null ? hut.GetComponent<WorkerModule>() : null;
            // A null hut, or one without a WorkerModule, gives an empty set, so nothing counts as
            // unticked.
            return hw != null ? hw.PickUnticked : new HashSet<string>();
        }

        private static bool Build()
        {
            if (s_kinds != null) return true;
            // With either game singleton missing, nothing is built or cached and the next call
            // tries again.
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return false;
            long started = Perf.Start();
            // The finally reports the time even when building throws.
            try { return BuildTimed(); }
            finally { Perf.Stop("building the forage list (once)", started); }
        }

        private static bool BuildTimed()
        {
            // Biomes from the game's own vegetation catalogue.
            Dictionary<UnityEngine.GameObject, int> biomes = new Dictionary<UnityEngine.GameObject, int>();
            foreach (ZoneSystem.ZoneVegetation z in ZoneSystem.instance.m_vegetation)
            {
                if (z == null || !z.m_enable || z.m_prefab == null) continue;
                int b;
                biomes.TryGetValue(z.m_prefab, out b);
                // A prefab listed under several vegetation entries gets the OR of their biome
                // flags; TryGetValue leaves b at 0 for the first one. For example, entries with
                // flags 1 and 8 give a mask of 9.
                biomes[z.m_prefab] = b | (int)z.m_biome;
            }

            List<PickableInfo> infos = new List<PickableInfo>();
            foreach (UnityEngine.GameObject go in ZNetScene.instance.m_prefabs)
            {
                Pickable pk = go != null ? go.GetComponent<Pickable>() : null;
                ItemDrop drop = pk != null && pk.m_itemPrefab != null ? pk.m_itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData d = drop.m_itemData.m_shared;
                int biomeMask;
                // A pickable that appears in no enabled vegetation entry keeps a mask of 0.
                biomes.TryGetValue(go, out biomeMask);
                infos.Add(new PickableInfo(
                    go.name, pk.m_itemPrefab.name, d.m_name,
                    pk.m_respawnTimeMinutes,
                    d.m_itemType == ItemDrop.ItemData.ItemType.Consumable && d.m_food + d.m_foodStamina > 0f,
                    d.m_itemType == ItemDrop.ItemData.ItemType.Material,
                    biomeMask));
            }

            s_kinds = ForageCatalog.Kinds(infos).ToList();
            s_items = new HashSet<string>(s_kinds.Select(k => k.Item));
            s_byItem = s_kinds.ToDictionary(k => k.Item);
            Log.Info(string.Format("Forage list: {0} kinds ({1})", s_kinds.Count, string.Join(", ", s_items)));
            return true;
        }
    }
}
