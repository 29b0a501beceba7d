/*
 * Runs one settler's meal check on a three-second countdown. Once the colony eats and the day is
 * known, Meals decides whether a meal is due or whether a hungry settler should look again. The
 * colony's stores are then gathered into a Pantry in storehouse-rank and distance order,
 * Meals.Choose picks a food, and the first chest that hands it over ends the check through
 * MarkMeal. Three fields carry state between ticks: the countdown, the start of the current wait
 * at the stores, and the last time a hungry settler looked. A food that is listed but cannot be
 * taken is tried again until sixty seconds of waiting have passed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

using ColonyBuilding = VikingColonies.Buildings.ColonyBuilding;
using StorageModule = VikingColonies.Buildings.StorageModule;

namespace VikingColonies.Citizens
{
    // The settlement eating. Every three seconds a settler reads the meal clock and takes a meal
    // from the colony's stores, with Pantry saying which food is there. Kept food is eaten only
    // when nothing else is left; a settler with no food anywhere is marked hungry.
    internal sealed class MealTime
    {
        /// <summary>
        /// The countdown restarts at this value after each check, so the body below runs at most
        /// once per countdown however often Tick is called.
        /// </summary>
        private const float CheckSeconds = 3f;
        // How long a settler stands hungry at a store with nothing edible in it before giving up.
        private const float PatienceSeconds = 60f;
        /// <summary>
        /// Starts full, so a new settler's first check comes three seconds into its ticking.
        /// </summary>
        private float _timer = CheckSeconds;

        // When this settler first stood at a larder with nothing to eat, on the game's clock --
        // the start of the current spell of standing hungry.
        private float _lookingSince = -1f;
        // When this settler last stood waiting at a larder with nothing to eat. Reset once they
        // are no longer hungry, so every hunger is its own spell.
        private float _hungryLookedAt = float.NegativeInfinity;

        // The load a meal is carried in. One load reused for every meal: cleared after each one.
        private readonly CarryLoad _plate = new CarryLoad();

        /// <summary>
        /// atTable goes straight to Meals.ShouldLook along with whether a meal is due and whether
        /// to look again; nothing else runs until the countdown reaches zero.
        /// </summary>
        public void Tick(Citizen citizen, float dt, bool atTable = false)
        {
            _timer -= dt;
            if (_timer > 0f) return;
            // Reset rather than carried over: time left over from a long frame is dropped, so one
            // long frame still yields a single check.
            _timer = CheckSeconds;

            CitizenRecord r = citizen.Record;
            // Every guard returns before any state changes, so the waiting and hunger timestamps
            // stay as they were while the colony does not eat.
            if (!Creative.SettlersEat(r.ColonyId) || !r.HasColony
                || EnvMan.instance == null || ZNet.instance == null)
            {
                return;
            }

            // The day number from network time is compared with LastMealDay and is the day handed
            // to MarkMeal.
            int today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // They do not eat on the day they arrive.
            if (Meals.FirstDay(r.LastMealDay)) { citizen.MarkMeal(today, false, null); return; }

            // A new spell of standing hungry: count from now, with the settlers spread out so
            // they do not all reach for the stores on the same tick.
            if (r.Hungry && float.IsNegativeInfinity(_hungryLookedAt))
                _hungryLookedAt = (float)(Time.time - (SmallTalk.Seed(r.Id ?? "", 0) % 20));
            // Not hungry: there is no spell to count.
            if (!r.Hungry) _hungryLookedAt = float.NegativeInfinity;

            // The elapsed time is measured from the last look; with the staggered start of a new
            // spell, a seed remainder of 7 makes it read 7 s more than has really passed.
            bool looksAgain = Meals.LooksAgain(r.Hungry, r.LastMealDay, today, EnvMan.IsNight(),
                Time.time - _hungryLookedAt);
            // Due depends on the last meal day, today and whether it is night; looksAgain only
            // matters for a settler who is already hungry.
            var due = Meals.Due(r.LastMealDay, today, EnvMan.IsNight());

            // Leaving without looking clears the wait start, so the sixty-second patience is
            // counted afresh at the next look.
            if (!Meals.ShouldLook(due, looksAgain, atTable))
            { _lookingSince = -1f; return; }

            // Recording this look means the next LooksAgain measures from this attempt, not from
            // the start of the spell.
            if (looksAgain) _hungryLookedAt = Time.time;
            // Only the first tick of a wait sets this; later ticks keep it, so patience covers the
            // whole wait.
            if (_lookingSince < 0f) _lookingSince = Time.time;

            // The pantry is read in its entirety first, then only the chests that hold the chosen
            // food are asked for it.
            var pantry = new Pantry(item => FoodItems.Value(item) > 0f);
            // Buildings ranked by Core/StorehouseRules, then the nearest first.
            var chests = new List<StorageModule>();
            // Rank is the first sort key and distance the second. Each store is added to the
            // pantry and to chests in the same order, so the indices that pantry.Chests returns
            // point straight into chests.
            foreach (ColonyBuilding b in from b in ColonyBuilding.All
                                         where b != null && b.IsValid && b.ColonyId == r.ColonyId && b.Storage != null
                                         orderby StorehouseRules.Rank(false, b.IsStorehouse, b.IsTownHall),
                                                 Vector3.Distance(b.transform.position, citizen.transform.position)
                                         select b)
                foreach (StorageModule s in b.Stores)
                {
                    // The third argument is the store's Working value only for stores on a mead
                    // hall; every other store passes null.
                    pantry.Add(s.Contents(), s.SpareContents(), s.GetComponent<VikingColonies.Buildings.MeadHallModule>() != null ? s.Working : null);
                    chests.Add(s);
                }

            // Read once before taking, so the same value tells TryTakeItem whether kept food may
            // be taken and decides which log line is written.
            bool keptOnly = pantry.KeptOnly;
            string food = Meals.Choose(FoodItems.In(pantry.Menu), r.LastMeals,
                BreakfastRoutine.FirstFor(r.ColonyId));

            // Any stops at the first chest that hands the food over, so each meal draws from one
            // chest only.
            if (food != null
                && pantry.Chests(food).Any(i => chests[i].TryTakeItem(food, _plate, keptOnly)))
            {
                // Cleared straight after a successful take, so the shared load is empty for the
                // next meal.
                _plate.Clear();
                citizen.MarkMeal(today, false, food);
                if (keptOnly) Log.Info($"{r.Name} ate kept food ({FoodItems.Name(food)}): nothing else in the colony (day {today}).");
                else Log.Info($"{r.Name} ate {FoodItems.Name(food)} (day {today}).");
                return;
            }

            // There is food but it could not be taken: keep waiting until patience runs out.
            if (food != null && Time.time - _lookingSince < PatienceSeconds) return;

            // Nothing to eat. Only a settler who is not looking again is marked hungry.
            _hungryLookedAt = Time.time;
            // Clearing the wait start here means the next look begins a new sixty-second patience.
            if (looksAgain) { _lookingSince = -1f; return; }
            // Example: a food was listed but another settler took it first; after 60 s of waiting
            // the check falls through to here even though food is not null.
            citizen.MarkMeal(today, true, null);
            Log.Info($"{r.Name} found nothing to eat (day {today}); they're hungry.");
        }
    }
}
