/*
 * Runs a colony guard's duty once per tick. Tick refreshes the borrowed gear, settles whether the
 * guard retreats, keeps or drops the current target and looks round for a new one. It then packs
 * the facts into a GuardSituation, which GuardBrain.Decide turns into a single action: arm up,
 * retreat, fight, patrol, return to the post, load a ballista or stand watch. The post comes from
 * the watchtower module or the tower's plan and is shifted sideways by the guard's place among the
 * tower's workers; while the colony's alarm is raised it is replaced by an open, reachable spot
 * round the alarm. Weapons, shields, ammo and armour are fresh copies made from prefab names found
 * in the colony's stores, and Stop removes them again. Statics shared by all guards hold the
 * raid-call time per colony, the frame in which an alarm spot was last chosen, the scratch lists
 * for range queries and cached layer masks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// A guard: keeps watch at a post by the watchtower and patrols the colony's buildings. Goes for
    /// creatures that threaten the colony, in melee or with a bow, using copies of weapons and armour
    /// from the colony's stores. Answers the colony's alarm and keeps nearby ballistas loaded.
    /// </summary>
    public class GuardJob : Job
    {
        public GuardJob(Citizen citizen, CitizenAI ai, ColonyBuilding tower) : base(citizen, ai)
        {
            // The tower may be null. Tick then only marks the guard unemployed and returns before
            // any other step, and PostSpot checks it as well.
            _tower = tower;
            // With no WatchtowerModule, Role and Orders fall back to a warrior on patrol orders.
            _module = tower != null ? tower.GetComponent<WatchtowerModule>() : null;
            // The first round is put off by a delay drawn from a random value, so guards created
            // together don't start their first rounds at the same moment.
            _patrolAt = Time.time + GuardDuty.PatrolDelay(UnityEngine.Random.value);
        }

        /// <summary>
        /// Armed means a weapon copy was added to the body's inventory by Borrow; Borrow clears it
        /// when no copy could be made.
        /// </summary>
        public bool Armed => _weapon != null;
        public bool Retreating => _retreating;
        public Character Target => _target;
        public string WeaponPrefab => _weaponPrefab;
        public string AmmoPrefab => _ammoPrefab;
        public bool Ranged => _ranged;

        /// <summary>The armour worn, copied from the colony's stores; empty when there is none.</summary>
        public IReadOnlyDictionary<string, string> Armour => _armour;

        GuardRole Role => _module != null ? _module.Role : GuardRole.Warrior;
        GuardOrders Orders => _module != null ? _module.Orders : GuardOrders.Patrol;

        // Whether the colony's hall has an alarm raised, and where.
        bool Alarm(out Vector3 at) => TownHallModule.ColonyAlarmFor(Citizen.ColonyId, out at);

        static bool Enabled
        {
            get { return ColonyConfig.GuardsEnabled.Value; }
        }

        /// <summary>
        /// Each tick runs these steps in order: gear, retreat state, target upkeep and look-round,
        /// ballista errand upkeep, then one decided action.
        /// </summary>
        public override void Tick(float dt)
        {
            // Without a tower there is no post, patrol radius or chest, so the guard just idles.
            if (_tower == null)
            {
                Citizen.Status = "$vc_status_unemployed";
                Ai.Idle();
                return;
            }

            // Gear is re-chosen every GearCheckSeconds (5 s). The timer starts at 0, so the first
            // tick already arms the guard.
            _gearTimer -= dt;
            if (_gearTimer <= 0f)
            {
                _gearTimer = GearCheckSeconds;
                ChooseGear();
            }
            // Equipping is checked every tick, so a weapon or shield that became unequipped
            // between gear checks is put back on at once.
            HoldGear();

            // Only an armed guard with guards enabled can retreat. The previous _retreating value
            // goes in so that GuardRules can keep a retreat going until health passes its
            // thresholds.
            _retreating = Armed && Enabled && GuardRules.Retreating(_retreating,
                Citizen.Body.GetHealthPercentage(), ColonyConfig.RetreatHealth.Value, 0.8f);

            // StillAfter also logs and blacklists a target that is given up, so a target that no
            // longer counts is dropped before the look-round can pick it again.
            if (_target != null && !StillAfter(_target)) ForgetTarget();
            // A retreating, unarmed or disabled guard holds no target, so Decide can never pick
            // Fight for them through a stale target.
            if (_retreating || !Armed || !Enabled)
            {
                ForgetTarget();
            }
            else
            {
                // Looking round is the costly step (range queries and rule checks), so it runs
                // once per LookSeconds; Resume sets the timer to 0 to force a look on the next
                // tick.
                _lookTimer -= dt;
                if (_lookTimer <= 0f)
                {
                    _lookTimer = LookSeconds;
                    LookRound();
                }
            }

            bool loading = LoadingAllowed;
            // When loading isn't allowed, a ballista errand in progress is dropped and anything in
            // hand goes into the carry. Ammo in hand while on rounds is left alone, because
            // KeepBallistaLoaded returns it to a chest.
            if (!loading && (_ballista != null || Citizen.InHand.Total > 0 && !OnRounds)) DropErrand();

            Vector3 post = Post();
            float distFromPost = Utils.DistanceXZ(Citizen.transform.position, post);
            // Set only when a walk to this same post ended without reaching it. The 0.5 m test
            // stops an old stop point from counting after the post has moved, for example when an
            // alarm starts.
            bool stuckShortOfPost = _stoppedShortOf.HasValue
                                    && Utils.DistanceXZ(_stoppedShortOf.Value, post) < 0.5f;

            // AtPost accepts 2 m, or 3 m after a walk ended short of this post. For example, a
            // guard whose path ended 2.6 m away counts as at the post instead of walking again
            // every tick.
            GuardAction action = GuardBrain.Decide(new GuardSituation
            {
                HasWeapon = Armed,
                Retreating = _retreating,
                HasTarget = _target != null,
                AtPost = distFromPost <= 2f || (stuckShortOfPost && distFromPost <= 3f),
                PatrolDue = Enabled && Time.time >= _patrolAt && Orders == GuardOrders.Patrol
                            && !Alarm(out _),
                Patrolling = _patrolTo.HasValue,
                Loading = loading && (_ballista != null || Citizen.InHand.Total > 0)
            });
            // Only changes of action are logged. A null _lastAction prints "start", and a Fight
            // line adds the target's distance from the tower.
            if (action != _lastAction)
            {
                Log.Info(Citizen.CitizenName + ": " + (_lastAction.HasValue ? _lastAction.Value.ToString() : "start") + " -> " + action
                         + (action == GuardAction.Fight
                            ? " (" + _target.m_name + " " + Utils.DistanceXZ(_target.transform.position,
                                _tower.transform.position).ToString("0.0") + " m from the tower)"
                            : ""));
                _lastAction = action;
            }
            // The shield goes down in every action except Fight, where Fight and Shoot set it
            // themselves.
            if (action != GuardAction.Fight) Block(false);
            // These actions move the guard away from the post, so the remembered short stop no
            // longer applies.
            if (action == GuardAction.Fight || action == GuardAction.Patrol
                                            || action == GuardAction.Loading)
                _stoppedShortOf = null;
            // A ballista found but not yet fetched for is forgotten when another action takes
            // over. Once the ammo is taken, the errand is kept so the load isn't stranded.
            if (action != GuardAction.OnWatch && action != GuardAction.Loading
                                              && _ballista != null && !_ammoTaken)
                _ballista = null;

            switch (action)
            {
                case GuardAction.NeedsWeapon:
                    // Status strings are localisation tokens; the archer asks for a bow and
                    // everyone else for any weapon.
                    Citizen.Status = Role == GuardRole.Archer ? "$vc_status_needs $vc_a_bow" : "$vc_status_needs $vc_a_weapon";
                    // The unarmed guard waits at the post until ChooseGear finds something.
                    if (Ai.GoTo(post, PostReach)) Ai.Idle();
                    break;

                case GuardAction.Retreat:
                    Citizen.Status = "$vc_status_resting_hurt";
                    // Healing happens only after the sprint back to the post has ended, not on the
                    // way.
                    if (Ai.GoTo(post, PostReach, sprint: true))
                    {
                        Ai.Idle();
                        Heal(dt);
                    }
                    break;

                case GuardAction.Fight:
                    Citizen.Status = (_drivingOff ? "$vc_status_driving_off " : "$vc_status_fighting ") + _target.m_name;
                    // Shoot runs only when ChooseGear found a ranged weapon and borrowed ammo for
                    // it.
                    if (_ranged) { Shoot(); break; }
                    Fight();
                    break;

                case GuardAction.Patrol:
                    Citizen.Status = "$vc_status_patrolling";
                    Patrol();
                    break;

                case GuardAction.ReturnToPost:
                    Citizen.Status = "$vc_status_on_watch";
                    // If the walk reports done while the guard is still more than 2 m off, the
                    // post is remembered as _stoppedShortOf, and the next tick's AtPost accepts up
                    // to 3 m.
                    if (Ai.GoTo(post, PostReach))
                    {
                        Ai.Idle();
                        if (distFromPost > 2f) _stoppedShortOf = post;
                    }
                    break;

                case GuardAction.Loading:
                    // KeepBallistaLoaded returns true while the errand keeps the guard busy;
                    // otherwise the guard idles in place.
                    if (KeepBallistaLoaded(dt)) break;
                    Ai.Idle();
                    break;

                case GuardAction.OnWatch:
                    // Watching at the post still runs the ballista errand first, so a scan can
                    // start a load from here.
                    if (!KeepBallistaLoaded(dt))
                    {
                        Citizen.Status = "$vc_status_on_watch";
                        Ai.Idle();
                        // The guard faces out from the tower through the post. When the post lies
                        // within 0.5 m of the tower's centre (sqrMagnitude 0.25), there is no
                        // usable direction, so the tower's forward direction is used.
                        Vector3 outward = post - _tower.transform.position;
                        outward.y = 0f;
                        Ai.Face(post + (outward.sqrMagnitude > 0.25f ? outward : _tower.transform.forward));
                    }
                    break;
            }
        }

        public override void Resume()
        {
            // The stuck detector is reset so that time spent in another job doesn't count as a
            // stuck round, and the look timer is zeroed for an immediate look.
            _patrolStuck.Reset();
            _lookTimer = 0f;
        }

        public override void Stop()
        {
            // Borrow with an empty prefab name only removes the held copy, so each weapon, shield
            // and ammo copy leaves the body's inventory here.
            ForgetTarget();
            SwingLog.EndSwing(Citizen);
            Block(false);
            Borrow(ref _weapon, ref _weaponPrefab, "");
            Borrow(ref _shield, ref _shieldPrefab, "");
            Borrow(ref _ammo, ref _ammoPrefab, "");
            _armour = new Dictionary<string, string>();
            _ballista = null;
            // The body is changed only on the owning side: leftover ammo in hand moves to the
            // carry, the armour copies are cleared with the empty dictionary and maximum health
            // goes back to the base value ChooseGear had raised.
            if (Citizen != null && Citizen.Body != null && Citizen.IsOwner)
            {
                HandsToLoad();
                Citizen.SetArmour(_armour);
                SetMaxHealth(Citizen.Body, Citizen.Body.GetMaxHealthBase());
            }
        }

        /// <summary>The armour value of the armour pieces this body has equipped.</summary>
        internal static float ArmourOf(Humanoid body)
        {
            // Only equipped items of the four armour slot types count. Armour merely carried in
            // the inventory adds nothing.
            float armour = 0f;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                string type = item.m_shared.m_itemType.ToString();
                if ((type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder")
                    && body.IsItemEquiped(item)) armour += item.GetArmor();
            }
            return armour;
        }

        internal static int BlocksForTest;
        internal void PatrolNowForTest() { _patrolAt = Time.time; }
        /// <summary>
        /// Counts the block and tells ShieldGuard when it happened, which feeds its Raised
        /// decisions.
        /// </summary>
        internal void NoteBlock() { BlocksForTest++; _shieldGuard.Blocked(Time.time); }

        /// <summary>The guard's spot (debug markers); the origin while they are off duty.</summary>
        public Vector3 PostSpot => _tower != null ? Post() : Vector3.zero;

        // The ring position for the guards of this colony who come before them (see GuardPosts).

        Vector3 Post()
        {
            // The place counts are refreshed first, because both the ring offset and the alarm
            // spot depend on them.
            CountPlaces();
            Vector3 alarmAt;
            // During an alarm the alarm spot replaces the normal post entirely.
            if (Alarm(out alarmAt)) return AlarmPost(alarmAt);
            // A NaN x marks that no alarm spot is held. DistanceXZ against NaN gives NaN, and
            // every comparison with NaN is false, so the next alarm can never match as the same
            // call.
            _alarmSpotFor = new Vector3(float.NaN, 0f, 0f);
            // A post set on the watchtower module wins over the one derived from the plan's doors.
            Vector3 post = (_module != null ? _module.PostAt : null) ?? DefaultPost();
            // Guards sharing a tower are spread along the tower's right axis by their place, so
            // their standing spots differ.
            return post + _tower.transform.right * GuardPosts.Offset(_towerPlace);
        }
        void CountPlaces()
        {
            // Counts are reused for PlaceSeconds (1.5 s). The second condition forces a recount if
            // Time.time is earlier than the stamp, and the initial stamp of negative infinity
            // makes the first call count.
            float now = Time.time;
            if (now - _placeAt < PlaceSeconds && now >= _placeAt) return;
            _placeAt = now;
            string towerId = _tower.Id;
            string me = Citizen.Id;
            string colonyId = Citizen.ColonyId;
            // _towerPlace counts citizens working at this tower whose Id sorts ordinally before
            // this one, whatever their job. _alarmPlace counts the colony's guards before this
            // one. _alarmGuards counts every guard of the colony.
            _towerPlace = _alarmPlace = _alarmGuards = 0;
            foreach (Citizen other in Citizen.All)
            {
                if (other == null) continue;
                CitizenRecord record = other.Record;
                bool isGuard = record.ColonyId == colonyId && record.Job == "guard";
                // Counted before the Id test, so _alarmGuards includes guards that sort after this
                // one, and this one too if its record is a guard. For example, guards with Ids
                // "a", "b" and "c" give "c" an _alarmPlace of 2 and all three an _alarmGuards of
                // 3.
                if (isGuard) _alarmGuards++;
                // Equal Ids are skipped here too, so a citizen never counts itself.
                if (string.CompareOrdinal(record.Id, me) >= 0) continue;
                if (record.Workplace == towerId) _towerPlace++;
                if (isGuard) _alarmPlace++;
            }
        }

        // At an alarm the guards stand at spots round it. A spot that isn't open or has no way to it
        // gives way to the next one, else to the ring spot; the spot in use is rechecked every few seconds.
        Vector3 AlarmPost(Vector3 alarmAt)
        {
            // The held spot belongs to this call only if the alarm position is within 0.1 m and
            // both counts match. A guard joining or leaving changes _alarmGuards and forces a new
            // choice.
            bool sameCall = Utils.DistanceXZ(_alarmSpotFor, alarmAt) < 0.1f
                            && _alarmSpotPlace == _alarmPlace && _alarmSpotGuards == _alarmGuards;
            float age = Time.time - _alarmSpotCheckedAt;
            bool open = true;
            // An unchanged spot is retested for open ground only every RecheckSeconds (5 s). The
            // path test follows only when GuardPosts.RecheckWay says so for the current way state.
            if (sameCall && age >= RecheckSeconds)
            {
                Vector3 spot = _alarmSpot;
                open = OpenSpot(ref spot, alarmAt, AlarmFires());
                // The assignment both updates _alarmSpotWithWay and makes the spot count as closed
                // when no way to it is found.
                if (open && GuardPosts.RecheckWay(_alarmSpotWithWay)) open = _alarmSpotWithWay = WalksTo(spot);
            }
            // GuardPosts.KeepAlarmSpot decides from sameCall, the age and the recheck result. When
            // the spot is kept after a recheck, the recheck time is restamped so the next check
            // waits another 5 s.
            if (GuardPosts.KeepAlarmSpot(sameCall, age, open))
            {
                if (age >= RecheckSeconds) _alarmSpotCheckedAt = Time.time;
                return _alarmSpot;
            }

            // The default spot for this guard's alarm place, used when nothing better is found or
            // the zone isn't loaded.
            float off0; float off1;
            GuardPosts.AlarmSpot(_alarmPlace, out off0, out off1);
            Vector3 old = alarmAt + new Vector3(off0, 0f, off1);
            // Height and physics tests need the zone loaded. Without it the ring spot is returned,
            // and the NaN marker makes the next call choose again.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(alarmAt))
            {
                _alarmSpotFor = new Vector3(float.NaN, 0f, 0f);
                return old;
            }

            // Remembered only for a continuing call, so that a move to a new spot is logged but an
            // unchanged spot is not.
            Vector3 previous = sameCall ? _alarmSpot : new Vector3(float.NaN, 0f, 0f);
            // At most one guard per frame runs the full choice (many height, capsule and path
            // tests). The others keep their old spot or take the ring spot and clear their marker,
            // so they choose on a later frame.
            if (Time.frameCount == s_alarmChoiceFrame)
            {
                _alarmSpotFor = new Vector3(float.NaN, 0f, 0f);
                return sameCall ? _alarmSpot : old;
            }
            s_alarmChoiceFrame = Time.frameCount;
            _alarmSpotFor = alarmAt;
            _alarmSpotPlace = _alarmPlace;
            _alarmSpotGuards = _alarmGuards;
            _alarmSpotCheckedAt = Time.time;
            // The ring spot is stored first, so it is what remains when no candidate qualifies.
            _alarmSpot = old;

            // Each candidate spot is checked for open ground, then for a way to it.
            List<FireRing> fires = AlarmFires();
            // Candidates are alarm places produced by GuardPosts for this guard's place and the
            // guard count, at most AlarmSpotTries (8) of them.
            int[] spots = GuardPosts.AlarmSpotsToTry(_alarmPlace, _alarmGuards, AlarmSpotTries);
            Vector3[] at = new Vector3[spots.Length];
            // The first delegate fills at[i] with the candidate's position, adjusted to its
            // standing height, and tests the ground. The second tests for a path. ChooseAlarmSpot
            // returns the chosen index, or a negative value when none qualifies, and reports
            // through withWay whether a path was confirmed.
            int chosen = GuardPosts.ChooseAlarmSpot(spots.Length, i =>
            {
                float o0; float o1;
                GuardPosts.AlarmSpot(spots[i], out o0, out o1);
                at[i] = alarmAt + new Vector3(o0, 0f, o1);
                return OpenSpot(ref at[i], alarmAt, fires);
            }, i => WalksTo(at[i]), out bool withWay);
            _alarmSpotWithWay = withWay;
            if (chosen >= 0)
            {
                // Written as !(… <= 0.1f) so that a NaN previous spot, meaning no earlier spot,
                // still counts as a move and gets logged.
                if (!(Utils.DistanceXZ(previous, at[chosen]) <= 0.1f))
                {
                    // A move is explained in the log only when the guard left their own place's
                    // spot or has no confirmed way to the new one.
                    if (spots[chosen] != _alarmPlace || !withWay)
                        Log.Info(Citizen.CitizenName + "'s spot at the alarm (" + old.x.ToString("0.0") + ", "
                                 + old.z.ToString("0.0") + ") isn't open"
                                 + (withWay ? "" : " or has no way to it yet") + "; "
                                 + "they stand at (" + at[chosen].x.ToString("0.0") + ", "
                                 + at[chosen].z.ToString("0.0") + ")");
                }
                _alarmSpot = at[chosen];
                return _alarmSpot;
            }
            if (!(Utils.DistanceXZ(previous, old) <= 0.1f))
                Log.Info(Citizen.CitizenName + " finds no open spot round the alarm at (" + alarmAt.x.ToString("0.0")
                         + ", " + alarmAt.z.ToString("0.0") + "); they go to their ring spot");
            // This is the ring spot stored above, because no candidate qualified.
            return _alarmSpot;
        }

        /// <summary>Whether a body can stand at (x, z): on the ground or on something built there, near the
        /// alarm's height, with room above and clear of the colony's fires (as GuardPosts judges it).
        /// Sets <paramref name="spot"/> to the standing height when it is open.</summary>
        bool OpenSpot(ref Vector3 spot, Vector3 alarmAt, List<FireRing> fires)
        {
            // With no ZoneSystem the spot is taken as open and left unchanged.
            if (ZoneSystem.instance == null) return true;
            float ground = ZoneSystem.instance.GetGroundHeight(spot);
            float solid = ZoneSystem.instance.GetSolidHeight(spot);
            // For example, ground at 10.0 with a solid top at 10.2 is walkable and stood on at
            // 10.0. A solid top at 12.0 means something is built there, and the guard stands on it
            // at 12.0, which counts as level only if the alarm's height lies between 11.5 and
            // 12.5.
            bool walk = solid - ground <= AlarmGroundSlack;
            bool level = Mathf.Abs(solid - alarmAt.y) <= AlarmLevelTolerance;
            float standY = walk ? ground : solid;
            // The layer mask is built once and cached in a static; 0 means it hasn't been built
            // yet.
            if (s_alarmStandMask == 0)
                s_alarmStandMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid",
                                                     "Default_small", "vehicle");
            Vector3 stand = new Vector3(spot.x, standY, spot.z);
            // The capsule runs from 0.5 m to 1.6 m above the standing point with a 0.4 m radius,
            // so ground contact at the feet doesn't count as a blocker; trigger colliders are
            // ignored.
            bool clear = !Physics.CheckCapsule(stand + Vector3.up * ClearBelow,
                                               stand + Vector3.up * ClearAbove, ClearRadius, s_alarmStandMask,
                                               QueryTriggerInteraction.Ignore);
            // GuardPosts.AlarmSpotOpen combines the tests: walkability, level, ground below the
            // water level, height offset from the alarm, clear capsule and distance from the
            // colony's fires.
            if (!GuardPosts.AlarmSpotOpen(walk, level, ground < ZoneSystem.instance.m_waterLevel,
                                          standY - alarmAt.y, clear,
                                          RescueSpot.ClearOfFires(spot.x, spot.z, fires))) return false;
            // Only an open spot gets its height changed, so a rejected candidate keeps its
            // original y.
            spot = stand;
            return true;
        }
        internal bool AlarmSpotHasWayForTest { get { return _alarmSpotWithWay; } }

        /// <summary>Whether the guard has a way to the spot.</summary>
        bool WalksTo(Vector3 spot)
        {
            // A missing AI or citizen counts as having a way, so the choice isn't blocked by it.
            return Ai == null || Citizen == null || Ai.WayReaches(Citizen.transform.position, spot);
        }

        /// <summary>The colony's valid fires, as the rescue rules want them.</summary>
        List<FireRing> AlarmFires()
        {
            // Invalid or missing fireplaces are dropped, and each remaining fire becomes a ring on
            // the XZ plane for RescueSpot.ClearOfFires.
            List<FireRing> fires = new List<FireRing>();
            foreach (FirePlace fire in ColonyPlaces.Fires(Citizen.ColonyId))
                if (fire != null && fire.Valid) fires.Add(new FireRing(fire.Position.x, fire.Position.z, fire.Radius));
            return fires;
        }
        // The plan's door furthest to the tower's front marks the gate, and GuardPosts.PostSpot says where
        // the post is from it, in the tower's frame.

        Vector3 DefaultPost()
        {
            // The result is cached against the plan's list reference and the tower's position, so
            // the door scan reruns only when either changes.
            Transform pieces = _tower.transform;
            ConstructionModule module = _tower.GetComponent<ConstructionModule>();
            IReadOnlyList<PlannedPiece> plan = module != null ? module.Plan : null;
            if (_postPlan != null && ReferenceEquals(plan, _postPlan) && pieces.position == _postFrom)
                return _postAt;

            // Among the plan's valid door pieces, the one with the largest z in the tower's local
            // frame wins, that is, the one furthest toward the tower's front.
            bool hasFront = false;
            Vector3 front = Vector3.zero;
            if (plan != null)
                foreach (PlannedPiece piece in plan)
                {
                    GameObject prefab = piece.IsValid ? PiecePlacer.Prefab(piece.Prefab) : null;
                    if (prefab == null || prefab.GetComponent<Door>() == null) continue;
                    Vector3 local = pieces.InverseTransformPoint(CoreVectors.U(piece.Position));
                    // The first door found is always taken; later ones replace it only when
                    // further forward.
                    if (!hasFront || local.z > front.z) front = local;
                    hasFront = true;
                }
            float sideways; float out_;
            // Without a door, hasFront is false and the zero front goes to GuardPosts.PostSpot,
            // which gives the sideways and outward offsets in the tower's frame.
            GuardPosts.PostSpot(hasFront, front.x, front.z, out sideways, out out_);
            _postPlan = plan;
            _postFrom = pieces.position;
            // The offsets are turned into world space with the tower's right and forward axes.
            _postAt = pieces.position + pieces.right * sideways + pieces.forward * out_;
            return _postAt;
        }

        // ---- armed or not ---------------------------------------------------------------------

        void ChooseGear()
        {
            // Role is read once, so the whole choice uses the same role even if the module changes
            // it meanwhile.
            GuardRole role = Role;
            // The tower's own chest first; the colony's other stores when it holds no weapon (or no bow
            // for an archer).
            StorageModule[] chestOnly = { _tower.Storage };
            // The colony's other stores, gathered by BuilderTools for this colony and tower. They
            // are searched only when the tower chest falls short.
            List<StorageModule> spares = BuilderTools.ColonyStores(Citizen.ColonyId, _tower, _tower.transform.position);
            GuardGear gear = WeaponChoice.Best(OptionsIn(chestOnly), role);
            // For example, an archer whose tower chest holds only a sword gets the bow found in
            // another store, because the carried choice is ranged. If no bow exists anywhere, the
            // chest's sword is kept, because the gear is already armed and the carried choice
            // isn't ranged.
            if (!gear.Armed || (role == GuardRole.Archer && !gear.Ranged))
            {
                GuardGear carried = WeaponChoice.Best(OptionsIn(spares), role);
                if (carried.Ranged || !gear.Armed) gear = carried;
            }
            // Only a changed choice is re-borrowed, so the equipped copy isn't replaced every 5 s.
            if (gear.Weapon != _weaponPrefab) Borrow(ref _weapon, ref _weaponPrefab, gear.Weapon);
            if (gear.Shield != _shieldPrefab) Borrow(ref _shield, ref _shieldPrefab, gear.Shield);
            // Ammo is also refreshed when the copy runs low. A stack of 9 is replaced with a fresh
            // copy of AmmoInHand (20) rounds.
            if (gear.Ammo != _ammoPrefab || (_ammo != null && _ammo.m_stack < 10))
                Borrow(ref _ammo, ref _ammoPrefab, gear.Ammo, AmmoInHand);
            // A bow without ammo doesn't count as ranged, so such a guard fights in melee with it.
            _ranged = gear.Ranged && _ammo != null;

            // Armour from the tower's chest, else from the colony's other stores; only copies are worn.
            List<ArmourOption> chestArmour = ArmourIn(chestOnly);
            // Armour comes from the tower chest when it has any armour piece at all. Otherwise it
            // comes from the other stores, never a mix of both.
            Dictionary<string, string> armour = ArmourChoice.Best(
                chestArmour.Count > 0 ? chestArmour : ArmourIn(spares));
            // The citizen's armour is set only on a change, which also keeps the log to one line
            // per change.
            if (!SameArmour(armour, _armour))
            {
                _armour = armour;
                Citizen.SetArmour(armour);
                if (armour.Count > 0)
                    Log.Info(Citizen.CitizenName + " wears copies of the colony's " + string.Join(", ", armour.Values.ToArray()));
            }
            Humanoid body = Citizen.Body;
            // The Fighting skill raises the maximum health, counted from the body's base maximum.
            float max = GuardDuty.MaxHealth(body.GetMaxHealthBase(), Citizen.Record.Fighting);
            // Maximum health is reset only when it differs by more than 0.5, which avoids
            // rewriting it every gear check over float noise.
            if (Mathf.Abs(body.GetMaxHealth() - max) > 0.5f) SetMaxHealth(body, max);
        }

        internal static void SetMaxHealth(Character body, float max)
        {
            // The new health is computed from the old health and the old maximum before the
            // maximum changes, because GetMaxHealth would return the new value afterwards.
            float health = GuardDuty.HealthAfter(body.GetHealth(), body.GetMaxHealth(), max);
            body.SetMaxHealth(max);
            body.SetHealth(health);
        }

        static bool SameArmour(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Same when both hold the same slot-to-prefab pairs. Equal counts plus every pair of a
            // found in b means no pair of b is left unmatched.
            return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out string value) && value == kv.Value);
        }

        /// <summary>The weapons, shields and ammo in these stores, for the weapon choice.</summary>
        static List<WeaponOption> OptionsIn(IEnumerable<StorageModule> stores)
        {
            // Every distinct prefab in the stores becomes an option, whatever its count. Borrow
            // only makes copies, so one stored item is enough.
            List<WeaponOption> options = new List<WeaponOption>();
            foreach (KeyValuePair<string, ItemDrop.ItemData> entry in ItemsIn(stores))
            {
                ItemDrop.ItemData item = entry.Value;
                ItemDrop.ItemData.SharedData shared = item.m_shared;
                WeaponKind kind = WeaponKinds.Of(shared.m_itemType.ToString(), shared.m_skillType.ToString(),
                                                 shared.m_attack != null ? shared.m_attack.m_attackType.ToString() : "");
                // Tools and other items can't be chosen as weapons.
                if (kind == WeaponKind.Other || kind == WeaponKind.Tool) continue;
                bool shield = kind == WeaponKind.Shield;
                // Shields carry block power and no damage, weapons carry damage and no block
                // power, and only bows and ammo carry an ammo type, so WeaponChoice can match a
                // bow to its arrows.
                options.Add(new WeaponOption(entry.Key, kind, shield ? 0f : Damage(item),
                                             shield ? item.GetBaseBlockPower() : 0f,
                                             kind == WeaponKind.Bow || kind == WeaponKind.Ammo
                                                 ? (shared.m_ammoType ?? "") : ""));
            }
            return options;
        }

        static List<ArmourOption> ArmourIn(IEnumerable<StorageModule> stores)
        {
            List<ArmourOption> options = new List<ArmourOption>();
            foreach (KeyValuePair<string, ItemDrop.ItemData> entry in ItemsIn(stores))
            {
                string type = entry.Value.m_shared.m_itemType.ToString();
                if (type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder")
                    options.Add(new ArmourOption(entry.Key, type, entry.Value.m_shared.m_armor));
            }
            return options;
        }

        // Each prefab once across these stores, with the item data of its prefab in ObjectDB.
        static IEnumerable<KeyValuePair<string, ItemDrop.ItemData>> ItemsIn(IEnumerable<StorageModule> stores)
        {
            // The enumeration is lazy, and a prefab name seen in an earlier store is skipped in
            // later ones, so each name yields at most once.
            HashSet<string> seen = new HashSet<string>();
            foreach (StorageModule store in stores)
            {
                if (store == null) continue;
                foreach (string name in store.Contents().Keys)
                {
                    if (!seen.Add(name)) continue;
                    // Item data comes from the ObjectDB prefab, not from the stored item. Names
                    // with no such prefab or no ItemDrop are skipped.
                    ItemDrop.ItemData data = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (data != null) yield return new KeyValuePair<string, ItemDrop.ItemData>(name, data);
                }
            }
        }

        static float Damage(ItemDrop.ItemData item)
        {
            // Sums every damage type into one number, so weapons of different damage kinds rank on
            // one scale.
            HitData.DamageTypes d = item.GetDamage();
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        void Borrow(ref ItemDrop.ItemData held, ref string heldPrefab, string prefabName, int amount = 1)
        {
            // With no body, both references are cleared and nothing is added.
            Humanoid body = Citizen != null ? Citizen.Body : null;
            if (body == null) { held = null; heldPrefab = ""; return; }
            // The previous copy is unequipped before it is removed, so the body isn't left
            // equipping an item that is gone from its inventory.
            if (held != null)
            {
                if (body.IsItemEquiped(held)) body.UnequipItem(held, triggerEquipEffects: false);
                body.GetInventory().RemoveItem(held);
                held = null;
            }
            // The prefab name is cleared until the new copy is confirmed, so a failed add leaves
            // the guard holding nothing.
            heldPrefab = "";
            GameObject prefab = prefabName.Length > 0 && ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            // The copy is made from the ObjectDB prefab straight into the body's inventory; the
            // colony's store isn't touched.
            if (prefab == null || !body.GetInventory().AddItem(prefab, amount)) return;
            // The copy is found again as the last inventory item whose drop prefab has this name,
            // which picks the newly added one when an older item of the same name is also present.
            held = body.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab != null
                                                                        && i.m_dropPrefab.name == prefabName);
            if (held == null) return;
            heldPrefab = prefabName;
            Log.Info(Citizen.CitizenName + " keeps watch with a copy of the colony's " + prefabName
                     + (amount > 1 ? " (x" + amount + ")" : "") + " (it stays in the chest)");
        }

        void HoldGear()
        {
            // The weapon is equipped first.
            Humanoid body = Citizen.Body;
            if (_weapon != null && !body.IsItemEquiped(_weapon)) body.EquipItem(_weapon, triggerEquipEffects: false);
            // The shield goes on only beside a one-handed melee weapon. An empty attack type is
            // passed because only the item type and skill type decide that kind here.
            if (_shield != null && _weapon != null && !_ranged && !body.IsItemEquiped(_shield)
                && WeaponKinds.Of(_weapon.m_shared.m_itemType.ToString(), _weapon.m_shared.m_skillType.ToString(), "")
                   == WeaponKind.OneHanded) body.EquipItem(_shield, triggerEquipEffects: false);
        }

        // ---- watching --------------------------------------------------------------------------

        // How far the guard watches, set by the watchtower's level.
        float PatrolRadius
        {
            // Depends on the tower's current level, so an upgrade widens the watch, the patrol
            // buildings and the ballista scan at once.
            get { return GuardLevels.Radius(_tower.Level); }
        }

        /// <summary>One look round: the creatures near the tower (and the alarm), and the one of them
        /// to go for.</summary>
        void LookRound()
        {
            // Computes the watch and help radii, collects characters near the alarm and the tower,
            // keeps those that count as targets in the right area, and lets
            // GuardRules.ChooseTarget pick one.
            Vector3 towerAt = _tower.transform.position;
            float patrol = PatrolRadius;
            bool raided = Ai.RaidAtHome;
            // A raid at home changes the watch radius through GuardRules.
            float watch = GuardRules.WatchRadius(patrol, raided);
            float answer = GuardRules.HelpRadius(patrol, ColonyConfig.HelpRadius.Value);
            bool alarm;
            Vector3 alarmAt;
            alarm = Alarm(out alarmAt);
            // s_nearby and s_seen are statics shared by all guards. Each look clears them first,
            // and s_seen drops characters that both range queries return.
            s_nearby.Clear();
            s_seen.Clear();
            // During an alarm, characters within BallistaCheckSeconds (30) of the alarm are
            // gathered as well as those within the help radius of the tower. Without an alarm, the
            // tower query reaches the larger of the watch radius plus 30 and the help radius.
            if (alarm) Character.GetCharactersInRange(alarmAt, BallistaCheckSeconds, s_nearby);
            Character.GetCharactersInRange(towerAt, alarm ? answer : Mathf.Max(watch + BallistaCheckSeconds, answer), s_nearby);
            // candidates, found, areas and drivingOffs are parallel lists: index i in each
            // describes the same creature, which lets the chosen index read all four.
            List<TargetCandidate> candidates = new List<TargetCandidate>();
            List<Character> found = new List<Character>();
            List<KeyValuePair<Vector3, float>> areas = new List<KeyValuePair<Vector3, float>>();
            List<bool> drivingOffs = new List<bool>();
            Vector3 at = Citizen.transform.position;
            string colonyId = Citizen.ColonyId;
            int hallLevel = HallRules.LevelOf(colonyId);
            foreach (Character c in s_nearby)
            {
                // Skips missing entries, the guard's own body and duplicates from the two queries.
                if (c == null || c == Citizen.Body || !s_seen.Add(c)) continue;
                TargetFacts facts = FactsOf(Citizen.Body, c);
                if (!GuardRules.IsTarget(facts)) continue;
                // Unreachable creatures and those still blocked in _givenUp are skipped before any
                // area test.
                if (!Reachable(c) || _givenUp.IsBlocked(IdOf(c), Time.time)) continue;
                Vector3 cAt = c.transform.position;
                float dist = Utils.DistanceXZ(cAt, towerAt);
                // ColonyAlarm.Answers decides from the distances to the alarm and to the tower,
                // whether the creature attacks the colony and whether it or its victim is inside.
                if (alarm)
                {
                    // At an alarm the guard answers round the alarm and round the tower
                    AlarmAnswer got = ColonyAlarm.Answers(Utils.DistanceXZ(cAt, alarmAt), dist,
                        facts.AttackingColony, Inside(c, cAt, colonyId, facts.AttackingColony), answer);
                    if (got == AlarmAnswer.NotYet) continue;
                    // An answer to the alarm is leashed to the alarm position with radius 30, and
                    // any other answer to the tower with the help radius.
                    areas.Add(got == AlarmAnswer.Alarm ? new KeyValuePair<Vector3, float>(alarmAt, BallistaCheckSeconds) : new KeyValuePair<Vector3, float>(towerAt, answer));
                    drivingOffs.Add(false);
                }
                else
                {
                    // Their own watch, a call for help, or a creature about in the colony to drive off
                    float nearest = NearestOfColony(cAt);
                    // The nearest building, citizen or player of the colony lets GuardRules answer
                    // creatures near others as well as near the tower.
                    bool inWatch = GuardRules.InWatch(dist, patrol, nearest, raided);
                    bool answersSomeone = inWatch || GuardRules.Answers(dist, patrol, nearest, raided,
                                                                        facts.AttackingColony,
                                                                        Inside(c, cAt, colonyId, facts.AttackingColony), answer);
                    // Driving off is tried only when no one else is being answered and the config
                    // lets settlers fight back. GuardRules judges it from whether the creature is
                    // weak for the hall level, whether it is a passive animal, whether it stands
                    // in this colony, whether it is alerted or hunting, and its distance.
                    bool inTheColony = !answersSomeone && ColonyConfig.SettlersFightBack.Value
                        && GuardRules.HuntsInColony(WeakRules.IsWeakFor(Utils.GetPrefabName(c.gameObject), c.GetLevel(),
                                                                        hallLevel), facts.PassiveAnimal,
                                                    ColonyAreas.ColonyAt(cAt) == colonyId,
                                                    AlertedOrHunting(c), dist, watch);
                    // A creature that matches none of the cases is neither a candidate nor logged.
                    if (!answersSomeone && !inTheColony) continue;
                    areas.Add(new KeyValuePair<Vector3, float>(towerAt,
                        inWatch ? watch : (inTheColony ? watch + BallistaCheckSeconds : answer)));
                    drivingOffs.Add(inTheColony);
                }
                candidates.Add(new TargetCandidate
                {
                    Distance = Utils.DistanceXZ(cAt, at),
                    AttackingColony = facts.AttackingColony
                });
                found.Add(c);
            }
            // A negative index means nothing qualified, and the current target, if any, is kept.
            int chosen = GuardRules.ChooseTarget(candidates);
            if (chosen < 0) return;
            Character best = found[chosen];
            // A different creature takes over only if it attacks the colony while the current
            // target doesn't. For example, a guard after a deer switches to a wolf attacking a
            // settler, but stays on a wolf already attacking someone even when another attacker is
            // nearer.
            if (_target != null && best != _target && (!candidates[chosen].AttackingColony
                                                       || FactsOf(Citizen.Body, _target).AttackingColony)) return;
            // The log line names the reason: the alarm, a call for help (leash wider than the
            // watch, or any alarm answer) or nothing for the guard's own watch.
            if (best != _target)
                Log.Info(Citizen.CitizenName + " goes for the " + best.m_name + " ("
                         + Utils.DistanceXZ(best.transform.position, at).ToString("0.0") + " m away, "
                         + best.GetFaction() + ", " + (best.GetBaseAI()?.GetType().Name ?? "no brain")
                         + (candidates[chosen].AttackingColony ? ", attacking someone of the colony" : "")
                         + (areas[chosen].Key == alarmAt && alarm
                            ? ", the alarm"
                            : areas[chosen].Value > watch + 0.01f || alarm ? ", a call for help" : "")
                         + ")");
            // Raiders are called out once per new target, and CallRaiders limits it further per
            // colony.
            if (best != _target && raided) CallRaiders(best);
            // Driving off a creature about in the colony is said once, when it is chosen
            if (best != _target && drivingOffs[chosen])
                Log.Info(Citizen.CitizenName + " drives off the " + best.m_name + ": about in the colony");
            // SetTarget resets the leash to the tower and watch radius for a new target. The
            // chosen area's centre and radius are assigned after it, so they overwrite that
            // default.
            SetTarget(best);
            _drivingOff = drivingOffs[chosen];
            _leashCentre = areas[chosen].Key;
            _leashRadius = areas[chosen].Value;
        }

        /// <summary>At most once in ten minutes a colony's guards call out raiders, with the compass
        /// direction from the hall (or the tower when there is no hall), to the players who hear it
        /// within the hall's radius.</summary>
        static readonly Dictionary<string, float> s_raidCalled = new Dictionary<string, float>();

        void CallRaiders(Character raider)
        {
            // The last call time per colony lives in a static shared by all guards, so one guard's
            // call silences every guard of the colony for CallSeconds (600 s).
            string colonyId = Citizen.ColonyId;
            float now = Time.time;
            if (s_raidCalled.TryGetValue(colonyId, out float last) && now - last < CallSeconds) return;
            s_raidCalled[colonyId] = now;
            Vector3? hall = ColonyAreas.HallPosition(colonyId);
            // The direction runs from the hall, or the tower when there is no hall, to the raider,
            // and Compass turns it into a direction token.
            Vector3 d = raider.transform.position - (hall ?? _tower.transform.position);
            string text = Citizen.CitizenName + ": $vc_raid_from " + Compass.Token(d.x, d.z);
            Log.Event("Colony " + colonyId + ": " + Citizen.CitizenName + " calls out raiders ("
                      + Compass.Token(d.x, d.z) + ")");
            Vector3 heard = hall ?? _tower.transform.position;
            float radius = HallRules.RadiusOf(colonyId);
            // Each player whose distance from the hall, or the tower, passes
            // GuardRules.HearsRaidCall against the hall's radius gets a centre-screen message,
            // whichever colony they belong to.
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && GuardRules.HearsRaidCall(Utils.DistanceXZ(player.transform.position, heard),
                                                               radius))
                    player.Message(MessageHud.MessageType.Center, text);
        }

        internal static TargetFacts FactsOf(Humanoid guard, Character c)
        {
            // The AI is reduced to a type label, "AnimalAI", "MonsterAI" or empty, so GuardRules
            // can judge it without Unity objects.
            BaseAI ai = c.GetBaseAI();
            string ai_ = ai is AnimalAI ? "AnimalAI" : ai is MonsterAI ? "MonsterAI" : "";
            // Hostile needs both the game's enemy test against the guard and the monster rule on
            // faction and AI label. AttackingColony needs an attacking AI label and a current
            // target that is a player or a settler of any colony.
            return new TargetFacts
            {
                IsPlayer = c.IsPlayer(),
                IsSettler = c.GetComponent<Citizen>() != null,
                Tamed = c.IsTamed(),
                Dead = c.IsDead(),
                Hostile = guard != null && BaseAI.IsEnemy(guard, c)
                          && GuardRules.IsMonster(c.GetFaction().ToString(), ai_),
                PassiveAnimal = GuardRules.IsAnimal(c.GetFaction().ToString(), ai_,
                                                    ai != null && ai.m_passiveAggresive),
                AttackingColony = GuardRules.Attacks(ai_)
                    && ai.GetTargetCreature() is Character victim
                    && (victim.IsPlayer() || victim.GetComponent<Citizen>() != null)
            };
        }

        /// <summary>Whether the creature, or the one of this colony it is attacking, is inside the colony.</summary>
        static bool Inside(Character monster, Vector3 at, string colony, bool attackingColony)
        {
            // A creature outside the colony still counts as inside while it attacks a victim
            // standing in this colony.
            return ColonyAreas.ColonyAt(at) == colony
                   || (attackingColony && VictimInside(monster, colony));
        }

        static bool VictimInside(Character monster, string colony)
        {
            BaseAI ai = monster.GetBaseAI();
            // A creature with no AI, or no target creature, has no victim inside.
            return ai?.GetTargetCreature() is Character victim
                   && ColonyAreas.ColonyAt(victim.transform.position) == colony;
        }

        /// <summary>Whether the guard can reach the creature: GuardRules decides from its height above
        /// the ground, whether it swims or flies, and whether the guard shoots.</summary>
        bool Reachable(Character c)
        {
            // The height is measured above the terrain under the creature. Without a ZoneSystem it
            // is 0, so the creature counts as on the ground.
            Vector3 at = c.transform.position;
            float ground = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return GuardRules.Reachable(at.y - ground, c.IsSwimming(), c.IsFlying(), _ranged);
        }

        string WhyOutOfReach(Character c)
        {
            // Same inputs as Reachable. A null result, as the ?? in StillAfter shows, means no
            // reach reason applies.
            Vector3 at = c.transform.position;
            float ground = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            return GuardRules.WhyOutOfReach(at.y - ground, c.IsSwimming(), c.IsFlying(), _ranged);
        }

        static string IdOf(Character c)
        {
            // The network object id stays the same for a creature while its view is valid;
            // otherwise the Unity instance id is used. Either way the string keys _givenUp.
            ZNetView zn = c.GetComponent<ZNetView>();
            return zn != null && zn.IsValid() ? zn.GetZDO().m_uid.ToString() : c.GetInstanceID().ToString();
        }
        void SetTarget(Character target)
        {
            // The leash and give-up window reset only for a new target. The give-up time follows
            // from the starting distance, so far targets get longer to be hit.
            if (target != _target)
            {
                _leashCentre = _tower.transform.position;
                _leashRadius = GuardRules.WatchRadius(PatrolRadius, Ai.RaidAtHome);
                _giveUpAfter = GuardRules.GiveUpAfter(Utils.DistanceXZ(target.transform.position, Citizen.transform.position));
            }
            // Health and the harm time reset on every call, so each look that picks the same
            // target again restarts its give-up clock.
            _target = target;
            _targetHealth = target.GetHealth();
            _harmedAt = Time.time;
            _cornered = false;
            _backStuck.Reset();
        }

        float NearestOfColony(Vector3 at)
        {
            // The smallest XZ distance from the point to a valid building of the colony, another
            // citizen of it or any living player. It is float.MaxValue when there is none.
            string colonyId = Citizen.ColonyId;
            float nearest = float.MaxValue;
            foreach (ColonyBuilding b in ColonyBuilding.All)
                if (b != null && b.IsValid && b.ColonyId == colonyId)
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(b.transform.position, at));
            foreach (Citizen other in Citizen.All)
                if (other != null && other.ColonyId == colonyId && other != Citizen)
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(other.transform.position, at));
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && !player.IsDead())
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(player.transform.position, at));
            return nearest;
        }

        /// <summary>Keeps sight of the target while it still counts (alive, hostile, and not given up
        /// on); anything else ⇒ look for a new one.</summary>
        bool StillAfter(Character target)
        {
            // A target that no longer meets IsTarget (dead, tamed, no longer hostile and the like)
            // is dropped silently, without being blacklisted.
            if (target == null || !GuardRules.IsTarget(FactsOf(Citizen.Body, target))) return false;
            float health = target.GetHealth();
            // Any health drop since the last check, by this guard or anyone else, counts as a
            // landed blow and resets the window to 15 s.
            if (health < _targetHealth - 0.01f) { _harmedAt = Time.time; _giveUpAfter = 15f; }
            _targetHealth = health;
            // Out of reach now, or unharmed for longer than the window, means the target is given
            // up and blacklisted. For example, 16 s without a blow on a target set at a 15 s
            // window gives "no blow landed for 16 s".
            if (!Reachable(target) || Time.time - _harmedAt > _giveUpAfter)
            {
                Log.Info(Citizen.CitizenName + " gives the " + target.m_name + " up ("
                         + (WhyOutOfReach(target) ?? "no blow landed for " + (Time.time - _harmedAt).ToString("0") + " s") + ")");
                _givenUp.Add(IdOf(target), Time.time);
                return false;
            }
            // The leash is measured from the area centre set at targeting. The outward speed lets
            // GuardRules.LetGoFrom consider whether the guard is still heading away from it.
            float from = Utils.DistanceXZ(Citizen.transform.position, _leashCentre);
            Vector3 velocity = Citizen.Body.GetVelocity();
            Vector3 away = Citizen.transform.position - _leashCentre;
            float outward = GuardRules.OutwardSpeed(away.x, away.z, velocity.x, velocity.z);
            if (!GuardRules.LetGoFrom(from, _leashRadius, ColonyConfig.ChaseBeyondPatrol.Value, outward))
                return true;
            Log.Info(string.Format("{0} lets the {1} go ({2:0.0} m from the middle of their watch) and goes back",
                                   Citizen.CitizenName, target.m_name, from));
            return false;
        }

        static bool AlertedOrHunting(Character c)
        {
            // Only MonsterAI creatures can count as alerted or hunting; animals with another AI
            // never do.
            MonsterAI ai = c.GetComponent<MonsterAI>();
            return ai != null && (ai.IsAlerted() || ai.GetTargetCreature() != null);
        }

        void ForgetTarget()
        {
            // Ending the swing log only when a target was held keeps the unconditional calls in
            // Tick cheap.
            _drivingOff = false;
            if (_target != null) SwingLog.EndSwing(Citizen);
            _target = null;
        }

        // ---- fighting -------------------------------------------------------------------------

        void Fight()
        {
            // Melee pursuit and swing timing. Reach is the weapon's attack range, at least
            // MinReach (1.5), plus the target's radius: a 2 m range against a 0.5 m radius gives
            // 2.5 m.
            Vector3 targetAt = _target.transform.position;
            float reach = Mathf.Max(MinReach, _weapon.m_shared.m_attack.m_attackRange) + _target.GetRadius();
            float gap = Utils.DistanceXZ(Citizen.transform.position, targetAt);
            Humanoid body = Citizen.Body;
            bool inSwing = body.InAttack();
            // The end of the guard's own swing is caught as a change from in-attack to not, and
            // that moment starts the wait before the next swing.
            if (_wasInAttack && !inSwing) _swungAt = Time.time;
            _wasInAttack = inSwing;
            // The shield may go up close to the target, between their own swings, when ShieldGuard says so
            bool raised = _shield != null && gap <= ShieldRange && !inSwing
                          && _shieldGuard.Raised(Time.time);

            // Out of reach, the shield may stay raised while closing in, and the in-reach clock is
            // cleared.
            if (gap > reach)
            {
                _inReachAt = -1f;
                Block(raised);
                // More than ChaseOvershoot (3 m) beyond reach, the guard sprints to 80% of reach;
                // closer than that, it takes a single step, which avoids pathing for small gaps.
                if (gap > reach + ChaseOvershoot) Ai.GoTo(targetAt, reach * 0.8f, sprint: true);
                else Ai.StepTowards(targetAt);
                return;
            }

            // In reach, the guard stops and turns to the target.
            Ai.Idle();
            Ai.Face(targetAt);
            // The wait counts from their own last swing or from coming into reach; a target's blow is
            // guarded against for a moment from its start.
            if (_inReachAt < 0f) _inReachAt = Time.time;
            bool striking = _target.InAttack();
            // Only the start of the target's blow opens the StrikeGuard (0.6 s) window, caught as
            // a change from not striking to striking.
            if (striking && !_targetWasStriking) _guardUntil = Time.time + StrikeGuard;
            _targetWasStriking = striking;
            // Time since the later of the guard's last swing and coming into reach.
            float after = Time.time - Mathf.Max(_swungAt, _inReachAt);
            // While the target is still striking, the remaining guard time is kept at 0.1 s or
            // more, so the shield isn't dropped in the middle of a long blow.
            float left = striking ? Mathf.Max(_guardUntil - Time.time, 0.1f)
                                  : _guardUntil - Time.time;
            // Only a guard with a shield can hold back a swing to block, and ShieldGuard decides
            // from its raised state, the wait and the time left.
            bool guard = _shield != null && ShieldGuard.Guarding(_shieldGuard.Raised(Time.time), after, left);
            // No swing starts during a swing, before facing the target or while guarding; the
            // shield follows raised meanwhile.
            if (inSwing || !Ai.IsFacing(targetAt) || guard)
            {
                Block(raised);
                return;
            }
            Block(false);
            // The swing is logged only when the body actually started an attack.
            if (body.StartAttack(_target, false)) SwingLog.BeginSwing(Citizen, null, _target.gameObject);
        }

        // ---- archery --------------------------------------------------------------------------

        void Shoot()
        {
            // Archers never block.
            Block(false);
            Vector3 eye = _target.GetCenterPoint();
            Vector3 at = Citizen.transform.position;
            float gap = Utils.DistanceXZ(at, eye);
            // Range is measured to the target's centre point, and the sight test uses a physics
            // line from the eyes.
            bool seen = InSight(_target);
            if (gap > ShootRange || !seen)
            {
                // Out of range: close to within a bow's reach; out of sight: walk right up to it
                bool wayEnds = Ai.GoTo(_target.transform.position, gap > ShootRange ? ShootRange - 9.999999f : 1.5f,
                                       sprint: true);
                // overShooting means the path ended while the target is still beyond bow range.
                // _wayEndedAt stamps when that began and is reset to negative infinity as soon as
                // it stops.
                bool overShooting = wayEnds && gap > ShootRange;
                if (!overShooting) _wayEndedAt = float.NegativeInfinity;
                else if (float.IsNegativeInfinity(_wayEndedAt)) _wayEndedAt = Time.time;
                // GuardRules.OutOfBowReach gives up on the target from how long the path has
                // stayed ended out of range.
                if (GuardRules.OutOfBowReach(overShooting, gap, ShootRange, Time.time - _wayEndedAt))
                {
                    Log.Info(string.Format("{0} gives the {1} up: their way ends {2:0} m from it, past a bow's reach",
                                           Citizen.CitizenName, _target.m_name, gap));
                    _givenUp.Add(IdOf(_target), Time.time);
                    _wayEndedAt = float.NegativeInfinity;
                    ForgetTarget();
                    return;
                }
                // The approach is logged at most every few seconds
                if (Time.time >= _approachLogAt)
                {
                    // The next approach log time is pushed ApproachLogSeconds (5 s) ahead.
                    _approachLogAt = Time.time + ApproachLogSeconds;
                    Log.Info(string.Format("{0} closes on the {1} to shoot ({2:0.0} m, {3:0.0} m above them, "
                                               + "in sight {4}, their way {5})",
                                           Citizen.CitizenName, _target.m_name, gap, _target.transform.position.y - at.y,
                                           seen, wayEnds ? "ended" : "goes on"));
                }
                return;
            }
            // Too close: step back from the target; once stepping back is blocked they stay cornered
            // and shoot from where they are, until the gap has opened again.
            if (gap < TooClose && !_cornered)
            {
                // Steps away along the XZ line from the target. When the two stand almost on one
                // point, the guard steps back along their own facing instead.
                Vector3 away = at - eye;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -Citizen.transform.forward;
                Ai.StepTowards(at + away.normalized * 4f);
                // The detector is fed 8 minus the gap; for a 3 m gap that is 5. Its stuck report
                // makes the guard stay cornered.
                if (_backStuck.Update(8f - gap, Time.time)) _cornered = true;
                return;
            }
            // Cornered clears only at 7 m or more, so between 5 and 7 m a cornered guard keeps
            // shooting instead of stepping back and forth.
            if (gap >= 7f) _cornered = false;

            Ai.Idle();
            // At the full 25 m range the aim rises 0.5 m above the centre.
            Vector3 aim = eye + Vector3.up * (gap * 0.02f);   // a little higher the further it is
            Ai.Face(aim);
            Humanoid body = Citizen.Body;
            if (body.InAttack() || !Ai.IsFacing(aim)) return;
            Attack attack = _weapon.m_shared.m_attack;
            // Weapons that need a reload wait their reload time since the last shot, and at least
            // 1 s.
            if (attack.m_requiresReload && Time.time - _shotAt < Mathf.Max(1f, attack.m_reloadTime)) return;
            // The body's private attack draw time is written through the Harmony field ref before
            // every attack starts.
            s_drawTime(body) = 10f;
            // The shot time is stamped only when the attack really started, so a refused attack
            // doesn't delay the next try.
            if (!body.StartAttack(_target, false)) return;
            _shotAt = Time.time;
            SwingLog.BeginSwing(Citizen, null, _target.gameObject);
        }

        /// <summary>True when nothing but the target stands between the eyes and its centre.</summary>
        bool InSight(Character target)
        {
            // The sight mask is built once and cached; 0 means not yet built.
            if (s_sightMask == 0)
                s_sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                                                "terrain", "vehicle");
            Vector3 eye = Citizen.Body.GetEyePoint();
            Vector3 centre = target.GetCenterPoint();
            // Sight is clear when nothing on the mask is hit, or when the first hit belongs to the
            // target itself.
            if (!Physics.Linecast(eye, centre, out RaycastHit hit, s_sightMask, QueryTriggerInteraction.Ignore)) return true;
            return hit.collider != null && hit.collider.GetComponentInParent<Character>() == target;
        }

        /// <summary>
        /// Harmony field refs give read and write access to Character's private m_blocking and
        /// Humanoid's private m_attackDrawTime.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, bool> s_blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        static readonly AccessTools.FieldRef<Humanoid, float> s_drawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");

        void Block(bool up)
        {
            Humanoid body = Citizen != null ? Citizen.Body : null;
            // The field is written only when it changes, and never on a missing body.
            if (body == null || s_blocking(body) == up) return;
            // Asking for a raised shield without one still leaves m_blocking false.
            s_blocking(body) = up && _shield != null;
        }

        // ---- supporting arms --------------------------------------------------------------------

        /// <summary>Fetches ammo from a colony chest and loads a ballista with it. Reports true while
        /// this keeps the guard busy.</summary>
        bool KeepBallistaLoaded(float dt)
        {
            // A load left in their carry while on rounds goes back to a chest
            if (_ballista == null && Citizen.InHand.Total == 0 && GuardRules.TakesLoadBack(
                    OnRounds, Citizen.Carry.Total, Time.time - _loadBackFailedAt))
            {
                // The whole carry moves into the hand, item by item, so ReturnAmmo below takes it
                // to a chest. The time since the last failed return goes to
                // GuardRules.TakesLoadBack with the carry total, so a failed return isn't retried
                // at once.
                foreach (string name in Citizen.Carry.ItemNames.ToList())
                    Citizen.InHand.Add(name, Citizen.Carry.Count(name));
                Citizen.Carry.Clear();
                Citizen.SaveCarry();
                Log.Info(Citizen.CitizenName + " takes what is left in their load ("
                         + Citizen.InHand.Total + ") back to a chest");
            }
            // Ammo still in hand with no ballista to load: back to a chest first
            if (Citizen.InHand.Total > 0 && _ballista == null && OnRounds) return ReturnAmmo();
            if (!LoadingAllowed) return false;
            if (_ballista == null)
            {
                // With no errand, turrets are scanned every BallistaCheckSeconds (30 s). The timer
                // starts at 5, so the first scan comes 5 s after the job starts.
                _ballistaTimer -= dt;
                if (_ballistaTimer > 0f) return false;
                _ballistaTimer = BallistaCheckSeconds;
                if (!FindBallista()) return false;
            }
            Citizen.Status = "$vc_status_loading";
            ZNetView zn = _ballista.GetComponent<ZNetView>();
            // A turret that lost its network object ends the errand, but the tick still counts as
            // busy.
            if (zn == null || !zn.IsValid()) { _ballista = null; return true; }
            if (!_ammoTaken)
            {
                // The chest chosen by FindBallista is looked up again by id, and the errand ends
                // if it is gone or has no storage.
                ColonyBuilding chest = ColonyBuilding.FindById(_ballistaChest);
                // Take up to the load wanted from the chest's stores
                if (chest == null || chest.Storage == null) { _ballista = null; return true; }
                // The guard walks to the chest within ChestReach (2.5 m) before taking anything.
                if (!Ai.GoTo(chest.transform.position, ChestReach)) return true;
                Ai.Idle();
                // The spare count across all of the chest's stores caps the take. Items are taken
                // one at a time until the hand holds the smaller of the wanted amount and the
                // spare total, or a store runs out.
                int available = chest.Stores.Sum(store => store.Spare(_ballistaAmmo, false, false));
                foreach (StorageModule store in chest.Stores)
                    while (Citizen.InHand.Count(_ballistaAmmo) < Mathf.Min(_ballistaWant, available)
                           && store.TryTakeItem(_ballistaAmmo, Citizen.InHand, false, false, false)) { }
                // The carry is saved after taking from the chest.
                Citizen.SaveCarry();
                // Nothing taken means the errand ends with no load to carry.
                if (Citizen.InHand.Count(_ballistaAmmo) == 0) { _ballista = null; return true; }
                _ammoTaken = true;
                return true;
            }
            // With the ammo in hand, the guard walks to the turret within BallistaReach (2.5 m).
            if (!Ai.GoTo(_ballista.transform.position, BallistaReach)) return true;
            Ai.Idle();
            Ai.Face(_ballista.transform.position);
            // Loading fills only the room left, and only into an empty turret or one already
            // holding this ammo type. For example, a turret at 30 of 50 with 25 rounds in hand
            // takes 20 and leaves 5.
            int room = _ballista.m_maxAmmo - _ballista.GetAmmo();
            int loading = _ballista.GetAmmo() == 0 || _ballista.GetAmmoType() == _ballistaAmmo
                ? Mathf.Min(Citizen.InHand.Count(_ballistaAmmo), room) : 0;
            // One RPC_AddAmmo call for each round
            for (int i = 0; i < loading; i++)
                zn.InvokeRPC("RPC_AddAmmo", _ballistaAmmo);
            if (loading > 0)
            {
                // Only the rounds loaded leave the hand; any leftover stays there and goes back
                // through ReturnAmmo on a later tick while on rounds.
                Citizen.InHand.Remove(_ballistaAmmo, loading);
                Citizen.SaveCarry();
                LoadedForTest += loading;
                Log.Info(string.Format("{0} put {1} {2} in the ballista at ({3:0}, {4:0})", Citizen.CitizenName, loading,
                                       _ballistaAmmo, _ballista.transform.position.x, _ballista.transform.position.z));
            }
            // The errand ends after one visit, loaded or not.
            _ballista = null;
            return true;
        }
        internal static int LoadedForTest;

        /// <summary>A turret within the patrol radius that wants ammo the colony has spare (BallistaRules
        /// says how much); the colony chest with that ammo nearest the tower is where it is fetched.</summary>
        bool FindBallista()
        {
            // Scans pieces within the patrol radius round the tower for turrets with a valid
            // network object and an allowed-ammo list, and takes the first turret and ammo pair
            // that BallistaRules wants loaded.
            Vector3 towerAt = _tower.transform.position;
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(towerAt, PatrolRadius, pieces);
            string colonyId = Citizen.ColonyId;
            foreach (Piece piece in pieces)
            {
                Turret turret = piece != null ? piece.GetComponent<Turret>() : null;
                ZNetView zn = turret != null ? turret.GetComponent<ZNetView>() : null;
                if (zn == null || !zn.IsValid() || turret.m_allowedAmmo == null) continue;
                int roundsIn = turret.GetAmmo();
                foreach (Turret.AmmoType palette in turret.m_allowedAmmo)
                {
                    string ammo = palette.m_ammo != null ? palette.m_ammo.name : "";
                    // Ammo types with no prefab are skipped, and a loaded turret is only offered
                    // the type it already holds.
                    if (ammo.Length == 0 || roundsIn > 0 && turret.GetAmmoType() != ammo) continue;    // one ammo type at a time
                    int spare = 0;
                    ColonyBuilding chest = null;
                    foreach (ColonyBuilding b in ColonyBuilding.All)
                    {
                        if (b == null || !b.IsValid || b.ColonyId != colonyId || b.Storage == null) continue;
                        // Spare rounds are summed over every storage building of the colony, and
                        // the building nearest the tower that has some becomes the chest.
                        int has = b.Stores.Sum(store => store.Spare(ammo, false, false));
                        if (has <= 0) continue;
                        spare += has;
                        if (chest == null || Utils.DistanceXZ(b.transform.position, towerAt) < Utils.DistanceXZ(chest.transform.position, towerAt))
                            chest = b;
                    }
                    // BallistaRules.ToLoad sets the amount from the rounds in, the capacity and
                    // the colony's spare; zero or less skips this ammo.
                    int want = BallistaRules.ToLoad(roundsIn, turret.m_maxAmmo, spare);
                    if (want <= 0 || chest == null) continue;
                    // The errand state is set together, and _ammoTaken is cleared so the guard
                    // fetches first.
                    _ballista = turret;
                    _ballistaAmmo = ammo;
                    _ballistaWant = want;
                    _ballistaChest = chest.Id;
                    _ammoTaken = false;
                    Log.Info(string.Format("{0} goes to load a ballista ({1} of {2}): {3} {4} from {5} {6}",
                                           Citizen.CitizenName, roundsIn, turret.m_maxAmmo, want, ammo, chest.TypeId, chest.Id));
                    return true;
                }
            }
            return false;
        }

        /// <summary>Back to the colony chest the load came from (or the first chest of the colony);
        /// reports true while on the way, false once done or when no chest takes it.</summary>
        bool ReturnAmmo()
        {
            // Falls back to the first valid storage building of the colony when the load's chest
            // is gone.
            ColonyBuilding chest = ColonyBuilding.FindById(_ballistaChest);
            if (chest == null || chest.Storage == null)
                chest = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.ColonyId == Citizen.ColonyId
                                                               && b.Storage != null);
            // With no chest at all, the hand goes back into the carry and the failure time is
            // stamped, which keeps KeepBallistaLoaded from taking it out again straight away.
            if (chest == null) { HandsToLoad(); _loadBackFailedAt = Time.time; return false; }
            Citizen.Status = "$vc_status_loading";
            if (!Ai.GoTo(chest.transform.position, ChestReach)) return true;
            Ai.Idle();
            // A busy storage is tried again on the next tick while the guard keeps waiting there.
            if (chest.Storage.TryDeposit(Citizen.InHand) == StorageModule.DepositResult.Busy) return true;
            Citizen.SaveCarry();
            // Anything the chest didn't take goes back into the carry, with the failure time
            // stamped the same way.
            if (Citizen.InHand.Total > 0) { HandsToLoad(); _loadBackFailedAt = Time.time; }
            return false;
        }

        /// <summary>
        /// On rounds means guards are enabled, the orders are patrol and no alarm is raised;
        /// LoadingAllowed also needs the ballista config switched on.
        /// </summary>
        bool OnRounds { get { return Enabled && Orders == GuardOrders.Patrol && !Alarm(out _); } }

        // Ballistas are loaded only on patrol orders, with loading switched on and no alarm.
        bool LoadingAllowed
        {
            get { return Enabled && ColonyConfig.LoadBallistas.Value && Orders == GuardOrders.Patrol && !Alarm(out _); }
        }

        /// <summary>Drops the ballista errand; what is in hand goes into their carry.</summary>
        void DropErrand()
        {
            // Ends the errand; anything in hand moves to the carry.
            _ballista = null;
            HandsToLoad();
        }

        void HandsToLoad()
        {
            // Moves every item from the hand into the carry and saves the carry; an empty hand
            // does nothing.
            if (Citizen.InHand.Total == 0) return;
            foreach (string name in Citizen.InHand.ItemNames.ToList())
                Citizen.Carry.Add(name, Citizen.InHand.Count(name));
            Citizen.InHand.Clear();
            Citizen.SaveCarry();
        }

        // ---- patrol --------------------------------------------------------------------------

        /// <summary>A round: a walk to a random building of the colony within the patrol radius,
        /// stopping short of it on the tower's side; it ends there or when the walk is stuck.</summary>
        void Patrol()
        {
            // A new round picks a building of this colony within the patrol radius other than the
            // tower itself. With none, the round ends at once and the next is scheduled.
            if (_patrolTo == null)
            {
                Vector3 towerAt = _tower.transform.position;
                float patrol = PatrolRadius;
                List<ColonyBuilding> near = ColonyBuilding.All.Where(b => b != null && b.IsValid && b != _tower
                    && b.ColonyId == Citizen.ColonyId
                    && Utils.DistanceXZ(b.transform.position, towerAt) <= patrol).ToList();
                if (near.Count == 0) { EndPatrol(); return; }
                Vector3 place = near[UnityEngine.Random.Range(0, near.Count)].transform.position;
                Vector3 toTower = towerAt - place;
                toTower.y = 0f;
                // The walk stops PatrolStandOff (5 m) short of the building on the tower's side. A
                // building within 0.1 m of the tower's XZ position is walked to directly.
                _patrolTo = toTower.sqrMagnitude > 0.01f ? place + toTower.normalized * PatrolStandOff : place;
                _patrolStuck.Reset();
                RoundsForTest++;
            }
            Vector3 spot = _patrolTo.Value;
            float gap = Utils.DistanceXZ(Citizen.transform.position, spot);
            // The round ends on arrival within PatrolReach (4 m) or when the stuck detector
            // reports no progress toward the spot.
            if (Ai.GoTo(spot, PatrolReach) || _patrolStuck.Update(gap, Time.time)) EndPatrol();
        }

        void EndPatrol()
        {
            // Clearing _patrolTo ends Patrolling in the next situation, and the next round waits a
            // fresh random delay.
            _patrolTo = null;
            _patrolAt = Time.time + GuardDuty.PatrolDelay(UnityEngine.Random.value);
        }

        // ---- resting ------------------------------------------------------------------------

        void Heal(float dt)
        {
            // Heals in steps every HealEverySeconds (1 s) rather than each frame; a step is the
            // per-second rate times that interval.
            _healTimer -= dt;
            if (_healTimer > 0f) return;
            _healTimer = HealEverySeconds;
            Character body = Citizen.Body;
            body.Heal(GuardDuty.HealPerSecond(body.GetMaxHealth()) * HealEverySeconds, showText: false);
        }

        // ---- state ----------------------------------------------------------------------------

        const float GearCheckSeconds = 5f;

        const float LookSeconds = 1f;
        const float PlaceSeconds = 1.5f;
        const float PostReach = 1f;
        const float PatrolReach = 4f;
        const float MinReach = 1.5f;
        const float HealEverySeconds = 1f;
        const float ShootRange = 25f;
        const float TooClose = 5f;                      // stops the walk up / starts stepping away
        /// <summary>
        /// Ammo is borrowed in lots of this size and refreshed below 10 rounds.
        /// </summary>
        const int AmmoInHand = 20;                      // one exchange (a quiver's worth)
        const float ShieldRange = 5f;                   // closer than this, the shield may go up
        const float StrikeGuard = 0.6f;                 // how long the shield covers from the start of a target's blow
        const float ChaseOvershoot = 3f;
        const float ApproachLogSeconds = 5f;
        /// <summary>
        /// The raid call is silenced per colony for this long.
        /// </summary>
        const float CallSeconds = 600f;
        const float PatrolStandOff = 5f;

        static int s_sightMask;                                 // the archer's ray (first blocker wins)
        /// <summary>
        /// Scratch lists shared by every guard's look-round and cleared at its start.
        /// </summary>
        static readonly List<Character> s_nearby = new List<Character>();
        static readonly HashSet<Character> s_seen = new HashSet<Character>();
        readonly ColonyBuilding _tower;
        readonly WatchtowerModule _module;

        /// <summary>
        /// Fed the remaining gap on each patrol tick; a stuck report ends the round.
        /// </summary>
        readonly StuckDetector _patrolStuck = new StuckDetector(0.5f, 10.0);

        /// <summary>
        /// Fed while stepping back from a close target; a stuck report makes the archer cornered.
        /// </summary>
        readonly StuckDetector _backStuck = new StuckDetector(0.5f, 3.0);

        /// <summary>
        /// Creatures given up on, keyed by IdOf and stamped with Time.time; LookRound skips them
        /// while IsBlocked says so.
        /// </summary>
        readonly TargetBlacklist _givenUp = new TargetBlacklist(60.0);

        readonly ShieldGuard _shieldGuard = new ShieldGuard();              // when to hold the shield up

        bool _drivingOff;

        /// <summary>
        /// Prefab names of the held copies, empty when none. ChooseGear compares them with the new
        /// choice to avoid re-borrowing.
        /// </summary>
        string _weaponPrefab = "", _shieldPrefab = "", _ammoPrefab = "";
        ItemDrop.ItemData _weapon, _shield, _ammo;      // the actual objects worn and readied
        Dictionary<string, string> _armour = new Dictionary<string, string>();   // copies of the colony's armour worn (empty = none); the colony's pieces stay in its stores
        bool _ranged;
        float _gearTimer;
        float _lookTimer;
        float _healTimer;
        /// <summary>
        /// Stamp of the last CountPlaces recount, which fills the three counts below.
        /// </summary>
        float _placeAt = float.NegativeInfinity;                // since when the standing counts are
        int _towerPlace, _alarmPlace, _alarmGuards;

        Vector3 _alarmSpot = new Vector3(float.NaN, 0f, 0f);    // the alarm spot in use, with what was counted for it
        /// <summary>
        /// The alarm position, alarm place and guard count the held spot was chosen for; NaN and -1
        /// mean none.
        /// </summary>
        Vector3 _alarmSpotFor = new Vector3(float.NaN, 0f, 0f);
        int _alarmSpotPlace = -1, _alarmSpotGuards = -1;
        /// <summary>
        /// Starts far in the past, so the first recheck isn't held back.
        /// </summary>
        float _alarmSpotCheckedAt = -1000f;
        bool _alarmSpotWithWay;
        /// <summary>
        /// The frame in which any guard last ran a full alarm-spot choice, shared by all guards.
        /// </summary>
        static int s_alarmChoiceFrame = -1;

        // A spot needs ground no higher than the slack under its solid top, a height near the alarm's,
        // and room for a standing body between these heights above it.
        const float AlarmGroundSlack = 0.3f;
        const float AlarmLevelTolerance = 0.5f;
        const float ClearBelow = 0.5f;
        const float ClearAbove = 1.6f;
        const float ClearRadius = 0.4f;
        const float RecheckSeconds = 5f;
        const int AlarmSpotTries = 8;
        static int s_alarmStandMask;

        Character _target;
        float _targetHealth;
        float _harmedAt;
        /// <summary>
        /// The window without a landed blow before the target is given up; SetTarget sets it from
        /// the starting distance, and a blow resets it to 15.
        /// </summary>
        float _giveUpAfter = 15f;
        Vector3? _stoppedShortOf;                       // post position we walked to yet could not reach
        Vector3 _leashCentre;                           // keep after the target only while this close to it
        /// <summary>
        /// Radius of the leash around _leashCentre, set from the chosen area in LookRound.
        /// </summary>
        float _leashRadius;
        bool _retreating;
        bool _wasInAttack;
        bool _cornered;                                 // stepping away was blocked: they shoot from where they are
        bool _targetWasStriking;
        float _approachLogAt;                           // archer: when the approach may be logged again
        /// <summary>
        /// Negative infinity means the archer's path hasn't ended out of range.
        /// </summary>
        float _wayEndedAt = float.NegativeInfinity;
        float _guardUntil = float.NegativeInfinity;
        float _swungAt = float.NegativeInfinity;
        float _shotAt = float.NegativeInfinity;
        /// <summary>
        /// A negative value means the target isn't in melee reach yet.
        /// </summary>
        float _inReachAt = -1f;
        /// <summary>
        /// Time.time at which the next round is due.
        /// </summary>
        float _patrolAt;
        Vector3? _patrolTo;                             // a round in progress, until there

        // ballista loading: a turret near the tower gets the ammo the colony has spare (BallistaRules
        // says how much)
        const float BallistaCheckSeconds = 30f;         // between the turret scans
        const float ChestReach = 2.5f;
        const float BallistaReach = 2.5f;
        Turret _ballista;                               // the turret being loaded
        int _ballistaWant;                              // how many to bring
        bool _ammoTaken;                                // the ammo has been taken from the chest
        /// <summary>
        /// Counts down between turret scans while no errand is held.
        /// </summary>
        float _ballistaTimer = 5f;
        string _ballistaAmmo = "";
        /// <summary>
        /// Id of the colony chest the ammo is fetched from and returned to.
        /// </summary>
        string _ballistaChest = "";
        /// <summary>
        /// Last failed return of the load to a chest; it starts far in the past so the first return
        /// isn't held back.
        /// </summary>
        float _loadBackFailedAt = -1000f;

        internal static int RoundsForTest;
        /// <summary>
        /// The last decided action, kept so that only changes are logged; null before the first.
        /// </summary>
        GuardAction? _lastAction;
        IReadOnlyList<PlannedPiece> _postPlan;          // what the tower spot was computed for
        Vector3 _postFrom;                              //   and from where
        /// <summary>
        /// The cached default post, reused by DefaultPost while the plan reference and the tower
        /// position stay the same.
        /// </summary>
        Vector3 _postAt;
    }
}
