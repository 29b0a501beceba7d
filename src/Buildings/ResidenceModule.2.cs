using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Core;
using VikingColonies.Construction;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Keeps a house's beds shared out amongst its folk. Every few seconds the owner works out
    /// which settler of the colony gets which bed, and tells each settler whose bed changed or
    /// moved where his new address is.
    /// </summary>
    internal sealed class ResidenceModule : MonoBehaviour
    {
        private const float TickSeconds = 5f;
        private const float BedsCacheSeconds = 2f;

        // For the world to load and settle before the first sharing-out.
        private const float SettleSeconds = 10f;

        private ZNetView _nview;
        private ColonyBuilding _building;
        private ConstructionModule _site;
        private float _awakeAt;

        private float _timer = 2f;
        private float _bedsAt = -100f;
        private List<HomeBed> _beds;

        // Scratch list reused by Beds so no new list is made on every lookup.
        private static readonly List<Piece> s_near = new List<Piece>();

        private static int s_solidMask;

        /// <summary>Bed id → the bed piece standing there. A destroyed piece is looked up again.</summary>
        private readonly Dictionary<string, Bed> _bedPieces = new Dictionary<string, Bed>();

        /// <summary>
        /// Every residence this client knows of. Kept live with Awake/OnDestroy so a
        /// search is a walk over a couple of entries, not a Physics.OverlapSphere over the area.
        /// </summary>
        private static readonly List<ResidenceModule> s_all = new List<ResidenceModule>();
        public static IReadOnlyList<ResidenceModule> All => s_all;

        public ColonyBuilding Building => _building;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _building = GetComponent<ColonyBuilding>();
            _site = GetComponent<ConstructionModule>();
            _awakeAt = Time.time;
            s_all.Add(this);
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
        }

        /// <summary>The beds under this roof: the planned bed pieces that stand.</summary>
        public List<HomeBed> Beds()
        {
            // Answers from the last list for up to BedsCacheSeconds, so several callers within one
            // tick share one sphere search.
            if (_beds != null && Time.time - _bedsAt < BedsCacheSeconds) return _beds;

            var beds = new List<HomeBed>();
            var bedPieces = _site == null || _building == null
                ? new List<PlannedPiece>()
                : _site.Plan.Where(p => p.IsValid && PiecePlacer.Prefab(p.Prefab)?.GetComponent<Bed>() != null).ToList();
            if (bedPieces.Count > 0)
            {
                var centre = Vector3.zero;
                foreach (var piece in bedPieces) centre += At(piece);
                centre /= bedPieces.Count;
                // Spheres each planned bed; the extra metre takes in a bed whose piece sits a
                // little off its planned point. With beds at 0 and 4 along one axis, the centre is
                // 2 and the radius 3.
                float radius = bedPieces.Max(p => Vector3.Distance(At(p), centre)) + 1f;

                s_near.Clear();
                Piece.GetAllPiecesInRadius(centre, radius, s_near);
                foreach (var piece in bedPieces)
                {
                    // A planned bed counts only while a piece stands for it, so a bed still being
                    // built or cut down gives no home.
                    if (PiecePlacer.FindStanding(piece, s_near) != null)
                        // Where the plan put the bed, not where the piece happens to be now.
                        beds.Add(new HomeBed(BedId(piece.Index), new GroundPoint(piece.Position.X, piece.Position.Z)));
                }
            }

            _beds = beds;
            _bedsAt = Time.time;
            return beds;
        }

        private static Vector3 At(PlannedPiece piece)
        {
            return new Vector3(piece.Position.X, piece.Position.Y, piece.Position.Z);
        }

        /// <summary>Where the plan put a bed, whether or not it stands there.</summary>
        public Vector3? BedPosition(string bedId)
        {
            if (_site == null) return null;
            foreach (var piece in _site.Plan)
                if (BedId(piece.Index) == bedId)
                    return new Vector3(piece.Position.X, piece.Position.Y, piece.Position.Z);
            return null;
        }

        /// <summary>
        /// A bed's identity, keyed on the building and the index in the plan and never on where
        /// the piece happens to lie now.
        /// </summary>
        public string BedId(int planIndex)
        {
            return _building.Id + "#" + planIndex;
        }

        /// <summary>
        /// Where a bed's occupant lies down: the first of the bed's candidate spots that no solid
        /// runs through and no wall parts from the hearth, and that the walker can reach from
        /// inside the door (<see cref="InsideDoor"/>).
        ///
        /// If no candidate is reachable the first clear one is the answer; if none is clear, null.
        /// </summary>
        public Vector3? SleepSpot(string bedId, CitizenAI walker)
        {
            if (_site == null || _building == null) return null;
            var plan = _site.Plan.FirstOrDefault(p => BedId(p.Index) == bedId);
            if (plan == null) return null;

            // The mask is built once and kept for every residence, since the layer names never
            // change.
            if (s_solidMask == 0)
                s_solidMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");

            var hearth = transform.position;
            var fromDoor = InsideDoor();

            var candidates = BedSpot.Candidates(plan.Position, plan.Rotation, CoreVectors.V(hearth))
                .Select(CoreVectors.U).ToList();

            Vector3? fallback = null;
            foreach (var candidate in candidates)
            {
                // A capsule from 0.5 to 1.4 above the spot with radius 0.3 stands in for a body;
                // any solid on those layers rules the spot out.
                if (Physics.CheckCapsule(
                        candidate + Vector3.up * 0.5f, candidate + Vector3.up * 1.4f, 0.3f, s_solidMask,
                        QueryTriggerInteraction.Ignore)) continue;   // a solid wall runs through it
                if (Walls.StructureBetween(candidate, hearth)) continue;   // a wall between it and the hearth
                // The first candidate whose path from inside the door ends within 0.6 of it wins.
                // With no walker the first clear spot is taken untested.
                if (walker == null || walker.WayEndGap(fromDoor, candidate) < 0.6f) return candidate;
                // Keeps only the first clear but unreachable spot, so later clear candidates never
                // replace it.
                fallback ??= candidate;
            }
            return fallback;   // not reachable, or nothing clear
        }

        /// <summary>
        /// Where somebody standing at the door begins from: just inside the house's first door,
        /// or the building's own position when it has none.
        /// </summary>
        public Vector3 InsideDoor()
        {
            var hearth = transform.position;
            var door = DoorClearance.DoorsOf(_site).FirstOrDefault();
            if (door == null) return hearth;

            // The sign turns the door's forward axis toward the hearth, whichever way the door was
            // placed.
            float sign = Mathf.Sign(Vector3.Dot(hearth - door.transform.position, door.transform.forward));
            var inside = door.transform.position + door.transform.forward * sign * 1.2f;
            // Holds the hearth's height so the start point is not lifted or sunk by the door's
            // pivot.
            inside.y = hearth.y;
            return inside;
        }

        /// <summary>The bed piece a named bed stands on, or null — gone when it was cut down.</summary>
        public Bed BedPiece(string bedId)
        {
            if (_site == null) return null;

            // A destroyed Unity object compares equal to null, so a cut-down bed falls through to
            // a fresh search. A null id is looked up as empty and never cached.
            if (!_bedPieces.TryGetValue(bedId ?? "", out var cached) || cached == null)
            {
                var plan = _site.Plan.FirstOrDefault(p => p.IsValid && BedId(p.Index) == bedId);
                var piece = plan != null ? PiecePlacer.FindStanding(plan) : null;
                cached = piece != null ? piece.GetComponentInChildren<Bed>() : null;
                // Only a found bed is cached, so a missing bed is searched for again on every
                // call.
                if (cached != null) _bedPieces[bedId] = cached;
            }
            return cached;
        }

        /// <summary>
        /// The bed piece a named bed stands on, whichever house this client knows it by.
        /// Searches the live modules rather than the cached _beds list, which can be stale.
        /// </summary>
        public static Bed BedOf(string bedId)
        {
            string house = LonghouseOf(bedId);
            var module = s_all.FirstOrDefault(r => r != null && r._building != null && r._building.Id == house);
            if (module == null) return null;

            return module.BedPiece(bedId);
        }

        /// <summary>A bed's number in its house, or 0 when the house is not known here.</summary>
        public static int BedNumberOf(string bedId)
        {
            string house = LonghouseOf(bedId);
            var module = s_all.FirstOrDefault(r => r != null && r._building != null && r._building.Id == house);
            if (module == null || module._site == null) return 0;
            return VikingColonies.Core.Homes.BedNumber(bedId,
                module._site.Plan.Where(p => p.IsValid && PiecePlacer.Prefab(p.Prefab)?.GetComponent<Bed>() != null)
                    .Select(p => module.BedId(p.Index)));
        }

        /// <summary>
        /// Where the occupant of a bed sleeps, whichever house this client knows it by.
        /// </summary>
        public static Vector3? SleepSpotOf(string bedId, CitizenAI walker)
        {
            string house = LonghouseOf(bedId);
            var module = s_all.FirstOrDefault(r => r != null && r._building != null && r._building.Id == house);
            if (module == null) return null;
            return module.SleepSpot(bedId, walker);
        }

        /// <summary>
        /// Whether a bed of this house stands somewhere else than the place the citizen keeps
        /// for it, or he keeps no place at all.
        /// </summary>
        private bool BedMoved(Citizen settler, string bed)
        {
            // Only beds of this house are judged; an empty bed or another house's bed never counts
            // as moved.
            if (bed.Length == 0 || !bed.StartsWith(_building.Id + "#", System.StringComparison.Ordinal)) return false;
            var now = BedPosition(bed);
            var kept = settler.Record.HomePos;
            // A kept place that is missing or not three numbers counts as moved, so the settler is
            // sent a fresh address. Otherwise only a shift over 0.3 on the ground counts.
            return now != null && (kept == null || kept.Length != 3 ||
                Utils.DistanceXZ(now.Value, Citizen.ToVector3(kept)) > 0.3f);
        }

        public static string LonghouseOf(string bedId)
        {
            int cut = bedId?.IndexOf('#') ?? -1;
            // An id with no "#", or one starting with "#", gives the empty house, which no
            // building id is expected to match.
            return cut <= 0 ? "" : bedId.Substring(0, cut);
        }

        /// <summary>What the building reports when examined: how many beds it has, and for whom.</summary>
        public string Describe()
        {
            var beds = Beds();
            if (beds.Count == 0) return Localization.instance.Localize("$vc_no_beds_yet");

            var names = new List<string>();
            foreach (var bed in beds)
            {
                // Find the citizen whose Home is this bed, among those this client knows of.
                var sleeper = Citizen.All.FirstOrDefault(c => c != null && c.Record.Home == bed.Id);
                names.Add(sleeper != null ? sleeper.CitizenName : Localization.instance.Localize("$vc_bed_free"));
            }
            return $"{beds.Count}: " + string.Join(", ", names);
        }

        private void Update()
        {
            // Only the owner of the house shares beds out, so two clients never hand out different
            // rulings.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            _timer -= Time.deltaTime;
            // The first sharing-out runs 2 seconds after the owner starts counting, then every
            // TickSeconds.
            if (_timer > 0f) return;
            _timer = TickSeconds;

            ShareOutBeds();
        }

        private void ShareOutBeds()
        {
            string colony = _building.ColonyId;
            if (string.IsNullOrEmpty(colony)) return;
            // Waits both for SettleSeconds after Awake and for the area to be loaded, so beds not
            // yet spawned are not taken as gone.
            if (Time.time - _awakeAt < SettleSeconds
                || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(transform.position)) return;

            var beds = new List<HomeBed>();
            // Every house of the colony that this client knows of pools its beds, so one
            // assignment covers the colony.
            foreach (var module in s_all)
                if (module != null && module._building != null && module._building.ColonyId == colony)
                    beds.AddRange(module.Beds());

            var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).ToList();
            var seekers = settlers.Select(c => new HomeSeeker(c.Id,
                    new GroundPoint(c.transform.position.x, c.transform.position.z), c.Record.Home)).ToList();

            // Those on the town hall's roster who are not loaded here still count for the beds.
            var town = ColonyBuilding.FindTownHall(colony)?.GetComponent<TownHallModule>();
            if (town != null)
                seekers.AddRange(Homes.OutOfSight(town.Roster.Entries,
                    new HashSet<string>(settlers.Select(c => c.Id))));

            var assignment = Homes.Assign(beds, seekers);
            string housePrefix = _building.Id + "#";
            // Each house tells settlers about its own beds only; a bed in another house is left to
            // that house's owner.
            foreach (var settler in settlers)
            {
                assignment.TryGetValue(settler.Id, out var bed);
                bed ??= "";
                // A bed that moved is as much of a change as one changing hands: his kept place is
                // wrong, so the ruling goes out anyway.
                if (bed == settler.Record.Home && !BedMoved(settler, bed)) continue;

                // A bed whose plan position cannot be found sends no ruling, and the settler keeps
                // his old home until a later tick.
                if (bed.StartsWith(housePrefix))
                {
                    var spot = BedPosition(bed);
                    if (spot != null) settler.RequestHome(colony, bed, spot.Value);
                }
                else if (bed.Length == 0 && settler.Record.Home.StartsWith(housePrefix))
                {
                    // The roof does not have him any more: forget that he sleeps there.
                    settler.RequestHome(colony, "", Vector3.zero);
                }
            }
        }
    }
}
