/*
 * Finds the storage chests inside a building's room by querying a rotated box around it for
 * containers, then sorting out which ones stand inside and which join as chests. Update reruns
 * Rescan when the five-second timer runs out or the building level changes, then lets the owning
 * peer ask the construction module to take down once emptied. Rescan rebuilds two lists: chests
 * ordered nearest first, and standing pieces. Both lists drop destroyed entries whenever they are
 * read. One static hit buffer is shared by every instance and doubles whenever a query fills it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    // The warehouse counts the chests standing inside its footprint. It
    // rescans every few seconds and whenever the building's level changes.
    public class StorehouseModule : MonoBehaviour
    {
        public bool Scanned { get; private set; }

        /// <summary>
        /// Replaces the shared buffer, so a small size makes Rescan's doubling loop run on its
        /// first full query.
        /// </summary>
        static internal void ShrinkBufferForTest(int size)
        {
            s_hits = new Collider[size];
        }

        /// <summary>
        /// Stays 0 until the first Rescan fills it in.
        /// </summary>
        static int s_mask;
        /// <summary>
        /// Shared by all instances; Rescan only ever grows it.
        /// </summary>
        static Collider[] s_hits = new Collider[256];

        ZNetView _nview;
        ColonyBuilding _building;
        ConstructionModule _site;
        readonly List<StorageModule> _chests = new List<StorageModule>();
        readonly List<Piece> _standing = new List<Piece>();
        float _nextScan;
        /// <summary>
        /// Starts at -1 so the first Update treats the level as changed and scans.
        /// </summary>
        int _level = -1;

        public IReadOnlyList<StorageModule> Chests
        {
            get
            {
                // Destroyed Unity objects compare equal to null, so chests that were removed since
                // the last scan are pruned on every read.
                _chests.RemoveAll(c => c == null);
                return _chests;
            }
        }

        public IReadOnlyList<Piece> StandingInside
        {
            get
            {
                _standing.RemoveAll(p => p == null);
                return _standing;
            }
        }

        /// <summary>
        /// With no construction module the store counts as open; otherwise it is closed while
        /// taking down or closing the store.
        /// </summary>
        public bool Open => _site == null
                            || (!_site.IsTakingDown && !_site.IsClosingStore);

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _building = GetComponent<ColonyBuilding>();
            _site = GetComponent<ConstructionModule>();
        }

        void Update()
        {
            if (_nview == null || !_nview.IsValid() || _building == null)
            {
                return;
            }
            int level = _building.Level;
            // Example: if the next scan is due at 5 s, a level change from 1 to 2 at 2 s still
            // scans at once.
            if (Time.time < _nextScan && level == _level)
            {
                return;
            }
            _level = level;
            Rescan();
            if (_site != null && _nview.IsOwner())
            {
                _site.TakeDownOnceEmptied();
            }
        }

        public void Rescan()
        {
            // The timer is set before the early return, so a building without a room also waits
            // five seconds before trying again.
            _nextScan = Time.time + 5;
            Footprint room = _site != null ? _site.RoomFootprint : null;
            if (room == null)
            {
                return;
            }
            Footprint interior = room.Grow(-0.5f);
            if (s_mask == 0)
            {
                s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");
            }
            float y = transform.position.y;
            // The box reaches from half a unit below the building's base to 8 units above it, and
            // half a unit past the room on each side.
            Vector3 centre = new Vector3(room.Centre.X, y + 3.75f, room.Centre.Z);
            Vector3 half = new Vector3(room.HalfX + 0.5f, 4.25f, room.HalfZ + 0.5f);
            int counted = Physics.OverlapBoxNonAlloc(centre, half, s_hits,
                CoreVectors.U(room.Rotation), s_mask, QueryTriggerInteraction.Collide);
            // A full buffer may have dropped hits, so the query repeats with twice the room, for
            // example 256 then 512, until one slot is left over.
            while (counted == s_hits.Length)
            {
                s_hits = new Collider[s_hits.Length * 2];
                counted = Physics.OverlapBoxNonAlloc(centre, half, s_hits,
                    CoreVectors.U(room.Rotation), s_mask, QueryTriggerInteraction.Collide);
            }
            var found = new List<StorageModule>();
            _standing.Clear();
            for (int i = 0; i < counted; i++)
            {
                Container container = s_hits[i] != null
                    ? s_hits[i].GetComponentInParent<Container>() : null;
                // Skips the warehouse's own container.
                if (container == null || container.gameObject == gameObject)
                {
                    continue;
                }
                ZNetView nview = container.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                var piece = container.GetComponent<Piece>();
                bool inside = _site.IsHouse
                    ? HouseGather.Belongs(_site, piece)
                    : interior.Contains(
                        CoreVectors.V(container.transform.position));
                // The privacy argument is false here, so a private container can stand inside
                // without being taken as a chest.
                bool standing = StorehouseRules.Joins(inside,
                    piece != null,
                    container.GetComponent<ColonyBuilding>() != null,
                    false,
                    container.GetComponent<Vagon>() != null
                        || container.GetComponentInParent<Ship>() != null,
                    container.transform.position.y - y);
                if (standing && !_standing.Contains(piece))
                {
                    _standing.Add(piece);
                }
                if (StorehouseRules.Joins(inside, piece != null,
                        container.GetComponent<ColonyBuilding>() != null,
                        container.m_privacy == Container.PrivacySetting.Private,
                        container.GetComponent<Vagon>() != null
                            || container.GetComponentInParent<Ship>() != null,
                        container.transform.position.y - y))
                {
                    // A container seen for the first time gets a StorageModule attached.
                    StorageModule store = container.GetComponent<StorageModule>()
                        ?? container.gameObject.AddComponent<StorageModule>();
                    if (!found.Contains(store))
                    {
                        found.Add(store);
                    }
                }
            }
            Vector3 me = transform.position;
            found = found.OrderBy(s => (s.transform.position - me).sqrMagnitude).ToList();
            // This snapshot is read through Chests, so a chest that was destroyed is pruned first
            // and is not counted as having left.
            var before = Chests.ToList();
            int joined = found.Count(s => !before.Contains(s));
            int left = before.Count(s => !found.Contains(s));
            _chests.Clear();
            _chests.AddRange(found);
            // Scanned turns true only once the area is ready, and it never goes back to false.
            if (!Scanned && ZNetScene.instance != null
                         && ZNetScene.instance.IsAreaReady(transform.position))
            {
                // A scan with no zone around means nothing, not empty.
                Scanned = true;
            }
            // Logs only when the set of chests changed.
            if (joined > 0 || left > 0)
            {
                Log.Info($"{_building.TypeId} {_building.Id} store: "
                         + $"{found.Count} chests inside ({joined} joined, "
                         + $"{left} left)");
            }
        }
    }
}
