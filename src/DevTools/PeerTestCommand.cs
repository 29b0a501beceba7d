/*
 * Console command that starts one of two coroutines on the plugin's MonoBehaviour: StrangerTest
 * when the arguments include "stranger", otherwise PeerTest. PeerTest runs five numbered checks on
 * a virtual peer, counting passes and fails in static fields that are reset at each start. It
 * waits for the other side in short polling loops with time limits instead of sampling right after
 * each request. It records everything it spawns and removes it, together with the peer, in a
 * finally block, so a run that ends early still cleans up. PeerHelpers supplies ground placement,
 * character lookup, a permitting ward and networked removal.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// The virtual peer, in the game, in a test world: Bjorn joins as a pretend second player beside you, stands
    /// as a remote character, acts as his own computer, is refused as a stranger by a Chieftain's Camp, stays past
    /// the game's thirty-second timeout and leaves cleanly. "vc_peertest friend" puts him on a ward of yours first,
    /// so the refusal check must fail; "vc_peertest stranger [friend]" runs the stranger messages test instead.
    /// </summary>
    internal sealed class PeerTestCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_peertest"; } }
        public override string Help { get { return "VikingColonies (test worlds): the virtual second player in the game (2 Nov): 'Bjorn' joins beside you, stands as a remote character, acts as their own computer, is refused as a stranger by a Chieftain's Camp, stays past the game's 30 s timeout and leaves cleanly. 'vc_peertest friend' puts Bjorn on your ward: its refusal check must fail then. 'vc_peertest stranger [friend]': Bjorn sends every guarded colony message (StrangerRpcs) to a colony of yours, one row each, refused or not (S1). Removes what it made.";
        } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_peertest: test worlds only");
                return;
            }

            // Lowercasing lets "Friend" and "STRANGER" match.
            string[] words = args.Select(a => a.ToLowerInvariant()).ToArray();

            bool friend = words.Contains("friend");
            // "stranger" takes precedence, and friend is passed to whichever test runs.
            if (words.Contains("stranger"))
            {
                Plugin.Instance.StartCoroutine(StrangerTest.Run(local, friend));
                return;
            }
            Plugin.Instance.StartCoroutine(PeerTest.Run(local, friend));
        }
    }

    /// <summary>
    /// The checks of PeerTestCommand, as a coroutine: spawning and despawning are delayed, and the checks want
    /// the other side's answers waited for, not sampled on the spot.
    /// </summary>
    internal static class PeerTest
    {
        /// <summary>
        /// These are the request and answer message names, and the refusal text that check 3
        /// compares for exact equality.
        /// </summary>
        private const string Raise = "vc_RaiseHall";
        private const string RaiseAnswer = "vc_RaiseHallResult";
        private const string NotYours = "$vc_hall_raise_not_yours";

        /// <summary>
        /// Only Run resets these, and Check is the only place that changes them.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        private static void Check(int n, string what, bool ok)
        {
            if (ok) { s_pass++; } else { s_fail++; }
            Log.Event(string.Format("vc_peertest: check {0} {1} {2}", n, ok ? "PASS" : "FAIL", what));
        }

        public static IEnumerator Run(Player player, bool friend)
        {
            s_pass = s_fail = 0;
            PeerLog.Speak();
            Log.Event("vc_peertest: starting" + (friend ? " (Bjorn on the ward: check 3 must fail)" : ""));

            // God mode is turned on if needed and is not turned off afterwards.
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }

            // Origin and the flattened axes are captured once. All placement and the final wipe
            // use this spot even if the player moves during the waits.
            Vector3 ahead = player.transform.forward;
            ahead.y = 0f;
            ahead.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, ahead);
            Vector3 origin = player.transform.position;

            List<GameObject> made = new List<GameObject>();
            VirtualPeer bjorn = null;
            try
            {
                // --- 1: Bjorn joins as a remote character.
                DevHelpers.ClearMonsters(origin, 60f, true);
                // This baseline count is compared again in checks 1 and 5.
                int peersBefore = ZNet.instance.GetPeers().Count;
                string why;
                bjorn = VirtualPeer.Join("Bjorn", PeerHelpers.OnGround(origin + right * 3f), out why);

                Player theirs = null;
                // Polls every 0.5 s for up to 10 s until the peer's character shows up among the
                // players. It is skipped entirely when Join failed.
                for (float waited = 0f; bjorn != null && theirs == null && waited < 10f; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    theirs = PeerHelpers.CharacterOf(bjorn);
                }
                ZNetView theirView = theirs != null ? theirs.GetComponent<ZNetView>() : null;
                // Passes only if the peer is in the game's peer list and a character with the
                // peer's id and name exists whose view this game does not own.
                Check(1, string.Format("Bjorn joins as a remote character (the game counts {0} more player, the character ",
                        ZNet.instance.GetPeers().Count - peersBefore) +
                    (theirs != null
                        ? string.Format("'{0}' with id {1} (Bjorn's {2}), mine here {3}", theirs.GetPlayerName(), theirs.GetPlayerID(), bjorn?.PlayerId, theirView?.IsOwner())
                        : "none") +
                    (why.Length > 0 ? "; " + why : "") + ")",
                    bjorn != null && ZNet.instance.GetPeers().Contains(bjorn.NetPeer) && theirs != null && theirs.GetPlayerID() == bjorn.PlayerId && theirs.GetPlayerName() == "Bjorn" && theirView != null && !theirView.IsOwner());

                // Without a peer the rest cannot run. The finally block still runs.
                if (bjorn == null)
                {
                    yield break;
                }

                // --- 2: his own computer acts.
                long local_uid = ZNet.GetUID();
                ZDO made_from_him = null;
                bool idInside = false, mineInside = false, playerInside = false;
                // Inside the delegate the code runs as the peer, so the new ZDO should be owned
                // there. The game's UID should be the peer's, and the local player should still be
                // the same object.
                bjorn.AsPeer(delegate
                {
                    made_from_him = ZDOMan.instance.CreateNewZDO(origin + right * 3f, 0);
                    mineInside = made_from_him.IsOwner();
                    idInside = ZNet.GetUID() == bjorn.Uid;                  // the other player's, not ours
                    playerInside = Player.m_localPlayer == player;
                });
                // Once AsPeer returns, the same ZDO must read as not owned here and the UID must
                // be this game's again.
                bool ownerOutside = made_from_him.IsOwner();
                long owner = made_from_him.GetOwner();
                // Ownership goes back to this game before the ZDO is destroyed.
                made_from_him.SetOwner(local_uid);
                ZDOMan.instance.DestroyZDO(made_from_him);
                Check(2, string.Format("Acting as Bjorn's computer: what it makes is Bjorn's (owner {0}, Bjorn {1}), mine inside {2} and ",
                        owner, bjorn.Uid, mineInside) +
                    string.Format("here after {0}; the id Bjorn's inside {1} and this game's after {2}; the local player ",
                        ownerOutside, idInside, ZNet.GetUID() == local_uid) +
                    string.Format("Bjorn's inside {0} and this one after {1}", playerInside, Player.m_localPlayer == player),
                    owner == bjorn.Uid && mineInside && !ownerOutside && idInside && ZNet.GetUID() == local_uid && playerInside && Player.m_localPlayer == player);

                // --- 3: a stranger asks to raise the camp.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + ahead * 10f, Quaternion.LookRotation(ahead), player.GetPlayerID());
                if (hall != null)
                {
                    made.Add(hall.gameObject);
                }
                DevHelpers.KeepNothing(hall);
                TownHallModule townhall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                // Polls every 0.5 s for up to 20 s until the camp is founded.
                for (float waited = 0f; townhall != null && !townhall.Founded && waited < 20f; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }

                // A camp that is missing or unfounded counts as a failed check 3.
                if (hall == null || townhall == null || !townhall.Founded)
                {
                    Check(3, string.Format("A Chieftain's Camp is founded (camp {0})", hall != null), false);
                }
                else
                {
                    // In friend mode a ward of the local player's, 4 m to the hall's right,
                    // permits the peer, so the refusal is expected to fail.
                    if (friend)
                    {
                        PeerHelpers.Permit(PeerHelpers.Ward(hall.transform.position + right * 4f, player.GetPlayerID(), made), bjorn);
                    }
                    // The answer message is registered so that Got counts replies. The current
                    // count is the baseline for detecting a new one.
                    bjorn.Know(RaiseAnswer);
                    int before = hall.Level;
                    int answers = bjorn.Got(RaiseAnswer);
                    // The camp's current level is sent as the request's argument.
                    bjorn.Send(hall.GetComponent<ZNetView>(), Raise, before);
                    // Polls every 0.25 s for up to 5 s until the answer count rises.
                    for (float waited = 0f; waited < 5f && bjorn.Got(RaiseAnswer) == answers; waited += 0.25f)
                    {
                        yield return new WaitForSeconds(0.25f);
                    }
                    // With no reply, "(none)" is compared, so the check fails.
                    string answered = bjorn.Got(RaiseAnswer) > answers ? bjorn.LastText(RaiseAnswer) : "(none)";
                    // Passes only on the exact refusal text with the level unchanged.
                    Check(3, "A stranger's request is refused (Bjorn asks the camp to raise its level: the camp answers Bjorn's computer '" + answered + "', " +
                        string.Format("a stranger's is '{0}'; level {1} then {2})", NotYours, before, hall.Level), answered == NotYours && hall.Level == before);
                }

                // --- 4: left alone past the game's thirty-second timeout; his player is still there.
                yield return new WaitForSeconds(40f);
                // Both the connection and the character must still exist.
                Check(4, string.Format("Still here 40 s later (connected {0}, the character there {1})",
                        ZNet.instance.GetPeers().Contains(bjorn.NetPeer), PeerHelpers.CharacterOf(bjorn) != null),
                    ZNet.instance.GetPeers().Contains(bjorn.NetPeer) && PeerHelpers.CharacterOf(bjorn) != null);

                // --- 5: leaves cleanly.
                bjorn.Leave();
                // Polls every 0.5 s for up to 10 s until the character is gone.
                for (float waited = 0f; waited < 10f && PeerHelpers.CharacterOf(bjorn) != null; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                // Passes only if the peer count is back to the baseline, the character is gone and
                // the peer has left the registry.
                Check(5, string.Format("Bjorn leaves cleanly ({0} more players than before, the character gone {1})",
                        ZNet.instance.GetPeers().Count - peersBefore, PeerHelpers.CharacterOf(bjorn) == null),
                    ZNet.instance.GetPeers().Count == peersBefore && PeerHelpers.CharacterOf(bjorn) == null && !VirtualPeer.All.Contains(bjorn));
            }
            finally
            {
                // Covers runs that end before step 5. After step 5 it calls Leave a second time.
                bjorn?.Leave();
                // Objects that Unity has already destroyed compare equal to null and are skipped.
                foreach (GameObject go in made.Where(g => g != null))
                {
                    PeerHelpers.Remove(go);
                }
                // Colonies within 60 m of the origin are wiped as well, and the returned result is
                // logged.
                Log.Event("vc_peertest: removed what it made: " + DevHelpers.WipeColonies(origin, 60f));
                Log.Event(string.Format("vc_peertest: done — {0} passed, {1} failed", s_pass, s_fail));
                // The summary is shown only if a local player still exists.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format("vc_peertest: {0} passed, {1} failed", s_pass, s_fail));
            }
        }
    }

    /// <summary>
    /// The pretend peer's helpers: his character among the game's players, a ward of yours permitting him.
    /// </summary>
    internal static class PeerHelpers
    {
        /// <summary>
        /// Looked up once by reflection. If it is not found this is null and Permit does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_addPermitted = HarmonyLib.AccessTools.Method(typeof(PrivateArea), "AddPermitted");

        public static Player CharacterOf(VirtualPeer peer)
        {
            if (peer?.Character == null)
            {
                return null;
            }
            // The character is matched by its network object id, not by name.
            return Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID() == peer.Character.m_uid);
        }

        /// <summary>
        /// A guard stone on the ground at the given spot, made by the given player and added to what the test made.
        /// </summary>
        public static PrivateArea Ward(Vector3 at, long owner, List<GameObject> made)
        {
            GameObject stone = ZNetScene.instance.GetPrefab("guard_stone");
            // A missing prefab returns null and records nothing.
            GameObject ward = stone != null ? Object.Instantiate(stone, OnGround(at), Quaternion.identity) : null;
            if (ward == null)
            {
                return null;
            }
            made.Add(ward);
            // The creator is set with a default platform user id.
            ward.GetComponent<Piece>()?.SetCreator(owner, default(Splatform.PlatformUserID));
            return ward.GetComponent<PrivateArea>();
        }

        public static void Permit(PrivateArea ward, VirtualPeer peer)
        {
            if (ward != null && peer != null)
            {
                // AddPermitted is invoked with the peer's player id and name.
                s_addPermitted?.Invoke(ward, new object[] { peer.PlayerId, peer.Name });
            }
        }

        public static Vector3 OnGround(Vector3 at)
        {
            // Only y changes: it becomes the ground height at the given x and z.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        public static void Remove(GameObject go)
        {
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            // Objects without a valid network view are left alone.
            if (view == null || !view.IsValid())
            {
                return;
            }
            // This game claims ownership first, then destroys the object through ZNetScene.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
    }
}
