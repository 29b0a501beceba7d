/*
 * Gathers live world and network state and passes it to CreativeRules, which makes each decision:
 * the creative-mode setting (Auto when the config entry is absent), the world's no-build-cost
 * global key, the local player's no-cost cheat, and a sender's admin standing. Refusal combines
 * that admin standing, whether it could be known from this peer, and the sender's right to manage
 * the building. RefusalWords maps a refusal to one of two localization keys.
 */
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    internal static class Creative
    {
        /// <summary>
        /// When set, SenderIsAdmin reports every sender as non-admin, with the answer marked
        /// knowable.
        /// </summary>
        internal static bool TestNonAdmin;

        private static CreativeSetting Setting => ColonyConfig.CreativeMode?.Value ?? CreativeSetting.Auto;

        public static bool WorldNoBuildCost()
        {
            return global::ZoneSystem.instance != null && global::ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
        }

        public static bool LocalIsCreative()
        {
            return CreativeRules.IsCreative(Setting, WorldNoBuildCost(), global::Player.m_localPlayer != null && global::Player.m_localPlayer.NoCostCheat());
        }

        public static bool BuildersFree()
        {
            return CreativeRules.BuildersFree(Setting, WorldNoBuildCost());
        }

        public static bool SenderIsAdmin(long sender)
        {
            return SenderIsAdmin(sender, out bool _);
        }

        /// <summary>
        /// Admin standing is knowable only for the local peer, on the server, or for a message from
        /// the server peer; a client cannot tell whether some other client is an admin, and
        /// knowable passes that on to the rules.
        /// </summary>
        private static bool SenderIsAdmin(long sender, out bool knowable)
        {
            knowable = true;
            if (TestNonAdmin || global::ZNet.instance == null)
            {
                return false;
            }
            bool isServer = global::ZNet.instance.IsServer();
            bool isLocal = sender == global::ZNet.GetUID();
            bool fromServer = !isServer && global::ZNet.instance.GetServerPeer() != null && global::ZNet.instance.GetServerPeer().m_uid == sender;
            knowable = isLocal || isServer || fromServer;
            bool hostHoldsAdmin = false;
            // On the server, a remote sender's host name is checked against the admin list as
            // given and, when it contains no underscore, also with a Steam_ prefix.
            if (isServer && !isLocal)
            {
                string hostName = global::ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
                hostHoldsAdmin = !string.IsNullOrEmpty(hostName) && (global::ZNet.instance.IsAdmin(hostName) || (hostName.IndexOf('_') < 0 && global::ZNet.instance.IsAdmin("Steam_" + hostName)));
            }
            return CreativeRules.SenderIsAdmin(isLocal, isServer, isLocal && global::ZNet.instance.LocalPlayerIsAdminOrHost(), fromServer, hostHoldsAdmin);
        }

        public static bool OwnerAccepts(ColonyBuilding building, long sender)
        {
            return Refusal(building, sender) == CreativeRefusal.None;
        }

        public static CreativeRefusal Refusal(ColonyBuilding building, long sender)
        {
            if (building == null)
            {
                return CreativeRefusal.NotManager;
            }
            bool isAdmin = SenderIsAdmin(sender, out bool knowable);
            return CreativeRules.Refusal(Setting, WorldNoBuildCost(), isAdmin, knowable, ColonyPermissions.SenderMayManage(building, sender));
        }

        public static string RefusalWords(CreativeRefusal refusal)
        {
            if (refusal == CreativeRefusal.AdminUnknown)
            {
                return "$vc_creative_admin_unknown";
            }
            return "$vc_creative_refused";
        }

        public static bool SupplyNeeded()
        {
            return CreativeRules.SupplyNeeded(Setting, WorldNoBuildCost());
        }

        /// <summary>
        /// With eating off in config, or builders not free, the config value is returned unchanged.
        /// Only when builders are free can a hall's vc_colony_eat_off value of 1 mark the colony as
        /// sparing, which CreativeRules then weighs.
        /// </summary>
        public static bool SettlersEat(string colonyId)
        {
            if (!ColonyConfig.SettlersEat.Value || !BuildersFree())
            {
                return ColonyConfig.SettlersEat.Value;
            }
            bool sparing = false;
            if (!string.IsNullOrEmpty(colonyId))
            {
                ColonyBuilding colonyBuilding = ColonyBuilding.FindTownHall(colonyId);
                global::ZNetView zNetView = (colonyBuilding != null) ? colonyBuilding.GetComponent<global::ZNetView>() : null;
                sparing = zNetView != null && zNetView.IsValid() && zNetView.GetZDO().GetInt("vc_colony_eat_off", 0) == 1;
            }
            return CreativeRules.SettlersEat(ColonyConfig.SettlersEat.Value, Setting, WorldNoBuildCost(), sparing);
        }
    }
}
