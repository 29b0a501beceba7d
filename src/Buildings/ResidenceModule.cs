/*
 * Shares out the beds of a colony's huts among its settlers, and answers lookups of a bed by its
 * id. Each hut adds itself to a static list on Awake and leaves it on OnDestroy. The static
 * lookups find the right hut through the building id that comes before the '#' in a bed id. A hut
 * finds its beds in one of two ways. A house uses the bed pieces of its saved design. Other huts
 * use the plan entries whose prefab carries a Bed. Either way, a bed counts only if a piece still
 * stands there, found by one radius query. Only the network owner runs ShareOutBeds every five
 * seconds, which pools the beds of every hut in the colony and hands them to Homes.Assign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// This hut is a home.
    ///
    /// Its beds are the bed pieces that still stand where the plan or the
    /// house design put them. Every few seconds the owner shares the beds of
    /// the whole colony out among its settlers.
    /// </summary>
    internal sealed class ResidenceModule : MonoBehaviour
    {
        /// <summary>
        /// Seconds between two share-outs on the owning client.
        /// </summary>
        private const float TickSeconds = 5f;
        /// <summary>
        /// How long a computed bed list is handed back again before the pieces are searched anew.
        /// </summary>
        private const float BedsCacheSeconds = 2f;
        /// <summary>
        /// A hut waits this long after Awake before sharing out beds. With _timer starting at 2,
        /// ticks come at about 2, 7 and 12 seconds, and only the one at 12 does the work.
        /// </summary>
        private const float SettleSeconds = 10f;

        /// <summary>
        /// Counts down in Update; the first tick comes two seconds after the hut wakes.
        /// </summary>
        private float _timer = 2f;
        /// <summary>
        /// Far in the past, so the age check in Beds fails until a list has been made.
        /// </summary>
        private float _bedsAt = -100f;
        /// <summary>
        /// Bed components found by BedPiece, by bed id. A destroyed Unity object compares equal to
        /// null, so its entry is looked up again.
        /// </summary>
        private readonly Dictionary<string, Bed> _bedPieces = new Dictionary<string, Bed>();

        /// <summary>
        /// Scratch list shared by every module for radius queries. It is cleared before each fill,
        /// so its contents hold only until the next query.
        /// </summary>
        private static readonly List<Piece> s_near = new List<Piece>();

        /// <summary>
        /// The last list Beds or StandingHouseBeds built, and in a house the HousePieces list it
        /// came from.
        /// </summary>
        private List<HomeBed> _beds;
        private List<HousePiece> _bedsPieces;

        private float _awakeAt;

        /// <summary>
        /// Every live module, so the static lookups and the colony-wide share-out can reach the
        /// other huts.
        /// </summary>
        private static readonly List<ResidenceModule> s_all = new List<ResidenceModule>();
        public static IReadOnlyList<ResidenceModule> All { get { return s_all; } }

        private ZNetView _nview;
        private ColonyBuilding _building;
        private ConstructionModule _site;

        public ColonyBuilding Building { get { return _building; } }

        private void Awake()
        {
            // Looked up once. Any of the three may be missing, and the other methods check for
            // null before use.
            _nview = GetComponent<ZNetView>();
            _building = GetComponent<ColonyBuilding>();
            _site = GetComponent<ConstructionModule>();
            _awakeAt = Time.time;
            s_all.Add(this);
        }

        private void OnDestroy() { s_all.Remove(this); }

        /// <summary>
        /// The beds, as a building physically has them: every bed piece of the
        /// plan that still stands and that settlers may own
        /// (<see cref="Homes.ForSettlers"/>).
        ///
        /// Found by where the pieces were, not by who built them.
        /// </summary>
        public List<HomeBed> Beds()
        {
            // A house gets its beds from its design pieces. The rest of this method works from the
            // plan.
            if (_site != null && _building != null && _site.IsHouse)
            {
                return StandingHouseBeds();
            }

            if (_beds != null && Time.time - _bedsAt < BedsCacheSeconds) { return _beds; }

            var beds = new List<HomeBed>();
            // Plan entries that are valid and whose prefab carries a Bed component. With no site
            // or building, the list is empty.
            var placed = _site == null || _building == null
                ? new List<PlannedPiece>()
                : _site.Plan.Where(p => p.IsValid && PiecePlacer.Prefab(p.Prefab)?.GetComponent<Bed>() != null).ToList();

            if (placed.Count > 0)
            {
                // One sphere around the mean position covers every bed. Beds at x=0 and x=4 give a
                // centre of 2 and a radius of 2+1=3.
                var centre = Vector3.zero;
                foreach (var piece in placed) { centre += At(piece); }

                centre /= placed.Count;
                var radius = placed.Max(p => Vector3.Distance(At(p), centre)) + 1f;

                s_near.Clear();
                Piece.GetAllPiecesInRadius(centre, radius, s_near);
                foreach (var piece in placed)
                {
                    var standing = PiecePlacer.FindStanding(piece, s_near);
                    // A piece no longer standing is skipped. A standing one is kept only if
                    // Homes.ForSettlers allows it given whether a player owns the bed.
                    if (standing == null || !Homes.ForSettlers(ClaimedByPlayer(standing))) { continue; }

                    // Only X and Z go into the ground point.
                    beds.Add(new HomeBed(BedId(piece.Index), new GroundPoint(piece.Position.X, piece.Position.Z)));
                }
            }

            // An empty list is cached too, so a hut with no beds is searched at most once per
            // BedsCacheSeconds.
            _beds = beds;
            _bedsAt = Time.time;
            return beds;
        }

        // The beds of a house: each bed of the design that still stands, is not
        // a player's bed, lies inside the house's shape and has room around it.
        // Cached for a while, and for as long as the house's pieces are the same.
        private List<HomeBed> StandingHouseBeds()
        {
            var pieces = _site.HousePieces;
            // The cache holds only while HousePieces is still the very same list object. A new
            // list makes the beds be found again at once.
            if (_beds != null && Time.time - _bedsAt < BedsCacheSeconds && ReferenceEquals(pieces, _bedsPieces)) { return _beds; }

            var beds = new List<HomeBed>();
            var kept = HouseBeds();
            if (kept.Count > 0)
            {
                var centre = Vector3.zero;
                foreach (var bed in kept) { centre += CoreVectors.U(bed.Kept.Position); }

                centre /= kept.Count;
                var radius = kept.Max(b => Vector3.Distance(CoreVectors.U(b.Kept.Position), centre)) + 1f;

                s_near.Clear();
                Piece.GetAllPiecesInRadius(centre, radius, s_near);
                foreach (var bed in kept)
                {
                    // Each design bed is matched to the first piece nearby that
                    // HouseGather.Matches pairs with it.
                    var standing = s_near.FirstOrDefault(p => HouseGather.Matches(p, bed.Kept));
                    if (standing == null || PiecePlacer.IsPlayersBed(standing)) { continue; }
                    // The piece's middle must lie inside the house's shape, and BedHasRoom must
                    // pass, or the bed is left out.
                    if (!_site.House.Shape.Contains(CoreVectors.V(HouseGather.Middle(standing)))) { continue; }
                    if (!HouseGather.BedHasRoom(standing, _site.House.Shape, transform.position, _building.ColonyId)) { continue; }

                    beds.Add(new HomeBed(bed.Id, new GroundPoint(bed.Kept.Position.X, bed.Kept.Position.Z)));
                }
            }

            _beds = beds;
            _bedsAt = Time.time;
            _bedsPieces = pieces;
            return beds;
        }

        // A standing house knows each of its beds by a name built from the
        // house's id and where the bed was put.
        //
        // Cached for as long as the house's pieces are the same list.
        private struct HouseBed
        {
            public string Id;
            public HousePiece Kept;
        }
        private List<HouseBed> _houseBeds;
        private List<HousePiece> _houseBedsOf;

        /// <summary>
        /// Builds the list of design beds with their ids. It has no time limit and is kept until
        /// HousePieces becomes a different list.
        /// </summary>
        private List<HouseBed> HouseBeds()
        {
            var beds = _site.HousePieces;
            if (_houseBeds != null && ReferenceEquals(beds, _houseBedsOf)) { return _houseBeds; }

            var found = new List<HouseBed>();
            foreach (var kept in beds)
            {
                // Design pieces without a prefab name, or whose prefab has no Bed, are not beds.
                if (kept.Prefab == null) { continue; }
                if (PiecePlacer.Prefab(kept.Prefab)?.GetComponent<Bed>() == null) { continue; }

                found.Add(new HouseBed { Id = HouseHuts.BedId(_building.Id, kept.Position), Kept = kept });
            }

            // Stable, so that the beds keep their order between runs.
            found.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            _houseBeds = found;
            _houseBedsOf = beds;
            return found;
        }

        /// <summary>
        /// Linear scan of the sorted design beds. On a miss, kept is the default HousePiece and the
        /// result is false.
        /// </summary>
        private bool FindHouseBed(string bedId, out HousePiece kept)
        {
            foreach (var bed in HouseBeds())
            {
                if (bed.Id != bedId) { continue; }

                kept = bed.Kept;
                return true;
            }

            kept = default(HousePiece);
            return false;
        }

        // The places a bed of a house is standing, by the id each one is known
        // by. Read by tests.
        internal List<KeyValuePair<string, Vector3>> BedPlacesForTest
        {
            get
            {
                // Plan huts have no design beds, so tests get an empty list.
                if (_site == null || _building == null || !_site.IsHouse)
                {
                    return new List<KeyValuePair<string, Vector3>>();
                }

                return HouseBeds().Select(b => new KeyValuePair<string, Vector3>(b.Id, CoreVectors.U(b.Kept.Position))).ToList();
            }
        }

        /// <summary>
        /// True only when the Bed's network object is valid and its ZDO has a non-zero owner. A
        /// missing Bed or view counts as not claimed.
        /// </summary>
        private static bool ClaimedByPlayer(Piece piece)
        {
            var bed = piece.GetComponentInChildren<Bed>();
            var nview = bed != null ? bed.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() && nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) != 0;
        }

        private static Vector3 At(PlannedPiece piece) { return new Vector3(piece.Position.X, piece.Position.Y, piece.Position.Z); }

        /// <summary>Where a settler's bed is, free or taken, looked up by the
        /// id the bed was given.</summary>
        public Vector3? BedPosition(string bedId)
        {
            // In a house the position comes from the design. Otherwise it is the first plan entry
            // whose built id equals the one asked for, checked against valid and invalid entries
            // alike.
            if (_site == null) { return null; }

            if (_site.IsHouse)
            {
                HousePiece piece;
                if (_building == null || !FindHouseBed(bedId, out piece)) { return null; }

                return CoreVectors.U(piece.Position);
            }

            foreach (var piece in _site.Plan) { if (BedId(piece.Index) == bedId) { return new Vector3(piece.Position.X, piece.Position.Y, piece.Position.Z); } }

            return null;
        }

        /// <summary>
        /// Building id, '#', plan index: building "A" with index 3 gives "A#3", which LonghouseOf
        /// turns back into "A".
        /// </summary>
        public string BedId(int planIndex) { return _building.Id + "#" + planIndex; }

        /// <summary>Where a settler lies in a bed: a spot beside the bed
        /// ranked by <see cref="BedSpot"/>, or <c>null</c> when the bed is not
        /// known.</summary>
        public Vector3? SleepSpot(string bedId, CitizenAI walker)
        {
            // The spot is taken from the bed's stored position and turn, not from the standing
            // piece.
            if (_site == null || _building == null) { return null; }

            // Where the piece stands, and which way it faces, are what the
            // spots are built from.
            var house = _site.IsHouse;
            Vec3 centre;
            Quat facing;
            if (house)
            {
                HousePiece kept;
                if (!FindHouseBed(bedId, out kept)) { return null; }
                centre = kept.Position;
                // Design beds store Euler angles, which are turned into a rotation here.
                facing = CoreVectors.Q(Quaternion.Euler(CoreVectors.U(kept.Angles)));
            }
            else
            {
                var piece = _site.Plan.FirstOrDefault(p => BedId(p.Index) == bedId);
                if (piece == null) { return null; }
                centre = piece.Position;
                facing = piece.Rotation;
            }

            var post = transform.position;
            // Paths are measured from the door point, so a spot is judged by how well a settler
            // walks to it from inside the hut.
            var within = InsideDoor();

            // In a house the spots are asked for at the bed's own height.
            if (house) { post.y = centre.Y; }

            var candidates = BedSpot.Candidates(centre, facing, CoreVectors.V(post));

            var fires = StandWorld.Fires(_building.ColonyId);

            var ask = BedSpot.Ask(CoreVectors.V(post), candidates, fires, null);

            if (house) { ask.WallFrom = null; }

            // Asks the ranking for every candidate, so that later ones remain when the best are
            // filtered out.
            ask.Want = candidates.Count;

            var stand = StandPlace.Rank(ask, StandWorld.NoWays);

            Vector3? fallback = null;
            foreach (var candidate in stand.Spots)
            {
                var spot = CoreVectors.U(candidate);
                // In a house, spots HouseGather puts outside the room are dropped.
                if (house && HouseGather.OutsideRoom(_site, spot)) { continue; }

                // The first ranked spot is taken when there is no walker, or when its path ends
                // less than 0.6 m from it. Otherwise the first spot kept is the fallback. If every
                // spot was dropped, the result is null.
                if (walker == null || walker.WayEndGap(within, spot) < 0.6f)
                {
                    return spot;
                }

                if (!fallback.HasValue) { fallback = spot; }
            }

            return fallback;
        }

        /// <summary>Where to go to be where someone is asleep: just inside the
        /// door of the hut the bed stands in.</summary>
        public Vector3 InsideDoor()
        {
            var post = transform.position;

            // From the opening the standing walls of a house give (HutDoors).
            if (_site != null && _site.IsHouse)
            {
                // With no opening found, the hut's own position is used.
                var door = HutDoors.First(_site);
                if (!door.HasValue) { return post; }

                // 1.2 m along the door's forward, at the height of the hut's post.
                var at = door.Value.At + door.Value.Forward * 1.2f;
                at.y = post.y;
                return at;
            }

            // Plan huts use the first door DoorClearance lists. With none, the post is used.
            var cover = DoorClearance.DoorsOf(_site).FirstOrDefault();
            if (cover == null) { return post; }

            // The side of the door the building's post is on.
            var side = Mathf.Sign(Vector3.Dot(post - cover.transform.position, cover.transform.forward));
            var at2 = cover.transform.position + cover.transform.forward * side * 1.2f;
            at2.y = post.y;
            return at2;
        }

        /// <summary>The Bed component of the piece standing for this bed id,
        /// where one is.</summary>
        public Bed BedPiece(string bedId)
        {
            if (_site == null) { return null; }

            // Cached once found.
            Bed cached;
            // A null id is looked up as an empty string, since a Dictionary key cannot be null.
            if (_bedPieces.TryGetValue(bedId ?? "", out cached) && cached != null) { return cached; }

            Piece shell;
            if (_site.IsHouse)
            {
                HousePiece kept;
                if (_building == null || !FindHouseBed(bedId, out kept)) { return null; }

                s_near.Clear();
                // The design bed is matched among the pieces within 1 m of where it was put.
                Piece.GetAllPiecesInRadius(CoreVectors.U(kept.Position), 1f, s_near);
                shell = s_near.FirstOrDefault(p => HouseGather.Matches(p, kept));
            }
            else
            {
                var piece = _site.Plan.FirstOrDefault(p => p.IsValid && BedId(p.Index) == bedId);
                shell = piece != null ? PiecePlacer.FindStanding(piece) : null;
            }

            var bed = shell != null ? shell.GetComponentInChildren<Bed>() : null;
            // Only a Bed that is found is cached. A miss is searched again next time.
            if (bed != null) { _bedPieces[bedId] = bed; }

            return bed;
        }

        // ---- Looking beds up by id alone (see BedNumberOf, HoverLineOf, LonghouseOf).

        /// <summary>The bed an id names, whether or not somebody is lying
        /// in it.</summary>
        public static Bed BedOf(string bedId)
        {
            var house = LonghouseOf(bedId);
            // The module is found by the building id in the bed id. If no live hut has that id,
            // the result is null.
            var module = s_all.FirstOrDefault(r => r != null && r._building != null && r._building.Id == house);
            return module != null ? module.BedPiece(bedId) : null;
        }

        /// <summary>Which bed of its building this one is, counted among the
        /// beds of a house's design or of a plan.</summary>
        public static int BedNumberOf(string bedId)
        {
            var house = LonghouseOf(bedId);
            var module = s_all.FirstOrDefault(r => r != null && r._building != null && r._building.Id == house);
            if (module != null && module._site != null && module._building != null && module._site.IsHouse)
            {
                // A house numbers its beds by their sorted design ids.
                return Homes.BedNumber(bedId, module.HouseBeds().Select(b => b.Id));
            }

            // A bed whose hut is not loaded has number 0.
            if (module == null || module._site == null) { return 0; }

            // A plan hut numbers its beds among the valid plan entries that carry a Bed, in plan
            // order.
            return Homes.BedNumber(bedId, module._site.Plan.Where(p => p.IsValid && PiecePlacer.Prefab(p.Prefab)?.GetComponent<Bed>() != null).Select(p => module.BedId(p.Index)));
        }

        /// <summary>Where a settler lies in the bed an id names, or null if the
        /// building no longer has the bed.</summary>
        public static Vector3? SleepSpotOf(string bedId, CitizenAI walker)
        {
            var house = LonghouseOf(bedId);
            var module = s_all.FirstOrDefault(r => r != null && r._building != null && r._building.Id == house);
            return module != null ? module.SleepSpot(bedId, walker) : null;
        }

        private bool BedMoved(Citizen settler, string bed)
        {
            // An empty id, or a bed of another building, never counts as moved.
            if (bed.Length == 0 || !bed.StartsWith(_building.Id + "#", StringComparison.Ordinal)) { return false; }

            // Where the bed is now, against where the settler's record says it was.
            var now = BedPosition(bed);
            var then = settler.Record.HomePos;
            // Moved when the bed still has a position and the record has no usable position, or
            // lies more than 0.3 m from it across the ground.
            return now.HasValue && (then == null || then.Length != 3 || Utils.DistanceXZ(now.Value, Citizen.ToVector3(then)) > 0.3f);
        }

        /// <summary>The building a bed belongs to, from its id alone: ids
        /// are "&lt;building-id&gt;#&lt;number&gt;".</summary>
        public static string LonghouseOf(string bedId)
        {
            // "A#3" gives "A". An id with no '#', or one that starts with '#', gives an empty
            // string.
            var cut = bedId?.IndexOf('#') ?? -1;
            return cut > 0 ? bedId.Substring(0, cut) : "";
        }

        /// <summary>Who lies in this bed, or that it is free, for the hover
        /// text – or null when the bed is not a bed of a home at all.
        /// <paramref name="taken"/> tells which.</summary>
        public static string HoverLineOf(Bed bed, out bool taken)
        {
            taken = false;
            if (bed == null) { return null; }

            // Every hut's beds are searched, and the first whose standing Bed is this one decides
            // the line.
            foreach (var module in s_all)
            {
                if (module == null || module._building == null) { continue; }

                foreach (var home in module.Beds())
                {
                    if (module.BedPiece(home.Id) != bed) { continue; }

                    // The occupant is the first loaded settler whose record names this bed as
                    // home.
                    var lying = Citizen.All.FirstOrDefault(c => c != null && c.Record.Home == home.Id);
                    taken = lying != null;
                    return lying != null ? Words.Format("$vc_bed_of", lying.CitizenName) : Localization.instance.Localize("$vc_bed_free_hover");
                }
            }

            return null;
        }

        /// <summary>Who is in each bed, in one line.</summary>
        public string Describe()
        {
            var beds = Beds();
            // A house with no usable bed says so with its own message. Other huts get the "no beds
            // yet" one.
            if (beds.Count == 0 && _site != null && _site.IsHouse) { return Localization.instance.Localize("$vc_house_no_beds"); }

            if (beds.Count == 0) { return Localization.instance.Localize("$vc_no_beds_yet"); }

            var names = new List<string>();
            foreach (var bed in beds)
            {
                var lying = Citizen.All.FirstOrDefault(c => c != null && c.Record.Home == bed.Id);
                names.Add(lying != null ? lying.CitizenName : Localization.instance.Localize("$vc_bed_free"));
            }

            // For example "2: " followed by one name and one free marker, in bed order.
            return beds.Count + ": " + string.Join(", ", names);
        }

        // ---- Sharing out the beds -----------

        private void Update()
        {
            // Only the owner of the network object shares out beds, so clients that merely see the
            // hut do nothing.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) { return; }

            _timer -= Time.deltaTime;
            if (_timer > 0f) { return; }

            _timer = TickSeconds;
            ShareOutBeds();
        }

        private void ShareOutBeds()
        {
            // A hut not yet tied to a colony shares nothing.
            var colony = _building.ColonyId;
            if (string.IsNullOrEmpty(colony)) { return; }

            // A hut that has only just come back, or whose area is not loaded yet,
            // waits before seeing to the beds.
            if (Time.time - _awakeAt < SettleSeconds || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(transform.position)) { return; }

            var beds = new List<HomeBed>();
            // Each owning hut pools the beds of every hut in its colony, this one included, so all
            // are shared out as one set.
            foreach (var module in s_all)
            {
                if (module == null || module._building == null || module._building.ColonyId != colony) { continue; }

                beds.AddRange(module.Beds());
            }

            var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).ToList();
            // Each loaded settler seeks a bed from its ground position and the bed it holds now.
            var seekers = settlers.Select(c => new HomeSeeker(c.Id, new GroundPoint(c.transform.position.x, c.transform.position.z), c.Record.Home)).ToList();

            var hall = ColonyBuilding.FindTownHall(colony)?.GetComponent<TownHallModule>();
            // With a town hall, roster entries not among the loaded settlers are added through
            // Homes.OutOfSight, so their beds are weighed too.
            if (hall != null) { seekers.AddRange(Homes.OutOfSight(hall.Roster.Entries, new HashSet<string>(settlers.Select(c => c.Id)))); }

            // Beds held by settlers whose recorded home lies in an area not yet loaded.
            // Homes.Assign is given these ids.
            var walking = new HashSet<string>(settlers.Where(c => !string.IsNullOrEmpty(c.Record.Home) && c.Record.HomePos != null && !ZNetScene.instance.IsAreaReady(new Vector3(c.Record.HomePos[0], c.Record.HomePos[1], c.Record.HomePos[2]))).Select(c => c.Record.Home));

            var assigned = Homes.Assign(beds, seekers, walking);
            var prefix = _building.Id + "#";

            foreach (var settler in settlers)
            {
                // A settler left out of the result gets an empty bed id.
                var mine = assigned.TryGetValue(settler.Id, out var bed) ? bed : "";
                // Nothing is sent when the bed is unchanged and has not moved from where the
                // record puts it.
                if (mine == settler.Record.Home && !BedMoved(settler, mine)) { continue; }

                // A bed of this building: send the settler to where it stands now.
                // No bed, and the old one was here: the settler loses its home.
                if (mine.StartsWith(prefix))
                {
                    var at = BedPosition(mine);
                    // A bed whose position cannot be found is not sent. Beds of other buildings
                    // are left for the huts that own them.
                    if (at.HasValue) { settler.RequestHome(colony, mine, at.Value); }
                }
                else if (mine.Length == 0 && settler.Record.Home.StartsWith(prefix)) { settler.RequestHome(colony, "", Vector3.zero); }
            }
        }
    }
}
