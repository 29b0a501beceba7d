using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Config;

// The day of the jobless: parked by the colony, or free time when that is on. Carry no job
// claims is delivered to the Town Hall first.
namespace VikingColonies.Jobs
{
    internal sealed class JoblessRoutine
    {
        private const float DropOffReach = 2.5f;
        private const float DropOffPatience = 60f;

        private float _dropOffSince = -1f;
        private float _dropOffPausedUntil;

        private readonly FullChestRun _fullChest = new FullChestRun();

        public void Tick(CitizenAI ai, VikingColonies.Citizens.Citizen citizen, bool headingToWork)
        {
            // A citizen without a colony just idles; nothing below runs, including the drop-off of
            // held goods.
            var record = citizen.Record;
            if (!record.HasColony)
            {
                citizen.Status = "$vc_status_no_colony";
                ai.Idle();
                return;
            }

            // Heading to work comes before the drop-off, so a carried load waits until the citizen
            // is jobless again.
            if (headingToWork && record.WorkplacePos != null)
            {
                citizen.Status = "$vc_status_heading_to_work";
                if (ai.GoTo(Citizens.Citizen.ToVector3(record.WorkplacePos), 3f, false))
                    ai.Idle();
                return;
            }

            // A load the last shift didn't get to goes back to the chest first.
            if (citizen.Carry.Total > 0 && DropOff(ai, citizen))
                return;

            citizen.Status = "$vc_status_jobless";
            if (record.ColonyPos == null)
            {
                ai.Idle();
                return;
            }

            if (ColonyConfig.FreeTime.Value)
            {
                ai.FreeTime(Citizens.Citizen.ToVector3(record.ColonyPos));
                return;
            }

            // No free time: each citizen waits at a spot of their own near the colony.
            var spot = Core.JoblessSpot.For(new Core.GroundPoint(record.ColonyPos[0],
                                                                 record.ColonyPos[2]), citizen.Id);
            var there = new Vector3(spot.X, record.ColonyPos[1], spot.Z);
            if (ai.GoTo(there, 1.5f, false))
                ai.Idle();
        }

        // Walk the held load to the Town Hall's chest. Returns true while the run is in flight.
        // A full chest sends the load to another chest if one is found; otherwise the run pauses
        // and the citizen keeps the load.
        private bool DropOff(CitizenAI ai, Citizens.Citizen citizen)
        {
            // During the pause this returns false, so the citizen carries on with the jobless
            // routine while still holding the load.
            if (Time.time < _dropOffPausedUntil)
                return false;

            var townHall = ColonyBuilding.FindTownHall(citizen.Record.ColonyId);
            // The full-chest detour comes first: once it has chosen another chest, it owns the run
            // until it is done.
            if (_fullChest.Tick(citizen, ai, townHall, null, "$vc_status_delivering_hall_full"))
                return true;

            if (townHall == null || !townHall.IsValid || townHall.Storage == null)
                return false;
            // The patience clock starts on the first frame of a run and only restarts after a
            // deposit or a pause.
            if (_dropOffSince < 0f)
                _dropOffSince = Time.time;

            citizen.Status = "$vc_status_delivering";
            // After 60 s without success, drop-off attempts stop for 300 s.
            if (Time.time - _dropOffSince > DropOffPatience)
            {
                Log.Info(citizen.CitizenName + " couldn't put their load in the Town Hall's chest; they keep it for now");
                Pause();
                return false;
            }

            if (!ai.GoTo(townHall.transform.position, DropOffReach, false))
                return true;
            ai.Idle();

            // Busy: try again next frame.
            var result = townHall.Storage.TryDeposit(citizen.Carry, null, null);
            if (result == StorageModule.DepositResult.Busy)
                return true;
            // The carry is saved after any non-busy result, so what was deposited or left over is
            // written down.
            citizen.SaveCarry();
            // A full hall with no other chest pauses the run; any other result starts the next
            // run's clock afresh.
            if (result == StorageModule.DepositResult.StorageFull && !_fullChest.Choose(citizen, townHall, null))
                Pause();
            else
                _dropOffSince = -1f;
            return true;
        }

        private void Pause()
        {
            _dropOffSince = -1f;
            _dropOffPausedUntil = Time.time + 300f;
        }
    }
}
