/*
 * Carries three settler notices to every peer as a ZPackage over a routed RPC: knocked down, named
 * and died. Each Send method writes its fields in a fixed order, and its handler reads them back
 * in that same order, so a change on one side must be matched on the other. On receipt, each peer
 * uses DeathNotice.ShouldTell to check, on the ground plane, whether its own player is close
 * enough. It then formats the line and stores it in a Last property. It shows the line
 * centre-screen if the config allows, and always adds it to the chat.
 */
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Citizens
{
    // Tells a player, in the middle of the screen and in the chat log, that a citizen of his
    // colony has just died — and why. So that he hears it instead of finding a body. The server
    // decides *whether* a citizen of our mod died; this decides whether *this* player is close.
    //
    // The formatting and the range rule are pure (VikingColonies.Core); this file is the plumbing:
    // three RPCs, the "$vc_settler_died" string, and the message itself.
    [HarmonyPatch]
    internal static class DeathMessages
    {
        private const string RpcName = "vc_SettlerDied";
        private const string RpcNamed = "vc_SettlerNamed";
        private const string RpcKnocked = "vc_SettlerKnocked";

        /// <summary>The death line last put on screen, in the form the player saw.</summary>
        public static string LastShown { get; private set; } = "";

        /// <summary>The "earned a name" line last put on screen.</summary>
        public static string LastNamedShown { get; private set; } = "";

        /// <summary>The warning last put on screen when a man was laid down.</summary>
        public static string LastKnockShown { get; private set; } = "";

        /// <summary>
        /// Gives write access to Chat's private m_hideTimer, which each handler sets to zero after
        /// adding a line.
        /// </summary>
        private static readonly AccessTools.FieldRef<Chat, float> s_chatHideTimer =
            AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            // These are registered on every Game.Start; with no routed RPC instance nothing is
            // registered and the notices never arrive.
            ZRoutedRpc.instance?.Register<ZPackage>(RpcName, OnSettlerDied);
            ZRoutedRpc.instance?.Register<ZPackage>(RpcKnocked, OnSettlerKnocked);
            ZRoutedRpc.instance?.Register<ZPackage>(RpcNamed, OnSettlerNamed);
        }

        public static void SendKnocked(string name, string jobId, string attacker, Vector3 at, float[] hallPos,
                                       string bynameId = "")
        {
            if (ZRoutedRpc.instance == null) return;
            // Only an array of exactly three floats counts as a hall position; otherwise false and
            // a zero vector are written, because the reader always takes both fields.
            var hasHall = hallPos != null && hallPos.Length == 3;
            var pkg = new ZPackage();
            pkg.Write(name ?? "");
            pkg.Write(jobId ?? "");
            pkg.Write(attacker ?? "");
            pkg.Write(at);
            pkg.Write(hasHall);
            pkg.Write(hasHall ? Citizen.ToVector3(hallPos) : Vector3.zero);
            pkg.Write(bynameId ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcKnocked, pkg);
        }

        private static void OnSettlerKnocked(long sender, ZPackage pkg)
        {
            var name = pkg.ReadString();
            var jobId = pkg.ReadString();
            var attacker = pkg.ReadString();
            var at = pkg.ReadVector3();
            var hasHall = pkg.ReadBool();
            var hallPos = pkg.ReadVector3();
            // The byname is read only when bytes remain, so a package that ends after the hall
            // position still parses, with an empty byname.
            var byname = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";

            var player = Player.m_localPlayer;
            if (player == null) return;
            if (!DeathNotice.ShouldTell(G(player.transform.position), G(at), hasHall, G(hallPos),
                VikingColonies.Buildings.HallRules.RadiusAt(hallPos))) return;

            var who = Citizen.DisplayNameFor(name, jobId, byname);
            // The attacker is itself localized; an empty attacker picks the plain wording, which
            // names only the settler.
            var text = attacker.Length > 0
                ? SafeText.Format(Localization.instance.Localize("$vc_knocked_msg"),
                                  who, Localization.instance.Localize(attacker))
                : SafeText.Format(Localization.instance.Localize("$vc_knocked_msg_plain"), who);
            // This is recorded before the centre-screen check, so it is kept even when the config
            // turns that display off.
            LastKnockShown = text;
            HuginTips.Show("vc_tip_knocked");

            if (DeathNotice.ShowsCentre(ColonyConfig.DeathMessage.Value))
                player.Message(MessageHud.MessageType.Center, text);

            var chat = Chat.instance;
            if (chat == null) return;
            chat.AddString(text);
            // Zeroed after AddString so that the chat's hide countdown restarts from the new line.
            s_chatHideTimer(chat) = 0f;
        }

        public static void SendNamed(string name, string bynameId, Vector3 at, float[] hallPos)
        {
            // Unlike the other two notices, this package has no optional tail: OnSettlerNamed
            // reads all five fields unconditionally.
            if (ZRoutedRpc.instance == null) return;
            var hasHall = hallPos != null && hallPos.Length == 3;
            var pkg = new ZPackage();
            pkg.Write(name ?? "");
            pkg.Write(bynameId ?? "");
            pkg.Write(at);
            pkg.Write(hasHall);
            pkg.Write(hasHall ? Citizen.ToVector3(hallPos) : Vector3.zero);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNamed, pkg);
        }

        private static void OnSettlerNamed(long sender, ZPackage pkg)
        {
            var name = pkg.ReadString();
            var bynameId = pkg.ReadString();
            var at = pkg.ReadVector3();
            var hasHall = pkg.ReadBool();
            var hallPos = pkg.ReadVector3();

            var player = Player.m_localPlayer;
            if (player == null) return;
            if (!DeathNotice.ShouldTell(G(player.transform.position), G(at), hasHall, G(hallPos),
                VikingColonies.Buildings.HallRules.RadiusAt(hallPos))) return;

            // The name and byname id go to Citizen.LabelFor; this notice carries no job.
            var text = SafeText.Format(Localization.instance.Localize("$vc_byname_earned"),
                                       Citizen.LabelFor(name, bynameId));
            LastNamedShown = text;
            if (DeathNotice.ShowsCentre(ColonyConfig.DeathMessage.Value))
                player.Message(MessageHud.MessageType.Center, text);

            var chat = Chat.instance;
            if (chat == null) return;
            chat.AddString(text);
            s_chatHideTimer(chat) = 0f;
        }

        /// <summary>The server reports a settler's death to every peer; each one prints it only
        /// if its own player is within the colony's calamity radius of where he fell.</summary>
        /// <param name="hallPos">The hall's position, <c>null</c> if it isn't known.</param>
        /// <param name="cairn">Whether a cairn was raised at the spot — in which case a waypoint
        /// is dropped on the player's map too, but only if they're the one close enough for it
        /// to matter.</param>
        public static void Send(string name, string jobId, DeathCause cause, Vector3 at,
                                float[] hallPos, bool cairn, string citizenId, string bynameId = "")
        {
            if (ZRoutedRpc.instance == null) return;
            var hasHall = hallPos != null && hallPos.Length == 3;
            var pkg = new ZPackage();
            pkg.Write(name ?? "");
            pkg.Write(jobId ?? "");
            // The cause goes out as two strings, its token and its argument, and is rebuilt into a
            // DeathCause on receipt.
            pkg.Write(cause.Token);
            pkg.Write(cause.Arg);
            pkg.Write(at);
            pkg.Write(hasHall);
            pkg.Write(hasHall ? Citizen.ToVector3(hallPos) : Vector3.zero);
            pkg.Write(cairn);
            pkg.Write(citizenId ?? "");
            pkg.Write(bynameId ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
        }

        private static void OnSettlerDied(long sender, ZPackage pkg)
        {
            var name = pkg.ReadString();
            var jobId = pkg.ReadString();
            var causeToken = pkg.ReadString();
            var causeArg = pkg.ReadString();
            var at = pkg.ReadVector3();
            var hasHall = pkg.ReadBool();
            var hallPos = pkg.ReadVector3();
            // The && short-circuits, so with no bytes left the cairn flag is false and nothing is
            // read.
            var cairn = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            // An older host sent neither of the two below.
            var citizenId = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            var bynameId = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            // This is remembered before the player and range checks, so every peer records the
            // death even when it shows nothing; BodyCheck.OnQuery also consults
            // ColonyDeaths.IsDead.
            ColonyDeaths.Remember(citizenId);

            var player = Player.m_localPlayer;
            if (player == null) return;
            if (!DeathNotice.ShouldTell(G(player.transform.position), G(at), hasHall, G(hallPos),
                VikingColonies.Buildings.HallRules.RadiusAt(hallPos))) return;

            // The cause is rebuilt from its token and argument and then rendered by CauseText into
            // the message.
            var text = Words.Format("$vc_settler_died",
                                    Citizen.DisplayNameFor(name, jobId, bynameId),
                                    CauseText(new DeathCause(causeToken, causeArg)));
            LastShown = text;
            HuginTips.Show("vc_tip_death");
            // The map pin is dropped only for a player who passed the range check.
            if (cairn) SettlerCairn.PinOnMap(at, name);

            if (DeathNotice.ShowsCentre(ColonyConfig.DeathMessage.Value))
                player.Message(MessageHud.MessageType.Center, text);

            var chat = Chat.instance;
            if (chat == null) return;
            chat.AddString(text);
            s_chatHideTimer(chat) = 0f;
        }

        public static string CauseText(DeathCause cause)
        {
            // Both the token and its argument are localized before the argument is filled into the
            // token's text, so either one may be a localization key.
            return SafeText.Format(Localization.instance.Localize(cause.Token),
                                   Localization.instance.Localize(cause.Arg));
        }

        /// <summary>
        /// Drops the height: (10, 50, -3) becomes the ground point (10, -3), so range checks ignore
        /// how far above or below the player stands.
        /// </summary>
        private static GroundPoint G(Vector3 v) => new GroundPoint(v.x, v.z);
    }
}
