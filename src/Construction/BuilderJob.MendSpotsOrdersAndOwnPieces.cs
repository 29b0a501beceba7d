/*
 * Finds the colony's next damaged piece, picks a stand spot to mend it from, and counts mended
 * pieces for the saga. It also decides when to leave a site that has waited too long on the
 * player, or to switch to one marked to be done first. During upgrades it takes down the player's
 * own pieces that lie on a piece to be cleared, then puts them back once the take-away is done.
 * WaitOnPlayer sets a flag that only MoveOnIfStuck reads, and MoveOnIfStuck clears it on every
 * call, so the wait has to be noted in the same pass, before that call. The mend spot list and its
 * chosen index, and the cached put-back fields, are shared between calls and reset by MendSpot and
 * ForgetOwnPieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    public partial class BuilderJob : Job
    {
        /// <summary>
        /// Tries three ways in turn: a ring of spots around the site footprint (not for houses),
        /// chosen by ChooseMendSpot; then a spot beside the piece, away from its hut; then the
        /// piece's own position set on the ground.
        /// </summary>
        private Vector3 MendSpot(Vector3 piece, ColonyBuilding hut)
        {
            // The list and index are reset first, so _mendSpotAt never points into spots from an
            // earlier piece; -1 means no ring spot was taken.
            _mendSpots.Clear();
            _mendSpotAt = -1;
            var site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
            // A house gives no footprint, so house pieces go straight to the beside-the-piece
            // path.
            var foot = site != null ? (site.IsHouse ? null : site.SiteFootprint) : null;
            if (foot != null)
            {
                // Each ring point gets the ground height at that point, so the spots lie on the
                // terrain.
                foreach (var p in StandSpots.Ring(foot, 1f, RingSpacing))
                {
                    _mendSpots.Add(new Vec3(p.X, ZoneSystem.instance.GetGroundHeight(p.U()), p.Z));
                }
                _mendRing = new StandRing(_mendSpots);
                CheckRing(_mendRing, foot.Centre);

                // If no ring spot is within either reach, the code falls through to the
                // hut-direction path even though a ring was built.
                if (ChooseMendSpot(piece, out var chosenSpot)) return chosenSpot;
            }

            var centre = piece;
            if (hut != null)
            {
                // The direction runs from the hut to the piece, flattened to the ground plane. A
                // piece at hut + (3, 5, 4) gives (0.6, 0, 0.8), so centre is the piece + (1.2, 0,
                // 1.6).
                var d = piece - hut.transform.position;
                d.y = 0f;
                // Under 0.1 m of flat distance (squared, 0.01) normalising is unreliable, so
                // forward is used instead.
                d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
                centre += d * 2f;
                centre.y = ZoneSystem.instance.GetGroundHeight(centre);
                // Candidates are laid out beside the piece along that outward direction at 2. The
                // colony's fires and the doors are passed in, and the way is checked from the
                // citizen; centre is also passed to the pick.
                return Ai.Stand.Pick(new StandAsk
                {
                    Anchor = new Vec3(piece.x, ZoneSystem.instance.GetGroundHeight(piece), piece.z),
                    Candidates = StandCandidates.BesidePiece(piece.V(), d.V(), 2f),
                    Fires = AI.StandWorld.Fires(Citizen.ColonyId),
                    Doors = AI.StandWorld.Doors(),
                    WayFrom = Citizen.transform.position.V(),
                    WayChecks = 4
                }, centre, Citizen.transform.position);
            }
            // Without a hut there is nothing to stand away from, so the piece's own spot is used,
            // dropped to ground height.
            centre.y = ZoneSystem.instance.GetGroundHeight(centre);
            return centre;
        }

        /// <summary>
        /// Whether the ring's last check found this mend spot taken (a fire, a door, someone standing there).
        /// </summary>
        private bool SpotIsBlocked(Vec3 spot)
        {
            int index = _mendSpots.IndexOf(spot);
            return _mendRing != null && index >= 0 && index < _mendRing.Spots.Count && !_mendRing.Good(index);
        }

        /// <summary>
        /// A spot of the ring they can walk to within reach of the piece, an unblocked one first and
        /// the tools' reach before the plain reach; else the nearest of them.
        /// </summary>
        private bool ChooseMendSpot(Vector3 piece, out Vector3 chosen)
        {
            chosen = Vector3.zero;
            var from = Citizen.transform.position.V();
            var toolReach = Core.BuildStance.WorkDistance(ColonyConfig.BuilderReach.Value);
            var plainReach = ColonyConfig.BuilderReach.Value;
            var walkable = new Dictionary<int, bool>();

            // Four passes, each only run when the one before found nothing: tool reach with
            // unblocked spots, tool reach with any spot, then plain reach unblocked, then plain
            // reach with any spot.
            var spot = StandSpots.ChooseWalkable(_mendSpots, piece.V(), toolReach, from, i =>
                !(walkable.TryGetValue(i, out var w) && !w) && !SpotIsBlocked(_mendSpots[i]));
            if (spot < 0)
                spot = StandSpots.ChooseWalkable(_mendSpots, piece.V(), toolReach, from, i =>
                    !(walkable.TryGetValue(i, out var w) && !w));
            if (spot < 0)
                spot = StandSpots.ChooseWalkable(_mendSpots, piece.V(), plainReach, from, i =>
                    !(walkable.TryGetValue(i, out var w) && !w) && !SpotIsBlocked(_mendSpots[i]));
            if (spot < 0)
                spot = StandSpots.ChooseWalkable(_mendSpots, piece.V(), plainReach, from, i =>
                    !(walkable.TryGetValue(i, out var w) && !w));
            // The nearest spot in reach, found with no walking check, tool reach first and plain
            // reach second. It is used for the log and as the last resort.
            var nearestAny = StandSpots.Choose(_mendSpots, piece.V(), toolReach, from, i => SpotIsBlocked(_mendSpots[i]), -1);
            if (nearestAny < 0)
                nearestAny = StandSpots.Choose(_mendSpots, piece.V(), plainReach, from, i => SpotIsBlocked(_mendSpots[i]), -1);
            // Logs only when no walkable spot exists, or when the walkable spot differs from the
            // nearest one.
            if (spot < 0 && nearestAny >= 0)
                Log.Info($"{Citizen.CitizenName} can walk to no spot to mend the piece at {At(piece)} from {At(Citizen.transform.position)}; the nearest, {At(_mendSpots[nearestAny].U())}");
            else if (spot >= 0 && nearestAny >= 0 && spot != nearestAny)
                Log.Info($"{Citizen.CitizenName} mends the piece at {At(piece)} from {At(_mendSpots[spot].U())}, one they can walk to (not the nearest, {At(_mendSpots[nearestAny].U())})");
            // Falls back to the nearest spot; if there is none at all, chosen stays Vector3.zero
            // and false is returned.
            if (spot < 0) spot = nearestAny;
            if (spot < 0) return false;
            // The index into _mendSpots is kept so later code knows which ring spot is in use.
            _mendSpotAt = spot;
            chosen = _mendSpots[spot].U();
            return true;
        }

        private static string At(Vector3 p)
        {
            // Only x and z are shown, to one decimal: (12.345, 0, -3.21) prints as "(12.3, -3.2)".
            return $"({p.x:0.0}, {p.z:0.0})";
        }

        /// <summary>
        /// The damaged piece of the colony's to mend next: a building itself, a piece placed for one
        /// of its sites, or one standing in one of its houses. The hut it belongs to comes out with
        /// its name token.
        /// </summary>
        private WearNTear FindDamaged(out string hutToken, out ColonyBuilding hutOf)
        {
            hutToken = "";
            hutOf = null;
            // Only valid huts of this colony with an id are kept, keyed by id; a second hut with
            // the same id replaces the first.
            var huts = new Dictionary<string, ColonyBuilding>();
            foreach (var b in ColonyBuilding.All)
            {
                if (b == null || !b.IsValid || b.ColonyId != Citizen.ColonyId || string.IsNullOrEmpty(b.Id)) continue;
                huts[b.Id] = b;
            }
            // With no huts, no piece can belong to the colony, so nothing is searched.
            if (huts.Count == 0) return null;

            // Four parallel lists share one index per candidate; the one named deficit holds the
            // health percentage itself.
            var cands = new List<WearNTear>();
            var pos = new List<Vec3>();
            var site = new List<string>();
            var deficit = new List<float>();
            foreach (var pair in huts)
            {
                // First pass: the hut buildings themselves.
                var wear = pair.Value.GetComponent<WearNTear>();
                if (wear == null || !RepairRules.NeedsMending(wear.GetHealthPercentage())) continue;
                // Pieces whose mend failed are skipped by id until their block time runs out.
                if (_badMends.IsBlocked(IdOf(wear), Time.time)) continue;
                cands.Add(wear);
                pos.Add(wear.transform.position.V());
                site.Add(pair.Key);
                deficit.Add(wear.GetHealthPercentage());
            }
            // Second pass: every piece in the world, kept only if it was placed for a site whose
            // hut is one of this colony's.
            foreach (var wear in WearNTear.GetAllInstances())
            {
                if (wear == null || !RepairRules.NeedsMending(wear.GetHealthPercentage())) continue;
                var token = PiecePlacer.SiteOf(wear.gameObject);
                if (token.Length == 0 || !huts.ContainsKey(token)) continue;
                if (_badMends.IsBlocked(IdOf(wear), Time.time)) continue;
                cands.Add(wear);
                pos.Add(wear.transform.position.V());
                site.Add(token);
                deficit.Add(wear.GetHealthPercentage());
            }
            var standing = new List<WearNTear>();
            // Seeded with all candidates so far, so a house piece already found is never listed
            // twice, even across houses.
            var seenHere = new HashSet<WearNTear>(cands);
            foreach (var module in ConstructionModule.All)
            {
                if (module == null || !module.IsValid || !module.IsHouse) continue;
                if (module.Building == null || !huts.ContainsKey(module.Building.Id)) continue;
                standing.Clear();
                HouseGather.ListedStanding(module, standing);
                foreach (var wear in standing)
                {
                    // Add runs before the health test, so a healthy piece is marked seen as well.
                    if (!seenHere.Add(wear) || !RepairRules.NeedsMending(wear.GetHealthPercentage())) continue;
                    if (_badMends.IsBlocked(IdOf(wear), Time.time)) continue;
                    cands.Add(wear);
                    pos.Add(wear.transform.position.V());
                    site.Add(module.Building.Id);
                    deficit.Add(wear.GetHealthPercentage());
                }
            }
            // MendNext picks one index from positions, health, site ids, the citizen's position
            // and the current _mendSite; -1 means nothing to mend.
            var best = RepairRules.MendNext(pos, deficit, site, Citizen.transform.position.V(), _mendSite);
            if (best < 0) return null;
            hutOf = huts[site[best]];
            // The name token is empty when the hut has no type.
            hutToken = hutOf.Type?.NameToken ?? "";
            return cands[best];
        }

        /// <summary>
        /// Tells the saga of the pieces mended in this spell when there were enough to be worth it,
        /// then starts the count again.
        /// </summary>
        private void TellMended()
        {
            // The saga is told only when the count is worthy and both the site and the word are
            // known; the count resets either way.
            if (RepairRules.SagaWorthy(_mendedHere) && _mendSite.Length > 0 && _mendWord.Length > 0)
            {
                Saga.Tell(Citizen, Citizen.ColonyId, "mended",
                    new[] { Citizen.CitizenName, _mendedHere.ToString(), _mendWord });
                Log.Info($"{Citizen.CitizenName} mended {_mendedHere} pieces of the {_mendWord}: told in the Saga");
            }
            _mendedHere = 0;
        }

        private void EndMending()
        {
            // Must run before the fields are cleared, because TellMended reads _mendSite and
            // _mendWord.
            TellMended();
            _mendSite = "";
            _mendWord = "";
            _mend = null;
        }

        private static string IdOf(WearNTear wear)
        {
            var nv = wear.GetComponent<ZNetView>();
            // The network object's uid when the view is valid; otherwise the Unity instance id, so
            // pieces without a valid view can still be blocked.
            return nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : wear.GetInstanceID().ToString();
        }


        /// <summary>
        /// Notes that the builder is held up by the player, with the level the work needs and whether
        /// waiting is hopeless.
        /// </summary>
        private void WaitOnPlayer(int needsLevel = 0, bool hopeless = false)
        {
            // Read and cleared by MoveOnIfStuck, so this counts only until its next call.
            _waitedOnPlayer = true;
            _waitLevel = needsLevel;
            _waitHopeless = hopeless;
        }

        /// <summary>
        /// Marks that the work moved on just now.
        /// </summary>
        private void Progress()
        {
            // MoveOnIfStuck measures the time stuck from this moment.
            _progressAt = Time.time;
        }

        /// <summary>
        /// Counts a change of the order's state as the site moving on.
        /// </summary>
        private void NoteState(BuildOrderRecord order)
        {
            // Only a change of state counts as progress; the same state seen again does not reset
            // the timer.
            if (order.State == _seenState) return;
            _seenState = order.State;
            Progress();
        }

        /// <summary>
        /// Leaves the site, for another or for a better builder, once it has waited on the player
        /// longer than its patience allows; the site is set aside for a while and the player told.
        /// </summary>
        private void MoveOnIfStuck()
        {
            // The flag is taken and cleared at once, so only waiting noted since the last call
            // counts.
            var waited = _waitedOnPlayer;
            _waitedOnPlayer = false;
            if (_site == null || !waited) return;
            var stuck = Time.time - _progressAt;
            // Both the wait and the check timer must have run out; the timer restarts so the rest
            // runs at most once per check interval.
            if (stuck < WaitOnPlayerSeconds || !_moveOnCheck.Ready(Time.time)) return;
            _moveOnCheck.Start(Time.time);
            var other = ChooseOrder(_site);

            // Their own hut's first build is only left when the patience rules allow it
            var ownUnfinished = _site == OwnSite() && (_site.Order?.Kind ?? OrderKind.Build) == OrderKind.Build;
            if (ownUnfinished && !OrderPatience.MayLeave(true, OrderKind.Build,
                    _waitLevel, _waitHopeless, other != null && HasAll(other)))
            {
                // The staying message is logged once per building id, not on every check.
                if (_toldStaying != _site.Building.Id)
                {
                    _toldStaying = _site.Building.Id;
                    Log.Info($"{Citizen.CitizenName} stays at their own hut until it first stands ({Localization.instance.Localize(Citizen.Status)})");
                }
                return;
            }

            // MoveOn weighs the time stuck, whether another site exists, and the level waited for
            // against the colony's highest staffed builder hut level.
            if (!OrderPatience.MoveOn(stuck, WaitOnPlayerSeconds, other != null,
                    _waitLevel, ConstructionModule.HighestStaffedBuilderHutLevel(Citizen.ColonyId))) return;
            Log.Info($"{Citizen.CitizenName} leaves the {_site.Building.TypeId} {_site.Building.Id} site for now: it waited {stuck:0} s on the player " +
                     $"({Localization.instance.Localize(Citizen.Status)}); {(other != null ? "they work on another site" : "a better builder can take it")} " +
                     "and comes back in 5 minutes");
            // The first mark is recorded when leaving, so OptionOf and SwitchToFirst can tell
            // whether the site has been raised since.
            _setAside.Add(_site.Building.Id, Time.time);
            _asideFirst[_site.Building.Id] = _site.Order?.First ?? 0f;
            // The away note carries the building id, the time until the return, and whether no
            // other site was found.
            Citizen.SetAwayNote(AwayNote.Encode(_site.Building.Id, AwayNote.Until(ConstructionModule.Now()),
                other == null));
            TellMovedOn(_site, other != null);
            // Leaves first, then clears _lookAgain so the next look starts fresh.
            LeaveSite();
            _lookAgain.Clear();
        }

        /// <summary>
        /// The best of the other open sites to work on by the order rules; null if there is none.
        /// </summary>
        private ConstructionModule ChooseOrder(ConstructionModule leaving)
        {
            var own = OwnSite();
            var sites = Candidates(leaving);
            // The pick indexes the same list that Candidates returned, so it maps straight back to
            // a site.
            var pick = OrderChoice.Pick(sites.Select(s => OptionOf(s, own)).ToList());
            if (pick < 0) return null;
            return sites[pick];
        }

        /// <summary>
        /// Now and then, while nothing is watched and a piece has been placed: leaves the site for
        /// one that is marked to be done first.
        /// </summary>
        private void SwitchToFirst()
        {
            if (_site == null || !_firstCheck.Ready(Time.time)) return;
            // The timer restarts before the watch test, so a busy builder still waits a full
            // interval before looking again.
            _firstCheck.Start(Time.time);
            if (_watching.Count > 0 || !_swingPlaced) return;
            // Sites that MaySwitchTo allows, given their first mark and any mark recorded when set
            // aside (0 when none), ordered by highest first mark.
            var higher = Candidates(_site).Where(s => OrderChoice.MaySwitchTo(s.Order.First,
                 _asideFirst.TryGetValue(s.Building.Id, out var f), f)).OrderByDescending(s => s.Order.First).FirstOrDefault();
            // A current site with no order counts as first mark 0 in the comparison.
            if (higher == null || !OrderChoice.ShouldSwitch(_site.Order?.First ?? 0f, higher.Order.First)) return;
            Log.Info($"{Citizen.CitizenName} leaves the {_site.Building.TypeId} {_site.Building.Id} site: the {higher.Building.TypeId} {higher.Building.Id} is to be done first");
            LeaveSite();
            _lookAgain.Clear();
        }

        /// <summary>
        /// Their own hut's site, if it has one.
        /// </summary>
        private ConstructionModule OwnSite()
        {
            return _hut != null ? _hut.GetComponent<ConstructionModule>() : null;
        }

        /// <summary>
        /// Tells players near the builder, once per site and need, that the builder left the site:
        /// what it still needs and when they come back, or that a better builder can take it.
        /// </summary>
        private void TellMovedOn(ConstructionModule site, bool another)
        {
            if (site == null || site.Building == null) return;
            var needs = site.Order != null ? site.Order.Needs : "";
            // The key joins the building id and the needs, so the same site is told again once its
            // needs change.
            var key = site.Building.Id + "|" + needs;
            var type = site.Building.Type?.NameToken ?? "";
            var here = Citizen.transform.position;
            var back = 5;
            // With no other site, the level message is used; with another site and open needs, the
            // needs and the 5-minute return; otherwise the plain left message.
            var words = !another
                ? TellWords.Format("$vc_builder_left_level_msg", Citizen.CitizenName, type)
                : needs.Length > 0
                    ? TellWords.Pick("$vc_builder_left_msg", back,
                        Citizen.CitizenName, type, needs, back.ToString())
                    : TellWords.Format("$vc_builder_left_other_msg", Citizen.CitizenName, type);
            NearTells.ToPlayersNear(here, TellPlayerRange, _toldMoved, key,
                MessageHud.MessageType.TopLeft, "", words);
        }

        /// <summary>
        /// True when the builders' stores hold everything the site still needs.
        /// </summary>
        private static bool HasAll(ConstructionModule site)
        {
            // False when the site or its building is missing; true only when the shortfall against
            // the stores is empty.
            return site != null && site.Building != null
                   && NeedsTally.Shortfall(site.RemainingNeeds(),
                       BuilderTools.StoresForBuilders(site.Building.ColonyId,
                           site.Building.transform.position, site.Building)).Count == 0;
        }

        /// <summary>
        /// The open sites of the colony, and their own hut's, other than the one being left, that
        /// this builder may work on.
        /// </summary>
        private List<ConstructionModule> Candidates(ConstructionModule leaving)
        {
            var me = Citizen.Id;
            var now = ConstructionModule.Now();
            var own = OwnSite();
            // Their own hut's site is let in even if its building's colony id differs.
            return ConstructionModule.All.Where(s =>
                    s != null
                    && s != leaving
                    && s.Building != null
                    && (s == own || s.Building.ColonyId == Citizen.ColonyId)
                    && Open(s, me, now)
                    && MayBuild(s))
                .ToList();
        }

        /// <summary>
        /// How the order rules see a site: their own or not, when it was made, whether it is still
        /// set aside, its first mark, paused, and whether it is a camp.
        /// </summary>
        private OrderOption OptionOf(ConstructionModule site, ConstructionModule own)
        {
            var o = site.Order;
            var id = site.Building.Id;
            // StillAside compares whether the id is still blocked, the current first mark, and the
            // mark saved when it was set aside (0 if none).
            var aside = OrderChoice.StillAside(_setAside.IsBlocked(id, Time.time), o.First,
                _asideFirst.TryGetValue(id, out var f) ? f : 0f);
             return new OrderOption(site == own, o.Created, aside,
                o.First, o.Paused, site.IsCamp);
        }

        /// <summary>
        /// Forgets what was known of the put-backs to take down and put back.
        /// </summary>
        private void ForgetOwnPieces()
        {
            // -1 marks no put-back index; null marks no cached piece.
            _ownFirstFor = null;
            _ownFirst = null;
            _ownFirstIndex = -1;
            _ownBack = -1;
            _ownTakenDown.Clear();
            _ownWaitSaid.Clear();
            _ownBackAsked = -1;
        }

        /// <summary>
        /// Before the piece in the way is cleared, a put-back lying on it is taken down first. True
        /// while one is being worked on; false when there is none.
        /// </summary>
        private bool TakeOwnPieceFirst(float dt)
        {
            // The casts compare raw references, skipping Unity's overloaded ==. The second test is
            // true when a piece was cached but has since been destroyed, and then the lookup runs
            // again, as it does when the piece to clear changes.
            if ((object)_ownFirstFor != (object)_clear || ((object)_ownFirst != null && _ownFirst == null))
            {
                _ownFirstFor = _clear;
                _ownFirst = OwnPieceOn(_clear, out _ownFirstIndex);
            }
            if (_ownFirst == null) return false;
            var own = _ownFirst;
            var index = _ownFirstIndex;
            // A piece that holds things can't come down; the waiting step sets the piece under it
            // aside.
            if (NowHolds(own)) { WaitForOwnPiece(own, index); return true; }

            Citizen.Status = "$vc_status_taking_down";
            var piece = own.transform.position;
            // Not reached and not too far means still walking, so it keeps working. Too far gives
            // up on the piece under it for now.
            if (!ReachFromSpot(piece, out var far)) { if (!far) return true; Log.Info($"{Citizen.CitizenName} can't get near {Utils.GetPrefabName(own.gameObject)} at {piece}, the player's; " +
                $"{Utils.GetPrefabName(_clear.gameObject)} at {_clear.transform.position} under it stays for now"); SetHolderAside(); return true; }
            // The swing time is seconds per piece divided by crafting speed: 4 s at speed 2 is 2
            // s. Skill is practised only when the piece actually comes down.
            SwingWhenReady(piece, ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting), dt, () =>
            { if (TakeOwnPieceDown(own, index)) Citizen.Practise(WorkSkill.Crafting); });
            return true;
        }

        /// <summary>
        /// Sets the piece in the way aside for a while when the put-back on it can't be taken down now.
        /// </summary>
        private void SetHolderAside()
        {
            // The piece to clear is blocked by its thing key, and every cache is dropped so the
            // next call picks a new one.
            if (_clear != null) _badThings.Add(SiteThing.KeyOf(_clear.gameObject, null), Time.time);
            _clear = null;
            _clearTakeAway = -1;
            _clearKeptFor = -1;
            _ownFirstFor = null;
            _ownFirst = null;
        }

        /// <summary>
        /// True while the piece holds things or is a player's bed.
        /// </summary>
        private static bool NowHolds(Piece own)
        {
            return PiecePlacer.HoldsThings(own, out var why) || PiecePlacer.IsPlayersBed(own);
        }

        /// <summary>
        /// The put-back holds something or is slept in: told of once, reported as in the way, and the
        /// piece under it waits.
        /// </summary>
        private void WaitForOwnPiece(Piece own, int index)
        {
            // Logged once per put-back index until it is taken down or the cache is forgotten.
            if (_ownWaitSaid.Add(index))
                Log.Info($"{Citizen.CitizenName}: {Utils.GetPrefabName(own.gameObject)} at {own.transform.position}, the player's, holds something now (or is slept in): {(_clear != null ? Utils.GetPrefabName(_clear.gameObject) : "the piece")} under it waits till it's emptied or moved");
            ReportBlocked(own.m_name);
            Citizen.Status = "$vc_status_in_the_way " + own.m_name;
            SetHolderAside();
        }

        /// <summary>
        /// The standing put-back of an upgrade to take down first from on the given piece, with its
        /// index; null if there is none.
        /// </summary>
        private Piece OwnPieceOn(Piece under, out int index)
        {
            index = -1;
            var order = _site != null && _site.IsValid ? _site.Order : null;
            // Only upgrades with put-backs still left have player pieces to take down.
            if (under == null || order == null || order.Kind != OrderKind.Upgrade || order.PutBacksLeft == 0) return null;
            var origin = _site.transform.position;
            var turn = _site.transform.rotation;
            var cand = new List<Piece>();
            var candIndex = new List<int>();
            var boxes = new List<PieceBox>();
            for (var i = 0; i < order.PutBacks.Count; i++)
            {
                var back = order.PutBacks[i];
                // Only put-backs still standing that this builder hasn't already taken down are
                // considered.
                if (back.State != PutBackState.Put || _ownTakenDown.Contains(i)) continue;
                var there = PiecePlacer.FindPutBack(back);
                // A put-back that can't be found is reported as not taken, so nothing waits to put
                // it back.
                if (there == null) { Log.Info($"{Citizen.CitizenName}: {PiecePlacer.Whose(back.Creator)} {back.Prefab} at {back.Position.U()} is gone (taken, or fell): nothing to put back"); _site.ReportPutBackNotTaken(i); continue; }
                // Boxes are built in the site's frame, with its origin and rotation, so they
                // compare with the piece under them.
                cand.Add(there); candIndex.Add(i); boxes.Add(PiecePlacer.BoxIn(there, origin, turn));
            }
            // The pick indexes the candidate lists, mapped back to the put-back index through
            // candIndex.
            var pick = OwnPieceRules.FirstToTakeDown(PiecePlacer.BoxIn(under, origin, turn), boxes);
            if (pick < 0) return null;
            index = candIndex[pick];
            return cand[pick];
        }

        /// <summary>
        /// Takes down a put-back whole, keeping what it holds, to put it back after the build. True if
        /// it was taken down now; false if it is gone, no longer open or holds something.
        /// </summary>
        private bool TakeOwnPieceDown(Piece own, int index)
        {
            // The piece to clear is kept for the log before the cache is cleared; clearing it
            // makes the next call look again.
            var front = _ownFirstFor;
            _ownFirstFor = null;
            _ownFirst = null;
            var order = _site != null && _site.IsValid ? _site.Order : null;
            // The index must still point at a standing put-back; anything else means it changed
            // since it was picked.
            if (own == null || order == null || index < 0 || index >= order.PutBacks.Count || order.PutBacks[index].State != PutBackState.Put) return false;
            if (NowHolds(own)) return false;
            var back = order.PutBacks[index];
            var cover = front != null ? $": it touches {Utils.GetPrefabName(front.gameObject)} at {front.transform.position}, which comes down" : "";
            Log.Info($"{Citizen.CitizenName} takes down {PiecePlacer.Whose(back.Creator)} {back.Prefab} at {own.transform.position} " +
                     $"to put it back after{cover}");
            // The kept values are read before the piece is taken off, while it still exists.
            var kept = PiecePlacer.KeptValues(own);
            PiecePlacer.TakeOffWhole(own);
            _ownTakenDown.Add(index);
            _ownWaitSaid.Remove(index);
            // The site records it as down, with its kept values, so it can be put back later.
            _site.ReportPutBack(index, PutBackState.Down, kept);
            ReportBlocked("");
            Progress();
            // The site changed under the cursor: it starts over
            _cursor?.Restart();
            return true;
        }

        /// <summary>
        /// Puts back the next put-back taken down for an upgrade. True while one is being worked on;
        /// false when none is to go back now.
        /// </summary>
        private bool PutOwnPiecesBack(BuildOrderRecord order, float dt)
        {
            if (order.Kind != OrderKind.Upgrade || order.PutBacksLeft == 0) return false;

            // The one picked is dropped once it is no longer open
            if (_ownBack >= 0)
            {
                // An index beyond the list or no longer open is dropped, and a new one is chosen.
                if (_ownBack >= order.PutBacks.Count || !order.PutBacks[_ownBack].Open) _ownBack = -1;
            }
            if (_ownBack < 0)
            {
                // The look timer limits how often a new put-back is searched for.
                if (!_ownBackLook.Ready(Time.time)) return false;
                _ownBackLook.Start(Time.time);
                _ownBack = ChooseOwnPieceBack(order);
                if (_ownBack < 0) return false;
                Log.Info($"{Citizen.CitizenName} goes to put back " +
                         $"{PiecePlacer.Whose(order.PutBacks[_ownBack].Creator)} " +
                         $"{order.PutBacks[_ownBack].Prefab} at {order.PutBacks[_ownBack].Position.U()}");
            }
            var back = order.PutBacks[_ownBack];
            var spot = back.Position.U();
            Citizen.Status = BuildingStatus(order);
            // Not reached and not too far means still on the way. Too far reports a failure and
            // drops the pick so a later look can retry.
            if (!ReachFromSpot(spot, out var far)) { if (!far) return true; Log.Info($"{Citizen.CitizenName} can't get near " +
                $"where {back.Prefab} goes back at {spot}; tries again later"); _site.ReportPutBackFailed(_ownBack); _ownBack = -1; return false; }
            // The index is copied for the callback, because _ownBack may change before the swing
            // completes.
            var index = _ownBack;
            SwingWhenReady(spot, ColonyConfig.SecondsPerPiece.Value / Citizen.SkillSpeed(WorkSkill.Crafting), dt, () =>
            { if (PutOwnPieceBackNow(index)) Citizen.Practise(WorkSkill.Crafting); });
            return true;
        }

        /// <summary>
        /// The index of the next taken-down piece to put back, settling the others on the way: one
        /// standing again counts as back, one whose prefab is gone as skipped. -1 while the take-away
        /// isn't done or none is left.
        /// </summary>
        private int ChooseOwnPieceBack(BuildOrderRecord order)
        {
            // The build counts as complete only when it is handled and nothing is left to take
            // away.
            var full = order.BuildHandled && order.TakeAwayLeft == 0;
            var origin = _site.transform.position;
            var turn = _site.transform.rotation;
            var cand = new List<PieceBox>();
            var candIndex = new List<int>();
            for (var i = 0; i < order.PutBacks.Count; i++)
            {
                var back = order.PutBacks[i];
                // A closed put-back is forgotten from the taken-down set.
                if (!back.Open) { _ownTakenDown.Remove(i); continue; }
                var stands = PiecePlacer.FindPutBack(back) != null;
                if (back.State == PutBackState.Put && !_ownTakenDown.Contains(i))
                {
                    if (!full) continue;
                    // Never taken down: once the build is done it counts as back if it still stands
                    if (stands) _site.ReportPutBack(i, PutBackState.Back, "");
                    else _site.ReportPutBackNotTaken(i);
                    continue;
                }
                // One standing again counts as back; one whose prefab no longer exists is skipped.
                if (stands) { _site.ReportPutBack(i, PutBackState.Back, ""); continue; }
                if (PiecePlacer.Prefab(back.Prefab) == null) { _site.ReportPutBack(i, PutBackState.Skipped, ""); continue; }
                cand.Add(PiecePlacer.BoxIn(new PlannedPiece(0, back.Prefab, back.Position, back.Rotation), origin, turn));
                candIndex.Add(i);
            }
            // Settling above still happens while take-away is left, but nothing is picked until it
            // is done.
            if (cand.Count == 0 || order.TakeAwayLeft > 0) return -1;
            var newLevel = new List<PieceBox>();
            var up = new List<bool>();
            NewLevelAround(order, cand, origin, turn, newLevel, up);
            // No other boxes are passed; the choice rests on the candidates and the new level
            // around them.
            var pick = OwnPieceRules.NextToPutBack(cand, Array.Empty<PieceBox>(), newLevel, up);
            if (pick < 0) return -1;
            return candIndex[pick];
        }

        /// <summary>
        /// The planned pieces touching any of the given boxes, and for each whether it is skipped or
        /// already done and standing.
        /// </summary>
        private void NewLevelAround(BuildOrderRecord order, IReadOnlyList<PieceBox> near, Vector3 origin, Quaternion turn,
                    List<PieceBox> newLevel, List<bool> up)
        {
            var plan = _site.Plan;
            List<Piece> standing = null;
            for (var i = 0; i < plan.Count; i++)
            {
                if (!plan[i].IsValid) continue;
                var box = PiecePlacer.BoxIn(plan[i], origin, turn);
                var close = false;
                // A plan piece is kept if it touches any of the given boxes; the loop stops at the
                // first touch.
                for (var n = 0; n < near.Count && !close; n++) close = OwnPieceRules.Touches(near[n], box);
                if (!close) continue;
                // The site's pieces are fetched once, and only when a touching plan piece is
                // found.
                standing ??= SitePieces();
                newLevel.Add(box);
                // Up is true for a skipped plan piece, or for one no longer open that is found
                // standing.
                up.Add(order.IsSkipped(i) || (!order.IsOpen(i) && PiecePlacer.FindStanding(plan[i], standing) != null));
            }
        }
    }
}
