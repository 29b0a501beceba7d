/*
 * Finds the chairs and fire pieces around each colony's town hall and caches them per colony id,
 * rebuilding a colony's lists only when they are asked for and at least ten seconds have passed
 * since the last rebuild. SeatPlace and FirePlace wrap the found components with a string id and
 * whether something overhead roofs them; fires also record whether they belong to the hall's own
 * site or to another site, and how far they reach. Taken and PlayerSitsOn test a seat against
 * nearby players and citizens. Forget drops every cache, so the next query for any colony rebuilds
 * it.
 */
using System.Collections.Generic;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    internal sealed class SeatPlace
    {
        public Chair Chair;

        public bool Roofed;

        public string Id;

        /// <summary>
        /// Unity's overloaded equality makes a chair destroyed since the last refresh compare equal
        /// to null, so Point must only be read while Valid holds.
        /// </summary>
        public bool Valid => Chair != null && Chair.m_attachPoint != null;

        public global::UnityEngine.Vector3 Point => Chair.m_attachPoint.position;
    }

    internal sealed class FirePlace
    {
        public Fireplace Fire;

        public bool Roofed;

        public string Id;

        public bool AtHall;

        public bool InHut;

        /// <summary>
        /// Horizontal reach of the fire piece's colliders, capped at 4 by Reach.
        /// </summary>
        public float Radius;

        public bool Valid => Fire != null;

        public bool Burning => Fire != null && Fire.IsBurning();

        public global::UnityEngine.Vector3 Position => Fire.transform.position;
    }

    internal static class ColonyPlaces
    {
        private sealed class Places
        {
            /// <summary>
            /// Negative infinity makes the first For call on a new entry see an expired cache and
            /// refresh.
            /// </summary>
            public float At = float.NegativeInfinity;

            public readonly List<SeatPlace> Seats = new List<SeatPlace>();

            public readonly List<FirePlace> Fires = new List<FirePlace>();
        }

        private static readonly Dictionary<string, Places> s_byColony = new Dictionary<string, Places>();

        /// <summary>
        /// Scratch lists shared by Refresh and Reach so searches don't allocate per call; each is
        /// cleared before use.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();

        private static readonly List<Chair> s_chairs = new List<Chair>();

        private static readonly List<global::UnityEngine.Collider> s_colliders = new List<global::UnityEngine.Collider>();

        private const float RefreshSeconds = 10f;

        private const float RoofFrom = 1.2f;

        private const float SittingOn = 0.2f;

        private const float RoofReach = 10f;

        /// <summary>
        /// Layer mask for roof rays, built on the first refresh; zero means it has not been built
        /// yet.
        /// </summary>
        private static int s_roofMask;

        /// <summary>
        /// RaycastNonAlloc fills at most these eight slots, so hits beyond eight are not seen by
        /// Roofed.
        /// </summary>
        private static readonly global::UnityEngine.RaycastHit[] s_hits = new global::UnityEngine.RaycastHit[8];

        public static IReadOnlyList<SeatPlace> Seats(string colonyId)
        {
            return For(colonyId).Seats;
        }

        public static IReadOnlyList<FirePlace> Fires(string colonyId)
        {
            return For(colonyId).Fires;
        }

        public static void Forget()
        {
            s_byColony.Clear();
        }

        /// <summary>
        /// An invalid seat counts as taken so nobody is sent to it. Otherwise the seat is taken
        /// when any player, or any citizen other than me, stands within 0.5 of its attach point,
        /// whether sitting or not.
        /// </summary>
        public static bool Taken(SeatPlace seat, Citizen me)
        {
            if (!seat.Valid)
            {
                return true;
            }
            global::UnityEngine.Vector3 point = seat.Point;
            Player[] allPlayers = Player.GetAllPlayers();
            foreach (Player player in allPlayers)
            {
                if (player != null && global::UnityEngine.Vector3.Distance(player.transform.position, point) <= 0.5f)
                {
                    return true;
                }
            }
            foreach (global::VikingColonies.Citizens.Citizen citizen in global::VikingColonies.Citizens.Citizen.All)
            {
                if (!(citizen == null) && !(citizen == me) && global::UnityEngine.Vector3.Distance(citizen.transform.position, point) <= 0.5f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stricter than Taken: only a player attached to something and within 0.2 of the attach
        /// point counts, and an invalid seat reports false here rather than true.
        /// </summary>
        public static bool PlayerSitsOn(SeatPlace seat)
        {
            if (!seat.Valid)
            {
                return false;
            }
            global::UnityEngine.Vector3 point = seat.Point;
            Player[] allPlayers = Player.GetAllPlayers();
            foreach (Player player in allPlayers)
            {
                if (player != null && player.IsAttached() && global::UnityEngine.Vector3.Distance(player.transform.position, point) <= 0.2f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty id gets a fresh, empty, uncached Places, so callers always receive lists.
        /// Otherwise the cached entry is reused while under ten seconds old; for example, refreshed
        /// at time 100, a call at 109.9 reuses it and a call at 110 rebuilds.
        /// </summary>
        private static Places For(string colonyId)
        {
            if (string.IsNullOrEmpty(colonyId))
            {
                return new Places();
            }
            if (!s_byColony.TryGetValue(colonyId, out Places value))
            {
                s_byColony[colonyId] = value = new Places();
            }
            if (global::UnityEngine.Time.time - value.At < 10f)
            {
                return value;
            }
            long started = Perf.Start();
            Refresh(colonyId, value);
            Perf.Stop("settler: finding seats and fires", started);
            return value;
        }

        private static void Refresh(string colonyId, Places places)
        {
            // The timestamp is set before searching, so a colony without a town hall keeps empty
            // lists until the ten seconds expire instead of searching on every call.
            places.At = global::UnityEngine.Time.time;
            places.Seats.Clear();
            places.Fires.Clear();
            ColonyBuilding colonyBuilding = ColonyBuilding.FindTownHall(colonyId);
            if (colonyBuilding == null)
            {
                return;
            }
            if (s_roofMask == 0)
            {
                s_roofMask = global::UnityEngine.LayerMask.GetMask("piece", "piece_nonsolid", "Default_small", "static_solid");
            }
            s_pieces.Clear();
            // The search radius comes from the hall's current level, so a hall upgrade widens the
            // area at the next refresh.
            Piece.GetAllPiecesInRadius(colonyBuilding.transform.position, HallRules.PerksAt(colonyBuilding.Level).Radius, s_pieces);
            foreach (Piece piece in s_pieces)
            {
                if (piece == null)
                {
                    continue;
                }
                s_chairs.Clear();
                piece.GetComponentsInChildren(s_chairs);
                foreach (Chair chair in s_chairs)
                {
                    // Chairs flagged as in a ship, and chairs without an attach point, are
                    // skipped.
                    if (!(chair == null) && !chair.m_inShip && !(chair.m_attachPoint == null))
                    {
                        places.Seats.Add(new SeatPlace
                        {
                            Chair = chair,
                            Roofed = Roofed(chair.m_attachPoint.position, piece),
                            Id = "seat" + chair.GetInstanceID()
                        });
                    }
                }
                Fireplace fire = piece.GetComponent<Fireplace>();
                // Only pieces that both carry a Fireplace and belong to the Fire comfort group
                // become fires.
                if (!(fire != null) || piece.m_comfortGroup != Piece.ComfortGroup.Fire)
                {
                    continue;
                }
                List<FirePlace> fires = places.Fires;
                FirePlace firePlace = new FirePlace
                {
                    Fire = fire,
                    Roofed = Roofed(fire.transform.position, piece)
                };
                firePlace.Id = "fire" + fire.GetInstanceID();
                // AtHall when the piece's site is the hall itself; InHut when it belongs to
                // another non-empty site. A piece with no site is neither.
                firePlace.AtHall = PiecePlacer.SiteOf(piece.gameObject) == colonyBuilding.Id;
                firePlace.Radius = Reach(piece);
                string site = PiecePlacer.SiteOf(piece.gameObject);
                firePlace.InHut = site != null && site.Length > 0 && site != colonyBuilding.Id;
                fires.Add(firePlace);
            }
        }

        /// <summary>
        /// Takes the largest x or z distance from the piece origin to any bound edge of its
        /// enabled, non-trigger colliders, capped at 4; for example, bounds spanning x from -1.5 to
        /// 2.5 around origin x 0 give 2.5, and a piece with no such collider gives 0.
        /// </summary>
        private static float Reach(Piece piece)
        {
            s_colliders.Clear();
            piece.GetComponentsInChildren(s_colliders);
            float reach = 0f;
            global::UnityEngine.Vector3 position = piece.transform.position;
            foreach (global::UnityEngine.Collider collider in s_colliders)
            {
                if (!(collider == null) && !collider.isTrigger && collider.enabled)
                {
                    global::UnityEngine.Bounds bounds = collider.bounds;
                    reach = global::UnityEngine.Mathf.Max(reach, global::UnityEngine.Mathf.Abs(bounds.min.x - position.x), global::UnityEngine.Mathf.Abs(bounds.max.x - position.x), global::UnityEngine.Mathf.Abs(bounds.min.z - position.z), global::UnityEngine.Mathf.Abs(bounds.max.z - position.z));
                }
            }
            return global::UnityEngine.Mathf.Min(reach, 4f);
        }

        /// <summary>
        /// Casts a ray straight up from 1.2 above the point for up to 10 units; any hit whose
        /// parent Piece is not the piece itself counts as a roof, including colliders with no Piece
        /// at all, while the piece's own colliders are ignored.
        /// </summary>
        private static bool Roofed(global::UnityEngine.Vector3 at, Piece own)
        {
            int count = global::UnityEngine.Physics.RaycastNonAlloc(at + global::UnityEngine.Vector3.up * 1.2f, global::UnityEngine.Vector3.up, s_hits, 10f, s_roofMask);
            for (int i = 0; i < count; i++)
            {
                if (s_hits[i].collider != null && s_hits[i].collider.GetComponentInParent<Piece>() != own)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
