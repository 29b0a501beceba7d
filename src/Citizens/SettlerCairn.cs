/*
 * Builds and manages the grave chest a settler leaves when she dies, leaves or is sent away.
 * Register clones the player's tombstone into a persistent prefab once. Raise then spawns it,
 * writes her name, job, byname, cause, day and laying point into its ZDO, and fills the chest with
 * her gear first and her load after, dropping what does not fit. Each live cairn lists itself in
 * All, checks its position every second while this peer owns it, and rebuilds its hover line from
 * the ZDO for a Harmony postfix on the chest. A prefix on closing the inventory screen takes the
 * settler's death pin down once her cairn is empty.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using Jotunn.Managers;

namespace VikingColonies.Citizens;

/// <summary>
/// A settler's grave: a copy of the player's tombstone. Its chest holds her gear and her
/// load. Its hover line names her, the cause of her death and the day. A cairn that drifts
/// from where it was laid is put back there.
/// </summary>
internal sealed class SettlerCairn : MonoBehaviour
{
    public const string PrefabName = "vc_settler_cairn";

    /// <summary>
    /// Set only by a successful Register; while null, Raise drops her gear beside her instead.
    /// </summary>
    public static GameObject Prefab { get; private set; }

    /// <summary>
    /// Filled in Awake and emptied in OnDestroy, so it holds the cairns currently spawned.
    /// </summary>
    private static readonly List<SettlerCairn> s_all = new();
    public static IReadOnlyList<SettlerCairn> All => s_all;

    public Container Container { get; private set; }

    /// <summary>The container open in the inventory screen.</summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> s_openContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    /// <summary>Every pin on the map.</summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    /// <summary>Per-cairn ZDO keys.</summary>
    private const string NameKey = "vc_cairn_name";
    /// <summary>
    /// Each value lives in the cairn's ZDO, so Line and IsLeft can read it back on any peer after a
    /// reload.
    /// </summary>
    private const string JobKey = "vc_cairn_job";
    private const string ByKey = "vc_cairn_by";
    private const string CauseKey = "vc_cairn_cause";
    private const string CauseArgKey = "vc_cairn_cause_arg";
    /// <summary>
    /// An EnvMan day number, or 0 when EnvMan or ZNet was missing at burial.
    /// </summary>
    private const string DayKey = "vc_cairn_day";
    /// <summary>Where the cairn was laid.</summary>
    private const string SpawnKey = "vc_cairn_spawn";
    /// <summary>How far a cairn may drift sideways from where it was laid before it is put back.</summary>
    private const float MaxDrift = 4f;
    /// <summary>How close a death pin must be to the cairn to count as hers.</summary>
    private const float PinReach = 5f;

    private ZNetView _nview;
    private Rigidbody _body;
    /// <summary>
    /// False when the view is invalid; otherwise true only for a cause stored as LeftToken.
    /// </summary>
    public bool IsLeft => Valid && _nview.GetZDO().GetString(CauseKey, "") == LeftToken;

    /// <summary>The causes stored for a settler who left and for one who was sent away.</summary>
    public const string LeftToken = "left";
    public const string SentAwayToken = "sentaway";

    public string SettlerName => Valid ? _nview.GetZDO().GetString(NameKey, "") : "";
    /// <summary>
    /// Reads everything from the ZDO; the left and sent-away tokens pick their own hover text, and
    /// every other token is turned into a cause text by DeathMessages.
    /// </summary>
    public string Line()
    {
        if (!Valid)
        {
            return "";
        }

        ZDO d = _nview.GetZDO();
        string who = Citizen.DisplayNameFor(d.GetString(NameKey, ""), d.GetString(JobKey, ""), d.GetString(ByKey, ""));
        if (d.GetString(CauseKey, "") == LeftToken)
        {
            return Words.Format("$vc_cairn_left_hover", who, d.GetInt(DayKey, 0));
        }

        if (d.GetString(CauseKey, "") == SentAwayToken)
        {
            return Words.Format("$vc_cairn_sentaway_hover", who, d.GetInt(DayKey, 0));
        }

        // The cause argument is stored separately so the text can name, for example, the attacker.
        string cause = DeathMessages.CauseText(new DeathCause(d.GetString(CauseKey, ""), d.GetString(CauseArgKey, "")));
        return Words.Format("$vc_cairn_hover", who, cause, d.GetInt(DayKey, 0));
    }

    /// <summary>
    /// Every ZDO read is behind this check, since the view can be missing or invalid on a cairn
    /// that is being removed.
    /// </summary>
    private bool Valid => _nview != null && _nview.IsValid();

    /// <summary>The player's tombstone is cloned, its TombStone parts removed, and its
    /// chest set up as the cairn's.</summary>
    public static void Register()
    {
        var player = PrefabManager.Instance.GetPrefab("Player");
        var tombstone = player != null ? player.GetComponent<Player>()?.m_tombstone : null;
        if (tombstone == null)
        {
            Log.Error("No tombstone to build the settlers' cairn from; a settler who dies leaves none.");
            return;
        }

        var go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, tombstone);
        // Removed at once so the clone carries no TombStone behaviour when it is registered below.
        foreach (var ts in go.GetComponentsInChildren<TombStone>(includeInactive: true))
        {
            UnityEngine.Object.DestroyImmediate(ts);
        }

        var container = go.GetComponent<Container>();
        container.m_name = "$vc_cairn";
        // Five by four gives twenty slots; gear goes in first, so the load gets what is left.
        container.m_width = 5;
        container.m_height = 4;
        // Asks the game's container to remove itself once emptied.
        container.m_autoDestroyEmpty = true;
        container.m_privacy = Container.PrivacySetting.Public;
        // Persistent, so the cairn and its ZDO are saved with the world.
        go.GetComponent<ZNetView>().m_persistent = true;
        go.AddComponent<SettlerCairn>();

        PrefabManager.Instance.AddPrefab(go);
        Prefab = go;
    }

    /// <summary>Lays her cairn where she fell, with her gear and her load. Returns null
    /// when there is nothing to make a grave of, when no cairn could be made (her gear is
    /// then dropped beside her), or when the cairn ends up empty.</summary>
    public static SettlerCairn Raise(UnityEngine.Vector3 at, string name, string jobId, DeathCause cause, CarryLoad carry,
        IReadOnlyList<GearItem> gear, string bynameId = "")
    {
        // GearLoss.ForCairn chooses which gear goes to the cairn; items the game no longer knows
        // are left out with a warning.
        List<ItemDrop.ItemData> goods = GearItemsFor(name, GearLoss.ForCairn(gear));
        // Graves.HasGrave judges from the load and the gear count whether a grave is made at all.
        if (!Graves.HasGrave(carry, goods.Count))
        {
            return null;
        }

        if (Prefab == null)
        {
            DropBeside(at, goods);
            DropLoad(at, carry);
            return null;
        }

        // Spawned 0.2 m above the death spot, with a turn from ModRandom keyed by her name.
        var go = Object.Instantiate(Prefab, at + Vector3.up * 0.2f, ModRandom.Turn("cosmetic", name));
        var cairn = go.GetComponent<SettlerCairn>();
        if (cairn == null || !cairn.Valid)
        {
            Object.Destroy(go);
            DropBeside(at, goods);
            DropLoad(at, carry);
            return null;
        }

        ZDO d = cairn._nview.GetZDO();
        d.Set(NameKey, name ?? "");
        d.Set(JobKey, jobId ?? "");
        d.Set(ByKey, bynameId ?? "");
        d.Set(CauseKey, cause.Token ?? "");
        d.Set(CauseArgKey, cause.Arg ?? "");
        // The position after spawning is kept as the anchor KeepInPlace returns the cairn to.
        d.Set(SpawnKey, go.transform.position);
        d.Set(DayKey, EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0);

        var kept = new List<ItemDrop.ItemData>();
        foreach (var item in goods)
        {
            // AddItem returning false means the chest had no room; such items are dropped beside
            // the cairn.
            if (!cairn.Container.GetInventory().AddItem(item))
            {
                kept.Add(item);
            }
        }

        DropBeside(go.transform.position, kept);

        // Her load goes into the cairn's chest; what does not fit is dropped beside it.
        CarryLoad carriedOff = CarryLoad.Deserialize((carry ?? new CarryLoad()).Serialize());
        // Deposit works on a load rebuilt from the serialized carry, not on carry itself; a null
        // carry gives an empty load. Names it cannot resolve are collected in unknown.
        List<string> unknown = new();
        ItemTransfer.Deposit(carriedOff, new InventoryStore(cairn.Container.GetInventory()), null, unknown);
        foreach (string item in unknown)
        {
            Log.Warn($"Unknown item '{item}' in {name}'s load; it isn't in the cairn.");
        }

        // What is still in the load after depositing is dropped by name in full stacks.
        foreach (string item in carriedOff.ItemNames)
        {
            DropBeside(go.transform.position, item, carriedOff.Count(item));
        }

        // A cairn that holds nothing is removed again.
        if (cairn.Container.GetInventory().NrOfItems() == 0)
        {
            // Removed through ZNetScene so the networked object goes on every peer.
            ZNetScene.instance.Destroy(go);
            return null;
        }

        return cairn;
    }

    /// <summary>The cairn of a settler who left, holding what she carried.</summary>
    public static SettlerCairn RaiseLeft(UnityEngine.Vector3 at, string name, string jobId, CarryLoad left, string bynameId = "")
    {
        // Only the load is passed; no gear goes in.
        return Raise(at, name, jobId, new DeathCause(LeftToken, ""), left, null, bynameId);
    }

    /// <summary>The cairn of a settler who was sent away, with her load and her gear.</summary>
    public static SettlerCairn RaiseSentAway(UnityEngine.Vector3 at, string name,
        CarryLoad load, IReadOnlyList<GearItem> gear)
    {
        // No job or byname is stored for a settler sent away.
        return Raise(at, name, "", new DeathCause(SentAwayToken, ""), load, gear);
    }

    private static List<ItemDrop.ItemData> GearItemsFor(string name, List<GearItem> gear)
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (var g in gear)
        {
            var data = GearItems.ToItemData(g, false);
            if (data is not null)
            {
                items.Add(data);
            }
            else
            {
                Log.Warn($"{name}'s own {g.Prefab} is no item the game knows now (a mod removed?); it isn't in the cairn.");
            }
        }

        return items;
    }

    /// <summary>Her gear (and whatever her cairn's chest could not take) dropped beside her.</summary>
    private static void DropBeside(Vector3 at, List<ItemDrop.ItemData> items)
    {
        foreach (var item in items)
        {
            // Each item lands a metre up plus up to half a metre in a random direction, so drops
            // do not stack on one point.
            ItemDrop.DropItem(item, item.m_stack, at + Vector3.up + ModRandom.InsideUnitSphere("cosmetic", item.m_dropPrefab != null ? item.m_dropPrefab.name : "gear") * 0.5f, Quaternion.identity);
        }
    }

    /// <summary>The item asked for by name, dropped in stacks no bigger than the item's
    /// own maximum stack size.</summary>
    private static void DropBeside(Vector3 at, string item, int amount)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return;
        }

        // Max is at least 1, so the loop always ends: 120 pieces with a stack size of 50 drop as
        // 50, 50 and 20.
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        for (int left = amount; left > 0; left -= max)
        {
            var part = Object.Instantiate(prefab, at + Vector3.up + ModRandom.InsideUnitSphere("cosmetic", item) * 0.5f, Quaternion.identity);
            part.GetComponent<ItemDrop>()?.SetStack(Mathf.Min(left, max));
        }
    }

    /// <summary>Her whole load dropped beside her, by name in full stacks.</summary>
    private static void DropLoad(Vector3 at, CarryLoad carry)
    {
        if (carry == null)
        {
            return;
        }

        foreach (string item in carry.ItemNames)
        {
            DropBeside(at, item, carry.Count(item));
        }
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        Container = GetComponent<Container>();
        s_all.Add(this);

        // The cairn's physics is tuned on its own Rigidbody when the prefab has one.
        _body = GetComponent<Rigidbody>();
        if (_body != null)
        {
            // Calmer overlaps than the players' cairns: no hurling her straight up.
            _body.maxDepenetrationVelocity = 1f;
            _body.solverIterations = 10;
        }

        // First check after one second, then every second for the cairn's life.
        InvokeRepeating(nameof(KeepInPlace), 1f, 1f);
    }

    /// <summary>A cairn that drifted too far from where it was laid is put back there, and
    /// one sunk more than a metre below the ground is lifted back onto it.</summary>
    private void KeepInPlace()
    {
        // Only the owner moves the cairn, so peers do not set its position against each other.
        if (!Valid || !_nview.IsOwner())
        {
            return;
        }

        Vector3 mark = _nview.GetZDO().GetVec3(SpawnKey, Vector3.zero);
        Vector3 at = transform.position;
        // A zero mark means no laying point was stored, and the drift check is skipped. Laid at x
        // 10 and now at x 15, it has drifted 5 m, over 4, and is set back 0.3 m above the mark.
        if (mark != Vector3.zero && Utils.DistanceXZ(at, mark) > MaxDrift)
        {
            at = mark + Vector3.up * 0.3f;
        }

        // With ground at 20, a cairn at 18.5 is lifted to 20.3; one at 19.5 is left as it is.
        float ground = ZoneSystem.instance.GetGroundHeight(at);
        if (at.y < ground - 1f)
        {
            at.y = ground + 0.3f;
        }

        // Nothing moved, so the position and velocity are left alone.
        if (at == transform.position)
        {
            return;
        }

        transform.position = at;
        if (_body != null)
        {
            // The velocity is cleared so the cairn does not keep moving after being set back.
            _body.linearVelocity = Vector3.zero;
        }
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    /// <summary>Lays a death pin named for the settler at the given place.</summary>
    public static void PinOnMap(Vector3 at, string settlerName)
    {
        if (Minimap.instance == null)
        {
            return;
        }

        // The pin name comes from Graves.PinName with the localized cairn pin text.
        Minimap.instance.AddPin(at, Minimap.PinType.Death, Graves.PinName(settlerName, Localization.instance.Localize("$vc_cairn_pin")), true, false, 0, default);
    }

    /// <summary>
    /// Returns the first death pin within 5 m horizontally whose name matches her in any language,
    /// or null when there is none or no minimap.
    /// </summary>
    public static Minimap.PinData PinNear(Vector3 at, string settlerName)
    {
        if (Minimap.instance == null)
        {
            return null;
        }

        // Translations that Graves accepts as a pin pattern, plus the literal pattern, so pins
        // named under any language still match.
        var own = Translations.TextInEveryLanguage("vc_cairn_pin").Where(Graves.IsPinPattern).ToList();
        own.Add("{0}'s cairn");
        foreach (var pin in s_pins(Minimap.instance))
        {
            if (pin.m_type == Minimap.PinType.Death && Graves.IsPinFor(pin.m_name, settlerName, own) && Utils.DistanceXZ(pin.m_pos, at) <= PinReach)
            {
                return pin;
            }
        }

        return null;
    }

    /// <summary>The cairn's line is put above the chest's own hover text, running last so
    /// other hover changes come first.</summary>
    [HarmonyPatch]
    private static class HoverLineHook
    {
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("shudnal.MyLittleUI")]
        private static void HoverLine(Container __instance, ref string __result)
        {
            var cairn = __instance.GetComponent<SettlerCairn>();
            if (cairn != null)
            {
                // Her line goes on top, above the chest's own text.
                __result = cairn.Line() + "\n" + __result;
            }
        }
    }

    [HarmonyPatch]
    private static class ClosingCairnHook
    {
        /// <summary>Closing an emptied cairn takes her death pin down, except for a settler
        /// who left.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
        [HarmonyPrefix]
        private static void ClosingCairn(InventoryGui __instance)
        {
            // As a prefix it runs before the screen closes, so the field still names the chest
            // being closed.
            Container container = SettlerCairn.s_openContainer(__instance);
            var cairn = container != null ? container.GetComponent<SettlerCairn>() : null;
            // A cairn that still holds items, or one of a settler who left, keeps its pin.
            if (cairn == null || container.GetInventory().NrOfItems() > 0 || cairn.IsLeft)
            {
                return;
            }

            var pin = PinNear(cairn.transform.position, cairn.SettlerName);
            if (pin != null)
            {
                Minimap.instance.RemovePin(pin);
            }
        }
    }
}
