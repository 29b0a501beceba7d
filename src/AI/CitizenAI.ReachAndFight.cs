/*
 * Part of the settler brain: it checks whether walls, pieces or the walking map block a goal,
 * reaches chests, and decides when a settler stands up to a monster, how they fight it and when
 * they give up. It also heals settlers slowly, bends cached routes round burning fires, and
 * exposes test and watch hooks. The fight state (_fightTarget, _blowLeftFrom and _putAwayForFight)
 * is set by StartFight and Aim, and cleared by EndFight, ForgetFight or GiveUpFight. FightOff
 * drives the fight each tick until one of those ends it. Routes are read and rewritten through the
 * s_path accessor, so BaseAI walks the changed list.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using Object = UnityEngine.Object;

namespace VikingColonies.AI
{
    public partial class CitizenAI : BaseAI
    {
        /// <summary>A cached walking route, for the watch command's COST column.</summary>
        internal System.Collections.Generic.List<Vector3> WayForTest()
        { System.Collections.Generic.List<Vector3> w = s_path.Invoke(this); return w == null ? new System.Collections.Generic.List<Vector3>() : new System.Collections.Generic.List<Vector3>(w); }

        /// <summary>The watch command's WHY column: the cached route's end, and the nearest door.</summary>
        internal string WatchState()
        {
            StringBuilder w = new StringBuilder();
            // Reads BaseAI's cached route through the s_path accessor; it is null when no route
            // has been planned.
            System.Collections.Generic.List<Vector3> path = s_path.Invoke(this);
            if (path != null && path.Count > 0)
            {
                Vector3 end = path[path.Count - 1];
                w.Append(string.Format("path {0} points to ({1:0.0}, {2:0.0})", path.Count, end.x, end.z));
            }
            else w.Append("no path");
            if (_hasGoal) w.Append(string.Format(", goal ({0:0.0}, {1:0.0}) {2:0.0} m off", _goal.x, _goal.z, Utils.DistanceXZ(transform.position, _goal)));
            // Starting nearD at 4 means only doors nearer than 4 m on the ground plane are
            // reported; on a tie the first door scanned is kept.
            Door nearDoor = null; float nearD = 4f;
            foreach (Door d in WorldScan.Doors()) { if (d == null) continue; float dd = Utils.DistanceXZ(d.transform.position, transform.position); if (dd < nearD) { nearD = dd; nearDoor = d; } }
            if (nearDoor != null) w.Append(string.Format(", {0} {1:0.0} m, {2}", Utils.GetPrefabName(nearDoor.gameObject), nearD, DoorUser.IsOpen(nearDoor) ? "open" : "closed"));
            if (_doors.Busy) w.Append(", going through a door");
            if (_indoors != IndoorReason.None) w.Append(string.Format(", indoors: {0}", _indoors));
            // The test walk shows only while the current time is still before its deadline.
            if (UnityEngine.Time.time < _testWalkUntil) w.Append(string.Format(", test walk to ({0:0.0}, {1:0.0})", _testWalkTo.x, _testWalkTo.z));
            return w.ToString();
        }

        /// <summary>The colony-gone tracker, for tests.</summary>
        internal string ColonyGoneForTest => _colonyGone.Streak + " in a row, last " + _colonyGone.Last;

        /// <summary>How many times this worker has gone through a door, for the watch list.</summary>
        internal int DoorPasses => _doors.Passes;

        /// <summary>A piece on the line to the goal, at chest height, that is not the goal's own piece.</summary>
        private bool WallBetween(Vector3 goal)
        {
            // The mask is looked up on first use and kept in a static; if the lookup yields 0, it
            // is tried again on the next call.
            if (s_wallMask == 0) s_wallMask = LayerMask.GetMask("piece");
            // Both ends are raised 0.4 m, so the line runs above the floor rather than along it.
            Vector3 from = transform.position + Vector3.up * 0.4f;
            Vector3 to = goal + Vector3.up * 0.4f;
            RaycastHit hit;
            // Linecast reports only the first collider hit, and trigger colliders are ignored.
            if (!Physics.Linecast(from, to, out hit, s_wallMask, QueryTriggerInteraction.Ignore)) return false;
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            // A hit without a Piece counts as a wall. A piece standing within 0.5 m of the goal on
            // the ground plane is taken to be the goal's own piece. For example, a chest at the
            // goal hit 0.2 m off returns false.
            return piece == null || Utils.DistanceXZ(piece.transform.position, goal) > 0.5f;
        }

        /// <summary>How far short of the goal the game's path ends (float.MaxValue without a path).</summary>
        internal float WayEndGap(Vector3 from, Vector3 to)
        {
            float heightOff;
            return WayEndGap(from, to, out heightOff);
        }

        internal float WayEndGap(Vector3 from, Vector3 to, out float heightOff)
        {
            Vector3 end;
            return WayEndGap(from, to, out heightOff, out end);
        }

        /// <summary>
        /// The other two overloads lead here and throw away the outputs they don't need.
        /// </summary>
        internal float WayEndGap(Vector3 from, Vector3 to, out float heightOff, out Vector3 end)
        {
            // When no path exists, the outputs stay as heightOff = NaN and end = from.
            heightOff = float.NaN;
            end = from;
            Pathfinding finder = Pathfinding.instance;
            // The path is written into the shared static s_way list, so each call overwrites the
            // last. float.MaxValue means there is no pathfinder, the search failed, or the path is
            // empty.
            if (finder == null || !finder.GetPath(from, to, s_way, m_pathAgentType, false, true, false) || s_way.Count == 0) return float.MaxValue;
            end = s_way[s_way.Count - 1];
            // A positive heightOff means the goal lies above the path's end. Example: goal (10, 5,
            // 0) and end (9, 3, 0) give a gap of 1 and a heightOff of 2.
            heightOff = to.y - end.y;
            return Utils.DistanceXZ(end, to);
        }

        internal bool WallTo(Vector3 goal) => WallInTheWay(goal);

        internal static bool ClearFrom(Vector3 from, Vector3 goal)
        {
            // Both rules must hold: the height difference is at most StepReach, and
            // Walls.StructureBetween finds nothing between the points.
            return Mathf.Abs(goal.y - from.y) <= StepReach && !Walls.StructureBetween(from, goal, true);
        }

        /// <summary>Makes BaseAI plan a fresh route on its next move.</summary>
        internal void ForgetPath()
        {
            // The accessor returns a reference, so this assignment writes BaseAI's own field
            // directly.
            s_lastFindPathTime.Invoke(this) = -1000f;
        }

        internal void ForgetDoorsForTest() { _doors.ForgetForTest(); }

        internal void ForgetExplainedForTest() { _doors.ForgetExplainedForTest(); }

        internal System.Collections.Generic.List<Vector3> WayForTest(Vector3 from, Vector3 to)
        {
            // The result goes into a new list rather than s_way, so the caller owns it; it stays
            // empty when there is no pathfinder.
            System.Collections.Generic.List<Vector3> way = new System.Collections.Generic.List<Vector3>();
            if (Pathfinding.instance != null) Pathfinding.instance.GetPath(from, to, way, m_pathAgentType, false, true, false);
            return way;
        }

        internal void ForgetWalkForTest()
        {
            // Clears both the goal and arrival flags, then drops the cached route, so the next
            // walk starts from nothing.
            _hasGoal = false;
            _arrived = false;
            ForgetPath();
            StopMoving();
        }

        internal void TestWalk(Vector3 point, float seconds, bool hurry = false)
        {
            _testWalkTo = point;
            // The deadline is absolute. For example, calling at time 100 with 10 seconds walks
            // until 110.
            _testWalkUntil = UnityEngine.Time.time + seconds;
            _testWalkHurry = hurry;
            // Cleared here so a caller can poll TestWalkDone until the walk finishes.
            TestWalkDone = false;
        }

        internal Job JobForTest => _job;

        /// <summary>Feeds the trapped watch half a minute of standing still, then asks for the rescue.</summary>
        internal bool WedgeForTest()
        {
            Vector3 here = transform.position;
            double now = UnityEngine.Time.time;
            // Feeds one sample every 0.5 s at the same spot, from 31 s ago up to now, which is 63
            // samples in all.
            for (double t = now - 30d - 1d; t <= now; t += 0.5) _trapped.Walking(here.x, here.z, t);
            return RescueIfWedgedInHut();
        }

        /// <summary>Sets the worker burning long enough for the rescue; undoes it when none comes.</summary>
        internal bool BurnForTest()
        {
            // Without a body there is nothing to set alight, so the test reports false at once.
            SEMan se = _citizen.Body != null ? _citizen.Body.GetSEMan() : null;
            if (se == null) return false;
            se.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
            // Backdates the burn by 4 + 1 seconds, so it already looks older than 4 s when the
            // rescue check runs.
            _burningSince = UnityEngine.Time.time - 4f - 1f;
            _burningAt = transform.position;
            if (RescueIfBurning()) return true;
            // With no rescue, the status effect and the burning tracker are both undone, so the
            // test leaves the settler as it was.
            se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            _burningSince = -1f;
            return false;
        }

        internal bool TestWalkDone { get; private set; }

        internal int RefugesGivenUp { get; private set; }

        internal string RefugeForTest => _refugeId;

        internal bool WallBetweenForTest(Vector3 goal) => WallBetweenForReach(goal);

        /// <summary>
        /// Uses Walls.StructureBetween, a different check from WallBetween's single raycast against
        /// the "piece" layer.
        /// </summary>
        internal bool WallBetweenForReach(Vector3 goal) => Walls.StructureBetween(transform.position, goal, true);

        internal bool NothingBetween(Vector3 goal) => !WallBetween(goal);

        internal bool NoWallBetween(Vector3 goal) => !WallBetweenForReach(goal);

        private bool WallInTheWay(Vector3 goal)
        {
            // A wall counts only when both points are on the same storey; a goal on another floor
            // never yields true here.
            return MoveRules.SameStorey(transform.position.y, goal.y) && !NoWallBetween(goal);
        }

        /// <summary>True when no wall stands between the worker and the goal; otherwise they have not arrived.</summary>
        internal bool ThereNoWall(Vector3 goal)
        {
            // Side effect: finding a wall clears _arrived, so a stop beside a wall is not taken as
            // arrival.
            if (!WallInTheWay(goal)) return true;
            _arrived = false;
            return false;
        }

        internal ReachResult Reach(Vector3 goal, ReachKind kind, ReachClock clock, string what, string act)
        {
            // The clock records the goal and the time first, and its own stuck detector then
            // serves the call below.
            clock.For(goal.x, goal.z, UnityEngine.Time.time);
            return Reach(goal, kind, clock.Stuck, what, act);
        }

        internal ReachResult Reach(Vector3 goal, ReachKind kind, StuckDetector stuck, string what = "the chest", string act = "hand over")
        {
            // The row for this kind supplies the stop distance and whether walls on other floors
            // count.
            ReachRow row = ReachRules.For(kind);
            bool floorsCount = row.FloorsCount;
            // ThereNoWall runs only when GoTo reports arrival, because && short-circuits, so
            // _arrived is cleared only in that case.
            bool there = GoTo(goal, row.Stop, false) && ThereNoWall(goal);
            bool throughDoor = !there && UsingDoor;
            if (ReachRules.ResetsStuck(there, throughDoor)) stuck.Reset();
            float distance = Utils.DistanceXZ(transform.position, goal);
            // The stuck detector is fed only while neither arrived nor passing a door, so time
            // spent at a door never counts as stuck.
            bool stuckNow = !there && !throughDoor && stuck.Update(distance, UnityEngine.Time.time);
            // FloorsCount picks the wall test: NoWallBetween checks across floors, while
            // WallInTheWay counts only same-storey walls. Either test runs only when already stuck
            // and DeliverFromHere allows the distance.
            bool walled = stuckNow && MoveRules.DeliverFromHere(true, distance) && (floorsCount ? !NoWallBetween(goal) : WallInTheWay(goal));
            ReachResult result = ReachRules.Decide(there, throughDoor, stuckNow, distance, walled);
            // _lastWallNote is shared by all goals, so this line is logged at most once every
            // LegReach seconds.
            if (result == ReachResult.Walled && UnityEngine.Time.time - _lastWallNote > LegReach)
            {
                _lastWallNote = UnityEngine.Time.time;
                Log.Info(string.Format("{0} can't get to {1} at {2} and won't {3} through the wall; still looking for the way in", _citizen.CitizenName, what, goal, act));
            }
            return result;
        }

        /// <summary>True when nothing but furniture (or the given piece) stands on the line between the two points.</summary>
        internal static bool OnlyFurnitureBetween(Vector3 from, Vector3 goal, Piece own)
        {
            // Both masks are looked up lazily and kept in statics.
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("terrain", "static_solid", "Default");
            Vector3 start = from + Vector3.up * 0.4f;
            Vector3 end = goal + Vector3.up * 0.4f;
            Vector3 line = end - start;
            float length = line.magnitude;
            // Points under 1 cm apart count as clear.
            if (length < 0.01f) return true;
            // Any terrain, static or Default hit means blocked, before any pieces are considered.
            if (Physics.Linecast(start, end, s_groundMask, QueryTriggerInteraction.Ignore)) return false;
            // Hits go into the shared s_furnitureHits buffer, and only as many as it holds are
            // returned.
            int hits = Physics.RaycastNonAlloc(start, line / length, s_furnitureHits, length, s_pieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Piece piece = s_furnitureHits[i].collider != null ? s_furnitureHits[i].collider.GetComponentInParent<Piece>() : null;
                // A piece-layer collider with no Piece above it counts as blocking.
                if (piece == null) return false;
                // The given piece passes whatever its category; any other piece must be Furniture.
                if (piece != own && piece.m_category != Piece.PieceCategory.Furniture) return false;
            }
            return true;
        }

        internal Character FightTarget => _fightTarget;

        /// <summary>
        /// The enemy they are standing up to right now, or — once the fight has ended — the one whose
        /// swing they finish out.
        /// </summary>
        internal Character BlowTarget =>
            FightRules.BlowTarget(
                _fightTarget,
                _blowLeftFrom,
                _citizen.Body != null && _citizen.Body.InAttack());

        /// <summary>Ends the left-over swing blow once it lands or peters out.</summary>
        private void SettleLeftBlow()
        {
            // ReferenceEquals is used so a target Unity has already destroyed still counts as set,
            // which the overloaded == would hide.
            if (ReferenceEquals(_blowLeftFrom, null)) return;
            bool swinging = _citizen.Body != null && _citizen.Body.InAttack();
            if (swinging) return;
            _blowLeftFrom = null;
            // The swing log is closed only when no new fight began in the meantime.
            if (!Fighting) SwingLog.EndSwing(_citizen);
        }
        /// <summary>
        /// A destroyed target still counts as Fighting until it is cleared; FightOff's == null test
        /// then ends the fight.
        /// </summary>
        private bool Fighting => !ReferenceEquals(_fightTarget, null);

        /// <summary>Drops a square-on fight at once (tests).</summary>
        internal void EndFightForTest() { if (Fighting) _fightGivenUp.Add(IdOf(_fightTarget), UnityEngine.Time.time); EndFight("the test ended it", true); }
        /// <summary>Say a blow landed.</summary>
        internal void NoteBlowLanded() { _lastBlowAt = UnityEngine.Time.time; }
        private StandUpChoice DecideAbout(Character other, float distance, int hallLevel)
        {
            Humanoid me = _citizen.Body;
            string what = Utils.GetPrefabName(other.gameObject);
            // mine is true when the monster is aiming at this settler's body.
            bool mine = MonsterTarget.Of(other) == me;
            // wasHurt means a monster hit landed within the last 5 s from more than 8 m away.
            bool wasHurt = UnityEngine.Time.time - _citizen.LastMonsterHitTime <= 5d && _citizen.LastMonsterHitDistance > 8f;
            // A raid counts if either RaidAtColony reports one or the town hall alarm for this
            // colony is up.
            bool raid = RaidAtColony() || TownHallModule.ColonyAlarmFor(_citizen.ColonyId, out Vector3 _);
            StandUpChoice c = StandUp.Decide(
                WeakRules.IsWeakFor(what, other.GetLevel(), hallLevel),
                mine, distance, wasHurt, me.GetHealthPercentage(),
                _standGround.Standing(what, UnityEngine.Time.time), _citizen.TraitKind, raid,
                ColonyConfig.SettlersFightBack.Value);
            // Tamed animals are spared.
            TargetFacts facts = GuardJob.FactsOf(me, other);
            c = StandUp.SpareTameable(c, facts.Tameable, facts.BeingTamed, facts.HurtColony, facts.AttackingColony, mine);
            // A target out of reach, or one given up on lately, is left alone.
            if (c == StandUpChoice.Fight && (!Reachable(other) || _fightGivenUp.IsBlocked(IdOf(other), UnityEngine.Time.time))) return StandUpChoice.CarryOn;
            return c;
        }

        /// <summary>
        /// Whether a fighting worker can get to the thing, judged from its swimming, flying and height
        /// above the ground (FightRules.Reachable).
        /// </summary>
        private static bool Reachable(Character c)
        {
            Vector3 p = c.transform.position;
            // Without a ZoneSystem the ground is taken at the target's own height, so its height
            // above ground is 0.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
            return FightRules.Reachable(c.IsSwimming(), c.IsFlying(), p.y - ground);
        }

        /// <summary>A target's stable id: its ZDO id, or its instance id when it has none.</summary>
        private static string IdOf(Character c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            // ZDO ids are used when the view is valid; instance ids are the fallback.
            return view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : c.GetInstanceID().ToString();
        }
        /// <summary>
        /// Returns true to go on fighting. distance stays infinite when there is no target or it is
        /// gone.
        /// </summary>
        private bool KeepsFighting(out float distance)
        {
            distance = float.PositiveInfinity;
            Character t = _fightTarget;
            if (t == null) return false;
            // Dead or inactive targets count as gone, and FightRules.KeepTarget then decides with
            // an infinite distance.
            bool gone = t.IsDead() || !t.gameObject.activeInHierarchy;
            distance = gone ? float.PositiveInfinity : Vector3.Distance(transform.position, t.transform.position);
            bool facesMe = !gone && MonsterTarget.Of(t) == _citizen.Body;
            if (!FightRules.KeepTarget(!gone, facesMe, distance)) return false;
            // At half health or less the fight is dropped; exactly 0.5 already stops it.
            if (_citizen.Body.GetHealthPercentage() <= 0.5f) return false;
            // Tamed animals drop the fight.
            TargetFacts facts = GuardJob.FactsOf(_citizen.Body, t);
            return StandUp.SpareTameable(StandUpChoice.Fight, facts.Tameable, facts.BeingTamed, facts.HurtColony, facts.AttackingColony, facesMe) == StandUpChoice.Fight;
        }
        private void StartFight(Character target, float distance)
        {
            // When already fighting, only the aim changes: weapons are not swapped and breakfast
            // is left alone.
            if (Fighting)
            {
                if (_citizen.Body.InAttack()) return; // swap the aim between swings, never mid-swing
                SwingLog.EndSwing(_citizen); // the aim's changing: say so
                Log.Info(_citizen.CitizenName + " turns to the " + target.m_name);
                Aim(target, distance);
                return;
            }
            // A builder who is mid-swing is not pulled into a fight; the threat timer is reset to
            // 0 instead.
            if (_citizen.Record.Job == "builder" && _citizen.Body.InAttack())
            {
                _threatTimer = 0;
                return;
            }
            if (_breakfast.Running) _breakfast.Interrupt();
            Aim(target, distance);
            Humanoid me = _citizen.Body;
            // A missing accessor or an empty hand both count as fists.
            ItemDrop.ItemData held = s_rightItem != null ? s_rightItem.Invoke(me) : null;
            bool fists = held == null
                || FightRules.Hand(held.m_shared.m_itemType.ToString(), held.m_shared.m_skillType.ToString()) == FightHand.Fists;
            // A held item that counts as fists is unequipped and remembered, so EndFight can equip
            // it again.
            if (held != null && fists) { me.UnequipItem(held, false); _putAwayForFight = held; }
            Log.Info(string.Format("{0} stands up to the {1} ({2}, {3:0.0} m away)", _citizen.CitizenName, target.m_name,
                fists ? "fists" : Localization.instance.Localize(held.m_shared.m_name), distance));
        }

        private void Aim(Character target, float distance)
        {
            // _lastBlowAt starts at negative infinity, so FightOff measures the no-blow time from
            // _fightSince until the first blow lands.
            _fightTarget = target;
            _fightSince = UnityEngine.Time.time;
            _lastBlowAt = float.NegativeInfinity;
            // The start distance and position feed FightRules.GivesUp and TooFarFromStart in
            // FightOff.
            _fightStartDistance = distance;
            _fightFrom = transform.position;
        }
        private void EndFight(string why, bool resume)
        {
            // Nothing happens when there is neither a fight nor a put-away item.
            if (!Fighting && _putAwayForFight == null) return;
            Log.Info(_citizen.CitizenName + " stops fighting" + (Fighting ? " the " + _fightTarget.m_name : "") + ": " + why);
            // It ends while the weapon is still swinging: the blow is left to land.
            bool landing = Fighting && _citizen.Body != null && _citizen.Body.InAttack();
            // The swing's aim is saved before the fight state is cleared, so logging can restart
            // after the job resumes.
            GameObject landingAim = landing ? SwingLog.AimOf(_citizen) : null;
            if (landing) _blowLeftFrom = _fightTarget;
            else SwingLog.EndSwing(_citizen);
            _fightTarget = null;
            _fightEndedAt = UnityEngine.Time.time;
            Humanoid me = _citizen.Body;
            // The item is equipped again only if it is still in the inventory; either way the
            // reference is dropped.
            if (_putAwayForFight != null && me.GetInventory().ContainsItem(_putAwayForFight)) me.EquipItem(_putAwayForFight, false);
            _putAwayForFight = null;
            // A null result keeps the current status.
            string after = StandUp.StatusAfterFight(_citizen.Status, _citizen.Record.IsEmployed);
            if (after != null) _citizen.Status = after;
            if (!resume) return;
            // A failing Resume is passed to OnWorkError, so the rest of EndFight still runs.
            try { _job?.Resume(); } catch (Exception e) { OnWorkError(e, "in their work"); }
            // If resuming cleared the swing log while a blow was still landing, logging restarts
            // on the saved aim.
            if (landing && !ReferenceEquals(landingAim, null) && SwingLog.AimOf(_citizen) == null) SwingLog.BeginSwing(_citizen, null, landingAim);
        }

        /// <summary>Stop the fight with no log line and no resume.</summary>
        private void ForgetFight()
        {
            // Ends the swing log without any EndFight steps: no re-equip, no status change and no
            // job resume.
            if (_fightTarget != null || !ReferenceEquals(_blowLeftFrom, null)) SwingLog.EndSwing(_citizen);
            _fightTarget = null;
            _blowLeftFrom = null;
            _putAwayForFight = null;
        }
        /// <summary>A target they could not end: stand down by it for a while rather than swing at it forever.</summary>
        private void GiveUpFight(string why)
        {
            // The time-stamped entry is what DecideAbout and EndFightForTest rely on to keep the
            // settler away from this target.
            if (_fightTarget != null) _fightGivenUp.Add(IdOf(_fightTarget), UnityEngine.Time.time);
            EndFight(why, true);
        }

        private void HealStep()
        {
            Humanoid me = _citizen.Body;
            if (me == null || me.IsDead()) return;
            float max = me.GetMaxHealth();
            if (max <= 0) return;
            float fraction = me.GetHealth() / max;
            // Healing.Step takes the current fraction, the seconds since the last damage and
            // whether the settler is lying down.
            float stepped = Healing.Step(fraction, (float)(UnityEngine.Time.time - _citizen.LastDamageTime), _lying);
            // Example: with a maximum of 100 and health 40, a step to 0.42 sets the health to 42;
            // a result at or below 0.4001 changes nothing.
            if (stepped > fraction + 1e-4f) me.SetHealth(stepped * max); // raise only, never lower on drift
        }

        /// <summary>
        /// A weak foe they fled from is noted, so a worker that keeps fleeing from it starts standing their ground.
        /// </summary>
        private void NoteFleeFrom(Character other, int hallLevel)
        {
            string what = Utils.GetPrefabName(other.gameObject);
            if (!WeakRules.IsWeakFor(what, other.GetLevel(), hallLevel)) return;
            bool before = _standGround.Standing(what, UnityEngine.Time.time);
            _standGround.NoteFlee(what, UnityEngine.Time.time);
            // Logs only at the moment the settler changes from fleeing to standing their ground.
            if (!before && _standGround.Standing(what, UnityEngine.Time.time))
                Log.Info(string.Format("{0} stands their ground: fled from the {1} {2} times in 10 minutes", _citizen.CitizenName, other.m_name, 3));
        }

        /// <summary>
        /// Runs each fight tick; it returns true while the fight goes on and false once it has
        /// ended.
        /// </summary>
        private bool FightOff()
        {
            Character t = _fightTarget;
            if (t == null || t.IsDead() || !t.gameObject.activeInHierarchy) { EndFight("it's gone", true); return false; }
            float d = Utils.DistanceXZ(transform.position, t.transform.position);
            // Beyond 12 m the fight ends without the target being given up, so it can be taken up
            // again later.
            if (d > 12f) { EndFight("it's off", true); return false; }
            // Out of reach, pulled too far off or no blow landing, and they stand down.
            Humanoid me = _citizen.Body;
            ItemDrop.ItemData weaponP = me.GetCurrentWeapon();
            // Reach is the larger of StepReach and the weapon's range, plus the target's radius.
            // For example, a 2.5 range longer than StepReach with a radius of 0.5 gives 3.0.
            float reachP = Mathf.Max(StepReach, weaponP != null ? weaponP.m_shared.m_attack.m_attackRange : StepReach) + t.GetRadius();
            if (!Reachable(t)) { GiveUpFight("out of reach"); return false; }
            if (FightRules.TooFarFromStart(Utils.DistanceXZ(transform.position, _fightFrom), reachP)) { GiveUpFight("it drew them too far"); return false; }
            // The idle time runs from the later of the fight's start and the last blow that
            // landed.
            if (FightRules.GivesUp(UnityEngine.Time.time - Mathf.Max(_fightSince, _lastBlowAt), _fightStartDistance)) { GiveUpFight("no blow lands"); return false; }
            _citizen.Status = "$vc_status_fighting_off " + t.m_name;
            Vector3 p = t.transform.position;
            // Own weapon's reach plus the target's radius.
            if (d > reachP)
            {
                // More than 3 m beyond reach uses pathfinding GoTo; closer than that takes a
                // direct step. With a reach of 3, a target 7 m off means walking, while 5 m off
                // means stepping.
                if (d > reachP + 3f) GoTo(p, reachP * IndoorStopDistance, true); else StepTowards(p);
                return true;
            }
            Idle();
            Face(p);
            // A new attack starts only when not already swinging and facing the target, and the
            // swing log begins only if the attack actually started.
            if (!me.InAttack() && IsFacing(p) && me.StartAttack(t, false))
                SwingLog.BeginSwing(_citizen, null, t.gameObject);
            return true;
        }

        // Bends the cached route round burning areas near it, where the walking map allows.
        private void BendRoundFires(Vector3 goal)
        {
            // Nothing is bent without a cached route.
            System.Collections.Generic.List<Vector3> way = s_path.Invoke(this);
            if (way == null || way.Count == 0) return; // no cached route: next GoTo plans one
            Vector3 me = transform.position;
            // The search box covers the settler and every route point.
            float minX = me.x, maxX = me.x, minZ = me.z, maxZ = me.z;
            foreach (Vector3 k in way) { minX = Mathf.Min(minX, k.x); maxX = Mathf.Max(maxX, k.x); minZ = Mathf.Min(minZ, k.z); maxZ = Mathf.Max(maxZ, k.z); }
            s_fires.Clear();
            foreach (EffectArea area in EffectArea.GetAllAreas())
            {
                if (area == null || (area.m_type & EffectArea.Type.Burning) == 0 || !area.isActiveAndEnabled) continue;
                Vector3 g = area.transform.position;
                // Fires whose position lies more than 4 m outside the route's box are skipped.
                if (g.x < minX - 4f || g.x > maxX + 4f || g.z < minZ - 4f || g.z > maxZ + 4f) continue;
                Collider col = area.GetComponent<Collider>();
                // The collider's centre on the ground plane is used, at the area's own height.
                Vector3 mid = col != null ? new Vector3(col.bounds.center.x, g.y, col.bounds.center.z) : g;
                // The radius is the larger horizontal extent of the collider, or the area's own
                // radius when it has no collider.
                float rad = col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) : area.GetRadius();
                // A fire's reach is at least its piece's reach, widened by the piece's offset from the middle.
                Piece emitter = area.GetComponentInParent<Piece>();
                if (emitter != null) rad = Mathf.Max(rad, Colony.ColonyPlaces.Reach(emitter) + Utils.DistanceXZ(emitter.transform.position, mid));
                s_fires.Add(new FireSpot(CoreVectors.V(mid), rad));
            }
            if (s_fires.Count == 0) return;
            // The route is copied as Vec3 for FireWays; the live list is touched only if a bent
            // route is taken.
            System.Collections.Generic.List<Vec3> original = way.ConvertAll<Vec3>(CoreVectors.V);
            string refused = null; // the first segment the walking map would not have walked
            // Every refused segment, with its reason, for the test trace.
            System.Collections.Generic.List<string> refusals = FireWaysForTest != null ? new System.Collections.Generic.List<string>() : null;
            Vec3 from = CoreVectors.V(me);
            // The walking map records only the first refused segment unless test tracing is on.
            // After that first refusal, further refusals return false without any text being
            // built.
            Func<Vec3, Vec3, bool> walkingMap = (Vec3 a, Vec3 b) =>
            {
                string refusedWhy;
                if (StraightOnMap(CoreVectors.U(a), CoreVectors.U(b), refusals != null, out refusedWhy)) return true;
                if (refused != null && refusals == null) return false;
                string hop = string.Format("({0:0.0}, {1:0.0}) to ({2:0.0}, {3:0.0})", a.X, a.Z, b.X, b.Z);
                if (refused == null) refused = hop;
                if (refusals != null) refusals.Add(hop + " (" + refusedWhy + ")");
                return false;
            };
            // The result is compared by reference below, so the route counts as kept only when
            // Around returns the very list it was given.
            System.Collections.Generic.List<Vec3> ways = FireWays.Around(from, original, s_fires, walkingMap);
            if (FireWaysForTest != null) FireWaysForTest.Add(string.Format("from ({0:0.0}, {1:0.0}): the game's (or mended, MendTileLoop) {2}", me.x, me.z,
                string.Join(" ", original.ConvertAll<string>(delegate(Vec3 p) { return string.Format("({0:0.0}, {1:0.0})", p.X, p.Z); }).ToArray())
                + (ways == original ? ", kept" : ", taken " + string.Join(" ", ways.ConvertAll<string>(delegate(Vec3 p) { return string.Format("({0:0.0}, {1:0.0})", p.X, p.Z); }).ToArray()))
                + (refusals != null && refusals.Count > 0 ? "; the walking map refused " + string.Join(", ", refusals.ToArray()) : "")));
            if (ways == original)
            {
                // Say why the route is kept, once per goal.
                if (refused == null || Utils.DistanceXZ(goal, _fireWayToldFor) < 1f) return;
                _fireWayToldFor = goal;
                Log.Info(string.Format("{0} finds no straight way round a burning fire on the way to ({1:0.0}, {2:0.0}): ", _citizen.CitizenName, goal.x, goal.z)
                    + "the walking map refuses " + refused + " (fires near " + string.Join(", ", s_fires.ConvertAll(delegate(FireSpot f) { return string.Format("({0:0.0}, {1:0.0}) reaching {2:0.0} m", f.Middle.X, f.Middle.Z, f.Reach); }).ToArray()) + ")");
                return;
            }
            // The route is rewritten in place, so BaseAI's cached list itself becomes the bent
            // route.
            way.Clear();
            foreach (Vec3 p in ways) way.Add(CoreVectors.U(p));
            if (Utils.DistanceXZ(goal, _fireWayToldFor) < 1f) return; // once per goal, not per repath
            _fireWayToldFor = goal;
            // The count can be zero or negative when bending dropped more turns of the game's path
            // than it added.
            int bended = ways.Count - original.Count;
            Log.Info(string.Format("{0} goes round a burning fire on the way to ({1:0.0}, {2:0.0}): ", _citizen.CitizenName, goal.x, goal.z)
                + (bended > 0 ? string.Format("{0} corners ", bended) : "a turn of the game's path by it left out ")
                + "(fires near " + string.Join(", ", s_fires.ConvertAll(delegate(FireSpot f) { return string.Format("({0:0.0}, {1:0.0}) reaching {2:0.0} m", f.Middle.X, f.Middle.Z, f.Reach); }).ToArray()) + ")");
        }
        internal string RefugeIdForTest => _refugeId;
        internal bool InsideForTest => _inside;
        internal bool StandsInForTest(string hutId) => StandsIn(hutId);
        internal Vector3 RefugeChestForTest => _refugeChest;
        /// <summary>
        /// A fresh blacklist replaces the old one, so every earlier refuge ban is forgotten.
        /// </summary>
        internal void ForgetBadRefugesForTest() { _badRefuges = new Core.TargetBlacklist(300.0); }
        internal void ForgetRefugeForTest()
        {
            _indoors = IndoorReason.None;
            _refugeId = "";
            _inside = false;
            // The refuge timer restarts at the current time.
            _refuge.Restart(UnityEngine.Time.time);
            _withinCheckAt = 0; // the accessor answers fresh on its next use
        }
        public void Face(Vector3 point)
        {
            LookAt(point);
        }

        public bool IsFacing(Vector3 point)
        {
            // Wraps BaseAI.IsLookingAt with a tolerance of 20 and false as the last argument.
            return IsLookingAt(point, 20f, false);
        }

        public void Idle()
        {
            StopMoving();
        }

        /// <summary>Accessor for Humanoid's right-hand item, or null when the field is missing.</summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef()
        {
            // Reads Humanoid's private m_rightItem by reflection; any failure yields null, which
            // StartFight treats as nothing held.
            try { return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"); }
            catch (Exception) { return null; }
        }
    }
}
