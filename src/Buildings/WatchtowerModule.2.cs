using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Runs the watchtower: its circle covers part of the colony, and while the tower counts
    /// its crafting station's build and discover ranges follow that circle.
    ///
    /// An effect area on a child object of the same radius keeps spawns away while the
    /// config allows it.
    ///
    /// The tower also keeps its guards' role, their orders between patrols and their post,
    /// each written by the owner on request of someone who may manage the colony.
    /// </summary>
    public class WatchtowerModule : MonoBehaviour
    {
        /// <summary>
        /// Null while the component is missing; Radius then falls back to level 1 and Circle to
        /// nothing.
        /// </summary>
        private ColonyBuilding _building;
        private ZNetView _nview;
        private ConstructionModule _construction;
        private CraftingStation _station;
        private SphereCollider _area;
        private float _timer;

        /// <summary>
        /// The crafting station's ranges and the effect area follow the circle at most this often,
        /// not every frame.
        /// </summary>
        private const float TickSeconds = 2f;

        // What may be asked of a tower — each instance's net view registers these.
        private const string RpcSetRole = "vc_SetGuardRole";
        private const string RpcSetOrders = "vc_SetGuardOrders";
        private const string RpcSetPost = "vc_SetGuardPost";
        private const string RpcClearPost = "vc_ClearGuardPost";
        private const string RpcMessage = "vc_TowerMessage";

        private const string RoleKey = "vc_guard_role";
        private const string OrdersKey = "vc_guard_orders";
        private const string PostKey = "vc_guard_post";

        /// <summary>
        /// Every tower with a valid net view, added in Awake and removed in OnDestroy, so a tower
        /// without one is never listed.
        /// </summary>
        private static readonly List<WatchtowerModule> s_all = new List<WatchtowerModule>();
        public static IReadOnlyList<WatchtowerModule> All => s_all;

        public ColonyBuilding Building => _building;
        public float Radius => GuardLevels.Radius(_building ? _building.Level : 1);

        /// <summary>
        /// The tower's circle. Nothing while the building is not part of a colony, while the
        /// hall is lost, or while the tower is unbuilt and its construction does not yet
        /// stand.
        /// </summary>
        public AreaCircle? Circle
        {
            get
            {
                // An empty colony id means the building belongs to no colony, so it covers
                // nothing.
                if (!_building || !_building.IsValid || _building.ColonyId.Length == 0) return null;
                if (!_building.HasColonyPos) return null;
                if (ColonyGrace.IsLost(_building.HallLostAt)) return null;
                // A tower still under construction counts only once its construction order stands;
                // a tower without a construction module always counts.
                if (_construction != null && !_construction.IsBuilt && !ColonyArea.TowerStands(_construction.Order))
                    return null;
                Vector3 hall = _building.ColonyPos;
                // Only the ground plane matters: heights are dropped from both the hall and the
                // tower before the circle is made.
                return ColonyArea.TowerCircle(new GroundPoint(hall.x, hall.z),
                    new GroundPoint(transform.position.x, transform.position.z), Radius, ColonyConfig.MaxReach.Value);
            }
        }

        /// <summary>True while the effect area is switched on.</summary>
        public bool StopsSpawns => _area != null && _area.gameObject.activeSelf;

        /// <summary>True while this tower is part of a colony's coverage.</summary>
        public bool Counts => Circle != null;

        // ---- the guards' role ----

        /// <summary>Which kind of guards the tower has, as stored in its ZDO.</summary>
        public GuardRole Role =>
            _nview != null && _nview.IsValid() && _nview.GetZDO().GetInt(RoleKey, 0) == 1
                ? GuardRole.Archer
                : GuardRole.Warrior;

        /// <summary>Asks the owner to change the guards' role.</summary>
        public void RequestSetRole(GuardRole role)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetRole, (int)role);
        }

        // ---- where the colony's guards stand between patrols ----

        /// <summary>What the tower's guards do between patrols.</summary>
        public GuardOrders Orders => _nview != null && _nview.IsValid()
            && _nview.GetZDO().GetInt(OrdersKey, 0) == 1
                ? GuardOrders.HoldPost : GuardOrders.Patrol;

        /// <summary>Where the tower's guards stand between patrols, when one is set
        /// (inside the circle — GuardPosts.MayPost).</summary>
        public Vector3? PostAt
        {
            get
            {
                // Vector3.zero doubles as "no post", so a post set exactly at the world origin
                // reads back as none.
                var p = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetVec3(PostKey, Vector3.zero) : Vector3.zero;
                return p == Vector3.zero ? null : new Vector3?(p);
            }
        }

        /// <summary>Ask the tower for the guards' orders. The ZDO is written by its owner.</summary>
        public void RequestSetOrders(GuardOrders orders)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetOrders, (int)orders);
        }

        /// <summary>Ask for the guards' post to be set at a point.</summary>
        public void RequestSetPost(Vector3 at)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSetPost, at);
        }
        public void RequestClearPost()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcClearPost);
        }

        private void RPC_SetOrders(long sender, int orders)
        {
            // Only the owner writes the ZDO, and other machines' calls land here too, so everyone
            // but the owner ignores the request.
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // Anything other than 1, including unknown values sent over the wire, is stored as
            // Patrol (0).
            _nview.GetZDO().Set(OrdersKey, orders == 1 ? 1 : 0);
            Log.Info("watchtower " + _building.Id + ": its guards " + (orders == 1
                ? "hold their post" : "walk their rounds") + " now");
        }

        private void RPC_SetPost(long sender, Vector3 at)
        {
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // The distance is measured here, on the owner's machine.
            var d = Utils.DistanceXZ(at, transform.position);
            if (!GuardPosts.MayPost(d, Radius))
            {
                // The refusal goes back only to the sender, as a token their machine localizes,
                // with the radius rounded to whole metres.
                _nview.InvokeRPC(sender, RpcMessage, "$vc_post_too_far " + Radius.ToString("0") + " m");
                return;
            }
            // Nothing here stops a post at the origin, and such a post reads back as none through
            // PostAt.
            _nview.GetZDO().Set(PostKey, at);
            _nview.InvokeRPC(sender, RpcMessage, "$vc_post_set");
            Log.Info("watchtower " + _building.Id + ": its guards' post is at (" + at.x.ToString("0.0") + ", "
                + at.z.ToString("0.0") + "), " + d.ToString("0.0") + " m from it");
        }

        private void RPC_ClearPost(long sender)
        {
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // Clearing writes the same zero that PostAt reads as "no post".
            _nview.GetZDO().Set(PostKey, Vector3.zero);
            _nview.InvokeRPC(sender, RpcMessage, "$vc_post_cleared");
        }

        private void RPC_Message(long sender, string text) => Windows.Reply(Localization.instance.Localize(text));

        private void RPC_SetRole(long sender, int role)
        {
            if (!_nview.IsOwner() || !ColonyPermissions.SenderMayManage(_building, sender)) return;
            // As with orders, any value but 1 falls back to Warrior (0).
            _nview.GetZDO().Set(RoleKey, role == 1 ? 1 : 0);
            Log.Info("watchtower " + _building.Id + ": its guards are "
                + (role == 1 ? "archers" : "warriors") + " now");
        }

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _construction = GetComponent<ConstructionModule>();
            _station = GetComponent<CraftingStation>();
            _nview = GetComponent<ZNetView>();
            // Without a valid net view the tower is never listed, has no effect area and answers
            // no requests.
            if (_nview == null || !_nview.IsValid()) return;
            s_all.Add(this);

            // The effect area lives on a child object of its own, switched on and off to
            // match the circle.
            var go = new GameObject("vc_tower_area") { layer = LayerMask.NameToLayer("character_trigger") };
            // The object is made inactive before the collider and effect area are added, so it
            // keeps no spawns away until the first tick decides it should.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            _area = go.AddComponent<SphereCollider>();
            _area.isTrigger = true;
            var effect = go.AddComponent<EffectArea>();
            effect.m_type = EffectArea.Type.PlayerBase;

            _nview.Register<int>(RpcSetRole, RPC_SetRole);
            _nview.Register<int>(RpcSetOrders, RPC_SetOrders);
            _nview.Register<Vector3>(RpcSetPost, RPC_SetPost);
            _nview.Register(RpcClearPost, RPC_ClearPost);
            _nview.Register<string>(RpcMessage, RPC_Message);
        }

        private void OnDestroy() => s_all.Remove(this);

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // The timer starts at zero, so the first tick runs on the first frame.
            _timer = TickSeconds;
            if (_station == null) return;

            var circle = Circle;
            // With no circle both ranges drop to 0, so the station stops letting anyone build or
            // discover there.
            _station.m_rangeBuild = circle != null ? ColonyRules.HutBuildRange(circle.Value.Radius) : 0f;
            _station.m_discoverRange = circle != null ? circle.Value.Radius : 0f;

            if (_area == null) return;
            bool on = circle != null && ColonyConfig.TowersStopSpawns.Value;
            // The radius is only written while the area is on, so a switched-off area keeps its
            // last radius.
            if (on) _area.radius = circle.Value.Radius;
            // Toggled only on change, so SetActive is not called every tick.
            if (_area.gameObject.activeSelf != on) _area.gameObject.SetActive(on);
        }
    }
}
