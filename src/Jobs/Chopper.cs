using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// The "go to the tree and keep hitting it until it comes down" step, shared by the woodcutter
    /// (settlers fell projected sites) and removal work (settlers fell standing trees). Keeping the
    /// positioning and swing logic in one place means the two jobs cannot drift apart.
    /// </summary>
    internal sealed class Chopper
    {
        private bool _directDamage;
        private readonly Citizen _citizen;
        private readonly CitizenAI _ai;
        private readonly Action _onHit;
        private readonly bool _alwaysDirect;

        private readonly StuckDetector _stuck = new StuckDetector(minProgressMeters: 0.5f, timeoutSeconds: 10.0);
        private readonly SwingTracker _swings = new SwingTracker();

        private GameObject _target;
        private Vector3 _fallDir;
        private string _targetPrefab;
        private ChopKind _targetKind;
        private Vector3 _targetPos;
        private Vector3 _standSpot;
        // The target we have already logged the stance line for: it is written once per target,
        // not every time the stance is refreshed.
        private GameObject _toldStanceFor;

        // Where to stand, aim, and swing, set up whenever the target changes. A standing tree is
        // aimed at its trunk at chest height; a log lying on the ground is worked along its length.
        // `_axisA`/`_axisB` are the ends of the log's axis; for a tree they are both the trunk.
        private Vector3 _aimPoint;
        private Vector3 _stanceFor;
        private bool _haveStance;
        private Vector3 _axisA;
        private Vector3 _axisB;
        private float _targetRadius;
        private float _reach;
        private bool _wasInAttack;
        // How much health the target had at the moment each swing started, so a hit can be
        // recognised as a hit. `_directHitThisSwing` remembers whether the direct-damage fallback
        // already got this swing, so it is not applied twice.
        private float _healthBeforeSwing;
        private bool _directHitThisSwing;

        /// <param name="alwaysDirect">
        /// True when every swing that reaches the target should deal its damage directly,
        /// instead of waiting for the swings to prove they do not hurt it.
        /// </param>
        public Chopper(Citizen citizen, CitizenAI ai, Action onHit, bool alwaysDirect) =>
            (_citizen, _ai, _onHit, _alwaysDirect) = (citizen, ai, onHit, alwaysDirect);

        public GameObject Target => _target;
        public string TargetPrefab => _targetPrefab;
        public ChopKind Kind => _targetKind;
        public Vector3 TargetPos => _targetPos;
        public Vector3 FallDir => _fallDir;

        // Tell the chopper what the settler should fell. Done separately from the tick
        // step so the woodcutter can switch targets without abandoning its plan. A zero fallDir
        // means there is no planned fall direction, which is what removal work gets.
        public void SetTarget(GameObject target, Vector3 fallDir)
        {
            _target = target;
            _fallDir = fallDir;
            // A new target starts with fresh stuck, swing and stance state. _directDamage is not
            // reset here.
            _stuck.Reset();
            _swings.Reset();
            _wasInAttack = false;
            _haveStance = false;
            // With a null target, the prefab, kind and position keep their previous values.
            if (target == null) return;
            _targetPrefab = Utils.GetPrefabName(target);
            _targetKind = TreeCatalogBuilder.Catalog.KindOf(_targetPrefab);
            // When the catalog does not know the prefab, the classification falls back on what
            // the GameObject is.
            if (_targetKind == ChopKind.Unknown)
            {
                // Trees are checked before logs, so an object with both components is a tree.
                _targetKind = target.GetComponent<TreeBase>() != null ? ChopKind.Tree
                    : target.GetComponent<TreeLog>() != null ? ChopKind.Log
                    : ChopKind.Other;
            }
            _targetPos = target.transform.position;
        }

        // Fresh effort: clear the walk/swing state so the next step starts from a settled view of the
        // world without dropping the overall plan. Called when the next individual attempt begins.
        public void Resume()
        {
            _stuck.Reset();
            _wasInAttack = false;
            // A new attempt may start a swing of its own, so the once-per-swing direct hit is
            // allowed again.
            _directHitThisSwing = false;
        }

        public ChopStep Step()
        {
            if (_target == null) return ChopStep.Idle;

            Vector3 targetPos = _target.transform.position;
            // The stance is worked out again only when the target has moved more than 1 m from
            // where it was last worked out, so a log that rolls or slides gets a new stand spot
            // and aim. Smaller drift keeps the old one.
            if (!_haveStance || Vector3.Distance(targetPos, _stanceFor) > 1f) WorkOutStance(targetPos);

            Vector3 pos = _citizen.transform.position;
            Vector3 aim = _aimPoint;
            // Reach is measured from the settler to the nearest point of the target's surface,
            // on the ground plane.
            float surfaceGap = LogStance.DistanceToSurface(Ground(_axisA), Ground(_axisB), _targetRadius, Ground(pos));
            if (!LogStance.InPlace(surfaceGap, _reach))
            {
                float gap = Utils.DistanceXZ(pos, _standSpot);
                // The walk ends within its stop distance of the spot; from there the last steps
                // go onto the spot itself.
                if (LogStance.StepOntoSpot(_ai.GoTo(_standSpot, 0.8f), gap)) _ai.StepTowards(_standSpot);
                // Walking is reported until the stuck detector sees less than 0.5 m of progress
                // toward the stand spot for 10 s. Then the target is reported unreachable.
                if (!_stuck.Update(gap, Time.time)) return ChopStep.Walking;
                _unreachableWhy = $"no nearer than {gap:0.0} m to the spot to swing from in 10 s";
                return ChopStep.Unreachable;
            }
            // In place: the stuck timer restarts, so time spent swinging never counts toward being
            // stuck later.
            _stuck.Reset();

            _ai.Idle();
            _ai.Face(aim);

            Humanoid body = _citizen.Body;
            bool inAttack = body.InAttack();
            // A swing counts as finished on the tick InAttack goes from true to false. Because of
            // that, _wasInAttack must be cleared on a new target or a new attempt, or a stale true
            // would end a swing that never started.
            bool swingFinished = _wasInAttack && !inAttack;
            _wasInAttack = inAttack;

            // A swing has just ended: the swing tracker decides whether it counted, whether
            // direct damage should be switched on, and whether the settler should give up.
            if (swingFinished && OnSwingFinished()) return ChopStep.CantDamage;

            if (!inAttack && _target != null && _ai.IsFacing(aim))
            {
                // Health is read before StartAttack so a drop can later be credited to this swing.
                // It is -1 when there is no valid ZNetView, and then no change is seen.
                _healthBeforeSwing = ReadHealth(_target);
                // When StartAttack refuses, no swing log is begun, and the snapshot is simply
                // taken again on the next tick.
                if (body.StartAttack(null, false))
                {
                    _directHitThisSwing = false;
                    SwingLog.BeginSwing(_citizen, OnAxeLands, _target);
                }
            }
            return ChopStep.Swinging;
        }

        // The target broke under the swing, so the log of who hit what must not wait for a
        // "swing end".
        public void OnTargetBroken() => FinishSwingLog(targetBroke: true);

        // How far a felled tree reaches from its trunk.
        public const float FallLength = 20f;
        // How far clear of a blocker a fall has to stay.
        public const float FallClearance = 3f;
        // How densely a BuildSite's footprint is sampled.
        private const float SiteGridSpacing = 2f;

        /// <summary>
        /// Where a tree should fall — a ground direction, Y zero — to miss the pieces that must be
        /// missed, the settlement's buildings, and the footprints of unfinished sites near it.
        /// The answer is the clear direction chosen around <paramref name="preferred"/>
        /// ([`FallPlanner`]), or null when every direction is blocked.
        /// </summary>
        public static Vector3? PlanFall(
            GameObject tree,
            Vector3 preferred,
            GameObject ignore = null,
            ICollection<GameObject> comingDown = null)
        {
            // The time is recorded in finally, so it is logged even when planning throws.
            var stopwatch = Perf.Start();
            try { return PlanFallTimed(tree, preferred, ignore, comingDown); }
            finally { Perf.Stop("planning a tree's fall", stopwatch); }
        }

        private static Vector3? PlanFallTimed(
            GameObject tree,
            Vector3 preferred,
            GameObject ignore,
            ICollection<GameObject> comingDown)
        {
            Vector3 pos = tree.transform.position;
            // The shared list is cleared before each fill, so pieces from an earlier planning are
            // not carried into this one.
            s_pieces.Clear();
            // 23 m is the fall length plus the clearance, so every piece a fall could come near is
            // collected.
            Piece.GetAllPiecesInRadius(pos, FallLength + FallClearance, s_pieces);
            List<GroundPoint> blockers = s_pieces
                .Where(p => p != null
                    && p.gameObject != ignore
                    && FallPlanner.MustMiss(p.IsPlacedByPlayer(), comingDown != null && comingDown.Contains(p.gameObject)))
                .Select(p => new GroundPoint(p.transform.position.x, p.transform.position.z))
                .Concat(ColonyBuilding.All
                    .Where(c => c != null && c.gameObject != ignore && Vector3.Distance(c.transform.position, pos) <= FallLength + FallClearance)
                    .Select(c => new GroundPoint(c.transform.position.x, c.transform.position.z)))
                .Concat(UnfinishedSites(pos, ignore))
                .ToList();
            GroundPoint? plan = FallPlanner.ChooseDirection(new GroundPoint(pos.x, pos.z), blockers,
                new GroundPoint(preferred.x, preferred.z), FallLength, FallClearance);
            // The direction is returned with Y zero. Callers compare it with Vector3.zero to mean
            // "no planned fall".
            return plan == null ? (Vector3?)null : new Vector3(plan.Value.X, 0f, plan.Value.Z);
        }

        /// <summary>Ground marks over the footprint of every unfinished BuildSite near the tree.</summary>
        private static IEnumerable<GroundPoint> UnfinishedSites(Vector3 tree, GameObject ignore)
        {
            foreach (ConstructionModule c in ConstructionModule.All)
            {
                if (c == null || !c.IsValid || c.gameObject == ignore) continue;
                BuildOrderRecord order = c.Order;
                if (order == null || order.State == BuildState.Done) continue;
                Footprint fp = c.SiteFootprint;
                if (fp == null) continue;
                // Sites are kept when any part of their footprint could lie in the fall's range.
                // The centre distance allows 1.5 times the larger half extent. For example, a half
                // extent of 4 gives 20 + 3 + 6 = 29 m.
                float reach = FallLength + FallClearance + Mathf.Max(fp.HalfX, fp.HalfZ) * 1.5f;
                if (Vector3.Distance(c.transform.position, tree) > reach) continue;
                foreach (Vec3 point in fp.GridPoints(SiteGridSpacing))
                    yield return new GroundPoint(point.X, point.Z);
            }
        }

        // Work out where the settler should stand and what they should aim at. A log lying on the
        // ground has its axis read off its collider, and the settler works it from one of its ends
        // (`LogStance`). A tree is worked from the side away from its planned fall.
        private void WorkOutStance(Vector3 targetPos)
        {
            _haveStance = true;
            _stanceFor = targetPos;
            _reach = AxeReach();
            float standOff = LogStance.StandOff(_reach);
            Vector3 pos = _citizen.transform.position;

            if (_targetKind == ChopKind.Log)
            {
                // With no readable shape the log is treated as a point at its position.
                if (!ChopShape.TryGet(_target, out _axisA, out _axisB, out _targetRadius))
                {
                    // Both ends are the position and the radius is zero, so the surface distance
                    // becomes the plain distance to the log's position.
                    _axisA = _axisB = targetPos;
                    _targetRadius = 0f;
                }
                // Reach and stance are measured on the ground plane.
                GroundPoint a = Ground(_axisA), b = Ground(_axisB), settler = Ground(pos);
                LogStance.Candidates(a, b, _targetRadius, settler, standOff,
                    out GroundPoint tip, out GroundPoint otherTip);
                GroundPoint chosen = LogStance.Choose(tip, GroundHeight(tip), otherTip, GroundHeight(otherTip), settler);
                _standSpot = OnGround(chosen);
                // `AxisParameter` is the chosen stand's share of the axis, so the aim lands on the
                // lying trunk next to the settler.
                _aimPoint = Vector3.Lerp(_axisA, _axisB, LogStance.AxisParameter(a, b, chosen)) + Vector3.up * _targetRadius;
                return;
            }

            Vector3 trunk = targetPos;
            // Aim at chest height on a tree, lower on anything else.
            float height = _targetKind == ChopKind.Tree ? 1f : 0.3f;
            // Which side to stand on: opposite the planned fall when a tree has one, otherwise
            // the side the settler is already on.
            Vector3 sideDir = _targetKind == ChopKind.Tree && _fallDir != Vector3.zero
                ? -_fallDir
                : pos - trunk;
            sideDir.y = 0f;
            // Same near-zero guard: with no usable side, the settler stands on the forward side.
            if (sideDir.sqrMagnitude < 0.01f) sideDir = Vector3.forward;
            _targetRadius = ChopShape.TrunkRadius(_target, trunk, trunk + sideDir, height);
            _axisA = _axisB = trunk;
            // The stand spot is the trunk radius plus the stand-off out from the centre, set at
            // the ground height there.
            _standSpot = OnGround(Ground(trunk + sideDir.normalized * (_targetRadius + standOff)));
            _aimPoint = trunk + Vector3.up * height;

            // Once per target: where the tree is to fall and where the settler stands relative to it.
            if (_targetKind == ChopKind.Tree && _fallDir != Vector3.zero && !ReferenceEquals(_toldStanceFor, _target))
            {
                Vector3 toStand = _standSpot - trunk;
                toStand.y = 0f;
                Log.Info($"{_citizen.CitizenName} fells {_targetPrefab}: it is to fall towards ({_fallDir.x:0.0}, {_fallDir.z:0.0}); "
                    + $"they stand {Vector3.Angle(toStand, new Vector3(_fallDir.x, 0f, _fallDir.z)):0} degrees from that, {toStand.magnitude:0.0} m from the trunk");
                _toldStanceFor = _target;
            }
        }

        private float AxeReach()
        {
            ItemDrop.ItemData weapon = _citizen.Body.GetCurrentWeapon();
            return LogStance.ReachFor(weapon?.m_shared.m_attack?.m_attackRange ?? 0f);
        }

        // Handles a finished swing: logs what it hit (if anything) and lets the swing tracker
        // decide on direct damage.
        // Returns true if the settler should give up.
        private bool OnSwingFinished()
        {
            // Read the hits before finishing the log, which hands them over.
            bool hitSomethingElse = HitSomethingElse(SwingLog.Peek(_citizen));
            FinishSwingLog(targetBroke: false);

            if (_target == null) return false;

            // A hit is judged by a change in the stored health, not by the swing log. With -1 both
            // before and after, no hit is ever seen this way.
            bool hitTarget = !Mathf.Approximately(ReadHealth(_target), _healthBeforeSwing);
            SwingOutcome outcome = _swings.OnSwingFinished(
                hitTarget, IsMine(_target), _directDamage || _alwaysDirect, hitSomethingElse);
            // With alwaysDirect the flag is not latched and nothing is logged, since direct hits
            // are already on. Otherwise the switch is one-way: nothing here sets _directDamage
            // back to false, so it also carries over to later targets.
            if (outcome.EnableDirectDamage && !_alwaysDirect)
            {
                _directDamage = true;
                Log.Event($"{_citizen.CitizenName}'s axe swings are not hurting the targets; from now on the hits land directly.");
            }
            // OnAxeLands may already have dealt the direct hit for this swing. This check keeps
            // the target from being damaged twice by one swing.
            if (outcome.ApplyDirectHit && !_directHitThisSwing) ApplyDirectHit(_target);
            return outcome.GiveUp;
        }

        // Called when the axe lands. Direct damage fires here when it is always on or when the
        // swing tracker says so; only once per swing.
        private void OnAxeLands()
        {
            // Only one direct hit is dealt per swing, however many times the axe lands.
            if (_target == null || _directHitThisSwing) return;

            List<SwingLog.Hit> hits = SwingLog.Peek(_citizen);
            // Hits are peeked, not taken: the log still has to be finished by OnSwingFinished or
            // OnTargetBroken.
            bool hitTarget = hits != null && hits.Exists(h => ReferenceEquals(h.Target, _target));
            // The chop the blow dealt: the game's hits on the target, or the direct hit below.
            float chop = hitTarget ? hits.Where(h => ReferenceEquals(h.Target, _target) && !h.Stopped).Sum(h => h.Chop) : 0f;
            if (_alwaysDirect
                || SwingTracker.ShouldHitAtTrigger(_directDamage, hitTarget, HitSomethingElse(hits)))
            {
                chop = ApplyDirectHit(_target);
                _directHitThisSwing = true;
                // A direct hit counts as hitting the target, so _onHit fires even when the
                // physical swing missed.
                hitTarget = true;
            }
            if (hitTarget)
            {
                SwingLog.NoteLanded(_citizen, chop);
                _onHit?.Invoke();
            }
        }

        private bool HitSomethingElse(List<SwingLog.Hit> hits)
            => hits != null && hits.Exists(h => !ReferenceEquals(h.Target, _target));

        // The direct (fallback) hit the axe deals on the target.
        private float ApplyDirectHit(GameObject target)
        {
            var damageable = target.GetComponent<IDestructible>();
            ItemDrop.ItemData weapon = _citizen.Body.GetCurrentWeapon();
            if (damageable == null || weapon == null) return 0f;
            var hit = new HitData();
            hit.m_damage.m_chop = DirectChop(weapon)
                * SettlerSkill.DamageFactor(_citizen.Record.Woodcutting, UnityEngine.Random.value);
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_point = target.transform.position + Vector3.up;
            // A tree with a planned fall is pushed that way; anything else away from the settler.
            hit.m_dir = _targetKind == ChopKind.Tree && _fallDir != Vector3.zero
                ? _fallDir
                : (target.transform.position - _citizen.transform.position).normalized;
            hit.m_attacker = _citizen.Body.GetZDOID();
            // The flag is raised only for the duration of Damage. It is lowered in finally, so an
            // exception inside Damage cannot leave later hits marked as direct.
            SwingLog.DirectHit = true;
            try { damageable.Damage(hit); }
            finally { SwingLog.DirectHit = false; }
            return hit.m_damage.m_chop;
        }

        /// <summary>The chop of a direct hit with this tool before the settler's skill: its damage at its quality.</summary>
        public static float DirectChop(ItemDrop.ItemData tool) => tool.GetDamage().m_chop;

        private void FinishSwingLog(bool targetBroke)
        {
            List<SwingLog.Hit> hits = SwingLog.EndSwing(_citizen);
            if (hits == null) return;
            // An empty log is "hit nothing" even if targetBroke is set. Otherwise a broken target
            // counts as hit, even when its own hit is missing from the log.
            SwingResult verdict = hits.Count == 0 ? SwingResult.HitNothing
                : targetBroke || hits.Exists(h => ReferenceEquals(h.Target, _target)) ? SwingResult.HitTarget
                : SwingResult.HitOther;

            // The tally decides whether this swing gets its own line or a running summary.
            SwingTally tally = SwingLog.TallyFor(_citizen);
            switch (tally.Record(verdict))
            {
                case SwingLogKind.Detail:
                    string hitDesc = hits.Count == 0
                        ? "hit nothing"
                        : "hit " + string.Join(", ", hits.Select(h => $"{h.Name} for {h.Chop:0} chop{(h.Stopped ? " (stopped: not their target)" : "")}"));
                    Log.Info($"{_citizen.CitizenName} swing {tally.Swings} at {_targetPrefab}, " +
                        $"{Utils.DistanceXZ(_citizen.transform.position, _targetPos):0.0} m from its centre: {hitDesc}");
                    break;
                case SwingLogKind.Summary:
                    Log.Info($"{_citizen.CitizenName}: {tally.Swings} swings, {tally.HitTarget} hit the target, " +
                        $"{tally.HitOther} hit something else, {tally.HitNothing} hit nothing");
                    break;
            }
        }

        private static GroundPoint Ground(Vector3 v) => new GroundPoint(v.x, v.z);

        // The ground height at a ground-plane point, for the foot comparison in
        // [`LogStance.Choose`].
        private static float GroundHeight(GroundPoint p)
            => ZoneSystem.instance.GetGroundHeight(new Vector3(p.X, 0f, p.Z));

        // A ground-plane point as a standable position at the ground height of that spot.
        private static Vector3 OnGround(GroundPoint p) => new Vector3(p.X, GroundHeight(p), p.Z);

        // Reads the health straight off the ZDO.
        private static float ReadHealth(GameObject go)
        {
            var netView = go.GetComponent<ZNetView>();
            // The health is -1 when the ZDO has no stored value or the view is not valid.
            return netView != null && netView.IsValid() ? netView.GetZDO().GetFloat(ZDOVars.s_health, -1f) : -1f;
        }

        private static bool IsMine(GameObject go)
        {
            var netView = go.GetComponent<ZNetView>();
            return netView != null && netView.IsValid() && netView.IsOwner();
        }

        /// <summary>
        /// Where a tree should fall, clear of the pieces that must be missed (as boxes on the
        /// ground), the settlement's buildings, unfinished sites and the footprints in
        /// <paramref name="keepClear"/>; in the settler's own wood the clearance from a piece
        /// widens along the trunk, and with <paramref name="spareTrees"/> the trees still standing
        /// are missed where a way allows. Null when every direction is blocked.
        /// </summary>
        public static Vector3? PlanFall(
            GameObject tree,
            Vector3 preferred,
            GameObject ignore,
            ICollection<GameObject> comingDown,
            bool inWood,
            IReadOnlyList<Footprint> keepClear,
            bool spareTrees)
        {
            var stopwatch = Perf.Start();
            try
            {
                Vector3 pos = tree.transform.position;
                List<GroundPoint> standing = null;
                if (spareTrees)
                {
                    standing = WorldScan.Choppables()
                        .Where(t => t != null && t != tree && t.GetComponent<TreeBase>() != null
                            && Utils.DistanceXZ(t.transform.position, pos) <= FallLength + FallPlanner.TreeClearance)
                        .Select(t => new GroundPoint(t.transform.position.x, t.transform.position.z))
                        .ToList();
                }
                GroundPoint? plan = FallPlanner.ChooseDirection(new GroundPoint(pos.x, pos.z),
                    FallBoxes(pos, ignore, comingDown), keepClear ?? new List<Footprint>(),
                    new GroundPoint(preferred.x, preferred.z), FallLength, FallClearance, standing, inWood);
                return plan == null ? (Vector3?)null : new Vector3(plan.Value.X, 0f, plan.Value.Z);
            }
            finally { Perf.Stop("planning a tree's fall", stopwatch); }
        }

        /// <summary>
        /// Whether a tree grown at <paramref name="ground"/> could later be felled clear of
        /// what stands around it and of the footprints to keep clear.
        /// </summary>
        public static bool HasClearFallAt(Vector3 ground, Vector3 preferred, IReadOnlyList<Footprint> keepClear)
        {
            return FallPlanner.ChooseDirection(new GroundPoint(ground.x, ground.z), FallBoxes(ground, null, null),
                keepClear ?? new List<Footprint>(), new GroundPoint(preferred.x, preferred.z),
                FallLength, FallClearance).HasValue;
        }

        /// <summary>
        /// What stands in the way of a fall from <paramref name="at"/>: the nearest piece a
        /// player placed or colony building within a fall's reach, with its distance.
        /// </summary>
        public static string WhatBlocks(Vector3 at)
        {
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(at, FallLength + FallClearance, s_pieces);
            var near = s_pieces.Where(p => p != null && p.IsPlacedByPlayer()).Select(p => p.gameObject)
                .Concat(ColonyBuilding.All.Where(c => c != null
                    && Vector3.Distance(c.transform.position, at) <= FallLength + FallClearance).Select(c => c.gameObject))
                .OrderBy(g => Utils.DistanceXZ(g.transform.position, at))
                .FirstOrDefault();
            return near == null ? "nothing near"
                : $"{Utils.GetPrefabName(near)} {Utils.DistanceXZ(near.transform.position, at):0.0} m away";
        }

        /// <summary>A piece's ground box: its solid colliders' bounds seen from above, or its position alone.</summary>
        public static GroundBox GroundBoxOf(Piece piece)
        {
            Vector3 at = piece.transform.position;
            bool any = false;
            Bounds bounds = default;
            foreach (Collider col in piece.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger || !col.enabled) continue;
                if (!any) { bounds = col.bounds; any = true; }
                else bounds.Encapsulate(col.bounds);
            }
            return any
                ? new GroundBox(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z)
                : GroundBox.At(new GroundPoint(at.x, at.z));
        }

        /// <summary>The pieces to miss as boxes, the buildings and the unfinished sites' grids as points.</summary>
        private static List<GroundBox> FallBoxes(Vector3 pos, GameObject ignore, ICollection<GameObject> comingDown)
        {
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(pos, FallLength + FallClearance, s_pieces);
            return s_pieces
                .Where(p => p != null
                    && p.gameObject != ignore
                    && FallPlanner.MustMiss(p.IsPlacedByPlayer(), comingDown != null && comingDown.Contains(p.gameObject)))
                .Select(GroundBoxOf)
                .Concat(ColonyBuilding.All
                    .Where(c => c != null && c.gameObject != ignore && Vector3.Distance(c.transform.position, pos) <= FallLength + FallClearance)
                    .Select(c => GroundBox.At(new GroundPoint(c.transform.position.x, c.transform.position.z))))
                .Concat(UnfinishedSites(pos, ignore).Select(GroundBox.At))
                .ToList();
        }

        /// <summary>Why the last target was given up as out of reach, for the log.</summary>
        public string UnreachableWhy => _unreachableWhy;
        private string _unreachableWhy = "";

        // Reused across plannings to avoid allocating a list per call.
        private static readonly List<Piece> s_pieces = new List<Piece>();
    }

    /// <summary>
    /// The shape of a chop target: the axis and radius of a lying log, and the trunk radius of a
    /// standing tree.
    /// </summary>
    internal static class ChopShape
    {
        /// <summary>
        /// The trunk radius used when none can be measured.
        /// </summary>
        public const float DefaultTrunkRadius = 0.4f;

        /// <summary>
        /// Reads a log's axis (its two ends) and radius off its largest solid collider.
        /// Returns false when there is no usable collider; the ends are then the target's position.
        /// </summary>
        public static bool TryGet(GameObject target, out Vector3 a, out Vector3 b, out float radius)
        {
            Vector3 at = target.transform.position;
            b = at;
            a = at;
            radius = 0f;

            // Triggers and disabled colliders are skipped; among the rest the largest collider
            // is taken as the trunk.
            Collider best = null;
            float bestSize = 0f;
            foreach (Collider col in target.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger || !col.enabled) continue;
                float size = col.bounds.size.sqrMagnitude;
                // The largest collider is judged by its bounds diagonal squared. The strict >
                // keeps the first one found among equal sizes.
                if (size > bestSize) { best = col; bestSize = size; }
            }
            if (best == null) return false;

            Transform t = best.transform;
            switch (best)
            {
                case CapsuleCollider capsule:
                {
                    Vector3 direction = Axis(capsule.direction);
                    // Capsule height includes both end caps, so the axis runs between the cap
                    // centres. For example, height 4 and radius 0.5 give a half length of 1.5,
                    // ends 3 m apart. The Max keeps a sphere-like capsule from getting inverted
                    // ends.
                    float half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
                    a = t.TransformPoint(capsule.center - direction * half);
                    b = t.TransformPoint(capsule.center + direction * half);
                    // (direction + 1) % 3 picks an axis across the capsule. TransformVector
                    // applies the transform's scale, so the radius comes out in world metres.
                    radius = t.TransformVector(Axis((capsule.direction + 1) % 3) * capsule.radius).magnitude;
                    return true;
                }
                case BoxCollider box:
                {
                    Vector3 center = box.center, size = box.size;
                    // The longest side is taken as the axis. Ties prefer x, then y.
                    int longest = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    Vector3 offset = Axis(longest) * (size[longest] * 0.5f);
                    a = t.TransformPoint(center - offset);
                    b = t.TransformPoint(center + offset);
                    int c1 = (longest + 1) % 3, c2 = (longest + 2) % 3;
                    // The larger of the two half sides across the axis is used, so the aim and
                    // stand spot stay outside the flatter box's widest face.
                    radius = Mathf.Max(
                        t.TransformVector(Axis(c1) * (size[c1] * 0.5f)).magnitude,
                        t.TransformVector(Axis(c2) * (size[c2] * 0.5f)).magnitude);
                    return true;
                }
                case MeshCollider mesh when mesh.sharedMesh != null:
                {
                    Vector3 center = mesh.sharedMesh.bounds.center, size = mesh.sharedMesh.bounds.size;
                    int longest = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    Vector3 offset = Axis(longest) * (size[longest] * 0.5f);
                    a = t.TransformPoint(center - offset);
                    b = t.TransformPoint(center + offset);
                    int c1 = (longest + 1) % 3, c2 = (longest + 2) % 3;
                    radius = Mathf.Max(
                        t.TransformVector(Axis(c1) * (size[c1] * 0.5f)).magnitude,
                        t.TransformVector(Axis(c2) * (size[c2] * 0.5f)).magnitude);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// The trunk's own radius, read off the settler's side of it: a ray cast from 3 m out
        /// toward `trunk` from the direction of `from`, `height` above the ground, against the
        /// target's own colliders. With no hit the default radius is used.
        /// </summary>
        public static float TrunkRadius(GameObject target, Vector3 trunk, Vector3 from, float height)
        {
            Vector3 toward = from - trunk;
            toward.y = 0f;
            // If the settler stands on the trunk centre there is no side to read. Forward is used
            // instead of normalising a near-zero vector.
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            toward.Normalize();

            // The ray starts 3 m out and is 3 m long, so it ends at the trunk centre. A hit at
            // distance d means a surface 3 - d from the centre.
            var ray = new Ray(trunk + toward * 3f + Vector3.up * height, -toward);
            float nearest = float.MaxValue;
            foreach (Collider col in target.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger || !col.enabled) continue;
                if (col.Raycast(ray, out RaycastHit hit, 3f) && hit.distance < nearest) nearest = hit.distance;
            }
            // For example, a hit at 2.6 m gives a radius of 0.4. The result is clamped to 0.1..2,
            // so a hit right at the ray's start gives 2.
            return nearest != float.MaxValue
                ? Mathf.Clamp(3f - nearest, 0.1f, 2f)
                : DefaultTrunkRadius;
        }

        /// <summary>
        /// 0 is x, 1 is up (y), and any other index is z.
        /// </summary>
        private static Vector3 Axis(int index) => index == 1 ? Vector3.up : index == 0 ? Vector3.right : Vector3.forward;
    }
}
