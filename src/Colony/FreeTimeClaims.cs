/*
 * Holds three colony-wide services as static classes. FreeTimeClaims passes seat claims to one
 * shared ClaimBoard, keeping only the ground x and z of each position and stamping every call with
 * Time.time. Creative gathers the creative-mode setting, the world's no-build-cost global key and
 * what the engine reports about an RPC sender, then hands them to CreativeRules for each decision.
 * Deeds and Fallen write to the colony's town hall when it is loaded on this machine. When it is
 * not, Fallen routes the death to the host, which finds the colony's camp in a coroutine and
 * writes it there once per death id.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    // Who is already headed to each free-time seat, so two settlers don't go for the same one. A claim is
    // stamped with the time it was made.
    internal static class FreeTimeClaims
    {
        /// <summary>
        /// One board shared by every seat and settler; all three methods below go through it.
        /// </summary>
        private static readonly ClaimBoard s_board = new ClaimBoard();

        public static bool TryClaim(string seatId, Vector3 at, string settlerId)
        {
            // Height is dropped because the point is built from x and z only, and the claim is
            // stamped with the game clock.
            return s_board.TryClaim(seatId, new GroundPoint(at.x, at.z), settlerId, Time.time);
        }

        public static bool TakenByOther(string seatId, Vector3 at, string settlerId)
        {
            // Asks with the same kind of ground point and the current time as TryClaim, so both
            // calls compare like with like.
            return s_board.IsTakenByOther(seatId, new GroundPoint(at.x, at.z), settlerId, Time.time);
        }

        public static void Release(string seatId, string settlerId)
        {
            // Releasing needs only the seat and the settler, not a position or a time.
            s_board.Release(seatId, settlerId);
        }
    }

    // Whether things in a colony are free, decided in one place: the creative-mode setting and the world's
    // own no-build-cost key, and for requests sent by RPC whether their sender is an admin.
    internal static class Creative
    {
        /// <summary>
        /// When set, SenderIsAdmin always answers false with the answer marked knowable, so admin
        /// paths can be tried as a non-admin.
        /// </summary>
        internal static bool TestNonAdmin;

        private static CreativeSetting Setting
        {
            get
            {
                // Before the config entry exists, the setting is taken as Auto.
                return ColonyConfig.CreativeMode == null ? CreativeSetting.Auto : ColonyConfig.CreativeMode.Value;
            }
        }

        // Whether the world runs without build costs.
        public static bool WorldNoBuildCost()
        {
            // False while no ZoneSystem exists, such as before a world is loaded.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
        }

        // The local player's own flag, for what their own UI shows.
        public static bool LocalIsCreative()
        {
            // With no local player, the no-cost cheat counts as off.
            return CreativeRules.IsCreative(Setting, WorldNoBuildCost(), Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat());
        }

        // Whether building and buying in colonies are free.
        public static bool BuildersFree()
        {
            return CreativeRules.BuildersFree(Setting, WorldNoBuildCost());
        }

        // How worn newly-appearing gear is, as a whole percent, under the same rule as BuildersFree.
        public static int GearWearPercent(string colonyId)
        {
            // A missing config entry means 100 percent; otherwise the configured value goes
            // through GearWear.ClampPercent.
            int percent = ColonyConfig.GearWear != null ? GearWear.ClampPercent(ColonyConfig.GearWear.Value) : 100;
            // When GearWear.Wears says no for this percent and the builders-free state, new gear
            // comes at 0 wear.
            return GearWear.Wears(percent, BuildersFree()) ? percent : 0;
        }

        // Whether the sender of an RPC is an admin, read from the engine rather than from anything the
        // request says: the local player, the host, or a player on the server's admin list.
        public static bool SenderIsAdmin(long sender)
        {
            bool ignored;
            // The knowable flag is thrown away; only Refusal uses it.
            return SenderIsAdmin(sender, out ignored);
        }

        private static bool SenderIsAdmin(long sender, out bool knowable)
        {
            // knowable starts true, so the early exit below reports a firm no rather than an
            // unknown answer.
            knowable = true;
            if (TestNonAdmin || ZNet.instance == null) { return false; }
            bool serverIsMe = ZNet.instance.IsServer();
            bool senderIsMe = sender == ZNet.GetUID();
            // The host is recognised only from a client, by the server peer's uid; on the server
            // itself, serverIsMe already covers it.
            bool senderIsHost = !serverIsMe && ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().m_uid == sender;
            // Only a sender that is this machine, a server doing the judging, or a sender that is
            // the host can be judged; any other case marks the answer as not knowable.
            knowable = senderIsMe || serverIsMe || senderIsHost;

            bool senderIsAdministrator = false;
            // The admin list is consulted only on the server and only for another player, through
            // that peer's socket host name.
            if (serverIsMe && !senderIsMe) {
                string host = ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
                // The admin list is checked with the host name as it is, and with a "Steam_" prefix when
                // the name carries no platform prefix of its own.
                senderIsAdministrator = !string.IsNullOrEmpty(host)
                                     && (ZNet.instance.IsAdmin(host)
                                         || (host.IndexOf('_') < 0 && ZNet.instance.IsAdmin("Steam_" + host)));
            }
            // The local player's own admin-or-host status counts only when the sender is this
            // machine.
            return CreativeRules.SenderIsAdmin(senderIsMe, serverIsMe, senderIsMe && ZNet.instance.LocalPlayerIsAdminOrHost(),
                senderIsHost, senderIsAdministrator);
        }

        // Whether the colony accepts a creative request from this sender.
        public static bool OwnerAccepts(ColonyBuilding building, long sender)
        {
            return Refusal(building, sender) == CreativeRefusal.None;
        }

        // Why a creative request from this sender is refused, or None.
        public static CreativeRefusal Refusal(ColonyBuilding building, long sender)
        {
            // A missing building is refused as NotManager before any admin check is made.
            if (building == null) { return CreativeRefusal.NotManager; }
            bool isAdmin = SenderIsAdmin(sender, out bool knowable);
            return CreativeRules.Refusal(Setting, WorldNoBuildCost(), isAdmin, knowable,
                ColonyPermissions.SenderMayManage(building, sender));
        }

        // What to tell someone for Refusal's answer.
        public static string RefusalWords(CreativeRefusal refusal)
        {
            // Every refusal except AdminUnknown gets the same general token.
            return refusal == CreativeRefusal.AdminUnknown ? "$vc_creative_admin_unknown" : "$vc_creative_refused";
        }

        // Whether the colonies' food supply is wanted at all.
        public static bool SupplyNeeded()
        {
            return CreativeRules.SupplyNeeded(Setting, WorldNoBuildCost());
        }

        // Whether a colony's people eat and drink, which the town hall can switch off while building is free.
        public static bool SettlersEat(string colonyId)
        {
            // If eating is off in config, or building is not free, the config value stands as is;
            // the town hall switch matters only when both are on.
            if (!ColonyConfig.SettlersEat.Value || !BuildersFree())
            {
                return ColonyConfig.SettlersEat.Value;
            }
            bool eatOff = false;
            if (!string.IsNullOrEmpty(colonyId))
            {
                ColonyBuilding townHall = ColonyBuilding.FindTownHall(colonyId);
                ZNetView view = townHall != null ? townHall.GetComponent<ZNetView>() : null;
                // The switch is read from the town hall's ZDO, where 1 means eating is off; an
                // empty colony id or an unloaded town hall leaves it on.
                eatOff = view != null && view.IsValid() && view.GetZDO().GetInt("vc_colony_eat_off", 0) == 1;
            }
            return CreativeRules.SettlersEat(ColonyConfig.SettlersEat.Value, Setting, WorldNoBuildCost(), eatOff);
        }
    }

    // A colony counting what its settlers have done, kept by the town hall where the history already is.
    internal static class Deeds
    {
        public static void Count(string colonyId, string kind, int amount = 1)
        {
            // Empty colony ids and amounts below one are dropped without a trace.
            if (string.IsNullOrEmpty(colonyId) || amount < 1)
            {
                return;
            }
            ColonyBuilding townHall = ColonyBuilding.FindTownHall(colonyId);
            // Nothing is counted when the town hall is not loaded or not valid here; unlike
            // deaths, deeds are not forwarded to the host.
            TownHallModule module = townHall != null && townHall.IsValid ? townHall.GetComponent<TownHallModule>() : null;
            if (module == null)
            {
                return;
            }
            module.CountDeed(kind, amount);
        }
    }

    // A death in a colony, written to its history and deeds: straight to the town hall when it is loaded
    // here, otherwise sent to the world's host, which writes it to the colony's camp.
    [HarmonyPatch]
    internal static class Fallen
    {
        /// <summary>
        /// Deaths a client sent to the host, kept by colony until TakeWaiting removes them.
        /// </summary>
        private static readonly FallenWaiting s_waiting = new FallenWaiting();
        /// <summary>
        /// Death ids the host has already accepted; this class never clears it, so a repeated
        /// message for the same id is ignored.
        /// </summary>
        private static readonly HashSet<string> s_hostTook = new HashSet<string>();

        private const string RpcHost = "vc_FallenHost";

        public static void Record(string colonyId, FallenLine line)
        {
            if (string.IsNullOrEmpty(colonyId) || line == null) { return; }
            ColonyBuilding townHallNow = ColonyBuilding.FindTownHall(colonyId);
            // The hall's owner keeps its zdo: a hall loaded here that nobody runs takes no RPC.
            TownHallModule module = townHallNow != null && townHallNow.IsValid
                && LeftBehindWatch.RunBySomeone(townHallNow.GetComponent<ZNetView>().GetZDO())
                ? townHallNow.GetComponent<TownHallModule>() : null;
            if (module != null)
            {
                // With the town hall loaded and run, the history line, the fallen list and a
                // "lost" deed go to it and nothing goes to the host.
                module.Record("died", line.Name, line.Cause, line.CauseArg);
                module.RecordFallen(line);
                module.CountDeed("lost", 1);
                return;
            }
            // The town hall isn't loaded here or nobody runs it, so the death goes to the host.
            FallenList list = new FallenList();
            // If the list will not take the line, or there is no routed RPC system, the death is
            // not recorded anywhere.
            if (!list.Add(line) || ZRoutedRpc.instance == null)
            {
                return;
            }
            // The whole list is encoded to text, but OnHost reads only its first line.
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcHost, colonyId, list.Encode());
            // A client also keeps the death waiting against its colony.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // The server keeps no waiting copy; only a client does.
                s_waiting.Add(colonyId, line);
            }
            Log.Info(line.Name + "'s death goes to their camp through the world's host (colony " + colonyId + "): it isn't loaded or run here");
        }

        // The deaths kept waiting for this colony, taken off the list.
        public static IReadOnlyList<FallenLine> TakeWaiting(string colonyId)
        {
            return s_waiting.Take(colonyId);
        }

        /// <summary>
        /// Registered in a postfix on Game.Start; if no routed RPC instance exists yet, nothing is
        /// registered.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance != null) { ZRoutedRpc.instance.Register<string, string>(RpcHost, OnHost); }
        }

        // A death sent to the host. Taken once per death id: a routed message can arrive more than once.
        private static void OnHost(long sender, string colonyId, string text)
        {
            // Only a server acts on the message, and only with a colony id.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(colonyId)) { return; }
            FallenLine line = FallenList.Decode(text).Lines.FirstOrDefault();
            // FallenChecks.Checked gets the line, the colony id and whether ColonyDeaths knows
            // this id as dead; a null result means the death is refused.
            FallenLine taken = FallenChecks.Checked(line, colonyId, line != null && VikingColonies.Citizens.ColonyDeaths.IsDead(line.Id));
            if (taken == null)
            {
                Log.Info("A death for colony " + colonyId + " ('" + (line != null ? line.Name : null) + "') wasn't taken by the host (no death known by that id, or not as the game sends it)");
                return;
            }
            // Add returns false for an id already taken, so a duplicate stops here before a second
            // coroutine starts.
            if (!s_hostTook.Add(taken.Id)) { return; }
            Plugin.Instance.StartCoroutine(ToCamp(colonyId, taken));
        }

        private static System.Collections.IEnumerator ToCamp(string colonyId, FallenLine line)
        {
            ZDO camp = null;
            // The coroutine waits on CampMail.Find, whose callback fills camp; still null
            // afterwards means no camp was found.
            yield return CampMail.Find(colonyId, z => { camp = z; });
            if (camp == null)
            {
                Log.Info(line.Name + "'s death reached the host, but colony " + colonyId + " has no camp now");
                yield break;
            }
            // When CampMail.Fallen declines the line, the saga entry and the deed are skipped too.
            if (!CampMail.Fallen(camp, line)) { yield break; }
            // The camp's history and its deeds.
            CampMail.Saga(camp, "died", line.Name, line.Cause, line.CauseArg);
            CampMail.Deed(camp, "lost", 1);
            // The log line records whether the camp is run by someone or only kept in saved data.
            Log.Event("Colony " + colonyId + ": " + line.Name + "'s death told to the camp by the world's host ("
                + (LeftBehindWatch.RunBySomeone(camp) ? "to the computer running it" : "written into its saved data") + ")");
        }
    }
}
