/*
 * Carries a settler's spoken line as a localisation token plus arguments, so each receiving client
 * builds the text in its own language. ToPlayersNear collects players that have a valid network
 * view and their owning peer, lets NearTellRules choose the hearers by index, and sends each
 * hearer a routed RPC. OnTell reads the package back in the same order, localises each argument
 * and shows the line built by TellWords.Text. The RPC must be registered at Game.Start on every
 * client before any line can arrive.
 */
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    // What a settler says, held as a form rather than a finished string, so every line is put
    // in words the receiving client has.
    internal struct TellWords
    {
        // Format fills the token with Args; Pick and Count use N as well. CountJoined is a Count
        // whose arguments are joined into one.
        internal enum Kind { Format, Pick, Count, CountJoined }

        internal Kind Form;
        internal string Token;
        /// <summary>
        /// The number Pick and Count hand to Words; Format ignores it.
        /// </summary>
        internal long N;
        internal string[] Args;

        internal static TellWords Format(string token, params string[] args) =>
            new TellWords { Form = Kind.Format, Token = token, Args = args };
        internal static TellWords Pick(string token, long n, params string[] args) =>
            new TellWords { Form = Kind.Pick, Token = token, N = n, Args = args };
        internal static TellWords Count(string token, long n, params string[] more) =>
            new TellWords { Form = Kind.Count, Token = token, N = n, Args = more };
        // A count over a list of things: the arguments are joined by whoever receives it, in
        // their own tongue.
        internal TellWords Joined()
        {
            // The struct is copied, so the original keeps its form; only a Count becomes
            // CountJoined, and other forms come back unchanged.
            TellWords copy = this;
            if (Form == Kind.Count) copy.Form = Kind.CountJoined;
            return copy;
        }

        internal string Text()
        {
            // A null argument list is read as empty.
            string[] args = Args ?? System.Array.Empty<string>();
            // Any form value outside the enum, such as one read from a package, falls through to
            // Format.
            return Form switch
            {
                Kind.Pick => Words.Pick(Token, N, args),
                Kind.Count => Words.Count(Token, N, args),
                Kind.CountJoined => Words.Count(Token, N, Words.Join(args)),
                _ => Words.Format(Token, args),
            };
        }
    }

    // A settler's line sent to the players near it. Core/NearTellRules.cs says who hears it;
    // each hearer's own client puts it in their own language.
    [HarmonyLib.HarmonyPatch]
    internal static class NearTells
    {
        private const string RpcName = "vc_NearTell";
        /// <summary>
        /// Caps both the arguments a sender writes and the count a receiver accepts.
        /// </summary>
        private const int MaxArgs = 16;

        // What was last shown here, and how many lines, exposed for the test.
        internal static string LastShown { get; private set; } = "";
        /// <summary>
        /// Counts every line shown on this client and is never reset here.
        /// </summary>
        internal static int ShownCount { get; private set; }

        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnTell);
        }

        internal static int ToPlayersNear(Vector3 at, float range, System.Collections.Generic.ICollection<string> told,
            string what, MessageHud.MessageType place, string tip, TellWords words)
        {
            if (ZRoutedRpc.instance == null) return 0;
            var listeners = new System.Collections.Generic.List<TellListener>();
            var owners = new System.Collections.Generic.List<long>();
            foreach (Player p in Player.GetAllPlayers())
            {
                var nview = p != null ? p.GetComponent<ZNetView>() : null;
                if (nview == null || !nview.IsValid()) continue;
                // The local player's owner is this peer's own UID; other players use their ZDO's
                // owner, and an owner of 0 leaves nowhere to route the call.
                long owner = p == Player.m_localPlayer ? ZNet.GetUID() : nview.GetZDO().GetOwner();
                if (owner == 0) continue;
                long id = p.GetPlayerID();
                // A player ID of 0 falls back to the owner ID as the listener's identity.
                listeners.Add(new TellListener { Player = id != 0 ? id : owner,
                                                 Distance = Vector3.Distance(p.transform.position, at) });
                // Kept parallel to listeners, so each index NearTellRules returns picks the peer
                // to call.
                owners.Add(owner);
            }
            var heard = NearTellRules.Hearers(listeners, range, told, what);
            foreach (int i in heard)
            {
                var pkg = new ZPackage();
                pkg.Write((int)place);
                pkg.Write(tip ?? "");
                // The write order must match the read order in OnTell exactly; a change on one
                // side garbles every field after it.
                pkg.Write((int)words.Form); pkg.Write(words.Token ?? ""); pkg.Write(words.N);
                // Arguments past sixteen are dropped here, so the receiver's range check passes.
                int n = words.Args == null ? 0 : System.Math.Min(words.Args.Length, MaxArgs);
                pkg.Write(n);
                for (int k = 0; k < n; k++) pkg.Write(words.Args[k] ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(owners[i], RpcName, pkg);
            }
            return heard.Count;
        }

        private static void OnTell(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            var place = (MessageHud.MessageType)pkg.ReadInt();
            string tip = pkg.ReadString();
            var words = new TellWords { Form = (TellWords.Kind)pkg.ReadInt(), Token = pkg.ReadString(), N = pkg.ReadLong() };
            int n = pkg.ReadInt();
            if (n < 0 || n > MaxArgs) return;   // a peculiar package is refused, not crashed over
            words.Args = new string[n];
            for (int k = 0; k < n; k++)
                words.Args[k] = Localization.instance.Localize(pkg.ReadString());
            string text = words.Text();
            LastShown = text; ShownCount++;
            me.Message(place, text, 0, null);
            // Null tips were sent as empty strings, and an empty tip shows nothing.
            if (tip.Length > 0) VikingColonies.Gui.HuginTips.Show(tip);
        }
    }
}
