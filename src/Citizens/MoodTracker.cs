/*
 * Schedules and computes each settler's mood. Restart sets the first run after a per-settler delay
 * from MoodClock, then Tick runs WorkOut once every sixty seconds. WorkOut feeds the record, bed
 * comfort, the town hall's saga and whether guards are on duty into Mood.Compute, and stores the
 * value and the encoded reasons through SetMood. When the bed's area is not loaded, the comfort
 * saved in the last reasons is used instead.
 */
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

using CR = VikingColonies.Core.CitizenRecord;
using ColonyBuilding = VikingColonies.Buildings.ColonyBuilding;
using SagaLog = VikingColonies.Core.SagaLog;

namespace VikingColonies.Citizens
{
    // How settled someone is (Core/Mood.cs has the rules): once a minute, and only while the
    // mood option is on, a settler's mood is worked out from their record, their bed's comfort,
    // the colony's saga and guards, and stored with the reasons behind it.
    internal sealed class MoodTracker
    {
        public const float EverySeconds = 60f;
        /// <summary>
        /// Zero until Restart, so a Tick before any Restart runs at once.
        /// </summary>
        private float _nextAt;
        /// <summary>
        /// While set, Tick never runs; WorkOut can still be called directly.
        /// </summary>
        internal static bool HoldForTest;

        public void Restart(string id) => _nextAt = Time.time + MoodClock.FirstDelay(id);

        public void Tick(Citizen citizen)
        {
            if (HoldForTest || Time.time < _nextAt) return;
            // The next time is set before the work, so a WorkOut that returns early still waits a
            // full minute.
            _nextAt = Time.time + EverySeconds;
            WorkOut(citizen);
        }

        // Computes one settler's mood now, off the minute timer.
        public static void WorkOut(Citizen citizen)
        {
            CR r = citizen != null ? citizen.Record : null;
            if (r == null || !r.HasColony || !ColonyConfig.Mood.Value) return;
            if (EnvMan.instance == null || ZNet.instance == null) return;
            int day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // The record is read again after NoteJobless, so Compute sees the record as it stands
            // after that call.
            citizen.NoteJobless(day);
            r = citizen.Record;
            ColonyBuilding hall = ColonyBuilding.FindTownHall(r.ColonyId);
            var th = hall != null ? hall.GetComponent<TownHallModule>() : null;
            SagaLog saga = th != null ? th.Saga : null;
            // Guards count only when the hall exists, the option is on and at least one roster
            // entry is guarding.
            bool guards = th != null && ColonyConfig.GuardsEnabled.Value
                && GuardDuty.Guarding(th.Roster.Entries).Count > 0;
            // A bed that cannot be read right now keeps the comfort last recorded with the reasons.
            MoodResult mood = Mood.Compute(MoodInputs.Of(r, day,
                VikingColonies.Colony.Creative.SettlersEat(r.ColonyId),
                r.HasHome ? KnownComfort(BedComfort(r.HomePos), r.WhyMood) : -1,
                saga, guards, citizen.TraitKind,
                id => BreakfastRoutine.IsHot(id)));
            // The encoded reasons are the string KnownComfort reads the last comfort back from on
            // a later run; a settler with no home passes comfort -1.
            citizen.SetMood(mood.Value, MoodLevels.Encode(mood.Reasons));
        }

        // The comfort to keep when the bed cannot be read for a moment: the last one recorded.
        private static int KnownComfort(int now, string lastWhy)
            => now != -1 ? now : MoodLevels.LastComfort(lastWhy);

        // The bed's comfort right now, or -1 when there is no home or its area is not loaded yet.
        internal static int BedComfort(float[] homePos)
        {
            if (homePos == null || homePos.Length != 3 || ZNetScene.instance == null) return -1;
            Vector3 point = Citizen.ToVector3(homePos);
            // Not loaded on this machine yet: an unknown reading, never a guessed one.
            if (!ZNetScene.instance.IsAreaReady(point)) return -1;
            // The game's own shelter probe, a metre above the bed, read the way vanilla rest reads it.
            Cover.GetCoverForPoint(point + Vector3.up, out float cover, out bool underRoof, 0.5f);
            // The bed counts as sheltered only when cover is at least 0.8 and the point is under a
            // roof. Example: 0.9 cover under a roof counts, while 0.9 in the open does not.
            return SE_Rested.CalculateComfortLevel(cover >= 0.8f & underRoof, point);
        }
    }
}
