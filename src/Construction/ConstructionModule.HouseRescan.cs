/*
 * Keeps a house's list of pieces in step with the world. Any computer can report a broken piece or
 * ask for a rescan, and the request is routed to the owner. The owner records breaks as put-backs
 * in "vc_house_back", and a coroutine waits on rescan requests until HouseRescans says one is due.
 * Rescanning steps RoomScan across frames, then ApplyRescan merges the result into "vc_house" and
 * "vc_house_pieces". A merge is refused when the scan shows a red reason, or when put-backs are
 * still unmended, which holds the rescan under HouseMendToken. Builders' reports update the
 * put-backs, and once all are mended the held rescan is asked again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// The room check, end to end: a house's broken pieces, its record of put-backs, and the rescan.
    /// </summary>
    public partial class ConstructionModule
    {
        #region House put-backs and Rescans

        private bool RescanHeldForMend(ZDO zdo)
        {
            // A rescan is held exactly while the problem string equals HouseMendToken, which
            // ApplyRescan writes when put-backs block a merge.
            return zdo.GetString("vc_house_problem", "") == HouseMendToken;
        }

        /// <summary>
        /// What's wrong with this house, or an empty string when nothing is.
        /// </summary>
        public string HouseProblem
        {
            get
            {
                if (!IsValid || !IsHouse) return "";
                return _nview.GetZDO().GetString("vc_house_problem", "");
            }
        }

        /// <summary>
        /// The house's pieces that broke and are to be put back.  The read is cached.
        /// </summary>
        public List<PutBackRecord> HousePutBacks
        {
            get
            {
                if (!IsValid || !IsHouse) return s_noPutBacks;
                // Whenever there is nothing to read, the shared s_noPutBacks instance is returned,
                // so callers never get null.
                return _housePutBacksCache.Get(_nview.GetZDO().GetString("vc_house_back", "")) ?? s_noPutBacks;
            }
        }

        /// <summary>
        /// Reports a broken piece of this house to the house's owner.
        /// </summary>
        internal void ReportBroken(Piece piece, HitData hit)
        {
            if (!IsValid || !IsHouse || piece == null) return;
            var t = piece.transform;
            // The record keeps everything a builder needs to place the same piece again: prefab,
            // position, rotation, creator, name and kept values.
            var putBack = new PutBackRecord(Utils.GetPrefabName(piece.gameObject), CoreVectors.V(t.position), CoreVectors.Q(t.rotation), piece.GetCreator(), piece.m_name) { Kept = PiecePlacer.KeptValues(piece) };
            var how = hit == null ? "no hit: lost support, or worn away" : hit.m_hitType.ToString();
            // A list of exactly one is packed, which is what OnHouseBroken requires.
            Buildings.OwnerSend.Invoke(_nview, RpcHouseBroken, HouseBreaks.Pack(new List<PutBackRecord> { putBack }), ShortWhy(how));
        }

        // The owner's side of ReportBroken: a piece on the house's list (or dropped by the last rescan) is recorded as a put-back.  A piece not on the list is left alone.
        private void OnHouseBroken(long sender, string packed, string how)
        {
            if (!IsValid || !_nview.IsOwner() || !IsHouse) return;
            var put = HouseBreaks.Unpack(packed);
            // Any packet that doesn't hold exactly one record is dropped.
            if (put.Count != 1) return;
            var broken = put[0];
            var who = _building != null ? _building.Id : "?";
            var where = $"({broken.Position.X:0.0}, {broken.Position.Z:0.0})";
            var asPiece = AsPiece(broken);
            var zdo = _nview.GetZDO();
            if (!HousePieces.Any(p => HouseRecord.Same(p, asPiece)))
            {
                // The last rescan may have dropped the piece from the list: a break soon after lists it again.
                int j = HouseBreaks.RecentlyDropped(_rescanDropped, _rescanDroppedAt, UnityEngine.Time.time, asPiece);
                if (j < 0)
                {
                    Log.Info($"vc_house: broken {broken.Prefab} at {where} isn't on {who}'s list: left alone");
                    return;
                }
                var withIt = new List<HousePiece>(HousePieces) { _rescanDropped[j] };
                zdo.Set("vc_house_pieces", HouseRecord.PackPieces(withIt));
                // The piece is removed from the dropped list so a second break can't add it again.
                _rescanDropped.RemoveAt(j);
                Log.Info($"vc_house: broken {broken.Prefab} at {where} left {who}'s list at the rescan a moment ago: listed again, as down");
            }
            var old = HouseBreaks.Unpack(zdo.GetString("vc_house_back", ""));
            // InHoleAtBreak is worked out before Add, so the stored record carries it.
            broken.InHoleAtBreak = HouseBreakRules.InHoleAtBreak(broken.Prefab, broken.Position, HousePieces, h => HouseGather.InTheHole(broken, h));
            // Add changes old in place. The list is written back only when it reports a change.
            bool changed = HouseBreaks.Add(old, broken, Now());
            if (changed) zdo.Set("vc_house_back", HouseBreaks.Pack(old));
            int open = old.Count(p => p.Open);
            int at = HouseBreaks.IndexOf(old, broken.Prefab, broken.Position);
            // An unchanged list means the piece was already recorded or already given up. A change
            // with failures counts the fall against the 3 tries.
            var said = !changed ? (at >= 0 && old[at].State == PutBackState.Skipped ? " (given up already)" : " (on the list already)")
                : (at >= 0 && old[at].Failures > 0 ? $" (it fell again: {old[at].Failures} of 3)" : (at >= 0 && old[at].State == PutBackState.Skipped ? " (it fell again: given up)" : ""));
            Log.Info($"vc_house: broken {broken.Prefab} at {where} in {who} ({how}), {open} to put back{said}");
        }

        /// <summary>
        /// Asks the house's owner to check the house again.
        /// </summary>
        public void AskRescan(string why)
        {
            if (!IsValid || !IsHouse) return;
            // The reason is shortened before sending, which keeps the RPC payload to one short
            // line.
            Buildings.OwnerSend.Invoke(_nview, RpcHouseRescan, ShortWhy(why));
        }

        // Keeps a reason on one line and short.
        private static string ShortWhy(string why)
        {
            why = (why ?? "").Replace('\n', ' ').Replace('\r', ' ');
            // For example, "wall\nfell" becomes "wall fell", and then anything past RescanWhyMost
            // characters is cut.
            return why.Length <= RescanWhyMost ? why : why.Substring(0, RescanWhyMost);
        }

        private void OnHouseRescan(long sender, string why)
        {
            if (!IsValid || !_nview.IsOwner() || !IsHouse) return;
            // Each ask overwrites the time and the reason, so only the latest reason is used.
            _rescanAskedAt = Time.time;
            _rescanWhy = ShortWhy(why);
            // Only one watcher runs at a time. Unity won't start a coroutine on an inactive
            // behaviour, so an inactive house only records the ask.
            if (_rescanWatch == null && isActiveAndEnabled) _rescanWatch = StartCoroutine(RescanWhenQuiet());
        }

        // Waits until a rescan is due.
        private IEnumerator RescanWhenQuiet()
        {
            while (IsValid && _rescanAskedAt >= 0f && !HouseRescans.Due(_rescanAskedAt, Time.time, _rescanning)) yield return new WaitForSeconds(0.5f);
            // The watcher is cleared before RescanIfDue so a later ask can start a new one. The
            // loop also ends when the house turns invalid or no ask is pending.
            _rescanWatch = null;
            RescanIfDue();
        }

        private void RescanIfDue()
        {
            if (!IsValid) return;
            bool owner = _nview.IsOwner();
            if (!HouseRescans.Start(_rescanAskedAt, Time.time, _rescanning, owner))
            {
                // A non-owner logs only once, until a started rescan resets _rescanToldNotRun.
                if (!owner && !_rescanToldNotRun && HouseRescans.Due(_rescanAskedAt, Time.time, _rescanning))
                {
                    _rescanToldNotRun = true;
                    Log.Info($"vc_house: rescan {(_building != null ? _building.Id : "?")} ({_rescanWhy}): waits for this computer to run the hut");
                }
                return;
            }
            _rescanToldNotRun = false;
            // A value of -1 marks that no ask is pending, which matches the watcher's >= 0 test.
            _rescanAskedAt = -1f;
            RescanNow(_rescanWhy, null);
        }

        /// <summary>
        /// Starts a rescan of the house's room.  done gets whether the rescan passed; an asking that can't run here answers false right away.
        /// </summary>
        internal void RescanNow(string why, Action<bool> done)
        {
            if (!IsValid || !_nview.IsOwner() || !IsHouse)
            {
                // Answering false right away lets callers such as OnRaise clear their own flags.
                if (done != null) done(false);
                // Callbacks queued for a follow-up scan that can't run here get false too.
                var waiting = new List<Action<bool>>(_rescanWaiting);
                _rescanWaiting.Clear();
                foreach (var w in waiting) { try { w(false); } catch (Exception e) { Log.Warn($"vc_house: rescan: an answer failed ({e.GetType().Name}: {e.Message})"); } }
                return;
            }
            // The callback is queued even while a scan runs. The running scan has already taken
            // its answers, so this callback is answered by the follow-up scan started from
            // Rescanning.
            if (done != null) _rescanWaiting.Add(done);
            // Only the last reason for the follow-up is kept.
            if (_rescanning) { _rescanAgain = true; _rescanAgainWhy = why; return; }
            StartCoroutine(Rescanning(why));
        }

        private IEnumerator Rescanning(string why)
        {
            _rescanning = true;
            // Taking a copy and clearing the queue ties these answers to this scan alone.
            var answers = new List<Action<bool>>(_rescanWaiting);
            _rescanWaiting.Clear();
            // green stays false on every path except a successful ApplyRescan.
            bool green = false;
            var who = _building != null ? _building.Id : "?";
            try
            {
                var fine = House;
                if (fine == null || fine.Shape == null)
                {
                    Log.Info($"vc_house: rescan {who} ({why}): the room's record is damaged, nothing to scan");
                }
                else if (!HouseGather.RoomLoaded(fine.Shape))
                {
                    if (!_rescanToldWait) Log.Info($"vc_house: rescan {who} ({why}): waits for the room to load");
                    _rescanToldWait = true;
                    // While the room is unloaded, the ask is recorded as pending again with its
                    // time and reason, and this scan's answers still get false.
                    _rescanAskedAt = Time.time;
                    _rescanWhy = why;
                }
                else
                {
                    _rescanToldWait = false;
                    RoomScanResult found = null;
                    // The start time is taken before scanning, so put-backs can be judged against
                    // what appeared since.
                    var scanFrom = Now();
                    var scan = RoomScan.Run(transform.position, transform.rotation, null, r => found = r);
                    while (true)
                    {
                        bool more;
                        // C# forbids yield return inside a try with a catch, so MoveNext is
                        // stepped by hand to catch a failure at each step.
                        try { more = scan.MoveNext(); }
                        catch (Exception e) { Log.Warn($"vc_house: rescan {who} ({why}) failed ({e.GetType().Name}: {e.Message}); the list is kept"); found = null; break; }
                        if (!more) break;
                        // Passing each step's yield through spreads the scan over frames.
                        yield return scan.Current;
                    }
                    // Ownership is checked again because it may have changed across those frames.
                    if (found != null && IsValid && _nview.IsOwner())
                    {
                        try { green = ApplyRescan(why, found, scanFrom); }
                        catch (Exception e) { green = false; Log.Warn($"vc_house: rescan {who} ({why}): the merge failed ({e.GetType().Name}: {e.Message}); the list is kept"); }
                    }
                }
            }
            finally
            {
                _rescanning = false;
                // Each answer is wrapped on its own so one that throws doesn't stop the rest.
                foreach (var a in answers) { try { a(green); } catch (Exception e) { Log.Warn($"vc_house: rescan {who}: an answer failed ({e.GetType().Name}: {e.Message})"); } }
            }
            if (_rescanAgain)
            {
                _rescanAgain = false;
                // The follow-up starts only after this scan's flag is cleared and its answers are
                // given.
                RescanNow(_rescanAgainWhy, null);
            }
        }

        // Merges a scan into the house: the new record and piece list, the put-backs the scan closed, and what it dropped from the list.
        private bool ApplyRescan(string why, RoomScanResult found, double scanFrom)
        {
            if (!IsValid || !_nview.IsOwner() || !IsHouse) return false;
            var zdo = _nview.GetZDO();
            var who = _building != null ? _building.Id : "?";
            var oldPieces = HousePieces;
            // A house with open put-backs isn't merged, so the pieces it lost aren't taken off its
            // list.
            if (!MendedAfter(found, oldPieces, scanFrom))
            {
                // Held until the house's put-backs are mended.
                if (!RescanHeldForMend(zdo))
                {
                    Log.Info($"vc_house: rescan {who} ({why}): waits for the house to be mended");
                    // The token is written only once, and the reason is kept for the log line when
                    // the hold is released.
                    zdo.Set("vc_house_problem", HouseMendToken);
                    _rescanHeldWhy = why;
                }
                return false;
            }
            var problem = RescanProblem(found, this);
            if (problem != RedReason.None)
            {
                var token = SiteText.RedToken(problem);
                // The token is written only when it differs, which avoids a needless ZDO change.
                if (zdo.GetString("vc_house_problem", "") != token) zdo.Set("vc_house_problem", token);
                Log.Info($"vc_house: rescan {who} ({why}): {problem}, the list kept, {oldPieces.Count} pieces");
                return false;
            }
            var record = HousePlacing.RecordFrom(found, Now());
            var pieces = HouseGather.Pieces(found);
            var putBacks = HouseBreaks.Unpack(zdo.GetString("vc_house_back", ""));
            var fresh = HouseRecord.NewSince(oldPieces, pieces);
            // Close marks as back the put-backs the scan found again, counting pieces new since
            // scanFrom.
            int closed = HouseBreaks.Close(putBacks, pieces, fresh, scanFrom, HouseGather.InTheHole);
            // Put-backs that aren't back are passed to Merge as down pieces.
            var down = putBacks.Where(b => b.State != PutBackState.Back).Select(AsPiece).ToList();
            List<HousePiece> keptPieces;
            var encoded = HouseRecord.Merge(House, record, oldPieces, pieces, down, out keptPieces).Encode();
            if (zdo.GetString("vc_house", "") != encoded) zdo.Set("vc_house", encoded);
            var packed = HouseRecord.PackPieces(keptPieces);
            var stored = zdo.GetByteArray("vc_house_pieces", null);
            // The bytes are compared so an unchanged list isn't written again.
            if (stored == null || !stored.SequenceEqual(packed)) zdo.Set("vc_house_pieces", packed);
            if (closed > 0) zdo.Set("vc_house_back", HouseBreaks.Pack(putBacks));
            if (zdo.GetString("vc_house_problem", "").Length > 0) zdo.Set("vc_house_problem", "");
            var before = new HashSet<HousePiece>(oldPieces);
            int added = keptPieces.Count(p => !before.Contains(p));
            // For example, 10 old and 11 kept with 2 added give 10 - (11 - 2) = 1 removed.
            int removed = oldPieces.Count - (keptPieces.Count - added);
            // What the rescan just took off the list: a piece breaking soon after may be one of these (see OnHouseBroken).
            var kept = new HashSet<HousePiece>(keptPieces);
            _rescanDropped = oldPieces.Where(p => !kept.Contains(p)).ToList();
            _rescanDroppedAt = Time.time;
            Log.Info($"vc_house: rescan {who} ({why}): green, {keptPieces.Count} pieces (+{added} -{removed})" + (closed > 0 ? $", {closed} put-backs closed" : ""));
            LookAtHouse(true);
            return true;
        }

        // Whether the house's put-backs are mended, counting what the scan found back in place.
        private bool MendedAfter(RoomScanResult found, List<HousePiece> oldPieces, double scanFrom)
        {
            var putBacks = HouseBreaks.Unpack(_nview.GetZDO().GetString("vc_house_back", ""));
            if (HouseRescans.Mended(putBacks)) return true;
            var pieces = HouseGather.Pieces(found);
            // Close works on a local copy here and nothing is stored. ApplyRescan repeats the
            // close and writes it.
            HouseBreaks.Close(putBacks, pieces, HouseRecord.NewSince(oldPieces, pieces), scanFrom, HouseGather.InTheHole);
            return HouseRescans.Mended(putBacks);
        }

        // A builder's word on a put-back, sent to the house's owner.
        internal void ReportHouseBack(HouseBackReport report)
        {
            if (!IsValid || !IsHouse || report == null) return;
            // A Claim goes through its own RPC, and every other result through RpcHousePutBack.
            Buildings.OwnerSend.Invoke(_nview, report.Result == HouseBackResult.Claim ? RpcHousePutBackClaim : RpcHousePutBack, report.Encode());
        }

        private void OnHousePutBackClaim(long sender, string text)
        {
            ApplyHouseBack(sender, text, true);
        }

        private void OnHousePutBack(long sender, string text)
        {
            ApplyHouseBack(sender, text, false);
        }

        // Only this computer, a manager of the colony, or the computer running the named builder of this colony may report a put-back.
        private bool MayReportHouseBack(long sender, string who)
        {
            // A report sent from this computer is always accepted.
            if (ZNet.instance != null && sender == ZNet.GetUID()) return true;
            if (Buildings.ColonyPermissions.SenderMayManage(_building, sender)) return true;
            if (_building == null || string.IsNullOrEmpty(who)) return false;
            var builder = Citizen.All.FirstOrDefault(c => c != null && c.Id == who);
            var view = builder != null && builder.ColonyId == _building.ColonyId ? builder.GetComponent<ZNetView>() : null;
            // The builder must be of this colony, and the sender must own its ZDO.
            return view != null && view.IsValid() && view.GetZDO().GetOwner() == sender;
        }

        private void ApplyHouseBack(long sender, string text, bool claim)
        {
            if (!IsValid || !_nview.IsOwner() || !IsHouse) return;
            var report = HouseBackReport.Decode(text);
            // A report must arrive on the RPC matching its kind: claims on the claim RPC,
            // everything else on the other.
            if (report == null || (report.Result == HouseBackResult.Claim) != claim) return;
            if (!MayReportHouseBack(sender, report.Who))
            {
                Log.Info($"vc_house: a word on {report.Prefab}'s put-back from a computer that neither manages the colony nor runs builder {report.Who}: left alone");
                return;
            }
            var zdo = _nview.GetZDO();
            var putBacks = HouseBreaks.Unpack(zdo.GetString("vc_house_back", ""));
            // When Apply reports no change, nothing is stored or logged.
            if (!HouseBreaks.Apply(putBacks, report, Now())) return;
            zdo.Set("vc_house_back", HouseBreaks.Pack(putBacks));
            int at = HouseBreaks.IndexOf(putBacks, report.Prefab, report.Position);
            var record = at >= 0 ? putBacks[at] : null;
            // Claims, releases and needs change the record without a log line.
            if (record == null || report.Result == HouseBackResult.Claim || report.Result == HouseBackResult.Release || report.Result == HouseBackResult.Needs) return;
            var what = string.Format("vc_house: {0} {1} at ({2:0.0}, {3:0.0}) in {4}", PiecePlacer.Whose(record.Creator), record.Prefab, record.Position.X, record.Position.Z, _building != null ? _building.Id : "?");
            int open, skipped;
            HouseBreaks.Summary(putBacks, out open, out skipped);
            if (record.State == PutBackState.Back) Log.Info($"{what} is put back, {open} to put back");
            else if (record.State == PutBackState.Skipped) Log.Info($"{what} is given up: it couldn't be put back ({(report.Result == HouseBackResult.Unknown ? "a kind the game doesn't know" : record.Failures.ToString() + " tries")}), {skipped} given up");
            else Log.Info($"{what} couldn't be put back ({record.Failures} of 3 tries)");
            // Once every put-back is mended, the held rescan is released.
            if (RescanHeldForMend(zdo) && HouseRescans.Mended(putBacks))
            {
                zdo.Set("vc_house_problem", "");
                var held = _rescanHeldWhy.Length > 0 ? _rescanHeldWhy : "held";
                _rescanHeldWhy = "";
                Log.Info($"vc_house: rescan {(_building != null ? _building.Id : "?")} ({held}): the house is mended, asked again");
                // The house asks itself through the same path as a remote ask, using this
                // computer's UID.
                OnHouseRescan(ZNet.GetUID(), RescanMendedWhy);
            }
        }

        private static HousePiece AsPiece(PutBackRecord putBack)
        {
            // The stored rotation is turned into Euler angles to fit HousePiece.
            return new HousePiece { Prefab = putBack.Prefab, Position = putBack.Position, Angles = CoreVectors.V(CoreVectors.U(putBack.Rotation).eulerAngles), Creator = putBack.Creator };
        }

        // The red cause a scan shows, or None.
        internal static RedReason RescanProblem(RoomScanResult r, ConstructionModule self)
        {
            // A missing scan always counts as NoRoomHere.
            if (r == null) return RedReason.NoRoomHere;
            // Cells is 0 when the scan has no shape.
            var facts = new HouseFacts { Status = r.Status, Why = r.Why, Cells = r.Shape?.Count ?? 0, WaysIn = r.WaysIn };
            if (r.Status == RoomStatus.Found && r.Shape != null)
            {
                // Neighbours are checked only for a found room that has a shape.
                HousePlacing.Neighbours(r.Shape, out facts.RoomTaken, out facts.OverSite, out _, self);
            }
            return HouseCheck.RescanRed(facts);
        }
        #endregion
    }
}
