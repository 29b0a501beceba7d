using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    /// Takes a load on to another of the colony's chests when the colonist's own is full,
    /// going from one chest with room to the next until the load is gone.
    /// A chest that could not be reached or took nothing is passed over for a while.
    internal sealed class FullChestRun
    {
        private const float Reach = 2.5f;
        private const float PatienceSeconds = 60f;
        private const double SkipSeconds = 300d;

        public bool Active
        {
            get { return _to.Length > 0; }
        }

        public string To
        {
            get { return _to; }
        }

        public bool Choose(Citizen citizen, ColonyBuilding full, IReadOnlyDictionary<string, int> keep = null)
        {
            float now = Time.time;
            // Only what lies beyond the keep amounts counts as the load to be placed.
            CarryLoad load = citizen.Carry.Beyond(keep);
            var rooms = new List<ChestRoom>();
            foreach (ColonyBuilding hut in ColonyBuilding.All)
            {
                // The full chest itself, other colonies' buildings, ones without storage or id,
                // and chests skipped in the last 300 seconds are left out.
                if (hut == null || !hut.IsValid || hut == full || hut.ColonyId != citizen.ColonyId ||
                    hut.Storage == null || hut.Id.Length == 0 || _skipped.IsBlocked(hut.Id, now))
                {
                    continue;
                }

                Vector3 at = hut.transform.position;
                bool hasRoom = false;
                foreach (StorageModule module in hut.Stores)
                {
                    if (module.HasRoomFor(load))
                    {
                        hasRoom = true;
                        break;
                    }
                }

                // Chests without room are still listed with HasRoom false; FullChest.Choose gets
                // to weigh them.
                rooms.Add(new ChestRoom
                {
                    BuildingId = hut.Id,
                    At = new GroundPoint(at.x, at.z),
                    IsTownHall = hut.IsTownHall,
                    IsStorehouse = hut.IsStorehouse,
                    HasRoom = hasRoom
                });
            }

            Vector3 pos = citizen.transform.position;
            // A null choice becomes the empty string, which makes the run inactive.
            _to = FullChest.Choose(rooms, new GroundPoint(pos.x, pos.z)) ?? "";
            _since = now;
            _stuck.Reset();
            if (Active)
            {
                Log.Info($"{citizen.CitizenName}'s chest is full: they take their load to {_to}");
            }
            return Active;
        }

        public void Forget()
        {
            _to = "";
        }

        /// <summary>Call first in the owner's tick. True means this tick belongs to the run: the colonist
        /// walks on while the owner leaves them be. An unreachable or full one is crossed off for a while.
        /// </summary>
        public bool Tick(Citizen citizen, CitizenAI ai, ColonyBuilding full,
            IReadOnlyDictionary<string, int> keep = null, string status = "$vc_status_delivering_full")
        {
            if (!Active)
            {
                return false;
            }

            ColonyBuilding target = ColonyBuilding.FindById(_to);
            // The run ends without a skip when the load is gone or the target building no longer
            // exists or has no storage.
            if (citizen.Carry.Beyond(keep).Total == 0 || target == null || !target.IsValid || target.Storage == null)
            {
                _to = "";
                return false;
            }
            citizen.Status = status;

            float now = Time.time;
            // The whole run, walking included, gets 60 seconds from the moment it was chosen;
            // after that the chest is skipped for 300 seconds.
            if (now - _since > PatienceSeconds)
            {
                Log.Info(
                    $"{citizen.CitizenName} couldn't put their load in {_to}'s chest within {PatienceSeconds:0} s; they try elsewhere later");
                _skipped.Add(_to, now);
                _to = "";
                return false;
            }

            if (!Reached(citizen, ai, target.transform.position))
            {
                return true;
            }

            ai.Idle();
            ai.Face(target.transform.position);
            int before = citizen.Carry.Total;
            bool busy = false;
            foreach (StorageModule module in target.Stores)
            {
                if (citizen.Carry.Beyond(keep).Total == 0)
                {
                    break;
                }
                if (module.TryDeposit(citizen.Carry, keep) == StorageModule.DepositResult.Busy)
                {
                    busy = true;
                }
            }

            int gone = before - citizen.Carry.Total;
            bool emptied = citizen.Carry.Beyond(keep).Total == 0;
            // If a busy store left part of the load, he stays at the chest and tries again on the
            // next tick, saving only if something went in.
            if (!emptied && busy)
            {
                if (gone > 0)
                {
                    citizen.SaveCarry();
                }
                return true;
            }

            citizen.SaveCarry();
            Log.Info($"{citizen.CitizenName} put {gone} of their load in {_to}'s chest (their own is full)");
            // A chest that took nothing is skipped so the next Choose does not return it.
            if (gone == 0)
            {
                _skipped.Add(_to, now);
            }
            _to = "";
            if (emptied)
            {
                return Active;
            }
            // More than the one chest had room for: the next one that has takes them too,
            // without back-tracking to this one.
            Choose(citizen, full, keep);
            return Active;
        }

        /// <summary>True when the colonist is at the chest, or stuck close enough to it
        /// with nothing in between, to put the load in. Going through a door does not count as stuck.
        /// </summary>
        private bool Reached(Citizen citizen, CitizenAI ai, Vector3 at)
        {
            if (ai.GoTo(at, Reach))
            {
                _stuck.Reset();
                return true;
            }
            if (ai.UsingDoor)
            {
                _stuck.Reset();
                return false;
            }

            float remaining = Utils.DistanceXZ(citizen.transform.position, at);
            // Being stuck close enough is not enough on its own; there must also be nothing
            // between him and the chest.
            return MoveRules.DeliverFromHere(_stuck.Update(remaining, Time.time), remaining) && ai.NothingBetween(at);
        }

        private string _to = "";
        private float _since;
        private readonly StuckDetector _stuck = new StuckDetector(0.5f, 10d);
        private readonly TargetBlacklist _skipped = new TargetBlacklist(SkipSeconds);
    }
}
