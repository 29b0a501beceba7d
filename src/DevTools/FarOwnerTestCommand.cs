/*
 * Registers the cheat command vc_farownertest, which on a test world joins two virtual peers 400 m
 * to either side of the player and checks that neither one's character is loaded here. A town hall
 * owned by the first peer is placed 10 m ahead. Once it is founded, each peer sends the raise
 * request through the camp's network view: the owner must get a reply that is neither the
 * not-yours nor the busy key, and the stranger must get the not-yours key. The test then checks
 * that the host's computer-to-player list reached both peers, parses, and is accepted from the
 * host only. A single cleanup delegate ends every path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn;
using Jotunn.Entities;
#pragma warning disable BepInEx002
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // An owner whose character isn't loaded here, being far off, must still be able to ask their camp to rise; a far stranger must be refused as not the owner.
    internal sealed class FarOwnerTestCommand : ConsoleCommand
    {
        public override string Name => "vc_farownertest";
        public override string Help => "VikingColonies (test worlds): the multiplayer check-up's finding 7 (18 Nov). 'Bjorn' joins 400 m off, so this game hasn't loaded their character, and owns a Chieftain's Camp beside you; Bjorn asks it to rise and must not be told 'not your colony'. 'Sigrid', 400 m off too and nobody's, must be. Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_farownertest: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(FarOwnerTest.Run(player));
        }
    }

    internal static class FarOwnerTest
    {
        /// <summary>
        /// These are the request and reply RPC names, and the text keys the reply is compared
        /// against.
        /// </summary>
        private const string Raise = "vc_RaiseHall";
        private const string RaiseAnswer = "vc_RaiseHallResult";
        private const string NotYours = "$vc_hall_raise_not_yours";
        private const string Busy = "$vc_hall_raise_busy";
        private const float Far = 400f;
        private static int s_pass, s_fail;

        /// <summary>
        /// Counts the replies before sending, so an earlier reply isn't taken as this one. It then
        /// polls every 0.25 s for up to 5 s until the count rises and reports the latest reply
        /// text, or "(none)" if none came.
        /// </summary>
        private static IEnumerator Ask(VirtualPeer peer, ColonyBuilding camp, Action<string> answered)
        {
            peer.Know(RaiseAnswer);
            int answers = peer.Got(RaiseAnswer);
            peer.Send(camp.GetComponent<ZNetView>(), Raise, camp.Level);
            for (float t = 0f; t < 5f && peer.Got(RaiseAnswer) == answers; t += 0.25f) yield return new WaitForSeconds(0.25f);
            answered(peer.Got(RaiseAnswer) > answers ? peer.LastText(RaiseAnswer) : "(none)");
        }

        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_farownertest: check {n} {(ok ? "PASS" : "FAIL")} {what}");
        }

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            PeerLog.Speak();
            Log.Event("vc_farownertest: starting");
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }
            Vector3 me = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            List<GameObject> made = new List<GameObject>();
            VirtualPeer bjorn = null, sigrid = null;
            // Makes both peers leave, removes the spawned objects and every colony within 60 m,
            // and logs and shows the tally. The peers start as null so this can run even when a
            // join failed.
            Action remove = () =>
            {
                bjorn?.Leave();
                sigrid?.Leave();
                foreach (GameObject o in made.Where(g => g != null)) PeerHelpers.Remove(o);
                Log.Event("vc_farownertest: removed what it made: " + DevHelpers.WipeColonies(me, 60f));
                Log.Event($"vc_farownertest: done — {s_pass} passed, {s_fail} failed");
				Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"vc_farownertest: {s_pass} passed, {s_fail} failed");
            };

            // The second peer joins only if the first did; join holds the message of the last
            // attempt for the failure report.
            bjorn = VirtualPeer.Join("Bjorn", PeerHelpers.OnGround(me + right * Far), out string join);
            sigrid = bjorn == null ? null : VirtualPeer.Join("Sigrid", PeerHelpers.OnGround(me - right * Far), out join);
            if (bjorn == null || sigrid == null)
            {
                Check(1, $"Two far players join ({join})", false);
                remove();
                yield break;
            }
            // A 3 s wait before checking that neither peer's character is loaded here.
            yield return new WaitForSeconds(3f);
            Check(1, $"The far players' characters aren't loaded here ({Far:0} m off: Bjorn's {PeerHelpers.CharacterOf(bjorn) != null}, " +
                $"Sigrid's {PeerHelpers.CharacterOf(sigrid) != null})", PeerHelpers.CharacterOf(bjorn) == null && PeerHelpers.CharacterOf(sigrid) == null);

            // The hall is placed with the first peer's player ID as its owner.
            ColonyBuilding camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, me + forward * 10f,
                Quaternion.LookRotation(forward), bjorn.PlayerId);
            if (camp != null) made.Add(camp.gameObject);
            DevHelpers.KeepNothing(camp);
            TownHallModule hall = camp != null ? camp.GetComponent<TownHallModule>() : null;
            // Polls every 0.5 s, for up to 20 s, until the hall reports it is founded.
            for (float t = 0f; hall != null && !hall.Founded && t < 20f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            long owner = ColonyPermissions.OwnerOf(camp);
            Check(2, $"The camp is Bjorn's (founded {hall != null && hall.Founded}, owner {owner}, Bjorn {bjorn.PlayerId})",
                hall != null && hall.Founded && owner == bjorn.PlayerId);
            // Checks 3 to 6 need a founded camp, so the run cleans up and stops here without one.
            if (hall == null || !hall.Founded)
            {
                remove();
                yield break;
            }

            // Bjorn's own ask must not be refused, though their character isn't loaded.
            string answer = "";
            yield return Ask(bjorn, camp, a => answer = a);
            // Passes on any non-empty reply except the not-yours key, the busy key or "(none)".
            Check(3, $"The far owner's request is theirs (Bjorn asks their camp to rise from {Far:0} m: the answer '{answer}'; the camp's computer reads the asker as player {ColonyPermissions.PlayerOf(bjorn.Uid)}, Bjorn {bjorn.PlayerId})",
                answer.Length > 0 && answer != NotYours && answer != Busy && answer != "(none)");

            // Sigrid's is refused as a stranger's.
            answer = "";
            yield return Ask(sigrid, camp, a => answer = a);
            Check(4, "A far stranger's request is refused (Sigrid asks: the answer '" + answer + "', a stranger's is '$vc_hall_raise_not_yours')",
                answer == NotYours);

            // The host's list of which computer is which player reaches the far players too, and is taken from the host only.
            Check(5, $"The far players' computers were sent the host's list of who is at which computer (Bjorn's {bjorn.Got("vc_ComputerPlayers")} " +
                $"times, Sigrid's {sigrid.Got("vc_ComputerPlayers")}; the host's list has {ComputerPlayers.Known.Count})",
                bjorn.Got("vc_ComputerPlayers") > 0 && sigrid.Got("vc_ComputerPlayers") > 0);
            // Parses the last vc_ComputerPlayers arguments sent to the first peer. An exception is
            // caught and its type name added to check 6's text, so the run still reaches cleanup.
            ComputerPlayerMap map = new ComputerPlayerMap();
            bool read = false;
            string thrown = "";
            try
            {
                byte[] sent = bjorn.LastArgs("vc_ComputerPlayers");
                read = sent != null && ComputerPlayers.Read(new ZPackage(sent).ReadPackage(), map);
            }
            catch (Exception e)
            {
                thrown = "; " + e.GetType().Name;
            }
            long host = ZNet.GetUID();
            // Both flags start at the failing value, so if the peer-context call never sets them,
            // check 6 fails.
            bool fromHost = false, fromSigrid = true;
            // Runs the source checks in the first peer's context: the host's ID must be accepted
            // and the stranger peer's ID refused.
            bjorn.AsPeer(() =>
            {
                fromHost = LeftBehindWatch.FromHost(host);
                fromSigrid = LeftBehindWatch.FromHost(sigrid.Uid);
            });
            Check(6, $"Bjorn's computer reads the list it got (read {read}{thrown}: Bjorn's computer is player {map.PlayerOf(bjorn.Uid)}, " +
                $"Bjorn {bjorn.PlayerId}; Sigrid's {map.PlayerOf(sigrid.Uid)}, Sigrid {sigrid.PlayerId}; this one's {map.PlayerOf(host)}, " +
                $"this player {player.GetPlayerID()}) and takes it from the host only (from the host {fromHost}, from Sigrid's {fromSigrid})",
                read && map.PlayerOf(bjorn.Uid) == bjorn.PlayerId && map.PlayerOf(sigrid.Uid) == sigrid.PlayerId
                    && map.PlayerOf(host) == player.GetPlayerID() && fromHost && !fromSigrid);

            // The references are cleared before the cleanup delegate removes the camp.
            camp = null;
            hall = null;
            remove();
        }
    }
}
