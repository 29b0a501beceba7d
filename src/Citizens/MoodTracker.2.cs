using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// One settler's state of mind on their ZDO: a number they're nursing (input for
    /// effects later) and the way they're feeling, the reasons as Core.MoodLevels packs them.
    internal sealed class MoodTracker
    {
        public const float EverySeconds = 60f;
        float _nextAt;

        /// The harness turns the timer off for the scene it's in.
        internal static bool HoldForTest;

        /// The spawn spreads the work out: settlers made in the same second don't all take
        /// their reckoning at once.
        public void Restart(string id) => _nextAt = Time.time + MoodClock.FirstDelay(id);

        public void Tick(Citizen citizen)
        {
            // EverySeconds is 60, so mood is recomputed once a minute per settler after the first
            // staggered delay.
            if (HoldForTest || Time.time < _nextAt) return;
            _nextAt = Time.time + EverySeconds;
            WorkOut(citizen);
        }
        /// Works out a settler's mood now. No-ops for a settler without a colony, or while
        /// mood is turned off.
        public static void WorkOut(Citizen citizen)
        {
            var r = citizen != null ? citizen.Record : null;
            if (r == null || !r.HasColony || !ColonyConfig.Mood.Value || EnvMan.instance == null || ZNet.instance == null) return;
            int today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // The jobless note may rewrite the record, so it is read again before the mood inputs
            // are built.
            citizen.NoteJobless(today);
            r = citizen.Record;
            var town = ColonyBuilding.FindTownHall(r.ColonyId);
            var hallSide = town != null ? town.GetComponent<TownHallModule>() : null;
            var saga = hallSide != null ? hallSide.Saga : null;
            // With eating off, hunger, food variety and repeated meals never count toward mood.
            bool eats = Colony.Creative.SettlersEat(r.ColonyId);
            var mood = Mood.Compute(new MoodInputs
            {
                HasHome = r.HasHome,
                Homeless = !r.HasHome,
                BedComfort = r.HasHome ? KnownComfort(BedComfort(r.HomePos), r.WhyMood) : -1,
                AteToday = Meals.Fed(r.LastMealDay, r.Hungry, today, eats),
                Hungry = eats && r.Hungry,
                DistinctFoods = eats ? MealMemory.Distinct(r.LastMeals) : 0,
                SameFoodRunning = eats && MealMemory.SameRunning(r.LastMeals),
                EveningByFire = MoodDays.Within(r.EveningDay, today, 2),
                EveningCompany = r.EveningCompany,
                // A lapsed calling is no longer working inside it: the duty it was reached
                // for is gone, whatever trade the settler still holds.
                InCalling = r.IsEmployed && Callings.Matches(r.Calling, r.Job),
                JoblessDays = r.IsEmployed ? 0 : MoodDays.Since(r.JoblessSince, today),
                Death = MoodSaga.RecentDeath(saga, today),
                // A day or two back: more than that and the feeling has passed.
                HitYesterday = r.Job != "guard" && MoodDays.Within(r.HitDay, today, 2),
                RaidRepelled = MoodSaga.Repelled(saga, today),
                Guarded = hallSide != null && ColonyConfig.GuardsEnabled.Value
                    && GuardDuty.Guarding(hallSide.Roster.Entries).Count > 0,
                Trait = citizen.TraitKind
            });
            // The reasons are stored packed; KnownComfort reads the last comfort back out of this
            // same string.
            citizen.SetMood(mood.Value, MoodLevels.Encode(mood.Reasons));
        }

        // Comfort reads -1 while the bed's spot isn't loaded: the last known reading
        // holds until one comes back.
        static int KnownComfort(int now, string lastWhy)
            => now != -1 ? now : MoodLevels.LastComfort(lastWhy);

        /// The grounded comfort score for a bed (SE_Rested.CalculateComfortLevel); -1 when
        /// there is no bed position or its spot isn't loaded.
        internal static int BedComfort(float[] homePos)
        {
            if (homePos == null || homePos.Length != 3 || ZNetScene.instance == null) return -1;
            var at = Citizen.ToVector3(homePos);
            if (!ZNetScene.instance.IsAreaReady(at)) return -1;
            // The point is lifted one metre so the cover check samples above the bed's base rather
            // than at ground level.
            Cover.GetCoverForPoint(at + Vector3.up, out float cover, out bool underRoof, 0.5f);
            // The shelter test counts only when cover is at least 0.8 and the point is under a
            // roof.
            return SE_Rested.CalculateComfortLevel(cover >= 0.8f && underRoof, at);
        }
    }
}
