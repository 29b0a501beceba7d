using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// The cairn: a tombstone built from the game's own, holding a settler's kit when
    /// they die (their letters show on the pin and the hover text). The owner keeps each
    /// within a few metres of where it was raised and lifts it out of the ground.
    internal sealed class SettlerCairn : MonoBehaviour
    {
        public const string PrefabName = "vc_settler_cairn";
        const string NameKey = "vc_cairn_name";
        const string JobKey = "vc_cairn_job";
        const string CauseKey = "vc_cairn_cause";
        const string CauseArgKey = "vc_cairn_cause_arg";
        const string DayKey = "vc_cairn_day";
        const string SpawnKey = "vc_cairn_spawn";
        const float MaxDrift = 4f;
        const float PinReach = 5f;

        public static GameObject Prefab { get; private set; }

        public static IReadOnlyList<SettlerCairn> All => s_all;
        static readonly List<SettlerCairn> s_all = new List<SettlerCairn>();

        static readonly AccessTools.FieldRef<InventoryGui, Container> s_openContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        ZNetView _nview;
        Rigidbody _body;

        public Container Container { get; private set; }

        /// Who the cairn is for: its name, while the ZDO carries one.
        public string SettlerName => Valid ? _nview.GetZDO().GetString(NameKey, "") : "";

        bool Valid => _nview != null && _nview.IsValid();

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            this.Container = GetComponent<Container>();
            s_all.Add(this);
            _body = GetComponent<Rigidbody>();
            // Keeps a pile of cairns from pushing itself apart too fast.
            if (_body != null) { _body.maxDepenetrationVelocity = 1f; _body.solverIterations = 10; }
            // Checked once a second, starting a second after spawn.
            InvokeRepeating(nameof(KeepInPlace), 1f, 1f);
        }

        /// On the owner: kept within a few metres of the point it was raised at, and
        /// lifted out when it has sunk into the ground.
        void KeepInPlace()
        {
            if (!Valid || !_nview.IsOwner()) return;
            // A zero spawn point means it was never set, so only the sinking check applies.
            var home = _nview.GetZDO().GetVec3(SpawnKey, Vector3.zero);
            var at = transform.position;
            if (home != Vector3.zero && Utils.DistanceXZ(at, home) > MaxDrift)
                at = home + Vector3.up * 0.3f;
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            // Sinking under 1 m below ground is what triggers the lift; smaller dips are left
            // alone.
            if (at.y < ground - 1f)
                at.y = ground + 0.3f;
            // When nothing moved, the transform and velocity are left untouched.
            if (at == transform.position) return;
            transform.position = at;
            // Shoving it into place at a rolling pace is what made it look like another bounce.
            if (_body != null) _body.linearVelocity = Vector3.zero;
        }

        void OnDestroy() => s_all.Remove(this);

        /// Builds the cairn prefab from the player's tombstone.
        public static void Register()
        {
            var playerPrefab = PrefabManager.Instance.GetPrefab("Player");
            var tombstone = playerPrefab != null ? playerPrefab.GetComponent<Player>()?.m_tombstone : null;
            if (tombstone == null)
            {
                Log.Error("No tombstone to build the settlers' cairn from; a settler who dies leaves none.");
                return;
            }
            // Cloning the tombstone keeps its model, container and network view; only the
            // TombStone behaviour is removed below.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, tombstone);
            // The tombstone's own scripts are stripped first, then the cairn's script added.
            foreach (var death in prefab.GetComponentsInChildren<TombStone>(true))
                UnityEngine.Object.DestroyImmediate(death);
            var v = prefab.GetComponent<Container>();
            v.m_name = "$vc_cairn";
            // The cairn holds 5 by 4, so 20 slots.
            v.m_width = 5;
            v.m_height = 4;
            // Emptied, the settler's mark is done with and the cairn is gone.
            v.m_autoDestroyEmpty = true;
            v.m_privacy = Container.PrivacySetting.Public;
            // Persistent, so the cairn stays saved in the world when its area unloads.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<SettlerCairn>();
            PrefabManager.Instance.AddPrefab(prefab);
            Prefab = prefab;
        }

        /// Where a settler's kit lies. Null when there is nothing to put down (no load,
        /// or the prefab is missing - the boot log names that).
        public static SettlerCairn Raise(Vector3 at, string name, string jobId, DeathCause cause, CarryLoad carry)
        {
            // No grave is raised for a load that holds nothing to keep.
            if (Prefab == null || !Graves.HasGrave(carry)) return null;
            // Spawned 0.2 m up so it settles down onto the ground rather than starting inside it.
            var go = UnityEngine.Object.Instantiate(Prefab, at + Vector3.up * 0.2f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var cairn = go.GetComponent<SettlerCairn>();
            if (cairn == null || !cairn.Valid) return null;
            var z = cairn._nview.GetZDO();
            z.Set(NameKey, name ?? "");
            z.Set(JobKey, jobId ?? "");
            z.Set(CauseKey, cause.Token ?? "");
            z.Set(CauseArgKey, cause.Arg ?? "");
            // The spawn point is the position after the 0.2 m lift; KeepInPlace measures drift
            // from here.
            z.Set(SpawnKey, go.transform.position);
            z.Set(DayKey, EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0);

            // One serialize/deserialize makes the load its own copy - the caller keeps its own.
            var load = CarryLoad.Deserialize(carry.Serialize());
            var unknown = new List<string>();
            // Deposit takes from the copied load what fits, so whatever is left after it is the
            // overflow.
            ItemTransfer.Deposit(load, new InventoryStore(cairn.Container.GetInventory()), unknown: unknown);
            foreach (var u in unknown)
                Log.Warn($"Unknown item '{u}' in {name}'s load; it isn't in the cairn.");
            // What the cairn can't hold is dropped beside it.
            foreach (var item in load.ItemNames)
                DropBeside(go.transform.position, item, load.Count(item));

            // Nothing went in: the cairn has nothing to hold.
            if (cairn.Container.GetInventory().NrOfItems() == 0)
            {
                ZNetScene.instance.Destroy(go);
                return null;
            }
            return cairn;
        }

        /// Drops an item beside the cairn, in stacks no larger than the item allows.
        static void DropBeside(Vector3 at, string item, int amount)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0) return;
            // At least 1, so a stack size of zero can't loop forever.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // For example, 120 items with a stack of 50 drop as 50, 50 and 20.
            for (int left = amount; left > 0; left -= stack)
                UnityEngine.Object.Instantiate(prefab, at + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity)
                    .GetComponent<ItemDrop>()?.SetStack(Mathf.Min(left, stack));
        }

        /// Lettering for a player standing by the cairn: whose body, how they fell, and the
        /// colony day of the raising.
        public string Line()
        {
            if (!Valid) return "";
            var z = _nview.GetZDO();
            string name = z.GetString(NameKey, "");
            string job = z.GetString(JobKey, "");
            string token = z.GetString(CauseKey, "");
            string arg = z.GetString(CauseArgKey, "");
            return string.Format(Localization.instance.Localize("$vc_cairn_hover"),
                Citizen.DisplayNameFor(name, job), DeathMessages.CauseText(new DeathCause(token, arg)), z.GetInt(DayKey, 0));
        }

        public static void PinOnMap(Vector3 at, string settlerName)
        {
            if (Minimap.instance == null) return;
            // A death-type pin named after the settler; PinNear finds it again by that same name.
            Minimap.instance.AddPin(at, Minimap.PinType.Death, Graves.PinName(settlerName), true, false);
        }

        /// The settler's own pin near `at`: names match word-for-word, and only a pin this
        /// close counts. Null when there is none.
        public static Minimap.PinData PinNear(Vector3 at, string settlerName)
        {
            if (Minimap.instance == null) return null;
            string pin = Graves.PinName(settlerName);
            foreach (var p in s_pins(Minimap.instance))
                if (p.m_name == pin && Utils.DistanceXZ(p.m_pos, at) <= PinReach) return p;
            return null;
        }

        [HarmonyPatch]
        static class HoverLineHook
        {
            /// The cairn's lettering heads the container's hover text.
            [HarmonyPatch(typeof(Container), "GetHoverText"), HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("shudnal.MyLittleUI")]
            static void HoverLine(Container __instance, ref string __result)
            {
                var cairn = __instance.GetComponent<SettlerCairn>();
                if (cairn != null)
                    __result = cairn.Line() + "\n" + __result;
            }
        }

        [HarmonyPatch]
        static class ClosingCairnHook
        {
            /// Closing a cairn that ended up empty takes its pin off the map.
            [HarmonyPatch(typeof(InventoryGui), "CloseContainer"), HarmonyPrefix]
            static void ClosingCairn(InventoryGui __instance)
            {
                var c = s_openContainer(__instance);
                var cairn = c != null ? c.GetComponent<SettlerCairn>() : null;
                // Only an emptied cairn loses its pin, since empty cairns are destroyed
                // automatically.
                if (cairn == null || c.GetInventory().NrOfItems() > 0) return;
                var pin = PinNear(cairn.transform.position, cairn.SettlerName);
                if (pin != null) Minimap.instance.RemovePin(pin);
            }
        }
    }
}
