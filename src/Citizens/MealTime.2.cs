/*
 * Runs a settler's meal check every three seconds. When a meal is due or hunger asks again, it
 * counts the food in the colony's chests, picks one with Meals.Choose and takes it. Between ticks
 * it keeps three pieces of state: the countdown, when looking began (-1 while not looking), and
 * when hunger last prompted a look (negative infinity while not hungry).
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// Meal time: a hungry settler gets food while their appetite asks for it.
    internal sealed class MealTime
    {
        const float CheckSeconds = 3f, PatienceSeconds = 60f;
        public void Tick(Citizen citizen, float dt, bool atTable = false)
        {
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = CheckSeconds;
            var r = citizen.Record;
            if (!Creative.SettlersEat(r.ColonyId) || !r.HasColony || EnvMan.instance == null || ZNet.instance == null) return;
            int today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            // When Meals.FirstDay holds for the recorded meal day, today is marked as eaten and
            // nothing else is checked.
            if (Meals.FirstDay(r.LastMealDay)) { citizen.MarkMeal(today); return; }
            // Hunger's clock is backdated by the id's seed modulo 20 seconds, so settlers who
            // turned hungry together don't all look again on the same tick.
            if (r.Hungry && float.IsNegativeInfinity(_hungryLookedAt))
                _hungryLookedAt = Time.time - SmallTalk.Seed(r.Id ?? "", 0) % 20;
            if (!r.Hungry) _hungryLookedAt = float.NegativeInfinity;
            bool hungerAskingAgain = Meals.LooksAgain(
                r.Hungry, r.LastMealDay, today, EnvMan.IsNight(),
                Time.time - _hungryLookedAt);
            // When no meal is due, hunger isn't asking and the settler isn't at a table, looking
            // stops, so patience starts from zero on the next look.
            if (!Meals.ShouldLook(
                    Meals.Due(r.LastMealDay, today, EnvMan.IsNight()),
                    hungerAskingAgain, atTable))
            { _lookingSince = -1f; return; }
            if (hungerAskingAgain) _hungryLookedAt = Time.time;
            if (_lookingSince < 0f) _lookingSince = Time.time;
            var healthy = new Dictionary<string, int>();
            var kept = new Dictionary<string, int>();
            var chestsOf = new Dictionary<string, List<StorageModule>>();
            // Chests are scanned by storehouse rank, then by distance to the settler, and that
            // order decides which chest is tried first.
            foreach (var building in ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.ColonyId == r.ColonyId && b.Storage != null)
                .OrderBy(b => StorehouseRules.Rank(false, b.IsStorehouse, b.IsTownHall))
                .ThenBy(b => Vector3.Distance(b.transform.position, citizen.transform.position)))
                foreach (var chest in building.Stores)
                {
                    foreach (var item in chest.Contents())
                    {
                        if (FoodItems.Value(item.Key) <= 0f) continue;
                        healthy[item.Key] = healthy.TryGetValue(item.Key, out int had) ? had + item.Value : item.Value;
                        if (!chestsOf.TryGetValue(item.Key, out var list))
                            chestsOf[item.Key] = list = new List<StorageModule>();
                        list.Add(chest);
                    }
                    foreach (var stale in chest.SpareContents(false, false))
                    {
                        if (FoodItems.Value(stale.Key) <= 0f) continue;
                        kept[stale.Key] = kept.TryGetValue(stale.Key, out int had) ? had + stale.Value : stale.Value;
                    }
                }
            // With no spare food counted, the pool is all food held and the take may draw from
            // spares; otherwise only spare food is offered.
            bool keptOnly = kept.Count == 0;
            var pool = FoodItems.In(keptOnly ? healthy : kept);
            string food = Meals.Choose(pool, r.LastMeals);
            // Any stops at the first chest whose take succeeds; the plate is cleared so it is
            // empty for the next meal.
            if (food != null && chestsOf[food].Any(chest => chest.TryTakeItem(food, _plate, fromSpares: keptOnly)))
            {
                _plate.Clear();
                citizen.MarkMeal(today, food: food);
                if (keptOnly) Log.Info($"{r.Name} ate kept food ({FoodItems.Name(food)}): nothing else in the colony (day {today}).");
                else Log.Info($"{r.Name} ate {FoodItems.Name(food)} (day {today}).");
            }
            else if (food != null && Time.time - _lookingSince < PatienceSeconds)
            {
                // Found one on the books but fetching it has to walk the colony:
                // keep looking this once, so the looking doesn't stop every few seconds mid-walk.
                return;
            }
            else
            {
                // Restarts hunger's clock, so LooksAgain measures a fresh wait.
                _hungryLookedAt = Time.time;
                // A look prompted only by hunger asking again ends here without being marked as a
                // failed meal.
                if (hungerAskingAgain) { _lookingSince = -1f; return; }
                citizen.MarkMeal(today, failed: true);
                Log.Info($"{r.Name} found nothing to eat (day {today}); they're hungry.");
            }
        }

        /// <summary>
        /// The first check comes three seconds after creation.
        /// </summary>
        float _timer = CheckSeconds;
        float _lookingSince = -1f;
        float _hungryLookedAt = float.NegativeInfinity;
        readonly CarryLoad _plate = new CarryLoad();
    }
}
