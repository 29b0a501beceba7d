/*
 * Runs an in-game check of which guarded network requests a colony refuses when they come from a
 * peer that does not own it. Run is a coroutine that works in three stages. It first sets up a
 * colony, a virtual peer and one object of each kind a row can target, waiting with a timeout at
 * each step. It then sends each row: Send picks the target and argument array, Keys reads ZDO
 * values before and after, and StrangerVerdict judges the result into a tally. The Targets
 * instance and the made list are shared by every stage, and the finally block restores settings
 * and removes everything made, even after an early exit.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Config;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Dev test of what a stranger may do to a colony. It founds a colony, has a virtual peer that does not own it send
    /// every guarded RPC in SendingOrder, and logs for each row whether the request was refused. With friend, the peer is
    /// first permitted on a ward beside every building.
    /// </summary>
    internal static class StrangerTest
    {
        /// <summary>
        /// Holds one object per kind a row can be sent to. A field stays null when its setup step
        /// timed out or failed, and Send then reports that row as having nothing to send to instead
        /// of sending it.
        /// </summary>
        private sealed class Targets
        {
            public ColonyBuilding Camp, Hut, Farm, Tower, MeadHall;
            public Citizen Settler, Worker;
            public AreaPost Area, OtherArea;
            public GuardPost Post;
            public FieldMarker Field;
        }

        // How long a row waits for its answer, and how long a silent row waits before its keys are read again.
        private const float AnswerWait = 3f;
        /// <summary>
        /// Rows that expect an answer stop waiting as soon as a new answer arrives, at most after
        /// AnswerWait. Silent rows have nothing to end the wait early, so they always wait the full
        /// SilentWait before the keys are compared.
        /// </summary>
        private const float SilentWait = 1.5f;

        // The rows handed to SendingOrder as the late ones.
        private static readonly string[] Late =
        {
            "vc_RaiseAll", "vc_CreativeHall", "vc_Creative", "vc_SendAway",
            "vc_OrderUpgradeNow", "vc_OrderTakeDown",
        };

        /// <summary>
        /// Puts the guard marker prefab on the ground at the tower plus offset and adds it to made
        /// so the finally block removes it. It then writes the local player's id as creator.
        /// Returns null if the prefab is missing, so the GuardPost rows later fail with no target.
        /// </summary>
        private static GuardPost GuardPostBy(ColonyBuilding tower, Vector3 offset, long me, System.Collections.Generic.List<UnityEngine.GameObject> made)
        {
            var prefab = ZNetScene.instance.GetPrefab("vc_guard_marker");
            var marker = prefab != null ? UnityEngine.Object.Instantiate(prefab, PeerHelpers.OnGround(tower.transform.position + offset), Quaternion.identity) : null;
            if (marker == null) return null;
            made.Add(marker);
            marker.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, me);
            return marker.GetComponent<GuardPost>();
        }

        // Founds a colony with one of each building a row needs, sends every guarded RPC as the peer, tallies the verdicts,
        // and removes what it made.
        public static System.Collections.IEnumerator Run(Player player, bool friend)
        {
            PeerLog.Speak();
            Log.Event("vc_peertest: stranger" + (friend ? " friend (Bjorn on a ward over every target: no row may be refused)" : "") + ": starting");
            // God mode is only switched on when it is off. The finally block does not switch it
            // back off.
            if (!player.InGodMode()) player.SetGodMode(true);
            var center = player.transform.position;
            var fwd = player.transform.forward;
            // The forward vector is flattened and renormalized so every placement offset stays
            // level. Cross(up, fwd) then gives the horizontal right-hand side; for fwd (0,0,1) it
            // is (1,0,0).
            fwd.y = 0f; fwd.Normalize();
            var side = Vector3.Cross(Vector3.up, fwd);
            var rot = Quaternion.LookRotation(fwd);
            var me = player.GetPlayerID();
            // Ids of citizens that existed before the run, so the finally block removes only the
            // citizens this run brought in.
            var before = new System.Collections.Generic.HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            var made = new System.Collections.Generic.List<UnityEngine.GameObject>();
            var tally = new StrangerTally();

            // The walk-in setting and the world's no-build-cost state are saved here because the
            // run changes both and the finally block puts them back.
            bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
            bool creative = Creative.WorldNoBuildCost();

            VirtualPeer bjorn = null;
            var t = new Targets();
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(center, 90f, true);
                bjorn = VirtualPeer.Join("Bjorn", PeerHelpers.OnGround(center + side * 3f), out var why);
                var waited = 0f;
                // Polls every 0.5 s for up to 10 s (20 polls) until the peer has a character. A
                // yield break inside the try still runs the finally block, so a failed join is
                // cleaned up too.
                while (bjorn != null && PeerHelpers.CharacterOf(bjorn) == null && waited < 10f)
                {
                    yield return new WaitForSeconds(0.5f); waited += 0.5f;
                }
                if (bjorn == null || PeerHelpers.CharacterOf(bjorn) == null)
                { Log.Event("vc_peertest: row setup FAIL A stranger's request is refused: Bjorn didn't join (" + why + ")"); yield break; }

                var campAt = center + fwd * 12f;
                // Make records each building in made as it is placed. A null result from Place is
                // passed through without being recorded.
                t.Camp = Make(DevHelpers.Place(BuildingTypes.TownHall.PrefabName, campAt, rot, me), made);
                DevHelpers.KeepNothing(t.Camp);
                var camp = t.Camp != null ? t.Camp.GetComponent<TownHallModule>() : null;
                waited = 0f;
                // Waits up to 20 s for the camp to report Founded. Every later step reads
                // t.Camp.ColonyId and t.Camp.Level, so a camp that is not founded ends the run
                // here.
                while (camp != null && !camp.Founded && waited < 20f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                if (camp == null || !camp.Founded) { Log.Event("vc_peertest: row setup FAIL A stranger's request is refused: no Chieftain's Camp was founded"); yield break; }

                t.Hut = Make(DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, campAt + side * 18f, rot, me), made);
                t.Farm = Make(DevHelpers.Place(BuildingTypes.Farm.PrefabName, campAt - side * 18f, rot, me), made);
                t.Tower = Make(DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, campAt + side * 18f + fwd * 18f, rot, me), made);
                t.MeadHall = Make(DevHelpers.Place(BuildingTypes.MeadHall.PrefabName, campAt - side * 20f + fwd * 20f, rot, me), made);
                // Each building is finished in turn. Finish returns at once for a building that
                // was not placed.
                foreach (var b in new[] { t.Hut, t.Farm, t.Tower, t.MeadHall })
                    yield return Finish(b);
                var hut = t.Hut != null ? t.Hut.GetComponent<WorkerModule>() : null;
                waited = 0f;
                while (hut != null && t.Worker == null && waited < 30f)
                {
                    yield return new WaitForSeconds(0.5f); waited += 0.5f;
                    // FindWorker is polled every 0.5 s for up to 30 s, and body is taken only once
                    // the state is Loaded.
                    if (hut.FindWorker(out var body, out _) == WorkerModule.WorkerState.Loaded) t.Worker = body;
                }
                // The settler is any citizen of this colony other than the worker, so citizen rows
                // that are not vc_RecallToHut target a different body from vc_RecallToHut.
                t.Settler = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == t.Camp.ColonyId && c != t.Worker);
                if (t.Farm != null)
                {
                    t.Field = DevHelpers.PlaceField(t.Farm, t.Farm.transform.position - side * 10f, 5);
                    if (t.Field != null) made.Add(t.Field.gameObject);
                }
                if (t.Hut != null)
                {
                    var at = t.Hut.transform.position - fwd * 12f;
                    t.Area = AreaTools.Place(at, rot, me, out _);
                    // A second post is placed at a corner spot 8 by 8 from the first. It is kept
                    // only in made for removal and is never a row target.
                    var back = t.Area != null ? AreaTools.Place(AreaTools.CornerSpot(t.Area, 8f, 8f), rot, me, out _) : null;
                    yield return new WaitForSeconds(2f);
                    t.OtherArea = AreaTools.Place(at + side * 14f, rot, me, out _);
                    foreach (var p in new[] { t.Area, back, t.OtherArea }.Where(p => p != null)) made.Add(p.gameObject);
                }
                yield return new WaitForSeconds(3f);

                Log.Event($"vc_peertest: stranger: the colony {t.Camp.ColonyId}: hut {t.Hut != null}, farm {t.Farm != null}, tower {t.Tower != null}, " +
                          $"mead hall {t.MeadHall != null}, worker {t.Worker != null}, settler {t.Settler != null}, field {t.Field != null}, " +
                          $"area posts {t.Area != null}/{t.OtherArea != null} (the guard post comes before its own rows)");
                if (friend)
                {
                    // In the friend variant, a ward is placed 6 units behind each building and the
                    // peer is permitted on it. The 1 s wait that follows comes before any row is
                    // sent.
                    foreach (var on in new[] { t.Camp, t.Hut, t.Farm, t.Tower, t.MeadHall }.Where(b => b != null))
                        PeerHelpers.Permit(PeerHelpers.Ward(on.transform.position - fwd * 6f, me, made), bjorn);
                }
                if (friend) yield return new WaitForSeconds(1f);

                // The order comes from SendingOrder with the Late names. ToList takes the rows
                // once before the loop begins.
                foreach (var row in StrangerVerdict.SendingOrder(StrangerRpcs.Guarded, Late).ToList())
                {
                    // A creative hall needs a world without build costs; the key comes off again after vc_Creative, or at the end.
                    if (row.Name == "vc_CreativeHall" && !Creative.WorldNoBuildCost())
                        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
                    // The guard post is made just before the first of its rows.
                    if (row.Component == "GuardPost" && t.Post == null && t.Tower != null)
                    {
                        t.Post = GuardPostBy(t.Tower, -fwd * 8f, me, made);
                        yield return new WaitForSeconds(3f);
                        Log.Event("vc_peertest: stranger: a guard post by the Watchtower " + (t.Post != null ? t.Post.Id : "(none)"));
                    }
                    // A row with no target is counted as NoTarget and logged, and the loop goes on
                    // with the next row.
                    if (!Send(row, t, bjorn, out var target, out var args, out var missing))
                    { tally.NoTarget(); Log.Event("vc_peertest: row " + row.Component + "." + row.Name + " FAIL A stranger's request is refused: nothing to send it to (" + missing + ")"); continue; }

                    // Listed keys are read before sending so a change can be detected afterwards.
                    var before2 = Keys(target, row.Keys);
                    if (row.Answer != "") bjorn.Know(row.Answer);
                    var targetId = target.GetZDO().m_uid;
                    // Answers already received from this target are counted first. Only a count
                    // above this baseline means the request was answered, so an earlier answer is
                    // not taken for this one.
                    var answersBefore = row.Answer == "" ? 0 : bjorn.GotFrom(row.Answer, targetId);
                    var name = target.name.Replace("(Clone)", "");
                    bjorn.Send(target, row.Name, args);

                    var until = row.Answer == "" ? SilentWait : AnswerWait;
                    waited = 0f;
                    // For a silent row the condition only checks time, giving 6 polls of 0.25 s.
                    // For an answered row it ends as soon as the count rises, at most after 12
                    // polls.
                    while (waited < until && (row.Answer == "" || !(bjorn.GotFrom(row.Answer, targetId) > answersBefore)))
                    { yield return new WaitForSeconds(0.25f); waited += 0.25f; }

                    // got stays null for silent rows and for rows whose answer never came.
                    var got = row.Answer != "" && bjorn.GotFrom(row.Answer, targetId) > answersBefore
                        ? bjorn.LastTextFrom(row.Answer, targetId) : null;
                    // A destroyed target reads as "(gone)", which never equals a snapshot, so the
                    // row counts as changed. A row with no keys reads "" both times and counts as
                    // unchanged.
                    var after = target != null && target.IsValid() ? Keys(target, row.Keys) : "(gone)";
                    var outcome = StrangerVerdict.Judge(row, got, keysMoved: after != before2);
                    tally.Add(outcome);
                    var said = row.Answer == "" ? "silent: its keys " + row.Keys + " " + (after == before2 ? "stayed" : "moved from " + before2 + " to " + after)
                        : "answer '" + (got ?? "(none)") + "', a stranger's '" + row.Refusal + "'";
                    var verdict = outcome == StrangerOutcome.NotReached ? "not reached" :
                                  outcome == StrangerOutcome.Refused ? "PASS" : "FAIL";
                    Log.Event("vc_peertest: row " + row.Component + "." + row.Name + " " + verdict + " A stranger's request is refused (" + string.Join(", ", args.Select(Show)) + " to " + name + "; " + said + ")");

                    // The no-build-cost key is removed after vc_Creative only when the world did
                    // not have it at the start.
                    if (row.Name == "vc_Creative" && !creative) ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                }
            }
            finally
            {
                // The finally block runs on success, on early yield break and on exceptions. It
                // restores the saved key and setting first, then has the peer leave and removes
                // new citizens and made objects.
                if (!creative && ZoneSystem.instance != null) ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
                bjorn?.Leave();
                // ToList snapshots the new citizens before any is removed, so removal does not run
                // over the live collection.
                foreach (var citizen in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                    TestKit.Remove(citizen.gameObject);
                foreach (var g in made.Where(g => g != null))
                    PeerHelpers.Remove(g);
                // The wipe uses the same 90 unit radius around the start point as the monster
                // clearing.
                Log.Event("vc_peertest: removed what it made: " + DevHelpers.WipeColonies(center, 90f));
                Log.Event("vc_peertest: stranger done — " + tally.Summary());
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "vc_peertest stranger: " + tally.Summary());
            }
        }

        /// <summary>
        /// Maps an argument to the kind name used in the table's Args column. For example, {
        /// "Wood", 20, false } gives string, int, bool. Other types give their runtime type name,
        /// such as Int64 for a long, and null gives "null".
        /// </summary>
        private static string Kind(object arg)
        {
            switch (arg)
            {
                case int _: return "int";
                case bool _: return "bool";
                case string _: return "string";
                case Vector3 _: return "Vector3";
                default: return arg?.GetType().Name ?? "null";
            }
        }

        /// <summary>
        /// Vectors show x and z to one decimal, so (12.34, 0, -5.06) shows as "(12.3 -5.1)".
        /// Strings are quoted.
        /// </summary>
        private static string Show(object arg) => arg is Vector3 v ? $"({v.x:0.0} {v.z:0.0})" : arg is string s ? "'" + s + "'" : arg?.ToString() ?? "null";

        // Each listed key as it reads in every type, to see whether a silent row changed any of them.
        private static string Keys(ZNetView view, string keys)
        {
            // An empty key list or an invalid view gives "", so both snapshots match and the row
            // counts as unchanged.
            if (keys == "" || view == null || !view.IsValid()) return "";
            var zdo = view.GetZDO();
            // Each comma-separated key is read as int, float, string, vector and long, because the
            // type a key is stored as is not known here. Any change in any of these moves the
            // joined string.
            return string.Join(";", keys.Split(',').Select(k =>
                $"{k}={zdo.GetInt(k, 0)}/{zdo.GetFloat(k, 0f):0.###}/{zdo.GetString(k, "")}/{zdo.GetVec3(k, Vector3.zero)}/{zdo.GetLong(k, 0)}").ToArray());
        }

        /// <summary>
        /// Picks the target object for a row, builds its argument array and checks the argument
        /// kinds against the table. On false, why holds the reason for the log.
        /// </summary>
        private static bool Send(StrangerRpc row, Targets t, VirtualPeer bjorn, out ZNetView target, out object[] args, out string why)
        {
            Component on = null; args = new object[0]; why = "";
            switch (row.Component)
            {
                case "TownHallModule": on = t.Camp; break;
                // vc_CampStart goes to the camp, and every other construction row goes to the hut.
                case "ConstructionModule": on = row.Name == "vc_CampStart" ? t.Camp : t.Hut; break;
                case "WorkerModule": on = t.Hut; break;
                case "StockModule": on = t.Hut; break;
                case "FieldsModule": on = t.Farm; break;
                case "MeadHallModule": on = t.MeadHall; break;
                case "WatchtowerModule": on = t.Tower; break;
                case "Citizen": on = row.Name == "vc_RecallToHut" ? t.Worker : t.Settler; break;
                case "AreaPost": on = t.Area; break;
                case "GuardPost": on = t.Post; break;                // made by the run, by the Watchtower
                case "FieldMarker": on = t.Field; break;
            }
            target = on != null ? on.GetComponent<ZNetView>() : null;
            if (target == null || !target.IsValid()) { why = "no " + row.Component + " made"; return false; }
            // The row's component must be on the target, found by its type name.
            if (!on.GetComponents<Component>().Any(c => c != null && c.GetType().Name == row.Component))
            { why = target.name.Replace("(Clone)", "") + " has no " + row.Component; return false; }
            var zdo = target.GetZDO();
            // Citizen id used by vc_BringBack and vc_SendAway. It prefers the settler, then the
            // worker, and is "" when neither exists.
            var me = t.Settler != null ? t.Settler.Id : t.Worker != null ? t.Worker.Id : "";

            switch (row.Name)
            {
                case "vc_RaiseHall": args = new object[] { t.Camp.Level }; break;
                case "vc_Alarm": args = new object[] { true, t.Camp.transform.position + Vector3.right * 3f }; break;
                case "vc_BringBack":
                case "vc_SendAway": args = new object[] { me }; break;
                case "vc_RaiseAll": args = new object[] { true }; break;
                case "vc_CreativeHall": args = new object[] { 0, t.Camp.Level }; break;
                case "vc_OrderUpgrade":
                case "vc_OrderRaise": args = new object[] { t.Hut.Level + 1 }; break;
                case "vc_OrderPause": args = new object[] { true }; break;
                case "vc_Creative": args = new object[] { 0 }; break;
                // The stored value is flipped, reading as true when unset, so the request always
                // asks for a change. The same applies to the 0/1 flips below.
                case "vc_SetAutoHire": args = new object[] { !zdo.GetBool("vc_autohire", true) }; break;
                case "vc_SetTicked":
                case "vc_SetFell": args = new object[] { "Beech_Sapling", false }; break;
                case "vc_SetPickTicked":
                case "vc_SetGrowTicked": args = new object[] { "Raspberry", false }; break;
                case "vc_SetWoodLimit": args = new object[] { WoodLimit.Options.Last() }; break;
                case "vc_SetAreasOnly": args = new object[] { true }; break;
                case "vc_SetFieldsAuto": args = new object[] { !zdo.GetBool("vc_fields_auto", true) }; break;
                case "vc_SetKeep": args = new object[] { "" }; break;
                case "vc_SetTakeRest": args = new object[] { true }; break;
                case "vc_SetKeepEntry": args = new object[] { "Wood", 20, false }; break;
                case "vc_StepKeep": args = new object[] { "Wood", true, false }; break;
                case "vc_KitchenSet": args = new object[] { "CookedMeat", 2 }; break;
                case "vc_KitchenFeast": args = new object[] { "CookedMeat" }; break;
                case "vc_SetGuardRole": args = new object[] { zdo.GetInt("vc_guard_role", 0) == 1 ? 0 : 1 }; break;
                case "vc_SetGuardOrders": args = new object[] { zdo.GetInt("vc_guard_orders", 0) == 1 ? 0 : 1 }; break;
                case "vc_SetGuardPost": args = new object[] { t.Tower.transform.position + Vector3.forward * 6f }; break;
                // This row sends no arguments. It first writes a post position locally, so the
                // keys have a value the request could clear.
                case "vc_ClearGuardPost": zdo.Set("vc_guard_post", t.Tower.transform.position + Vector3.right * 5f); break;
                case "vc_AreaGive": args = new object[] { t.Hut != null ? t.Hut.Id : "" }; break;
                case "vc_AreaKeep": args = new object[] { true }; break;
                case "vc_AreaPair":
                    if (t.OtherArea == null) { why = "no second work area post made"; return false; }
                    args = new object[] { t.OtherArea.Id };
                    break;
                case "vc_PostUnlink2": args = new object[] { t.Tower != null ? t.Tower.Id : "" }; break;
                case "vc_FieldSetCrop": args = new object[] { "Turnip" }; break;
                case "vc_FieldSetSize": args = new object[] { FieldSizes.Valid(6) }; break;
                case "vc_FieldAssign": args = new object[] { t.Farm.Id }; break;
                // Rows whose table lists no arguments are sent with an empty array. Rows that need
                // arguments not known here fail instead.
                default:
                    if (row.Args != "")
                    { why = "no arguments known for " + row.Name + " (" + row.Args + ")"; return false; }
                    break;
            }
            // The kinds sent must be the kinds the table lists.
            var got = string.Join(",", args.Select(Kind).ToArray());
            // The kinds must match the table exactly, in order. For example, "string,bool" against
            // "string,int" fails the row.
            if (got != row.Args) { why = "the arguments are " + got + ", the table says " + row.Args; return false; }
            return true;
        }

        // Remembers what was made, so it is removed at the end.
        private static ColonyBuilding Make(ColonyBuilding b, System.Collections.Generic.List<UnityEngine.GameObject> made)
        {
            // Every placed building goes into made so the finally block removes it.
            if (b != null) made.Add(b.gameObject);
            return b;
        }

        /// <summary>
        /// Waits up to 15 s for a construction order, finishes it at once, then waits up to 40 s
        /// for IsBuilt. A null building returns immediately, and a timeout ends the wait without
        /// reporting anything.
        /// </summary>
        private static System.Collections.IEnumerator Finish(ColonyBuilding building)
        {
            var site = building != null ? building.GetComponent<ConstructionModule>() : null;
            var waited = 0f;
            while (site != null && site.Order == null && waited < 15f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            if (site != null && site.Order != null) site.FinishNow();
            waited = 0f;
            while (site != null && !site.IsBuilt && waited < 40f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
        }
    }
}
