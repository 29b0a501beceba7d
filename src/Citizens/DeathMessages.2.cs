using HarmonyLib;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Telling players when a settler falls. The death goes out to every peer; each one
    /// remembers the settler as dead, and a player it concerns sees the line in the centre of
    /// the screen (when the setting allows) and in the chat, with a tip and, when there is a
    /// cairn, a map pin.
    /// </summary>
    [HarmonyPatch]
    internal static class DeathMessages
    {
        private const string RpcName = "vc_SettlerDied";

        private static readonly AccessTools.FieldRef<Chat, float> s_chatHideTimer =
            AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZPackage>(RpcName, OnSettlerDied);
        }

        public static void Send(string name, string jobId, DeathCause cause, Vector3 at, float[] hallPos, bool cairn, string citizenId)
        {
            if (ZRoutedRpc.instance == null) { return; }
            var pkg = new ZPackage();
            pkg.Write(name ?? "");
            pkg.Write(jobId ?? "");
            pkg.Write(cause.Token);
            pkg.Write(cause.Arg);
            pkg.Write(at);
            // A flag plus a zero vector keeps the packet layout fixed when there is no hall
            // position of exactly three values.
            pkg.Write(hallPos != null && hallPos.Length == 3);
            pkg.Write(hallPos != null && hallPos.Length == 3 ? Citizen.ToVector3(hallPos) : Vector3.zero);
            pkg.Write(cairn);
            pkg.Write(citizenId ?? "");
            // Everyone, from every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
        }

        private static void OnSettlerDied(long sender, ZPackage pkg)
        {
            var rawName = pkg.ReadString();
            var jobId = pkg.ReadString();
            var cause = new DeathCause(pkg.ReadString(), pkg.ReadString());
            var at = pkg.ReadVector3();
            var hasHall = pkg.ReadBool();
            var hallPos = pkg.ReadVector3();
            // Cairn and id are read only if bytes remain, so shorter packets without them still
            // parse: no cairn and an empty id.
            var hasCairn = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            var citizenId = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            // This runs before the local-player check, so peers without a player still record the
            // death.
            ColonyDeaths.Remember(citizenId);    // every peer's dead-set learns of the death
            var me = Player.m_localPlayer;
            if (me == null) { return; }
            // Positions are compared on the ground plane (x and z); height is dropped.
            if (!DeathNotice.ShouldTell(
                Ground(me.transform.position),
                Ground(at),
                hasHall,
                Ground(hallPos),
                Buildings.HallRules.RadiusAt(hallPos))) { return; }
            var line = string.Format(Localization.instance.Localize("$vc_settler_died"), Citizen.DisplayNameFor(rawName, jobId), CauseText(cause));
            LastShown = line;
            Gui.HuginTips.Show("vc_tip_death");
            if (hasCairn) { SettlerCairn.PinOnMap(at, rawName); }
            if (DeathNotice.ShowsCentre(ColonyConfig.DeathMessage.Value))
            {
                me.Message(MessageHud.MessageType.Center, line);
            }
            var chat = Chat.instance;
            if (chat == null) { return; }
            chat.AddString(line);
            // Resetting the chat's hide timer keeps the line in view.
            s_chatHideTimer(chat) = 0f;
        }

        /// <summary>The localised cause of a death, with its argument filled in.</summary>
        public static string CauseText(DeathCause cause)
            => SafeText.Format(Localization.instance.Localize(cause.Token), Localization.instance.Localize(cause.Arg));

        private static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);

        // The last line shown, for the tests.
        public static string LastShown { get; private set; } = "";
    }
}
