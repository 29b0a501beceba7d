/*
 * Harmony prefixes on StorageModule's TryDeposit, TakeUpTo and TryTakeItem call Count to capture
 * the chest's Contents and the load's per-item counts. Harmony hands that capture through __state
 * to the matching postfix, which calls Compare to count both sides again, pass the before and
 * after pairs to the watchdog's Handover, and log each line it returns. A hook around Reload sets
 * a shared static flag when a reload changes the chest. Count clears that flag, so it only
 * suppresses the compare that follows a reload landing between a count and its compare.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// The item watch's eyes on items changing hands between a colony chest and a
    /// carried load: deposits, takes and takes of one. Each is counted, the two sides
    /// are read before and after, and the watchdog is handed both for comparison;
    /// whatever it reports is written down.
    /// </summary>
    internal static class WatchdogHandovers
    {
        /// <summary>True while the items event is on: then every call takes the
        /// two sides' counts, and compares them when it is done.</summary>
        private static bool Watching => WatchdogRunner.On && WatchdogRunner.Dog.IsOn("items");

        /// <summary>The count of what lay on the chest's shelves beforehand, and of
        /// what the load held - or null, when there is nothing to compare with (the
        /// event is off, or either end is missing).</summary>
        internal static Before Count(StorageModule chest, CarryLoad load)
        {
            // This is cleared before the early return, so even an unwatched call resets it. A
            // Reload seen before this handover therefore never suppresses this handover's compare.
            s_reloadedOther = false;
            // A null result makes the postfix's Compare return at once, which is what turns the
            // whole handover check off.
            if (!Watching || chest == null || load == null) return null;
            return new Before
            {
                Chest = chest.Contents(),
                Load = Items(load)
            };
        }

        /// <summary>
        /// After one of the methods has run: both sides are counted again and handed,
        /// with the counts from before, to the watchdog, and every line it reports is
        /// logged. Skipped when a Reload changed the chest in between.
        /// </summary>
        internal static void Compare(Before before, StorageModule chest, CarryLoad load,
            string what)
        {
            if (before == null || chest == null || load == null || s_reloadedOther) return;
            // Only handovers that actually reach the watchdog are counted here; skipped ones are
            // not.
            WatchdogRunner.Handovers++;
            ColonyBuilding b = chest.GetComponent<ColonyBuilding>();
            // The label is the building's TypeId plus its shortened Id, or the GameObject's name
            // when the chest has no ColonyBuilding.
            string where = b != null ? b.TypeId + " " + WatchdogRunner.Short(b.Id) : chest.name;
            // The last argument tells Handover whether an item name resolves to a prefab in
            // ObjectDB. While ObjectDB.instance is null, every name answers false.
            foreach (string m in WatchdogRunner.Dog.Handover(UnityEngine.Time.time, what + " at " + where,
                    before.Chest, before.Load, chest.Contents(), Items(load),
                    item => ObjectDB.instance != null
                        && ObjectDB.instance.GetItemPrefab(item) != null))
                Log.Event(m);
        }

        /// <summary>
        /// Each name in ItemNames maps to load.Count(name). ToDictionary throws if ItemNames
        /// repeats a name, so the names must be distinct.
        /// </summary>
        private static Dictionary<string, int> Items(CarryLoad load)
            => load.ItemNames.ToDictionary(i => i, load.Count);

        /// <summary>The two sides' counts taken before a handover.</summary>
        internal sealed class Before
        {
            public Dictionary<string, int> Chest;
            public Dictionary<string, int> Load;
        }

        /// <summary>Set when a Reload changed the chest's contents since the last
        /// count; the following compare is then skipped.</summary>
        private static bool s_reloadedOther;

        /// <summary>Notes when a Reload leaves the chest's contents different from
        /// what they were before it.</summary>
        [HarmonyPatch]
        private static class ReloadHook
        {
            /// <summary>
            /// The snapshot is taken only while Watching. Otherwise the null __state tells the
            /// postfix there is nothing to check.
            /// </summary>
            [HarmonyPatch(typeof(StorageModule), "Reload")]
            [HarmonyPrefix]
            private static void Prefix(StorageModule __instance, out Dictionary<string, int> __state)
                => __state = Watching ? __instance.Contents() : null;

            [HarmonyPatch(typeof(StorageModule), "Reload")]
            [HarmonyPostfix]
            private static void Postfix(StorageModule __instance, Dictionary<string, int> __state)
            {
                if (__state == null) return;
                Dictionary<string, int> now = __instance.Contents();
                // The contents count as changed when the key counts differ, or when a key in now
                // is missing from before or holds another count. For example, before {Wood:5} and
                // now {Stone:5} have equal key counts but Stone is missing from before, so the
                // flag is set.
                if (now.Count != __state.Count
                    || now.Any(kv => !__state.TryGetValue(kv.Key, out int before) || before != kv.Value))
                    s_reloadedOther = true;
            }
        }

        /// <summary>The deposit from a load into the chest.</summary>
        [HarmonyPatch]
        private static class DepositHook
        {
            /// <summary>
            /// Harmony binds load, and into in the hooks below, by name to the patched method's own
            /// parameter. The Before returned from the prefix reaches the postfix of the same call
            /// through __state.
            /// </summary>
            [HarmonyPatch(typeof(StorageModule), nameof(StorageModule.TryDeposit))]
            [HarmonyPrefix]
            private static void Prefix(StorageModule __instance, CarryLoad load, out Before __state)
                => __state = Count(__instance, load);

            [HarmonyPatch(typeof(StorageModule), nameof(StorageModule.TryDeposit))]
            [HarmonyPostfix]
            private static void Postfix(StorageModule __instance, CarryLoad load, Before __state)
                => Compare(__state, __instance, load, "a deposit");
        }

        /// <summary>The take from the chest into a load.</summary>
        [HarmonyPatch]
        private static class TakeUpToHook
        {
            /// <summary>
            /// This uses the same count-then-compare pair as the deposit hook, around TakeUpTo.
            /// </summary>
            [HarmonyPatch(typeof(StorageModule), nameof(StorageModule.TakeUpTo))]
            [HarmonyPrefix]
            private static void Prefix(StorageModule __instance, CarryLoad into, out Before __state)
                => __state = Count(__instance, into);

            [HarmonyPatch(typeof(StorageModule), nameof(StorageModule.TakeUpTo))]
            [HarmonyPostfix]
            private static void Postfix(StorageModule __instance, CarryLoad into, Before __state)
                => Compare(__state, __instance, into, "a take");
        }

        /// <summary>The take of one item from the chest into a load.</summary>
        [HarmonyPatch]
        private static class TakeOneHook
        {
            /// <summary>
            /// This uses the same pair around TryTakeItem, labelled as a take of one.
            /// </summary>
            [HarmonyPatch(typeof(StorageModule), nameof(StorageModule.TryTakeItem))]
            [HarmonyPrefix]
            private static void Prefix(StorageModule __instance, CarryLoad into, out Before __state)
                => __state = Count(__instance, into);

            [HarmonyPatch(typeof(StorageModule), nameof(StorageModule.TryTakeItem))]
            [HarmonyPostfix]
            private static void Postfix(StorageModule __instance, CarryLoad into, Before __state)
                => Compare(__state, __instance, into, "a take of one");
        }
    }
}
