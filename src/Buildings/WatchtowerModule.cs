/*
 * A guard tower's behaviour that, once every two seconds, works out the colony circle the tower
 * covers and applies it to its crafting station's build and discover ranges and to a child trigger
 * sphere carrying a PlayerBase EffectArea. The guard role, orders and post are kept on the tower's
 * ZDO. Players call the Request methods, which send RPCs whose handlers write only on the owning
 * peer and only after a permission check. Replies go back to the sender alone, as localization
 * keys. Awake must find a valid ZNetView to list the tower, build its area and register the
 * handlers.
 */
using System.Collections.Generic;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Config;
using VikingColonies.Gui;
using UnityEngine;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// A guard tower's colony footprint: while the tower stands, the colony reaches
    /// farther around it AND the tower's own EffectArea (Type.PlayerBase) stops monster
    /// spawns, the same as a player base.
    /// </summary>
    public class WatchtowerModule : MonoBehaviour
    {
        /// <summary>Watchtowers standing in this world's loaded area.</summary>
        public static IReadOnlyList<WatchtowerModule> All => s_all;

        /// <summary>
        /// Update recomputes at most once per this interval, so ranges and the spawn area can trail
        /// a change by up to two seconds.
        /// </summary>
        private const float TickSeconds = 2f;
        /// <summary>
        /// Registration in Awake and every InvokeRPC use these same strings, so a name must match
        /// on all peers.
        /// </summary>
        private const string RpcSetRole = "vc_SetGuardRole";
        private const string RpcSetOrders = "vc_SetGuardOrders";
        private const string RpcSetPost = "vc_SetGuardPost";
        private const string RpcClearPost = "vc_ClearGuardPost";
        private const string RpcMessage = "vc_TowerMessage";
        private const string RpcMessageWith = "vc_TowerMessageWith";
        /// <summary>
        /// Shared by every tower; Awake adds only towers with a valid view, and OnDestroy removes
        /// them.
        /// </summary>
        private static readonly List<WatchtowerModule> s_all = new List<WatchtowerModule>();

        private ColonyBuilding _building;
        private ZNetView _nview;
        private ConstructionModule _construction;
        private CraftingStation _station;
        /// <summary>
        /// Trigger sphere on a child object; it stays inactive until a tick finds a circle and the
        /// config allows it.
        /// </summary>
        private SphereCollider _area;
        /// <summary>
        /// Starts at zero, so the first Update runs a tick at once.
        /// </summary>
        private float _timer;

        public ColonyBuilding Building => _building;

        /// <summary>Guard radius for this watchtower's work level (level 1 without a building).</summary>
        public float Radius => GuardLevels.Radius(_building != null ? _building.WorkLevel : 1);

        /// <summary>
        /// What this tower's colony covers, or null when it covers nothing: no
        /// colony link, a lost hall, or a tower not yet standing.
        /// </summary>
        public AreaCircle? Circle
        {
            get
            {
                // An empty ColonyId means no colony link, and the hall position is required
                // because it anchors the circle.
                if (_building == null || !_building.IsValid || _building.ColonyId.Length == 0 || !_building.HasColonyPos)
                    return null;
                if (ColonyGrace.IsLost(_building.HallLostAt)) return null;
                // An unbuilt tower still counts once ColonyArea.TowerStands accepts its
                // construction order; a tower with no ConstructionModule counts as soon as the
                // building checks pass.
                if (_construction != null && !_construction.IsBuilt && !ColonyArea.TowerStands(_construction.Order)) return null;
                Vector3 hall = _building.ColonyPos;
                // Only X and Z are passed, so height plays no part; the configured MaxReach goes
                // in alongside the level radius.
                return ColonyArea.TowerCircle(new GroundPoint(hall.x, hall.z), new GroundPoint(transform.position.x, transform.position.z),
                    Radius, ColonyConfig.MaxReach.Value);
            }
        }

        /// <summary>Whether the tower's EffectArea is up - tracks the circle unless the deployment turned it off.</summary>
        public bool StopsSpawns => _area != null && _area.gameObject.activeSelf;

        /// <summary>A tower counts while it covers part of a colony.</summary>
        public bool Counts => Circle != null;

        /// <summary>Which kind of guard the post takes: archers, or warriors otherwise.</summary>
        public GuardRole Role
        {
            get
            {
                // Any stored value other than Archer reads as Warrior, so missing, unknown or
                // out-of-range values all fall back to warriors.
                int role = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt("vc_guard_role", (int)GuardRole.Warrior) : 0;
                return role == (int)GuardRole.Archer ? GuardRole.Archer : GuardRole.Warrior;
            }
        }

        /// <summary>Asks the watchtower's owner to set its guards' role.</summary>
        public void RequestSetRole(GuardRole role)
        {
            // Does nothing without a valid view; the RPC_SetRole handler then acts only on the
            // owner.
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcSetRole, (int)role);
        }

        /// <summary>
        /// What the guards do at their post: patrol, or hold it. Patrol unless the
        /// tower is told otherwise.
        /// </summary>
        public GuardOrders Orders
        {
            get
            {
                // Only an exact HoldPost value reads as holding; no view or any other integer
                // reads as Patrol.
                return _nview != null && _nview.IsValid()
                    && _nview.GetZDO().GetInt("vc_guard_orders", (int)GuardOrders.Patrol) == (int)GuardOrders.HoldPost
                    ? GuardOrders.HoldPost
                    : GuardOrders.Patrol;
            }
        }

        /// <summary>Where the guard post is set, or null when none is.</summary>
        public Vector3? PostAt
        {
            get
            {
                Vector3 post = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetVec3("vc_guard_post", Vector3.zero) : Vector3.zero;
                // Vector3.zero is the no-post marker that RPC_ClearPost and Update write, so it
                // reads back as null.
                return post != Vector3.zero ? post : (Vector3?)null;
            }
        }

        /// <summary>Asks the watchtower's owner to set its guards' orders.</summary>
        public void RequestSetOrders(GuardOrders orders)
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcSetOrders, (int)orders);
        }

        /// <summary>Put the guard post here - near enough to the tower to keep an eye on.</summary>
        public void RequestSetPost(Vector3 at)
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcSetPost, at);
        }

        /// <summary>Take the post away.</summary>
        public void RequestClearPost()
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcClearPost);
        }

        private void RPC_SetOrders(long sender, int orders)
        {
            // Non-owners and senders without permission return silently with no reply; any value
            // but HoldPost is stored as Patrol.
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            _nview.GetZDO().Set("vc_guard_orders", orders == (int)GuardOrders.HoldPost ? (int)GuardOrders.HoldPost : (int)GuardOrders.Patrol);
            Log.Info($"watchtower {_building.Id}: its guards {(orders == (int)GuardOrders.HoldPost ? "hold their post" : "walk their rounds")} now");
        }

        private void RPC_SetPost(long sender, Vector3 at)
        {
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // Non-finite coordinates are dropped before any distance is measured.
            if (!RecordCodec.IsFinite(at.x, at.y, at.z)) return;
            float from = Utils.DistanceXZ(at, transform.position);
            // The XZ distance is checked against the current level radius; a refusal sends that
            // radius rounded in invariant culture, for example 27.6 becomes "28", as the argument
            // of the localized key.
            if (!GuardPosts.MayPost(from, Radius))
            {
                _nview.InvokeRPC(sender, RpcMessageWith, "$vc_post_too_far", Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            _nview.GetZDO().Set("vc_guard_post", at);
            _nview.InvokeRPC(sender, RpcMessage, "$vc_post_set");
            Log.Info($"watchtower {_building.Id}: its guards' post is at ({at.x:0.0}, {at.z:0.0}), {from:0.0} m from it");
        }

        private void RPC_ClearPost(long sender)
        {
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // Writing zero rather than removing the key is what makes PostAt read null.
            _nview.GetZDO().Set("vc_guard_post", Vector3.zero);
            _nview.InvokeRPC(sender, RpcMessage, "$vc_post_cleared");
        }

        // The answer travels as the key: the watchtower's own server knows nothing of the
        // player's language, the one the player asked in does.
        private void RPC_Message(long sender, string text) => Windows.Reply(Localization.instance.Localize(text));
        /// <summary>
        /// The token and its argument are combined by Words.Format on the receiving peer, in that
        /// player's language.
        /// </summary>
        private void RPC_MessageWith(long sender, string token, string arg) => Windows.Reply(Words.Format(token, arg));

        private void RPC_SetRole(long sender, int role)
        {
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // Anything but archer is the warrior post - the post's guards are those two kinds.
            _nview.GetZDO().Set("vc_guard_role", role == (int)GuardRole.Archer ? (int)GuardRole.Archer : (int)GuardRole.Warrior);
            Log.Info($"watchtower {_building.Id}: its guards are {(role == (int)GuardRole.Archer ? "archers" : "warriors")} now");
        }

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _construction = GetComponent<ConstructionModule>();
            _station = GetComponent<CraftingStation>();
            _nview = GetComponent<ZNetView>();
            // Without a valid view the tower is not listed, gets no area and registers no
            // handlers, so the Request methods do nothing.
            if (_nview == null || !_nview.IsValid()) return;

            s_all.Add(this);

            // The object is created inactive, so it stops no spawns before the first tick has a
            // circle.
            var areaObject = new GameObject("vc_tower_area") { layer = LayerMask.NameToLayer("character_trigger") };
            areaObject.SetActive(false);
            // Passing false gives a zero local position, which centres the sphere on the tower.
            areaObject.transform.SetParent(transform, false);
            _area = areaObject.AddComponent<SphereCollider>();
            _area.isTrigger = true;

            var effect = areaObject.AddComponent<EffectArea>();
            // The PlayerBase type is what makes this area suppress spawns the way a player base
            // does.
            effect.m_type = EffectArea.Type.PlayerBase;

            // Each name is paired with the parameter types its InvokeRPC calls send; a mismatch
            // would leave the call unhandled.
            _nview.Register<int>(RpcSetRole, RPC_SetRole);
            _nview.Register<int>(RpcSetOrders, RPC_SetOrders);
            _nview.Register<Vector3>(RpcSetPost, RPC_SetPost);
            _nview.Register(RpcClearPost, RPC_ClearPost);
            _nview.Register<string>(RpcMessage, RPC_Message);
            _nview.Register<string, string>(RpcMessageWith, RPC_MessageWith);
        }

        private void OnDestroy()
        {
            // Safe to call for a tower that was never listed; Remove then finds nothing.
            s_all.Remove(this);
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = TickSeconds;

            // A colony guard post for this building takes over from the tower's own post;
            // the owner clears the tower's one.
            if (_nview.IsOwner() && PostAt != null && _building != null && GuardPost.For(_building.Id) != null)
            {
                // Runs only on the owner and only while a tower post is set, so it clears the post
                // once and logs once.
                _nview.GetZDO().Set("vc_guard_post", Vector3.zero);
                Log.Info($"watchtower {_building.Id}: its guard post replaces the post chosen before");
            }

            // The crafting ranges follow the colony circle; cleared when the tower covers
            // nothing, so an abandoned tower gives no workspace.
            if (_station == null) return;
            AreaCircle? held = Circle;
            // The build range is derived from the circle's radius by ColonyRules.HutBuildRange;
            // both ranges drop to zero when the tower covers nothing.
            _station.m_rangeBuild = held != null ? ColonyRules.HutBuildRange(held.Value.Radius) : 0f;
            _station.m_discoverRange = held != null ? held.Value.Radius : 0f;

            if (_area == null) return;
            // With the config switch off, the area is turned off even while a circle exists, so
            // StopsSpawns then reads false.
            bool wanted = held != null && ColonyConfig.TowersStopSpawns.Value;
            // The radius is updated before activation, so the sphere never switches on at a stale
            // size.
            if (wanted) _area.radius = held.Value.Radius;
            // SetActive is called only when the state differs, avoiding needless enable and
            // disable calls every tick.
            if (_area.gameObject.activeSelf != wanted) _area.gameObject.SetActive(wanted);
        }
    }
}
