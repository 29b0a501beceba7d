using System.Linq;
using VikingColonies.Core;
using VikingColonies.Jobs;
using UnityEngine;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Keeps a hut's colony membership fresh: a colony is identified by its town hall's instance
    /// id (<see cref="ColonyBuilding.ColonyId"/>), and membership is a derived cache refreshed
    /// from world state.
    /// </summary>
    public class HutMembership : MonoBehaviour
    {
        private const float TickSeconds = 5f;
        private ColonyBuilding _building;
        private ZNetView _nview;
        /// <summary>
        /// The first check comes one second after spawning instead of a full tick later.
        /// </summary>
        private float _timer = 1f;
        // The hall has to be missing for several checks before the colony counts as gone.
        private readonly GoneTracker _colonyGone = new GoneTracker(ColonyRules.GoneChecksFor(TickSeconds));

        private void Awake()
        {
            _building = GetComponent<ColonyBuilding>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = TickSeconds;
            CheckMembership();
        }

        /// <summary>
        /// Refreshes colony membership.
        ///
        /// A hut with a colony id keeps asking after its town hall. Once the hall is gone, the colony
        /// lives on for the configured grace; after that the hut leaves it and may join the colony
        /// it stands in.
        /// </summary>
        private void CheckMembership()
        {
            var stored = _building.ColonyId;
            if (!string.IsNullOrEmpty(stored))
            {
                var hall = ColonyBuilding.FindTownHall(stored);
                var hallLive = hall != null;
                if (hallLive)
                {
                    // A live hall clears any grace countdown started while it was missing.
                    _building.SetHallLostAt(-1);
                    // The stored hall position is rewritten only when it has moved more than half
                    // a metre, to avoid constant ZDO writes.
                    if (Vector3.Distance(_building.ColonyPos, hall.transform.position) > 0.5f)
                        _building.SetColony(stored, hall.transform.position);
                    // The hall's builder owns the colony.
                    var hallPiece = hall.GetComponent<Piece>();
                    if (hallPiece != null) _building.SetColonyOwner(hallPiece.GetCreator());
                    _building.SetColonyLevel(hall.Level);
                }
                // An unloaded hall area is not taken as proof that the hall is gone.
                var areaKnown = _building.HasColonyPos && ZNetScene.instance.IsAreaReady(_building.ColonyPos);
                // Returns until enough checks in a row have found the hall missing.
                if (!_colonyGone.Observe(ColonyRules.PresenceOf(hallLive, areaKnown))) return;
                var now = ZNet.instance.GetTimeSeconds();
                // The loss time is stamped once, so the grace counts from the first confirmed loss
                // and is not restarted.
                if (!ColonyGrace.IsLost(_building.HallLostAt))
                {
                    _building.SetHallLostAt(now);
                    Log.Info($"{_building.TypeId} {_building.Id}: its Town Hall is gone; the colony lives on for {Config.ColonyConfig.TownHallGraceDays.Value} days.");
                }
                // The grace counts in the server's days (spec §9.11).
                if (!ColonyGrace.Expired(_building.HallLostAt, now,
                        Config.ColonyConfig.TownHallGraceDays.Value, ColonyBuilding.GraceDaySeconds)) return;
                Log.Info($"{_building.TypeId} {_building.Id}: its Town Hall is gone" +
                    (Config.ColonyConfig.TownHallGraceDays.Value > 0 ? " and no new one came" : "") + ".");
                // Clearing the colony and the loss stamp lets the join step below run on this same
                // tick.
                _building.SetColony("", Vector3.zero);
                _building.SetHallLostAt(-1);                _colonyGone.Reset();
                // Now a hut with no colony, so it may join one nearby below.
            }
            var newColony = ColonyAreas.ColonyAt(transform.position);
            var hallPos = ColonyAreas.HallPosition(newColony);
            // Outside any colony area, or with no known hall position, the hut stays without a
            // colony.
            if (newColony == null || !hallPos.HasValue) return;
            // A hut of another player's joins only as the take-in rule lets it.
            if (!ColonyPermissions.MayTakeIn(_building.ColonyOwner, ColonyBuilding.OwnerOfColony(newColony), transform.position)) return;
            _building.SetColony(newColony, hallPos.Value);
            _building.SetColonyLevel(HallRules.LevelOf(newColony));
            Log.Info($"{_building.TypeId} {_building.Id} joined colony {newColony}");
        }
    }
}
