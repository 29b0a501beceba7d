/*
 * Finds, for each colony, the places around its hall where settlers pass free time: chairs become
 * seats, comfort-group fireplaces become fires, and targets, dummies, maypoles, map tables, trophy
 * stands, tables, banner-carrying poles and tame animals become props with spots to stand at. The
 * public getters go through For, which rebuilds a colony's lists at most once per RefreshSeconds
 * of game time and otherwise returns the cached ones. Refresh makes one pass over the pieces
 * inside the hall's radius to gather seats, fires and prop candidates. It then adds ordinary props
 * once the fires are known, tables once the seats are known, and poles once the banners are known,
 * in that order. Each standing spot is dropped onto the floor by a downward ray, tested for a
 * clear sight line to its piece, and then kept or dropped by the stand rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    /// <summary>
    /// All state lives in static fields, and the scratch lists below are cleared and refilled by
    /// every refresh, so two refreshes must never overlap.
    /// </summary>
    internal static class ColonyPlaces
    {
        // The seats, fires and pieces a settler passes its free time at, found round the
        // colony's hall and cached per colony for a few seconds.
        private const float RefreshSeconds = 10f;
        /// <summary>
        /// One colony's results. At holds the Time.time of the last refresh and starts at negative
        /// infinity, so the first lookup always refreshes.
        /// </summary>
        private sealed class Places
        {
            public float At = float.NegativeInfinity;
            public readonly List<SeatPlace> Seats = new List<SeatPlace>();
            public readonly List<FirePlace> Fires = new List<FirePlace>();
            public readonly List<PropPlace> Props = new List<PropPlace>();
        }
        /// <summary>
        /// Keyed by colony id. An empty or null id is never stored here.
        /// </summary>
        private static readonly Dictionary<string, Places> s_byColony = new Dictionary<string, Places>();

        /// <summary>
        /// The getters hand out the cached lists themselves. The next refresh clears and refills
        /// those same lists in place, so a caller that holds one sees it change.
        /// </summary>
        public static IReadOnlyList<SeatPlace> Seats(string colonyId) { return For(colonyId).Seats; }
        public static IReadOnlyList<FirePlace> Fires(string colonyId) { return For(colonyId).Fires; }
        public static IReadOnlyList<PropPlace> Props(string colonyId) { return For(colonyId).Props; }

        /// <summary>
        /// Drops every colony's cache, so the next lookup for each colony refreshes. The log-once
        /// memories further down are kept.
        /// </summary>
        public static void Forget() { s_byColony.Clear(); }

        /// <summary>
        /// The roof ray starts this far above the point and runs RoofReach upward, covering from
        /// 1.2 to 11.2 m above it.
        /// </summary>
        private const float RoofFrom = 1.2f;

        /// <summary>
        /// A player attached within 0.2 m of a seat's point counts as sitting on it. The same value
        /// is part of ChairAtTable.
        /// </summary>
        private const float SittingOn = 0.2f;

        private const float RoofReach = 10f;
        /// <summary>
        /// Zero means not yet built. It is filled on the first refresh.
        /// </summary>
        private static int s_roofMask;

        /// <summary>
        /// Distances in front of a piece at which FrontSpots sets its row of spots.
        /// </summary>
        private const float ArcheryFrom = 9f;
        private const float DummyFrom = 1.2f;
        private const float TrophyFrom = 2f;

        /// <summary>
        /// Radius of the six-spot ring round a maypole or dance pole, also handed to
        /// DancePoleRules.Judge.
        /// </summary>
        private const float PoleRing = 2.5f;

        /// <summary>
        /// Works out to 0.8 m. A seat counts as round a table when it lies within the table's Reach
        /// plus this, so a table with a reach of 1.2 takes seats up to 2.0 m away.
        /// </summary>
        private const float ChairAtTable = SittingOn + 0.6f;

        // A banner hangs close beside and above the pole that carries it.
        private const float BannerAcross = 2f;
        private const float BannerUp = 7f;
        /// <summary>
        /// Prefab names that make a piece a table, judged in AddTable after all seats are known.
        /// </summary>
        private static readonly string[] s_tableNames = new[]
        {
            "piece_table", "piece_table_oak", "piece_table_round",
            "piece_table_runed", "piece_table_runed_small", "piece_blackmarble_table"
        };
        /// <summary>
        /// Scratch lists for one refresh. Tables, poles and banners are gathered by AddProp and
        /// used after the main pass.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();
        private static readonly List<Chair> s_chairs = new List<Chair>();
        private static readonly List<GroundPoint> s_overFires = new List<GroundPoint>();
        private static readonly List<Piece> s_tables = new List<Piece>();
        private static readonly List<Piece> s_poles = new List<Piece>();
        private static readonly List<Piece> s_banners = new List<Piece>();

        // Doubles until no longer full, capped at NearMost, logged once when it happens.
        private const int NearMost = 4096;
        /// <summary>
        /// Static and never reset, so the full-buffer message appears once per session.
        /// </summary>
        private static bool s_nearFullLogged;
        /// <summary>
        /// Overlap buffer kept between calls. It starts at 256 and grows by doubling in
        /// StandsAlone.
        /// </summary>
        private static Collider[] s_near = new Collider[256];
        private static int s_nearMask;
        private static int s_spotMask;
        private static int s_openMask;
        private static readonly List<NearPart> s_nearParts = new List<NearPart>();
        /// <summary>
        /// Maps "hallId/prop&lt;instance id&gt;" to the last verdict logged for that pole, so a
        /// verdict is logged again only when it changes.
        /// </summary>
        private static readonly Dictionary<string, string> s_poleLogged = new Dictionary<string, string>();
        /// <summary>
        /// The ring of fires the stand rule avoids. It is set in Refresh before any prop spot is
        /// tested.
        /// </summary>
        private static List<FireRing> s_propFires;
        private static readonly List<Piece> s_propPieces = new List<Piece>();
        /// <summary>
        /// Keys of dropped spots already logged. Nothing shown clears it.
        /// </summary>
        private static readonly HashSet<string> s_droppedTold = new HashSet<string>();
        private static int s_roomMaskTold;

        // One tally per prefab name: {open, found, open but dropped}.
        internal static Dictionary<string, int[]> MeasureTally;
        /// <summary>
        /// Collider scratch list shared by SolidBounds, HalfSize and Reach, each of which clears it
        /// first.
        /// </summary>
        private static readonly List<Collider> s_colliders = new List<Collider>();
        private static readonly Dictionary<string, int> s_aroundLogged = new Dictionary<string, int>();
        /// <summary>
        /// Shared by Open and Roofed. A raycast into it returns at most eight hits.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[8];

        /// <summary>Whether another settler or a real player is already there, and whose
        /// body it is - two settlers going for one chair stack on it.</summary>
        public static bool Taken(SeatPlace seat, Citizen me) { return TakenBy(seat, me) != null; }

        /// <summary>
        /// Returns a name for whoever occupies the seat, or null when it is free. Players are
        /// checked first, then every settler except me, each within 0.5 m in full 3D distance. An
        /// unnamed settler is reported as "a settler".
        /// </summary>
        public static string TakenBy(SeatPlace seat, Citizen me)
        {
            // A seat that cannot be reached counts as taken.
            if (!seat.Valid)
            {
                // Non-null, so Taken reports an invalid seat as occupied.
                return "nobody's";
            }
            Vector3 point = seat.Point;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && Vector3.Distance(player.transform.position, point) <= 0.5f)
                {
                    return player.GetPlayerName();
                }
            }
            foreach (Citizen other in Citizen.All)
            {
                if (other == null || other == me)
                {
                    continue;
                }
                if (Vector3.Distance(other.transform.position, point) <= 0.5f)
                {
                    return string.IsNullOrEmpty(other.CitizenName) ? "a settler" : other.CitizenName;
                }
            }
            return null;
        }

        /// <summary>Is a real player's character seated there right now?</summary>
        public static bool PlayerSitsOn(SeatPlace seat)
        {
            // Stricter than TakenBy: the player must be attached, that is seated, and within
            // SittingOn of the point.
            if (!seat.Valid)
            {
                return false;
            }
            Vector3 point = seat.Point;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.IsAttached() && Vector3.Distance(player.transform.position, point) <= SittingOn)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached lists while they are younger than RefreshSeconds. For example, lists
        /// refreshed at time 100 are returned as they are at 105 and rebuilt at 110 or later.
        /// </summary>
        private static Places For(string colonyId)
        {
            if (string.IsNullOrEmpty(colonyId))
            {
                // A fresh, empty set that is never stored or refreshed, so an empty id always
                // yields empty lists.
                return new Places();
            }
            Places places;
            if (!s_byColony.TryGetValue(colonyId, out places))
            {
                s_byColony[colonyId] = places = new Places();
            }
            if (Time.time - places.At < RefreshSeconds)
            {
                return places;
            }
            // The refresh is timed under a fixed label for the Perf counters.
            long discoverTicks = Perf.Start();
            Refresh(colonyId, places);
            Perf.Stop("settler: finding seats, fires and pieces", discoverTicks);
            return places;
        }

        private static void Refresh(string colonyId, Places places)
        {
            // The time is stamped before the hall check, so a colony with no hall keeps empty
            // lists for the full ten seconds rather than searching again on every call.
            places.At = Time.time;
            places.Seats.Clear();
            places.Fires.Clear();
            places.Props.Clear();
            ColonyBuilding hall = ColonyBuilding.FindTownHall(colonyId);
            if (hall == null)
            {
                return;
            }
            s_tables.Clear();
            s_poles.Clear();
            s_banners.Clear();
            s_propPieces.Clear();
            if (s_roofMask == 0)
            {
                // Layers whose colliders count as a roof, built once.
                s_roofMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small", "static_solid");
            }
            s_pieces.Clear();
            Vector3 hallPoint = hall.transform.position;
            HallPerks hallPerks = HallRules.PerksAt(hall.Level);
            // The search radius grows with the hall's level through its perks.
            Piece.GetAllPiecesInRadius(hallPoint, hallPerks.Radius, s_pieces);
            // The fires a cooking station or a fire-needing crafting station stands over.
            s_overFires.Clear();
            // With no mead-hall module, no station is treated as a cook's station, so no fire has
            // Cooks set below.
            MeadHallModule cooked = MeadHallModule.For(colonyId);
            Dictionary<string, List<HousePiece>> houses = HouseGather.HouseLookup();

            foreach (Piece piece in s_pieces)
            {
                if (piece == null)
                {
                    continue;
                }

                // Chairs on ships and chairs with no attach point are skipped. The seat id comes
                // from the chair's instance id, so it stays the same across refreshes.
                s_chairs.Clear();
                piece.GetComponentsInChildren(s_chairs);
                foreach (Chair chair in s_chairs)
                {
                    if (chair == null || chair.m_inShip || chair.m_attachPoint == null)
                    {
                        continue;
                    }
                    places.Seats.Add(new SeatPlace
                    {
                        Chair = chair,
                        Roofed = Roofed(chair.m_attachPoint.position, piece),
                        Id = "seat" + chair.GetInstanceID()
                    });
                }
                if (cooked != null)
                {
                    CookingStation cooker = piece.GetComponent<CookingStation>();
                    CraftingStation crafter = piece.GetComponent<CraftingStation>();
                    // A station counts as over a fire when it is a cooking station or a crafting
                    // station that needs fire. IsCooksStation also gets whether that station lies
                    // inside the mead-hall module.
                    bool overFire = (cooker != null && cooker.m_requireFire)
                        || (crafter != null && crafter.m_craftRequireFire);

                    if (FreeTimeRules.IsCooksStation(overFire, overFire && cooked.Holds(piece.transform.position)))
                    {
                        // Only the station's ground position is kept, for matching fires below.
                        s_overFires.Add(new GroundPoint(piece.transform.position.x, piece.transform.position.z));
                    }
                }
                Fireplace fire = piece.GetComponent<Fireplace>();
                // A fireplace counts only when its piece sits in the Fire comfort group.
                if (fire != null && piece.m_comfortGroup == Piece.ComfortGroup.Fire)
                {
                    string site = PiecePlacer.SiteOf(piece.gameObject);
                    places.Fires.Add(new FirePlace
                    {
                        Fire = fire,
                        View = fire.GetComponent<ZNetView>(),
                        Id = "fire" + fire.GetInstanceID(),
                        Roofed = Roofed(fire.transform.position, piece),
                        AtHall = PiecePlacer.SiteOf(piece.gameObject) == hall.Id,
                        Radius = Reach(piece),
                        // A fire belonging to another site, or standing in a house, is a hut's hearth.
                        InHut = (!string.IsNullOrEmpty(site) && site != hall.Id) || HouseGather.InAHouse(piece, houses),
                    });
                }
                // Every non-null piece, seats and fires included, goes on to the prop check after
                // the fires are gathered.
                s_propPieces.Add(piece);
            }

            // Props are judged only after all fires are known, because Stands tests every spot
            // against s_propFires.
            s_propFires = StandWorld.FiresOf(places.Fires);
            foreach (Piece propPiece in s_propPieces)
            {
                AddProp(propPiece, places);
            }
            s_propPieces.Clear();
            // Cooks is set only when at least one station over a fire was found. Otherwise each
            // fire keeps the value it had when created.
            if (s_overFires.Count > 0)
            {
                foreach (FirePlace fire in places.Fires)
                {
                    fire.Cooks = FreeTimeRules.IsCooksFire(new GroundPoint(fire.Position.x, fire.Position.z), s_overFires);
                }
            }

            // Tables come after the main pass because AddTable picks from the seats gathered
            // there.
            foreach (Piece table in s_tables)
            {
                AddTable(table, places);
            }

            // Poles come last among pieces because AddPole needs every banner, and every pole prop
            // already added, from AddProp.
            foreach (Piece pole in s_poles)
            {
                AddPole(pole, places, hall.Id);
            }

            Vector3 center = hall.transform.position;
            HallPerks perks = HallRules.PerksAt(hall.Level);
            // Tame animals are added last and have no spots.
            AddTames(center, perks.Radius, places);
        }

        /// <summary>
        /// Sorts a piece by its prefab name. Tables, log poles and banners are set aside for later
        /// passes, while the other kinds get their spots now. Unknown names add nothing.
        /// </summary>
        private static void AddProp(Piece piece, Places places)
        {
            string name = Utils.GetPrefabName(piece.gameObject);
            if (Array.IndexOf(s_tableNames, name) >= 0)
            {
                s_tables.Add(piece);
                return;
            }
            if (name == "wood_pole_log_4")
            {
                s_poles.Add(piece);
                return;
            }

            // Any prefab whose name begins with piece_banner counts as a banner, compared
            // ordinally.
            if (name.StartsWith("piece_banner", StringComparison.Ordinal))
            {
                s_banners.Add(piece);
                return;
            }

            switch (name)
            {
                case "piece_ArcheryTarget":
                    Add(places, piece, Prop.Target, FrontSpots(piece, ArcheryFrom, count: 2, apart: 1.5f));
                    break;
                case "piece_TrainingDummy":
                    Add(places, piece, Prop.Dummy, FrontSpots(piece, DummyFrom, count: 2, apart: 1.4f));
                    break;
                case "piece_maypole":
                    // Six spots round the maypole's own position, every 60 degrees starting from
                    // the piece's facing.
                    Add(places, piece, Prop.Pole, Ring(piece, piece.transform.position, PoleRing, 6));
                    break;
                case "piece_cartographytable":
                    // One spot straight out from the map table, 0.6 m past its widest edge.
                    Add(places, piece, Prop.MapTable, FrontSpots(piece, Reach(piece) + 0.6f, count: 1, apart: 0f));
                    break;
                case "ArmorStand":
                    // Armor stands always qualify, while item stands qualify only when they hold a
                    // trophy.
                    Add(places, piece, Prop.Trophy, FrontSpots(piece, TrophyFrom, count: 2, apart: 1.2f));
                    break;
                case "itemstandh":
                case "itemstand":
                    // Only stands actually holding a trophy are anyone's to view.
                    if (HoldsTrophy(piece))
                    {
                        Add(places, piece, Prop.Trophy, FrontSpots(piece, TrophyFrom, count: 2, apart: 1.2f));
                    }
                    break;
            }
        }

        /// <summary>
        /// A piece with no spot that stands is not added. Capacity is the kind's capacity from
        /// PastimeRules, cut down to the number of spots, so a kind allowing 4 with 2 spots gets 2.
        /// </summary>
        private static void Add(Places places, Piece piece, Prop kind, List<UnityEngine.Vector3> spots)
        {
            if (spots.Count == 0)
            {
                return;
            }
            places.Props.Add(new PropPlace
            {
                Kind = kind,
                Piece = piece,
                Id = "prop" + piece.GetInstanceID(),
                Roofed = Roofed(piece.transform.position, piece),
                Capacity = Mathf.Min(PastimeRules.Capacity(kind), spots.Count),
                Spots = spots
            });
        }

        /// <summary>A table with at least two seats round it: its seats, and the places
        /// to stand round it for a toast.</summary>
        private static void AddTable(Piece table, Places places)
        {
            Vector3 tablePoint = table.transform.position;
            // The seats counted round the table lie within the edge horizontally and within 1 m of
            // the table's height. Fewer than two means no table prop at all.
            float edge = Reach(table) + ChairAtTable;
            List<SeatPlace> around = places.Seats.Where(s => s.Valid && Utils.DistanceXZ(s.Point, tablePoint) <= edge && Mathf.Abs(s.Point.y - tablePoint.y) <= 1f).ToList();
            if (around.Count < 2)
            {
                return;
            }
            // For the toast-spot clearance test, seats are taken from farther out (edge plus 1.9
            // m) and at any height, reduced to their ground positions.
            List<GroundPoint> seats = places.Seats.Where(s => s.Valid && Utils.DistanceXZ(s.Point, tablePoint) <= edge + 0.9f + 1f).Select(s => new GroundPoint(s.Point.x, s.Point.z)).ToList();
            float halfX, halfZ;
            // The table's half size along its own axes, each capped at 4 m.
            HalfSize(table, out halfX, out halfZ);

            List<Vector3> around0 = new List<Vector3>();
            // The offsets from AroundTable are in the table's local space. TransformPoint turns
            // them into world points, which are then floored from the table's height and kept only
            // if they stand and ToastSpotClear passes for each point judged.
            foreach (GroundPoint offset in PastimeRules.AroundTable(halfX, halfZ))
            {
                Vector3 worldOffset = table.transform.TransformPoint(new Vector3(offset.X, 0f, offset.Z));
                worldOffset = Floor(new Vector3(worldOffset.x, tablePoint.y, worldOffset.z), tablePoint.y);
                if (Stands(worldOffset, table, p2 => PastimeRules.ToastSpotClear(new GroundPoint(p2.X, p2.Z), p2.Y, tablePoint.y, seats)))
                    around0.Add(worldOffset);
            }
            // Logged again only when the count of places changes.
            string stateKey = "prop" + table.GetInstanceID();
            int stateLogged;
            // The key matches the table's prop id, so each table logs again only when its count of
            // toast spots changes.
            if (!s_aroundLogged.TryGetValue(stateKey, out stateLogged) || stateLogged != around0.Count)
            {
                s_aroundLogged[stateKey] = around0.Count;
                Log.Info(Utils.GetPrefabName(table.gameObject)
                    + " at (" + tablePoint.x.ToString("0.0") + ", " + tablePoint.z.ToString("0.0") + "): "
                    + around.Count + " seats, " + around0.Count + " of 8 places to stand round it for a toast");
            }

            // A table's capacity is its seat count, its spots are those seats' points, and Around
            // holds the standing toast spots.
            places.Props.Add(new PropPlace
            {
                Kind = Prop.Table,
                Piece = table,
                Id = "prop" + table.GetInstanceID(),
                Roofed = Roofed(tablePoint, table),
                Capacity = around.Count,
                Seats = around,
                Spots = around.Select(c => c.Point).ToList(),
                Around = around0
            });
        }

        /// <summary>A pole carrying a banner is a dance pole when it stands clear enough
        /// to ring with dancers.</summary>
        private static void AddPole(Piece pole, Places places, string hallId)
        {
            Vector3 foot = pole.transform.position;
            // A pole needs a banner within 2 m horizontally whose position lies between the pole's
            // foot and 7 m above it.
            if (!s_banners.Any(b => b != null
                && Utils.DistanceXZ(b.transform.position, foot) <= BannerAcross
                && b.transform.position.y >= foot.y
                && b.transform.position.y - foot.y <= BannerUp))
            {
                return;
            }
            // A pole within 1 m of a pole prop already added, such as a maypole, is skipped
            // without logging.
            if (places.Props.Any(p => p.Kind == Prop.Pole && Utils.DistanceXZ(p.Position, foot) < 1f))
            {
                return;
            }
            string verdict;
            bool campsOwn;
            string why;
            if (!StandsAlone(pole, hallId, out campsOwn, out why))
            {
                verdict = "not a dance pole: " + why;
            }
            else
            {
                List<Vector3> ring = Ring(pole, foot, PoleRing, 6);
                Add(places, pole, Prop.Pole, ring);
                // A pole that passes Judge but has no ring spot that stands adds no prop and is
                // logged as having nowhere to stand.
                verdict = ring.Count == 0
                    ? "not a dance pole (nowhere to stand)"
                    : "a dance pole (" + (campsOwn ? "the camp's own" : "stands on its own") + ")";
            }
            // Verdicts are remembered per hall and pole, so the same pole is logged again only
            // when its verdict changes.
            string key = hallId + "/prop" + pole.GetInstanceID();
            string logged;
            if (s_poleLogged.TryGetValue(key, out logged) && logged == verdict)
            {
                return;
            }
            s_poleLogged[key] = verdict;
            Log.Info(string.Format("Banner pole at ({0:0.0}, {1:0.0}): {2}", foot.x, foot.z, verdict));
        }

        private static bool StandsAlone(Piece pole, string hallId, out bool campsOwn, out string why)
        {
            // A pole belonging to the hall's own site is the camp's own. Its neighbours are not
            // scanned, and Judge gets an empty list of parts.
            campsOwn = !string.IsNullOrEmpty(hallId) && PiecePlacer.SiteOf(pole.gameObject) == hallId;
            Bounds bounds = SolidBounds(pole);
            // The foot is the higher of the colliders' bottom and the ground height at their
            // centre. The top is at least 0.5 m above the foot.
            float footY = bounds.min.y;
            if (ZoneSystem.instance != null)
            {
                footY = Mathf.Max(footY, ZoneSystem.instance.GetGroundHeight(bounds.center));
            }
            float topY = Mathf.Max(bounds.max.y, footY + 0.5f);
            // The pole's radius is its smaller horizontal half-extent, clamped to between 0.05 and
            // 0.5 m.
            float radius = Mathf.Clamp(Mathf.Min(bounds.extents.x, bounds.extents.z), 0.05f, 0.5f);
            s_nearParts.Clear();
            if (!campsOwn)
            {
                if (s_nearMask == 0)
                {
                    s_nearMask = LayerMask.GetMask("piece");
                }
                // The search box reaches 3 m each way horizontally, making it 6 by 6 m, and spans
                // the pole from foot to top with 0.25 m extra at each end.
                float across = 3f;
                Vector3 boxCentre = new Vector3(bounds.center.x, (footY + topY) / 2f, bounds.center.z);
                Vector3 boxHalf = new Vector3(across, (topY - footY) / 2f + 0.25f, across);
                int count = Physics.OverlapBoxNonAlloc(boxCentre, boxHalf, s_near, Quaternion.identity, s_nearMask, QueryTriggerInteraction.Ignore);
                // A buffer that came back full may have left parts out, so it is doubled and the
                // query repeated: 256, 512 and so on up to 4096. At 4096 a still-full result is
                // judged as it is.
                while (count == s_near.Length && s_near.Length < NearMost)
                {
                    s_near = new Collider[s_near.Length * 2];
                    count = Physics.OverlapBoxNonAlloc(boxCentre, boxHalf, s_near, Quaternion.identity, s_nearMask, QueryTriggerInteraction.Ignore);
                }
                if (count == s_near.Length && !s_nearFullLogged)
                {
                    s_nearFullLogged = true;
                    Log.Info(string.Format("Banner pole at ({0:0.0}, {1:0.0}): over {2} parts round it, judged on those", bounds.center.x, bounds.center.z, NearMost));
                }
                for (int i = 0; i < count; i++)
                {
                    Collider collider = s_near[i];
                    if (collider == null || !collider.enabled)
                    {
                        continue;
                    }
                    // Disabled colliders, colliders with no Piece above them, and the pole's own
                    // colliders are skipped. A piece with several colliders adds one part for each
                    // collider that KindOf keeps.
                    Piece neighbour = collider.GetComponentInParent<Piece>();
                    if (neighbour == null || neighbour == pole)
                    {
                        continue;
                    }
                    float sizeX, sizeY, sizeZ;
                    ShapeSize(collider, out sizeX, out sizeY, out sizeZ);
                    PoleNeighbour kind = DancePoleRules.KindOf(Utils.GetPrefabName(neighbour.gameObject), Walls.IsStructure(neighbour), sizeX, sizeY, sizeZ);
                    if (kind == PoleNeighbour.None)
                    {
                        continue;
                    }
                    Bounds part = collider.bounds;
                    s_nearParts.Add(new NearPart(kind, part.min.x, part.min.y, part.min.z, part.max.x, part.max.y, part.max.z,
                        AcrossFrom(collider, bounds.center, footY, topY)));
                }
            }
            return DancePoleRules.Judge(new DancePole(bounds.center.x, bounds.center.z, footY, topY, radius, false, campsOwn), PoleRing, s_nearParts, out why);
        }

        /// <summary>How far across from the pole a part's nearest face stands, or -1 where
        /// its shape cannot be asked.</summary>
        private static float AcrossFrom(Collider collider, Vector3 pole, float footY, float topY)
        {
            // Collider.ClosestPoint works only for box, sphere, capsule and convex mesh colliders,
            // so any other shape gets -1.
            MeshCollider mesh = collider as MeshCollider;
            bool askable = collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
                || (mesh != null && mesh.convex);
            if (!askable)
            {
                return -1f;
            }
            Bounds bounds = collider.bounds;
            // The part is measured at its centre height, clamped into the stretch it shares with
            // the pole. For example, with the pole from 0 to 3 and a part from 1 to 5 centred at
            // 3, the limits are 1 and 3.25, so y stays 3.
            float low = Mathf.Max(footY, bounds.min.y);
            float y = Mathf.Clamp(bounds.center.y, low, Mathf.Max(low, Mathf.Min(topY + 0.25f, bounds.max.y)));
            Vector3 level = new Vector3(pole.x, y, pole.z);
            // The horizontal distance from the pole's axis to the nearest point of the part. It is
            // 0 when the axis passes inside the part, since ClosestPoint then returns the point
            // itself.
            return Utils.DistanceXZ(collider.ClosestPoint(level), level);
        }

        /// <summary>A collider's own size, its most upright side taken as its height.</summary>
        private static void ShapeSize(Collider collider, out float sizeX, out float sizeY, out float sizeZ)
        {
            // Box and mesh colliders start from their local size, so rotation does not inflate
            // them. Any other collider falls back to its world bounding-box size as it stands.
            Vector3 size;
            BoxCollider box = collider as BoxCollider;
            if (box != null)
            {
                size = box.size;
            }
            else
            {
                MeshCollider mesh = collider as MeshCollider;
                if (mesh != null && mesh.sharedMesh != null)
                {
                    size = mesh.sharedMesh.bounds.size;
                }
                else
                {
                    Vector3 world = collider.bounds.size;
                    sizeX = world.x;
                    sizeY = world.y;
                    sizeZ = world.z;
                    return;
                }
            }
            Transform transform = collider.transform;
            // Each local side is carried into world space, with scale and rotation, and the side
            // pointing most nearly up becomes the height. The two remaining sides fill X and Z,
            // and ties go to X, then Y.
            Vector3 sideX = transform.TransformVector(new Vector3(size.x, 0f, 0f));
            Vector3 sideY = transform.TransformVector(new Vector3(0f, size.y, 0f));
            Vector3 sideZ = transform.TransformVector(new Vector3(0f, 0f, size.z));
            float uprightX = Upright(sideX);
            float uprightY = Upright(sideY);
            float uprightZ = Upright(sideZ);
            if (uprightX >= uprightY && uprightX >= uprightZ)
            {
                // The local X side stands upright, for example on a box tipped on its side, so it
                // becomes the height and local Y takes its place as the width.
                sizeY = sideX.magnitude;
                sizeX = sideY.magnitude;
                sizeZ = sideZ.magnitude;
                return;
            }
            if (uprightY >= uprightZ)
            {
                sizeY = sideY.magnitude;
                sizeX = sideX.magnitude;
                sizeZ = sideZ.magnitude;
                return;
            }
            // Local Z is the most upright, so it becomes the height and local Y becomes the depth.
            sizeY = sideZ.magnitude;
            sizeX = sideX.magnitude;
            sizeZ = sideY.magnitude;
        }

        /// <summary>
        /// How nearly upright a side points, from 0 (flat) to 1 (vertical). A side shorter than
        /// 0.0001 m counts as flat.
        /// </summary>
        private static float Upright(Vector3 side)
        {
            if (side.sqrMagnitude < 1e-08f)
            {
                return 0f;
            }
            return Mathf.Abs(side.normalized.y);
        }

        /// <summary>
        /// The union of the piece's enabled, non-trigger collider bounds. With no such collider it
        /// is a zero-size box at the piece's position.
        /// </summary>
        private static Bounds SolidBounds(Piece piece)
        {
            s_colliders.Clear();
            piece.GetComponentsInChildren(s_colliders);
            bool any = false;
            Bounds bounds = new Bounds(piece.transform.position, Vector3.zero);
            foreach (Collider collider in s_colliders)
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = collider.bounds;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
                any = true;
            }
            return bounds;
        }

        /// <summary>
        /// Tamed, living characters that are neither players nor settlers, within the radius
        /// horizontally. They get no spots and no roof test.
        /// </summary>
        private static void AddTames(Vector3 hall, float radius, Places places)
        {
            foreach (Character creature in Character.GetAllCharacters())
            {
                if (creature == null || creature.IsDead() || creature.IsPlayer() || !creature.IsTamed()
                    || creature.GetComponent<Citizen>() != null
                    || Utils.DistanceXZ(creature.transform.position, hall) > radius)
                {
                    continue;
                }
                places.Props.Add(new PropPlace
                {
                    Kind = Prop.Tame,
                    Creature = creature,
                    Id = "tame" + creature.GetInstanceID(),
                    Capacity = PastimeRules.Capacity(Prop.Tame)
                });
            }
        }

        private static bool HoldsTrophy(Piece piece)
        {
            // Looks at the first item stand under the piece. No stand, no attachment, no ObjectDB,
            // or an item that is not found or is not a trophy all give false.
            ItemStand stand = piece.GetComponentInChildren<ItemStand>();
            if (stand == null || !stand.HaveAttachment() || ObjectDB.instance == null)
            {
                return false;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem());
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>Spots in a row in front of a piece, or behind it where none in front
        /// will do.</summary>
        private static List<Vector3> FrontSpots(Piece piece, float from, int count, float apart)
        {
            // The facing is flattened onto the ground. A piece facing almost straight up or down
            // falls back to world forward.
            Vector3 forward = piece.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            // The front row is tried first, and the back row only when no front spot stands. The
            // result is empty when neither side yields one.
            foreach (float sign in new[] { 1f, -1f })
            {
                Vector3 facing = forward * sign;
                Vector3 side = Vector3.Cross(Vector3.up, facing);
                List<Vector3> spots = new List<Vector3>();
                for (int i = 0; i < count; i++)
                {
                    // Spots are centred on the piece's axis. With count 2 and apart 1.5 they fall
                    // at -0.75 and +0.75 m along the side, and with count 1 at 0.
                    float along = (i - (count - 1) / 2f) * apart;
                    Vector3 spot = Floor(piece.transform.position + facing * from + side * along, piece.transform.position.y);
                    if (Stands(spot, piece))
                    {
                        spots.Add(spot);
                    }
                }
                if (spots.Count > 0)
                {
                    return spots;
                }
            }
            return new List<Vector3>();
        }

        private static List<Vector3> Ring(Piece piece, Vector3 centre, float radius, int count, float turn = 0f)
        {
            List<Vector3> spots = new List<Vector3>();
            // The first spot points along the piece's yaw plus turn, and the rest follow at even
            // angles. Only spots that stand are kept, so the ring may hold fewer than count, or
            // none.
            Vector3 start = Quaternion.Euler(0f, piece.transform.eulerAngles.y + turn, 0f) * Vector3.forward;
            for (int i = 0; i < count; i++)
            {
                Vector3 spot = Floor(centre + Quaternion.Euler(0f, 360f * i / count, 0f) * start * radius, centre.y);
                if (Stands(spot, piece))
                {
                    spots.Add(spot);
                }
            }
            return spots;
        }

        /// <summary>
        /// Casts down from 1.5 m above the piece's height for 8 m, so the floor found lies between
        /// 1.5 m above and 6.5 m below the piece. On a miss it takes the terrain height, and with
        /// no zone system the point is left as it is.
        /// </summary>
        private static Vector3 Floor(Vector3 at, float pieceY)
        {
            if (s_spotMask == 0)
            {
                s_spotMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            }
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(at.x, pieceY + 1.5f, at.z), Vector3.down, out hit, 8f, s_spotMask, QueryTriggerInteraction.Ignore))
            {
                at.y = hit.point.y;
            }
            else if (ZoneSystem.instance != null)
            {
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            }
            return at;
        }

        /// <summary>Whether the stand rule keeps a spot. <paramref name="also"/> adds a
        /// test of its own to each point it judges.</summary>
        private static bool Stands(Vector3 spot, Piece piece, Func<Vec3, bool> also = null)
        {
            // PropAsk builds the question from the spot, the fires and the doors. Each candidate
            // point must have a clear sight line to the piece and pass also. Rank ignores the
            // piece's own object as an obstacle, and Found is the answer.
            StandResult result = StandPlace.Rank(
                PastimeRules.PropAsk(CoreVectors.V(spot), s_propFires, StandWorld.Doors(),
                    at => Open(CoreVectors.U(at), piece) && (also == null || also(at))),
                StandWorld.NoWays.Without(piece.gameObject));
            bool found = result.Found;
            if (!found)
            {
                TellDropped(spot, piece, result, also);
            }
            // The tally judges the spot itself, not the point Rank may choose: open, found, and
            // open but not found.
            if (MeasureTally != null)
            {
                bool open = Open(spot, piece) && (also == null || also(CoreVectors.V(spot)));
                string name = Utils.GetPrefabName(piece.gameObject);
                int[] tally;
                if (!MeasureTally.TryGetValue(name, out tally))
                {
                    MeasureTally[name] = tally = new int[3];
                }
                if (open)
                {
                    tally[0]++;
                }
                if (found)
                {
                    tally[1]++;
                }
                if (open && !found)
                {
                    tally[2]++;
                }
            }
            return found;
        }

        /// <summary>Logs, once per spot, an open spot the stand rule dropped, with what
        /// stands in a body's room there.</summary>
        private static void TellDropped(Vector3 spot, Piece piece, StandResult result, Func<Vec3, bool> also)
        {
            // Only spots that are open and pass also are logged, so these are spots the stand rule
            // dropped even though the piece could be seen from them.
            if (!Open(spot, piece) || (also != null && !also(CoreVectors.V(spot))))
            {
                return;
            }
            // Spots are told once per piece and 0.1 m grid cell of their position.
            string key = string.Format("{0}:{1:0.0}:{2:0.0}", piece.GetInstanceID(), spot.x, spot.z);
            if (!s_droppedTold.Add(key))
            {
                return;
            }
            if (s_roomMaskTold == 0)
            {
                s_roomMaskTold = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
            }
            // A capsule from 0.5 to 1.6 m above the spot, 0.4 m wide, lists what fills a standing
            // body's room. The piece's own colliders are left out, and each entry names the
            // rigidbody or root object with its layer.
            IEnumerable<string> inRoom = Physics.OverlapCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.6f, 0.4f, s_roomMaskTold, QueryTriggerInteraction.Ignore)
                .Where(c => c != null && !c.transform.IsChildOf(piece.transform))
                .Select(c => (c.attachedRigidbody != null ? c.attachedRigidbody.name : c.transform.root.name)
                    + " (" + LayerMask.LayerToName(c.gameObject.layer) + ")")
                .Distinct();
            Log.Info(string.Format("{0} at ({1:0.0}, {2:0.0}): the stand rule drops its spot at ",
                    Utils.GetPrefabName(piece.gameObject), piece.transform.position.x, piece.transform.position.z)
                + string.Format("({0:0.0}, {1:0.0}, {2:0.0}): {3}; in a body's room there: {4}",
                    spot.x, spot.y, spot.z, result.Tally(), string.Join(", ", inRoom.DefaultIfEmpty("nothing"))));
        }

        /// <summary>Whether the piece can be seen from a body standing at the spot.</summary>
        private static bool Open(Vector3 spot, Piece piece)
        {
            if (s_openMask == 0)
            {
                s_openMask = LayerMask.GetMask("piece", "static_solid");
            }
            Vector3 piecePoint = piece.transform.position;
            // The spot must lie between 3 m below and 1.5 m above the piece. For a piece at height
            // 10, a spot at 7.5 passes and one at 6.9 fails.
            if (Mathf.Abs(spot.y - piecePoint.y) > 1.5f && Mathf.Abs(spot.y - (piecePoint.y - 1.5f)) > 1.5f)
            {
                return false;
            }
            Vector3 eye = spot + Vector3.up * 1.2f;
            // The eye is 1.2 m up. It aims at the piece's position, raised to at least 0.5 m above
            // the spot, and the ray stops 0.3 m short so the piece itself is not hit on arrival.
            Vector3 toPiece = new Vector3(piecePoint.x, Mathf.Max(piecePoint.y, spot.y + 0.5f), piecePoint.z) - eye;
            float length = toPiece.magnitude - 0.3f;
            if (length <= 0.01f)
            {
                return true;
            }
            int hits = Physics.RaycastNonAlloc(eye, toPiece.normalized, s_hits, length, s_openMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = s_hits[i].collider;
                // Any hit on a collider not under this same piece blocks the view, including
                // static solids with no Piece at all.
                if (collider != null && collider.GetComponentInParent<Piece>() != piece)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Carries every corner of each solid collider's world bounding box into the piece's local
        /// space and keeps the largest distance along local X and Z. Each is capped at 4 m, and
        /// both are 0 with no solid collider.
        /// </summary>
        private static void HalfSize(Piece piece, out float halfX, out float halfZ)
        {
            halfX = halfZ = 0f;
            s_colliders.Clear();
            piece.GetComponentsInChildren(s_colliders);
            Transform transform = piece.transform;
            foreach (Collider collider in s_colliders)
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                Bounds bounds = collider.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 world = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    Vector3 local = transform.InverseTransformPoint(world);
                    halfX = Mathf.Max(halfX, Mathf.Abs(local.x));
                    halfZ = Mathf.Max(halfZ, Mathf.Abs(local.z));
                }
            }
            halfX = Mathf.Min(halfX, 4f);
            halfZ = Mathf.Min(halfZ, 4f);
        }

        /// <summary>
        /// The largest horizontal distance, along world X or Z, from the piece's origin to any edge
        /// of a solid collider's bounds. For bounds from -1 to 2 m in X about the origin, that is
        /// 2. It is capped at 4 m and is 0 with no solid collider.
        /// </summary>
        internal static float Reach(Piece piece)
        {
            s_colliders.Clear();
            piece.GetComponentsInChildren(s_colliders);
            float reach = 0f;
            Vector3 centre = piece.transform.position;
            foreach (Collider collider in s_colliders)
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                Bounds bounds = collider.bounds;
                reach = Mathf.Max(reach,
                    Mathf.Abs(bounds.min.x - centre.x), Mathf.Abs(bounds.max.x - centre.x),
                    Mathf.Abs(bounds.min.z - centre.z), Mathf.Abs(bounds.max.z - centre.z));
            }
            return Mathf.Min(reach, 4f);
        }

        /// <summary>Whether another piece stands over the point.</summary>
        private static bool Roofed(Vector3 at, Piece own)
        {
            // Any hit on a collider not under the piece itself counts as a roof, so a piece's own
            // upper parts never roof it.
            int hits = Physics.RaycastNonAlloc(at + Vector3.up * RoofFrom, Vector3.up, s_hits, RoofReach, s_roofMask);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = s_hits[i].collider;
                if (collider != null && collider.GetComponentInParent<Piece>() != own)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
