/*
 * Readies a building site for the builder's job. Prepare runs every tick and moves the order from
 * Clearing to Shaping to Building through Ask, which asks the site to advance and repeats that ask
 * only on a timer. While clearing, ClearSite keeps one thing at a time in _thing: ChooseThing
 * scans the footprint and picks it, WorkOnThing readies the tool, plans a tree's fall and picks
 * where to stand, WalkUpTo gets them there and LandOnThing lands each swing. EndThing resets all
 * the per-thing state and has to run whenever a thing is finished or dropped, and GiveUpOn records
 * failures that later scans use to skip or leave things. PutOwnPieceBackNow puts back pieces taken
 * down for the frame once their space is free and something holds them up.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Construction
{
    public partial class BuilderJob : Job
    {
        // Puts back one of the own pieces that was taken down for the frame,
        // once the space is free and something would hold it up.
        private bool PutOwnPieceBackNow(int index)
        {
            // Reset at the start of every call, so no return path leaves it pointing at this
            // index.
            _ownBack = -1;
            // The order is read only from a valid site. A null order, an index out of range or a
            // record that's no longer open all end with false and change nothing else.
            BuildOrderRecord order = _site != null && _site.IsValid ? _site.Order : null;
            if (order == null || index < 0 || index >= order.PutBacks.Count ||
                !order.PutBacks[index].Open)
            {
                return false;
            }
            PutBackRecord piece = order.PutBacks[index];
            GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
            // A null prefab ends it with false; the record stays open and nothing is reported to
            // the site.
            if (prefab == null) return false;
            // Position and rotation are stored in the record's own vector types and turned into
            // Unity ones here; what is only used in the log lines.
            Vector3 at = CoreVectors.U(piece.Position);
            Quaternion rot = CoreVectors.U(piece.Rotation);
            string what = string.Format("{0} {1} at {2}",
                PiecePlacer.Whose(piece.Creator), piece.Prefab, at);
            // Two builders can be asked at once; the one who comes to it
            // second has nothing left to do about it.
            if (PiecePlacer.FindPutBack(piece) != null)
            {
                // Reported as Back without placing anything, so the record closes even though this
                // builder did nothing.
                _site.ReportPutBack(index, PutBackState.Back, "");
                return false;
            }
            // Not while a settler's in the way of it: it waits while they're
            // there, so it can't be put back inside a body
            if (PiecePlacer.Occupied(prefab, at, rot, Citizen.Body))
            {
                // Nothing is placed or reported to the site while they wait; the record stays open
                // for the next try.
                Citizen.Status = "$vc_status_waiting_space";
                foreach (CitizenAI settler in PiecePlacer.SettlersAt(prefab, at, rot, Citizen.Body))
                {
                    // Every settler in the piece's space is asked to make way. The third argument
                    // is true only when this same index was asked about on the last blocked try,
                    // so a second ask in a row is marked as a repeat.
                    settler.MakeWay(_site, at, _ownBackAsked == index, Citizen.CitizenName);
                }
                _ownBackAsked = index;
                return false;
            }
            // InTheWay is given the site's building and its plan check; found is what it reports
            // standing in the piece's space.
            Piece found = PiecePlacer.InTheWay(prefab, at, rot, _site.Building, _site.MatchesPlan);
            float blocked;
            bool holds = SupportProbe.WouldHold(prefab, at, rot, out blocked);
            // With the space free and nothing under it, they only wait, without any failure, while
            // HoldersUp says the holders aren't back yet. Once the holders should be up, missing
            // support counts as a failure below.
            if (found == null && !holds && !HoldersUp(order, piece))
            {
                // The pieces that'd hold it up aren't up yet
                Citizen.Status = BuildingStatus(order);
                return false;
            }
            // Reached when something stands there, or when nothing would hold the piece although
            // HoldersUp says the holders should be up.
            if (found != null || !holds)
            {
                // Something's in the way now, or nothing would hold it: told
                // to the site, which decides what to do about it.
                Log.Info(Citizen.CitizenName + " can't put back " + what + " (" +
                    (found != null ? Utils.GetPrefabName(found.gameObject) + " is there now"
                        : "nothing would hold it") + "); tries again later");
                // The record is left open; the site gets the failure and the call ends with false.
                _site.ReportPutBackFailed(index);
                return false;
            }
            // The piece goes up with an empty string argument and its first creator, and the
            // values kept from the piece that was taken down are set on the new one.
            PiecePlacer.SetKeptValues(PiecePlacer.Place(prefab, at, rot, "",
                piece.Creator), piece.Kept);
            // The index leaves _ownTakenDown before the site marks the record Back, so it's no
            // longer counted as down.
            _ownTakenDown.Remove(index);
            _site.ReportPutBack(index, PutBackState.Back, "");
            Log.Info(Citizen.CitizenName + " puts back " + what);
            Progress();
            return true;
        }

        // Whether what'd hold a piece that's been pulled down for the frame is
        // up again, once nothing's left to take away.
        private bool HoldersUp(BuildOrderRecord order, PutBackRecord put)
        {
            // While any take-away is left, the answer is always false, before any geometry is
            // worked out.
            if (order.TakeAwayLeft > 0)
            {
                return false;
            }
            Vector3 sitePos = _site.transform.position;
            Quaternion frameRot = _site.transform.rotation;
            // The record is wrapped as a PlannedPiece so its box can be placed in the frame of the
            // site's current position and rotation.
            PieceBox own = PiecePlacer.BoxIn(
                new PlannedPiece(0, put.Prefab, put.Position, put.Rotation),
                sitePos, frameRot);
            List<PieceBox> keeps = new List<PieceBox>();
            List<bool> clears = new List<bool>();
            // NewLevelAround fills keeps and clears for the ground around this one box;
            // ReadyToGoBack then judges the box against them, with an empty array for its second
            // argument.
            NewLevelAround(order, new[] { own }, sitePos, frameRot, keeps, clears);
            return OwnPieceRules.ReadyToGoBack(own, new PieceBox[0], keeps, clears);
        }

        private LogWatch Watch
        {
            // Created on first use and kept in _logWatch, so every later step talks to the same
            // watcher.
            get { return _logWatch = _logWatch ?? new LogWatch(Citizen, Ai); }
        }

        // Readies the site: clearing it, then shaping the ground, then asking
        // for the frame to go up. True while there's nothing to put up yet.
        private bool Prepare(BuildOrderRecord order, float dt)
        {
            // When builders are free, clearing and shaping are skipped. They stand idle with the
            // tool away and ask the site to prepare at once, at most every 5 seconds of Time.time:
            // asked at 10 s, the next ask comes at 15 s or later.
            if (Colony.Creative.BuildersFree() &&
                (order.State == BuildState.Clearing || order.State == BuildState.Shaping))
            {
                Ai.Idle();
                PutToolAway();
                if (Time.time >= _prepareAskedAt + 5f)
                {
                    _prepareAskedAt = Time.time;
                    Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId +
                        " site is prepared at once (creative)");
                    _site.RequestPrepareNow();
                }
                // True even after the ask, so nothing is put up until the state itself has moved
                // on.
                return true;
            }
            switch (order.State)
            {
                case BuildState.Waiting:
                    // The hut hasn't chosen the spot yet.
                    Ai.Idle();
                    return true;
                case BuildState.Clearing:
                {
                    // True from ClearSite means the site still holds up the building, so the step
                    // ends there.
                    if (ClearSite(order.State, dt))
                    {
                        return true;
                    }
                    // Takes home what was carried off the site first
                    if (Citizen.Carry.Total > 0 && _hut != null && !_keepCarry)
                    {
                        DeliverHome(dt);
                        return true;
                    }
                    // Clearing is done. The call still returns true, so building waits until the
                    // site's state has changed.
                    Ask(BuildState.Shaping);
                    return true;
                }
                case BuildState.Shaping:
                {
                    // Ground still being shaped keeps them on it; once it's done, Building is
                    // asked for.
                    if (ShapeGround(order, dt))
                    {
                        return true;
                    }
                    Ask(BuildState.Building);
                    return true;
                }
                default:
                    // Clears again what's come onto the site in the meantime; a
                    // remove order knocks down what it stands for, not what's on it.
                    if (order.Kind != OrderKind.Remove && ClearSite(order.State, dt))
                    {
                        return true;
                    }
                    // The tool is put away before returning false, which lets the caller go on to
                    // putting pieces up.
                    PutToolAway();
                    return false;
            }
        }

        private void Ask(BuildState next)
        {
            // They stand idle with the tool put away on every call, even when the ask itself is
            // skipped.
            Ai.Idle();
            PutToolAway();
            // Asked once, and asked again only when the last go didn't land
            if (_asked == next && !_askAgain.Ready(Time.time))
            {
                return;
            }
            // The log and PlaceSpots run only on the first ask for a state. For Building, the
            // spots are placed before the site is asked.
            if (_asked != next)
            {
                Log.Info(string.Format("{0}: the {1} site is {2}; next: {3}",
                    Citizen.CitizenName, _site.Building.TypeId,
                    next == BuildState.Shaping ? "clear" : "flat", next));
                if (next == BuildState.Building) PlaceSpots();
            }
            _asked = next;
            _askAgain.Start(Time.time);
            // _fetch is dropped each time the site is asked to advance.
            _fetch = null;
            _site.RequestAdvance(next);
        }

        // Works through what's on the site, one thing at a time. True while
        // the site still holds up the building.
        private bool ClearSite(BuildState state, float dt)
        {
            // True only in the Clearing state; it goes to ChooseThing and from there to the scan.
            bool trees = state == BuildState.Clearing;
            // A thing that has gone counts as progress here, once, before the block below ends it.
            if (_thing != null && _thing.IsGone)
            {
                Progress();
            }
            if (_thing != null)
            {
                // A thing is dropped when it's gone or after more than MaxSwingsPerThing swings.
                // The watcher is told about a felled tree or a broken log before EndThing runs,
                // because EndThing zeroes _fallDir and the rest of the per-thing fields.
                if (_thing.IsGone || _thingSwings > MaxSwingsPerThing)
                {
                    if (!_thing.IsGone)
                    {
                        Log.Info(Citizen.CitizenName + " gives up on " + Utils.GetPrefabName(_thing.Root) +
                            " on the site for now");
                        GiveUpOn(_thing);
                    }
                    else if (_thing.Kind == ClearKind.Tree)
                    {
                        Watch.AfterFelling(_thingPos, _fallDir, _thingName);
                    }
                    else if (_thing.Kind == ClearKind.Log)
                    {
                        Watch.AfterBreak(_thingPos, _thingName);
                    }
                    EndThing();
                }
            }
            // While the watcher is busy with what fell or broke, nothing new is chosen, and the
            // stuck check starts over on every step.
            if (Watch.Active)
            {
                Citizen.Status = "$vc_status_clearing_site";
                Watch.Step();
                _walkStuck.Reset();
                return true;
            }
            if (_thing == null)
            {
                // The site is looked over at most every 4 seconds. Take and EndThing set
                // _lookTimer to 0, so the first call after a thing is done looks at once.
                _lookTimer -= dt;
                if (_lookTimer <= 0f)
                {
                    _lookTimer = 4f;
                    bool waited;
                    // _prepWaiting is false when a thing was chosen; otherwise it's whether
                    // anything at all was seen on the site.
                    _prepWaiting = ChooseThing(trees, out waited) ? false : waited;
                }
                // A leftover of an old colony building is taken down by hand
                if (_clear != null)
                {
                    // Take sets _clear, not _thing, for a leftover, so this returns true and
                    // nothing below works on it.
                    return true;
                }
                if (_thing == null)
                {
                    // With nothing chosen, SitePrep decides from the state and _prepWaiting
                    // whether the site still holds up the building.
                    bool holds = SitePrep.HoldsUpBuilding(state, false, _prepWaiting);
                    if (holds)
                    {
                        if (_prepNeeds.Length > 0)
                        {
                            WaitForWhatsMissing();
                        }
                        else
                        {
                            Ai.Idle();
                        }
                        // WaitOnPlayer gets the hut level asked for by the last look, or 0 when
                        // none was.
                        WaitOnPlayer(_prepLevel, false);
                    }
                    return holds;
                }
            }
            Citizen.Status = "$vc_status_clearing_site";
            // A chosen thing always returns true, whether or not this step got to swing.
            WorkOnThing(dt);
            return true;
        }

        // Looks the site over and takes the nearest thing it has the tool for;
        // otherwise reports what's needed or what's in the way.
        private bool ChooseThing(bool items, out bool anything)
        {
            BuildOrderRecord order = _site.Order;
            float groundLevel = _site.transform.position.y;
            // A NaN ground means none is set. The scan runs from 3 m below the lower of the
            // order's ground and the site's height, up to 12 m above the site: a site at y 20 with
            // ground 18.5 is scanned from 15.5 to 32.
            float ground = order != null && !float.IsNaN(order.Ground)
                ? Mathf.Min(order.Ground, groundLevel) : groundLevel;
            float buildFrom = ground - 3f;
            // Scan fills _things, _siteBlockers and _heldRocks from the footprint; the items flag
            // is true only while clearing.
            SiteScanner.Scan(_siteFootprint, buildFrom, groundLevel + 12f,
                _site.Building, null, _site.MatchesPlan, items, _things, _siteBlockers, null, null,
                _heldRocks);
            SiteScanner.AddDoorLandings(_site.DoorLandings, buildFrom,
                groundLevel + 12f, _site.Building, _site.MatchesPlan, _things);
            // Plants are dropped from the list unless the order's kind clears plants.
            if (order != null && !SiteRules.ClearsPlants(order.Kind))
            {
                _things.RemoveAll(t => t.Kind == ClearKind.Plant);
            }
            // Things left after enough give-ups are taken out. Whether one can be left depends on
            // whether it stands where the building goes.
            _things.RemoveAll(t => _giveUps.Left(t.Key, InTheBuilding(t)));
            // Set before the tool checks, so it's true even when nothing below can be taken.
            anything = _things.Count > 0 || _heldRocks.Count > 0;
            // Logged only once, through _toldHeldRock.
            if (_heldRocks.Count > 0 && !_toldHeldRock)
            {
                Log.Info(Citizen.CitizenName + ": the " + _site.Building.TypeId +
                    " site waits: a rock another building rests on stands where it goes");
                _toldHeldRock = true;
            }
            Vector3 me = Citizen.transform.position;
            List<ToolInfo> atHand = null;
            SiteNeeds needs = new SiteNeeds();
            // A held rock counts as in the way from the start, so blocked is set even when _things
            // is empty.
            string blocked = _heldRocks.Count > 0 ? ThingToken(ClearKind.Rock) : null;
            // Sorted by kind first, in enum order, then by distance, so a near thing of a later
            // kind never comes before a far one of an earlier kind.
            foreach (SiteThing thing in _things.OrderBy(t => t.Kind).ThenBy(t => Vector3.Distance(me, t.Position)))
            {
                // Things blocked since a give-up are skipped for now; only the first such token is
                // kept for the message.
                if (_badThings.IsBlocked(thing.Key, Time.time))
                {
                    blocked = blocked ?? ThingToken(thing.Kind);
                    continue;
                }
                // Things with no tool kind are taken at once. For the rest, AtHand is read once
                // per look, on the first thing that needs a tool, and checked against the thing's
                // tier and Level.
                ToolKind? kind = SiteCheck.ToolFor(thing.Kind);
                if (kind != null)
                {
                    atHand = atHand ?? AtHand();
                    int levelWanted;
                    ToolInfo carried;
                    ToolNeed need = ToolChoice.ForLevel(atHand, kind.Value, thing.Tier, Level,
                        out carried, out levelWanted);
                    // A missing or weak tool adds a need and moves on to the next thing. Only a
                    // need for a higher hut level passes its level along; the others pass 0.
                    if (need != ToolNeed.Ready)
                    {
                        needs.Add(NeedText(need, kind.Value, thing.Tier, levelWanted, ThingName(thing)),
                            need == ToolNeed.HutLevel ? levelWanted : 0);
                        continue;
                    }
                }
                // The first thing that can be worked is taken, and any reported needs and the
                // wanted hut level are cleared.
                ReportPrepNeeds("");
                _prepLevel = 0;
                Take(thing);
                return true;
            }
            // Nothing could be taken: needs are shown, reported and told.
            if (needs.Text != null)
            {
                Citizen.Status = "$vc_status_needs " + needs.Text;
                ReportPrepNeeds(needs.Text);
                Tell(needs.Text);
            }
            else
            {
                ReportPrepNeeds("");
            }
            // The in-the-way status shows only when there are no needs. It's cleared once nothing
            // is blocked, and only if it was reported before.
            if (blocked != null && needs.Text == null)
            {
                Citizen.Status = "$vc_status_in_the_way " + blocked;
                ReportBlocked(blocked);
                _prepBlocked = true;
            }
            else if (blocked == null && _prepBlocked)
            {
                ReportBlocked("");
                _prepBlocked = false;
            }
            // Kept for WaitOnPlayer in ClearSite.
            _prepLevel = needs.Level;
            return false;
        }

        private void Take(SiteThing thing)
        {
            // Name and position are kept for the log and the watcher; stuck tracking and the swing
            // count start over.
            _thingName = Utils.GetPrefabName(thing.Root);
            _thingPos = thing.Position;
            _walkStuck.Reset();
            _thingSwings = 0;
            // A leftover goes into _clear instead of _thing, and _lookTimer is zeroed.
            if (thing.Kind == ClearKind.Leftover)
            {
                _clear = thing.Piece;
                _lookTimer = 0f;
                Log.Info(string.Format("{0} takes down {1} at {2}, a leftover of an old colony building on the site",
                    Citizen.CitizenName, Utils.GetPrefabName(thing.Root), thing.Position));
                return;
            }
            _thing = thing;
        }

        private void WorkOnThing(float dt)
        {
            SiteThing thing = _thing;
            // Read again on every call, so the watcher and the logs get where it is now.
            _thingPos = thing.Position;
            switch (thing.Kind)
            {
                case ClearKind.Item:
                {
                    PutToolAway();
                    bool gone;
                    // When PickUp reports it's done, the thing ends; with gone set, it's also
                    // given up on.
                    if (PickUp(thing.Root.GetComponent<ItemDrop>(), out gone, int.MaxValue))
                    {
                        if (gone)
                        {
                            GiveUpOn(thing);
                        }
                        EndThing();
                    }
                    return;
                }
                case ClearKind.Tree:
                case ClearKind.Log:
                case ClearKind.Stump:
                {
                    // ReadyToChop ends the thing itself when there's no fit axe or no fall can be
                    // planned.
                    if (!ReadyToChop(thing))
                    {
                        return;
                    }
                    // A log that keeps moving where it lies is left for a while
                    if (thing.Kind == ClearKind.Log && Watch.GaveUpOn(thing.Root))
                    {
                        Log.Info(Citizen.CitizenName + "'s " + _thingName +
                            " keeps moving where it lies; they leave it for a minute.");
                        GiveUpOn(thing);
                        EndThing();
                        return;
                    }
                    // While a log is still moving, the watcher is told with its speed and the
                    // swing is held back for this call.
                    if (thing.Kind == ClearKind.Log && Watch.PausesSwing(thing.Root))
                    {
                        Watch.AfterBreak(thing.Position,
                            _thingName + string.Format(" (moving, {0:0.00} m/s)",
                                Watch.LastSeenSpeed));
                        return;
                    }
                    break;
                }
                case ClearKind.Rock:
                    // Without a pickaxe fit for the rock's tier, the thing ends.
                    if (!HoldTool(ToolKind.Pickaxe, thing.Tier))
                    {
                        EndThing();
                        return;
                    }
                    break;
                // Any other kind is worked with empty hands.
                default:
                    PutToolAway();
                    break;
            }
            // RockBox also gives a box for anything with an area of its own, so rock covers those
            // too.
            Bounds? box = RockBox(thing);
            bool rock = box != null;
            // Where to aim at and stand for a rock is worked out once per rock
            if (rock && _standFor != thing.Key)
            {
                // Keyed by thing.Key; EndThing clears _standFor, so the next rock is worked out
                // anew.
                _standAim = WorkPoint(thing);
                _standSpot = RockStand(_standAim);
                _standFor = thing.Key;
                Bounds r = box.Value;
                Log.Info(string.Format("{0} goes for {1} ({2:0.0}, {3:0.0}, {4:0.0}; ",
                        Citizen.CitizenName, Utils.GetPrefabName(thing.Root),
                        r.center.x, r.center.y, r.center.z) +
                    string.Format("{0:0.0} x {1:0.0} x {2:0.0} m): aims at ({3:0.0}, {4:0.0}, {5:0.0}), ",
                        r.size.x, r.size.y, r.size.z, _standAim.x, _standAim.y, _standAim.z) +
                    string.Format("stands at ({0:0.0}, {1:0.0}, {2:0.0}); they are at {3}",
                        _standSpot.x, _standSpot.y, _standSpot.z,
                        Citizen.transform.position));
            }
            // For anything else, the work point is found again on every call, following where they
            // stand.
            Vector3 at = rock ? _standAim : WorkPoint(thing);
            // A planned fall: they plant themselves behind the trunk first
            bool behindTree = thing.Kind == ClearKind.Tree && _fallPlanned && !_treeFromAnywhere;
            // Behind the trunk for a planned fall, the chosen spot for a rock, otherwise the work
            // point itself.
            Vector3 stand = behindTree ? BehindTree(at) : rock ? _standSpot : at;
            // They stop within 0.8 m of a spot picked on purpose, and within RingSpacing
            // otherwise.
            if (!WalkUpTo(stand, thing, behindTree || rock ? 0.8f : RingSpacing,
                    behindTree))
            {
                return;
            }
            float strike = 0.6f;
            // The callback lands only if the thing is still the one worked on when the swing
            // strikes.
            SwingWhenReady(at, strike, dt, () => LandOnThing(thing));
        }

        // Walks up to the point; a rock that can't be got round is broken
        // from where they stand.
        private bool WalkUpTo(Vector3 at, SiteThing thing, float stop, bool behindTree)
        {
            // After choosing to break a rock from where they are, they stay put while RockWork
            // allows it, given their distance to its box and how many walk-backs there have been.
            if (_fromHere == thing.Key)
            {
                Bounds? rock = RockBox(thing);
                Vector3 here = Citizen.transform.position;
                float off = rock.HasValue ? Vector3.Distance(here, rock.Value.ClosestPoint(here)) : float.MaxValue;
                if (RockWork.KeepsFromHere(rock.HasValue, off, _fromHereWalkBacks))
                {
                    Ai.Idle();
                    return true;
                }
                // Leaving from-here counts a walk-back and sends them to walk to the point again.
                _fromHere = null;
                _fromHereWalkBacks++;
                Log.Info(string.Format("{0} is {1:0.0} m off {2}: walks back to it ({3} of {4})",
                    Citizen.CitizenName, off, Utils.GetPrefabName(thing.Root),
                    _fromHereWalkBacks, 3));
            }
            // When GoTo reports them there, stuck tracking starts over.
            if (Ai.GoTo(at, stop, false))
            {
                _walkStuck.Reset();
                return true;
            }
            // The walk isn't judged as stuck while the body is mid-attack.
            if (Citizen.Body.InAttack())
            {
                return false;
            }
            // The stuck check is fed the flat distance to the point. When it trips, they first try
            // breaking a rock from where they stand.
            if (_walkStuck.Update(Utils.DistanceXZ(Citizen.transform.position, at), Time.time))
            {
                _walkStuck.Reset();
                Vector3 here = Citizen.transform.position;
                Bounds? rock = RockBox(thing);
                float off = rock.HasValue ? Vector3.Distance(here, rock.Value.ClosestPoint(here)) : float.MaxValue;
                if (RockWork.FromHere(true, rock.HasValue, off))
                {
                    Log.Info(string.Format("{0} can't get round to {1}; breaks it from where they stand, {2:0.0} m off",
                        Citizen.CitizenName, Utils.GetPrefabName(thing.Root), off));
                    // The walk-back count starts at 0 only for a new rock; for the same rock it
                    // carries on, and RockWork weighs it.
                    if (_fromHereOf != thing.Key)
                    {
                        _fromHereWalkBacks = 0;
                    }
                    _fromHereOf = thing.Key;
                    _fromHere = thing.Key;
                    return true;
                }
                // Out of reach behind the tree: fell it from where they can get to
                if (behindTree)
                {
                    Log.Info(Citizen.CitizenName + " can't get behind " + Utils.GetPrefabName(thing.Root) +
                        "; they fell it from where they can get to");
                    // With _treeFromAnywhere set, the next call doesn't use the behind-the-trunk
                    // spot and they walk to the trunk's point.
                    _treeFromAnywhere = true;
                    return false;
                }
                Log.Info(Citizen.CitizenName + " can't get to " + Utils.GetPrefabName(thing.Root) +
                    " on the site; trying again later");
                // Anything else they can't reach is given up on and ended, so the next look picks
                // again.
                GiveUpOn(thing);
                EndThing();
            }
            return false;
        }

        // Where to stand behind the trunk for the planned fall, worked out once
        // per trunk and fall direction.
        private Vector3 BehindTree(Vector3 trunk)
        {
            // Cached by trunk position and fall direction; a changed fall works the spot out
            // again.
            if (_behindFor == trunk && _behindFall == _fallDir)
            {
                return _behindSpot;
            }
            _behindFor = trunk;
            _behindFall = _fallDir;
            // The anchor is 2 m from the trunk against the fall, on the ground: a trunk at (10, y,
            // 5) falling towards (1, 0, 0) gives (8, ground, 5).
            Vector3 anchor = trunk - _fallDir * 2f;
            anchor.y = ZoneSystem.instance.GetGroundHeight(anchor);
            // The tree being felled is left out of what blocks a spot.
            Vector3? found = StandNear(StandCandidates.BehindTree(CoreVectors.V(trunk),
                CoreVectors.V(_fallDir), 2f), anchor, _thing?.Root);
            // With no spot, _behindFor is zeroed so the cache can't match, and the trunk itself is
            // returned.
            if (found == null)
            {
                Log.Info(Citizen.CitizenName + " has nowhere to stand behind the tree at " + At(trunk) +
                    " clear of a fire; they fell it from the side they come from");
                _treeFromAnywhere = true;
                _behindFor = Vector3.zero;
                return trunk;
            }
            _behindSpot = found.Value;
            return _behindSpot;
        }

        // Picks a place to stand among the candidates, clear of fires and
        // reachable from where they are now.
        private Vector3? StandNear(List<Vec3> candidates, Vector3 old, GameObject without,
            int ways = 4)
        {
            // The anchor is set on the ground. The object given is left out of the check, ways
            // goes into WayChecks (4 by default, 8 from RockStand), and old is also the fallback
            // passed to TryPick.
            Vector3 from = Citizen.transform.position;
            return (without != null ? Ai.Stand.Without(without) : Ai.Stand).TryPick(
                new StandAsk
                {
                    Anchor = new Vec3(old.x, ZoneSystem.instance.GetGroundHeight(old), old.z),
                    Candidates = candidates,
                    Fires = StandWorld.Fires(Citizen.ColonyId),
                    WayFrom = CoreVectors.V(from),
                    WayChecks = ways
                }, old);
        }

        // One swing landing on the thing being worked on.
        private void LandOnThing(SiteThing thing)
        {
            // The callback can come after the thing has changed or gone; such a swing does nothing
            // and isn't counted.
            if (!ReferenceEquals(thing, _thing) || thing.IsGone)
            {
                return;
            }
            _thingSwings++;
            switch (thing.Kind)
            {
                case ClearKind.Rock:
                    SiteClearer.HitRock(thing, _tool, Citizen.Body);
                    // Each swing at a rock, tree, log or stump wears the tool by 1; clearing by
                    // hand wears nothing.
                    Citizen.Gear.Wear(_tool, 1f);
                    return;
                case ClearKind.Tree:
                    // Only the first swing on a tree with a planned fall is logged, with the angle
                    // between where they stand and the fall direction.
                    if (_thingSwings == 1 && _fallDir != Vector3.zero)
                    {
                        Vector3 fromTrunk = Citizen.transform.position - thing.Root.transform.position;
                        fromTrunk.y = 0f;
                        Log.Info(string.Format("{0} fells {1}: it is to fall towards ({2:0.0}, {3:0.0}); ",
                                Citizen.CitizenName, Utils.GetPrefabName(thing.Root), _fallDir.x, _fallDir.z) +
                            string.Format("they stand {0:0} degrees from that, {1:0.0} m from the trunk",
                                Vector3.Angle(fromTrunk, new Vector3(_fallDir.x, 0f, _fallDir.z)),
                                fromTrunk.magnitude) +
                            (_treeFromAnywhere ? " (from where they could get to: behind it was out of reach)" : ""));
                    }
                    // A tree is chopped along the planned fall; logs and stumps get a zero
                    // direction.
                    SiteClearer.Chop(thing, _tool, Citizen.Body, _fallDir);
                    Citizen.Gear.Wear(_tool, 1f);
                    return;
                case ClearKind.Log:
                case ClearKind.Stump:
                    SiteClearer.Chop(thing, _tool, Citizen.Body, Vector3.zero);
                    Citizen.Gear.Wear(_tool, 1f);
                    return;
                default:
                    SiteClearer.ClearByHand(thing, Citizen.Body);
                    return;
            }
        }

        // The old pieces still standing that are to be taken away before the
        // frame goes up.
        private HashSet<GameObject> OldPiecesComingDown()
        {
            HashSet<GameObject> coming = new HashSet<GameObject>();
            BuildOrderRecord order = _site.Order;
            // An empty set comes back with no order or nothing to take away.
            if (order == null || _takeAway.Count == 0)
            {
                return coming;
            }
            // Standing pieces are read once and searched for each index.
            List<Piece> standing = SitePieces();
            for (int i = 0; i < _takeAway.Count; i++)
            {
                // Indexes already in TakenAway are skipped, and a piece that can't be found
                // standing is left out.
                if (order.TakenAway.Contains(i))
                {
                    continue;
                }
                Piece piece = PiecePlacer.FindStanding(_takeAway[i], standing);
                if (piece != null)
                {
                    coming.Add(piece.gameObject);
                }
            }
            return coming;
        }

        // Holds the axe and, for a tree, plans which way it falls: clear of
        // buildings, and of the areas kept clear of falls where that's possible.
        private bool ReadyToChop(SiteThing thing)
        {
            // Without an axe fit for the tier, the thing ends and there's no swing.
            if (!HoldTool(ToolKind.Axe, thing.Tier))
            {
                EndThing();
                return false;
            }
            // Only a tree needs a plan, and it's made once per thing until EndThing clears
            // _fallPlanned.
            if (thing.Kind != ClearKind.Tree || _fallPlanned)
            {
                return true;
            }
            // away runs from the footprint's centre to the trunk; it goes to the planner with the
            // building and the old pieces still to come down.
            Vector3 away = thing.Root.transform.position - CoreVectors.U(_siteFootprint.Centre);
            List<Footprint> keptClear = AreaGround.KeptClearOfFalls(Colony.AreaPost.Areas());
            // The first try keeps falls out of the areas kept clear; with no such areas, or no
            // fall that fits, a second try plans without them.
            Vector3? fall = keptClear.Count > 0
                ? Chopper.PlanFall(thing.Root, away, _site.Building.gameObject, OldPiecesComingDown(),
                    false, keptClear, false)
                : null;
            if (fall == null)
            {
                fall = Chopper.PlanFall(thing.Root, away, _site.Building.gameObject, OldPiecesComingDown(),
                    false, null, false);
            }
            // With no fall either way, the tree is given up on and stays.
            if (fall == null)
            {
                Log.Info(Citizen.CitizenName + " can't fell " + Utils.GetPrefabName(thing.Root) +
                    " without hitting a building; it stays in the way");
                GiveUpOn(thing);
                EndThing();
                return false;
            }
            _fallDir = fall.Value;
            _fallPlanned = true;
            return true;
        }

        private void GiveUpOn(SiteThing thing)
        {
            // Each give-up blocks the thing for a time in _badThings and adds to its count in
            // _giveUps.
            _badThings.Add(thing.Key, Time.time);
            _giveUps.Add(thing.Key);
            // Logged only once Left says the thing may be left.
            if (_giveUps.Left(thing.Key, InTheBuilding(thing)))
            {
                Log.Info(Citizen.CitizenName + " leaves " + Utils.GetPrefabName(thing.Root) + " on the " +
                    _site.Building.TypeId + " site: given up on 3 times, and it isn't where the building goes;" +
                    " the building goes up without clearing it");
            }
        }

        // Whether the thing stands where the building itself goes.
        private bool InTheBuilding(SiteThing thing)
        {
            // Kinds that don't hold up the site never count as in the building.
            if (!SiteGiveUps.HoldsTheSite(thing.Kind))
            {
                return false;
            }
            if (_siteFootprint == null)
            {
                // With no footprint, anything of a holding kind counts.
                return true;
            }
            // The footprint is shrunk by 0.5 m, so a thing only touching its edge doesn't count.
            Footprint inner = _siteFootprint.Grow(-0.5f);
            Bounds? box = thing.Area != null ? thing.Area.bounds : SolidBounds(thing.Root);
            // A box counts when it overlaps the design's height span and reaches into the inner
            // footprint: a rock from y 9 to 11 against a design from 10 to 16 overlaps.
            if (box.HasValue)
            {
                return box.Value.max.y >= _designBottom && box.Value.min.y <= _designTop &&
                    SiteScanner.Reaches(inner, box.Value);
            }
            Vector3 at = thing.Position;
            // Without a box, the position itself has to lie within the height span and the inner
            // footprint.
            return at.y >= _designBottom && at.y <= _designTop && inner.Contains(CoreVectors.V(at));
        }

        // The box of a rock or of a thing with an area of its own; the last
        // rock's box is kept.
        private Bounds? RockBox(SiteThing thing)
        {
            if (thing.Area != null)
            {
                // An area's bounds are read fresh each time, whatever the kind.
                return thing.Area.bounds;
            }
            if (thing.Kind != ClearKind.Rock)
            {
                return null;
            }
            // A rock's solid bounds are cached for the last root only. A null root never matches
            // the cache, so it's worked out again.
            if (thing.Root != null && thing.Root == _rockBoxRoot)
            {
                return _rockBoxOf;
            }
            _rockBoxRoot = thing.Root;
            _rockBoxOf = SolidBounds(thing.Root);
            return _rockBoxOf;
        }

        // The bounds of all enabled, solid colliders under the object.
        private static Bounds? SolidBounds(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            Bounds? box = null;
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                // Trigger and disabled colliders are skipped, so the result is null when none is
                // left.
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                if (box.HasValue)
                {
                    // Bounds is a struct, so it's copied out of the nullable, grown and stored
                    // back.
                    Bounds grown = box.Value;
                    grown.Encapsulate(collider.bounds);
                    box = grown;
                }
                else
                {
                    box = collider.bounds;
                }
            }
            return box;
        }

        // The point to swing at: the side of a rock facing the site's centre,
        // the nearest point along a log, or the thing's own position.
        private Vector3 WorkPoint(SiteThing thing)
        {
            Vector3 me = Citizen.transform.position;
            Bounds? box = RockBox(thing);
            if (box.HasValue)
            {
                // The point on the box nearest a spot over the site's centre, 1 m above the ground
                // there but kept within the box's height: ground 20 and a rock from y 19 to 20.5
                // give height 20.5.
                Bounds r = box.Value;
                Vector3 centre = CoreVectors.U(_siteFootprint.Centre);
                float ground = ZoneSystem.instance.GetGroundHeight(centre);
                return r.ClosestPoint(new Vector3(centre.x, Mathf.Clamp(ground + 1f, r.min.y, r.max.y), centre.z));
            }
            Vector3 start;
            Vector3 end;
            float radius;
            // For a log with a known shape, the point on its axis nearest them, clamped between
            // its ends; a near-zero length gives the start. A log from (0,0,0) to (4,0,0) with
            // them at (1,0,3) gives share 0.25 and the point (1,0,0).
            if (thing.Kind == ClearKind.Log && ChopShape.TryGet(thing.Root, out start, out end, out radius))
            {
                Vector3 along = end - start;
                float share = along.sqrMagnitude < 0.0001f
                    ? 0f
                    : Mathf.Clamp01(Vector3.Dot(me - start, along) / along.sqrMagnitude);
                return start + along * share;
            }
            return thing.Position;
        }

        // Where to stand for a rock: stepped out from the side aimed at.
        private Vector3 RockStand(Vector3 side)
        {
            Vector3 from = Citizen.transform.position;
            // Candidates step out from the aimed side towards the site's centre, towards them, and
            // along the four flat axes.
            List<Vec3> candidates = StandCandidates.Steps(CoreVectors.V(side),
                new[] {
                    CoreVectors.V(CoreVectors.U(_siteFootprint.Centre) - side),
                    CoreVectors.V(from - side),
                    CoreVectors.V(Vector3.forward), CoreVectors.V(Vector3.back),
                    CoreVectors.V(Vector3.right), CoreVectors.V(Vector3.left) },
                0.6f, 4f);
            // With no candidates, they stand at the side itself.
            if (candidates.Count == 0)
            {
                return side;
            }
            // The first candidate, set on the ground, is both the anchor and the fallback when
            // StandNear finds nothing.
            Vector3 anchor = CoreVectors.U(candidates[0]);
            anchor.y = ZoneSystem.instance.GetGroundHeight(anchor);
            Vector3? found = StandNear(candidates, anchor, null, 8);
            return found ?? anchor;
        }

        // A free side of a chest to stand at, preferring one clear of doors.
        internal static bool OpenSideOf(Transform chest, out Vector3 spot)
        {
            // Set to the chest first, so spot has a value even when false is returned.
            spot = chest.position;
            StandAsk ask = new StandAsk
            {
                Anchor = CoreVectors.V(chest.position),
                Ground = StandOn.AsGiven,
                Candidates = StandCandidates.Sides(CoreVectors.V(chest.position),
                    CoreVectors.V(chest.forward), CoreVectors.V(chest.right), ChestSide),
                Fires = StandWorld.Fires(null),
                Doors = StandWorld.Doors(),
                WallFrom = CoreVectors.V(chest.position)
            };
            StandResult stand = StandPlace.Rank(ask, StandWorld.NoWays);
            // Tried first keeping clear of doors, then once more without them, so a chest whose
            // only free sides face doors still gets a spot.
            if (!stand.Found)
            {
                ask.Doors = null;
                stand = StandPlace.Rank(ask, StandWorld.NoWays);
            }
            if (!stand.Found)
            {
                return false;
            }
            spot = CoreVectors.U(stand.Spot);
            return true;
        }

        private void EndThing()
        {
            // _lookTimer is zeroed too, so the next ClearSite looks at once; _clear and the rock
            // box cache are left as they are.
            _standFor = null;
            _fromHere = null;
            _fallPlanned = false;
            _fallDir = Vector3.zero;
            _thing = null;
            _thingSwings = 0;
            _treeFromAnywhere = false;
            _lookTimer = 0f;
        }

        // The thing's token, with the kind of tree where it's known
        private static string ThingName(SiteThing thing)
        {
            string token = ThingToken(thing.Kind);
            // Only a tree with a root gets its kind added, as "token (tree)"; an empty tree token
            // leaves the plain token.
            if (thing.Kind != ClearKind.Tree || thing.Root == null)
            {
                return token;
            }
            string tree = TreeKinds.Token(TreeKinds.Of(Utils.GetPrefabName(thing.Root)));
            return tree.Length > 0 ? token + " (" + tree + ")" : token;
        }
    }
}
