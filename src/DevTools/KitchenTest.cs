/*
 * The vc_kitchentest coroutine. It builds a camp and a Mead Hall near the player with a cauldron and
 * a cooking station over fires, hires a cook, and checks the kitchen list, the colony's reserve, the
 * feasts, and (by flag) the doorway and corner walks, two players at one list, and a colony whose
 * settlers do not eat. Every result goes through Check into the pass and fail counters; a check the
 * program has nothing to measure by is logged as "not run". The finally block puts the settings back
 * and removes what the run made, also after an early yield break.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools
{
    /// <summary>In-game test of the Mead Hall's kitchen: the list, the reserve, feasts and the hall's walks.</summary>
    internal static class KitchenTest
    {
        private const string Tag = "vc_kitchentest";

        /// <summary>Zeroed at the start of each run and reported in its finally block.</summary>
        private static int s_pass, s_fail;

        /// <summary>What the set-up made and found, shared by the parts of one run.</summary>
        private sealed class Kitchen
        {
            public ColonyBuilding Camp;
            public ColonyBuilding Mead;
            public MeadHallModule Module;
            public TownHallModule Hall;
            public Citizen Cook;
            public string Colony = "";
            public Vector3 Fwd, Right;
            public Quaternion Face;
            public readonly List<GameObject> Made = new List<GameObject>();
        }

        public static IEnumerator Run(Player player, bool two, bool silent, bool stranger, bool corner, bool eatoff)
        {
            // Zeroed before anything can fail, so an early exit reports this run's checks alone.
            s_pass = s_fail = 0;
            Log.Event($"{Tag}: starting" + (two ? " (two players" + (silent ? ", silent: check 14 must fail" : "")
                + (stranger ? ", stranger: check 14 must fail" : "") + ")" : "")
                + (corner ? " (corner)" : "") + (eatoff ? " (settlers eat off)" : ""));
            if (!player.InGodMode()) player.SetGodMode(true);
            Vector3 base0 = player.transform.position;
            var k = new Kitchen();
            // Flattened, so every placement stays level whichever way the player looks.
            k.Fwd = player.transform.forward; k.Fwd.y = 0f; k.Fwd.Normalize();
            k.Right = Vector3.Cross(Vector3.up, k.Fwd);
            k.Face = Quaternion.LookRotation(k.Fwd);
            VirtualPeer bjorn = null;
            // Saved before the try, so the finally block always puts them back.
            int reserveWas = ColonyConfig.CookReserveDays.Value;
            try
            {
                var ready = new bool[1];
                yield return SetUp(player, k, ready);
                if (!ready[0]) yield break;

                if (eatoff)
                {
                    yield return EatOff(k);
                    yield break;
                }
                if (two)
                {
                    bjorn = VirtualPeer.Join("Bjorn", OnGround(base0 + k.Right * 3f), out var why);
                    yield return TwoPlayers(k, bjorn, why, silent, stranger);
                    yield break;
                }
                if (!corner)
                {
                    ColonyConfig.CookReserveDays.Value = 0;
                    yield return List(k);
                    yield return Reserve(k);
                    ColonyConfig.CookReserveDays.Value = 0;
                    yield return MissingIngredient(k);
                }
                var laid = new Feast[1];
                yield return FeastAtLevelThree(k, laid);
                if (corner)
                {
                    yield return Corner(k);
                    yield break;
                }
                Rules(k);
            }
            finally
            {
                // Runs on success, failure and early exit alike.
                ColonyConfig.CookReserveDays.Value = reserveWas;
                bjorn?.Leave();
                DevHelpers.ClearMonsters(base0, 60f, true);
                foreach (var g in k.Made.Where(g => g)) TestKit.Remove(g);
                Log.Event($"{Tag}: removed what it made: " + DevHelpers.WipeColonies(base0, 60f));
                Log.Event($"{Tag}: done - {s_pass} passed, {s_fail} failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"{Tag}: {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>A founded camp, a built Mead Hall with a cauldron and a cooking station over their own
        /// fires, and a hired cook. ready[0] tells the caller whether the rest can run.</summary>
        private static IEnumerator SetUp(Player player, Kitchen k, bool[] ready)
        {
            Vector3 base0 = player.transform.position;
            DevHelpers.ClearMonsters(base0, 60f, true);
            k.Camp = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, base0 + k.Fwd * 8f, k.Face, player.GetPlayerID(), 0f, false, null);
            if (k.Camp) k.Made.Add(k.Camp.gameObject);
            k.Hall = k.Camp ? k.Camp.GetComponent<TownHallModule>() : null;
            for (float t = 0; t < 20f && k.Hall && !k.Hall.Founded; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (!k.Camp || !k.Hall || !k.Hall.Founded)
            {
                Check(0, $"A Chieftain's Camp is founded (camp {k.Camp != null})", false);
                yield break;
            }
            k.Colony = k.Camp.ColonyId;

            // The Mead Hall, 14 m to the player's right of the camp, its build order finished at once.
            var meadAt = OnGround(k.Camp.transform.position + k.Right * 14f);
            k.Mead = DevHelpers.Place("vc_hut_meadhall", meadAt, k.Face, player.GetPlayerID(), 0f, false, null);
            if (k.Mead) k.Made.Add(k.Mead.gameObject);
            for (float t = 0; t < 15f && k.Mead && k.Mead.ColonyId != k.Colony; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            var site = k.Mead ? k.Mead.GetComponent<ConstructionModule>() : null;
            for (float t = 0; t < 15f && site && site.Order == null && !site.IsBuilt; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            if (site != null && site.Order != null) site.FinishNow();
            for (float t = 0; t < 40f && site && !site.IsBuilt; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            k.Module = k.Mead ? k.Mead.GetComponent<MeadHallModule>() : null;
            // The stations and fires the built hall came with go; the test's own stand in their place.
            if (k.Module != null)
                foreach (var other in Object.FindObjectsOfType<CookingStation>().Cast<Component>()
                             .Concat(Object.FindObjectsOfType<Fireplace>())
                             .Concat(Object.FindObjectsOfType<CraftingStation>())
                             .Where(c => c && k.Module.Holds(c.transform.position)).ToList())
                    TestKit.Remove(other.gameObject);
            DevHelpers.KeepNothing(k.Mead);

            // One fire with the cooking station over it, one with the cauldron over it.
            var stationAt = OnGround(meadAt + k.Fwd * 3f);
            var cauldronAt = OnGround(meadAt + k.Fwd * 3f + k.Right * 2.5f);
            var fire = Spawn("fire_pit", stationAt, k.Face, k.Made)?.GetComponent<Fireplace>();
            var fire2 = Spawn("fire_pit", cauldronAt, k.Face, k.Made)?.GetComponent<Fireplace>();
            var station = Spawn("piece_cookingstation", stationAt, k.Face, k.Made)?.GetComponent<CookingStation>();
            var cauldron = Spawn("piece_cauldron", cauldronAt, k.Face, k.Made)?.GetComponent<CraftingStation>();
            SetFuel(fire, fire ? fire.m_maxFuel : 0f);
            SetFuel(fire2, fire2 ? fire2.m_maxFuel : 0f);
            if (k.Module != null) k.Module.Rescan();
            if (k.Module == null || station == null || cauldron == null || fire == null || fire2 == null || k.Mead.ColonyId != k.Colony)
            {
                Check(0, $"A Mead Hall stands in the colony with a cauldron and a cooking station over fires (hall {k.Module != null}, "
                         + $"station {station != null}, cauldron {cauldron != null}, fires {fire != null}/{fire2 != null})", false);
                yield break;
            }

            // Every store of the colony emptied, then wood for the fires; the cook hired.
            foreach (var b in ColonyBuilding.All)
                if (b && b.IsValid && b.ColonyId == k.Colony)
                    foreach (var store in b.Stores) store.GetComponent<Container>().GetInventory().RemoveAll();
            Chest(k.Camp).AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            var workers = k.Mead.GetComponent<WorkerModule>();
            workers.RequestHire();
            for (float t = 0; t < 20f && k.Cook == null; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (workers.FindWorker(out var w, out _) == WorkerModule.WorkerState.Loaded) k.Cook = w;
            }
            if (k.Cook == null)
            {
                Check(0, "The Mead Hall hires a cook", false);
                yield break;
            }
            Log.Event($"{Tag}: {k.Cook.CitizenName} is the cook; {k.Module.Settlers()} settlers");
            ready[0] = true;
        }

        /// <summary>Checks 1-3: the list made to its amount and no more, never eaten, from the spare food only.</summary>
        private static IEnumerator List(Kitchen k)
        {
            var camp = Chest(k.Camp);
            camp.AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 16);
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", 2);
            yield return TestKit.WaitUntil(() => k.Module.CountOf("CookedMeat") >= 2, 180f, "2 cooked meat", Tag);
            // A while longer, for a cook who would go on past the amount.
            yield return new WaitForSeconds(20f);
            int made = k.Module.CountOf("CookedMeat");
            Check(1, $"The Kitchen list's 2 cooked meat are made and no more (the kitchen holds {made}, "
                     + $"the list says {k.Module.List.Amount("CookedMeat")})", made == 2);

            // Everyone due a meal, with nothing but the list's dish cooked in the colony.
            var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == k.Colony).ToList();
            foreach (var c in settlers) c.ForgetMealsForTest();
            yield return new WaitForSeconds(1f);
            foreach (var c in settlers) c.MissMealForTest();
            yield return new WaitForSeconds(60f);
            int left = k.Module.CountOf("CookedMeat");
            Check(2, $"The list's dish is never eaten ({settlers.Count} settlers due a meal, {left} of 2 left)", left == 2);

            // The list raised past what the spare raw meat makes: the camp's kept meat stays.
            int rawBefore = In(k.Camp, "RawMeat");
            // What the camp's keep list leaves free of the raw meat, before the cook takes more.
            int spare = k.Camp.Storage.SpareContents(false).TryGetValue("RawMeat", out var s) ? s : 0;
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", 30);
            yield return TestKit.WaitUntil(() => In(k.Camp, "RawMeat") <= rawBefore - spare, 240f, "the spare raw meat taken", Tag);
            yield return new WaitForSeconds(20f);
            int taken = rawBefore - In(k.Camp, "RawMeat");
            Check(3, $"The list is cooked from the spare food only (the camp spared {spare} of {rawBefore} raw meat, the cook took {taken})",
                taken <= spare);
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", 0);
        }

        /// <summary>Check 4: with a reserve larger than the colony's food, the cook leaves the raw food alone.</summary>
        private static IEnumerator Reserve(Kitchen k)
        {
            ColonyConfig.CookReserveDays.Value = 10;
            int reserve = KitchenRules.Reserve(k.Module.Settlers(), KitchenRules.ReserveDays(ColonyConfig.CookReserveDays.Value, Creative.SettlersEat(k.Colony)));
            Chest(k.Camp).AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 4);
            int raw = In(k.Camp, "RawMeat");
            int had = k.Module.CountOf("CookedMeat");
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", had + 4);
            yield return new WaitForSeconds(60f);
            int rawNow = In(k.Camp, "RawMeat");
            Check(4, $"The colony's reserve is kept ({reserve} meals kept back; raw meat in the camp {raw} then {rawNow}, "
                     + $"cooked {had} then {k.Module.CountOf("CookedMeat")})", reserve > 0 && rawNow == raw);
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", 0);
        }

        /// <summary>Check 5: a dish of the cauldron whose ingredients the colony lacks stays on the list, unmade.</summary>
        private static IEnumerator MissingIngredient(Kitchen k)
        {
            var levels = k.Module.StationLevels();
            var have = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var b in ColonyBuilding.All)
                if (b && b.IsValid && b.ColonyId == k.Colony && b.Storage)
                    foreach (var kv in b.Storage.Contents()) have[kv.Key] = (have.TryGetValue(kv.Key, out var n) ? n : 0) + kv.Value;
            var dish = k.Module.Dishes().Select(d => KitchenRules.RecipeFor(d, MeadHallModule.Recipes, levels))
                .FirstOrDefault(r => r != null && !r.OnFire && KitchenRules.Lacks(r, 1, MeadHallModule.Recipes, levels, have).Count > 0);
            if (dish == null)
            {
                NotRun(5, "the kitchen has no cauldron dish it lacks something for");
                yield break;
            }
            var lacks = KitchenRules.Lacks(dish, 1, MeadHallModule.Recipes, levels, have);
            k.Module.SetAmountAsForTest(ZNet.GetUID(), dish.Product, 1);
            // Time for a cook who would make it anyway.
            yield return new WaitForSeconds(30f);
            var list = k.Module.CooksList(levels);
            Check(5, $"A dish with a missing ingredient is left ({dish.Product} lacks {string.Join(", ", lacks)}; on the list {list.Amount(dish.Product)}, "
                     + $"made {k.Module.CountOf(dish.Product)})",
                list.Amount(dish.Product) == 1 && k.Module.CountOf(dish.Product) == 0);
            k.Module.SetAmountAsForTest(ZNet.GetUID(), dish.Product, 0);
        }

        /// <summary>Checks 6-7: at hall level 3 with a table and a preparation table, an asked feast is laid on the
        /// table, and the settlers take a serving each, leaving the players' share.</summary>
        private static IEnumerator FeastAtLevelThree(Kitchen k, Feast[] laid)
        {
            k.Mead.SetLevel(FeastRules.FromLevel);
            var middle = OnGround(k.Module.Middle);
            if (k.Module.Tables().Count == 0) Spawn("piece_table", middle, k.Face, k.Made);
            Spawn("piece_preptable", OnGround(middle - k.Fwd * 3f), k.Face, k.Made);
            k.Module.Rescan();
            var levels = k.Module.StationLevels();
            var feast = MeadHallModule.FeastRecipes.FirstOrDefault(r => KitchenRules.RecipeFor(r.Product, MeadHallModule.Recipes, levels) != null);
            if (feast == null)
            {
                NotRun(6, "no feast recipe fits the hall's stations");
                NotRun(7, "no feast was laid");
                yield break;
            }
            // The feast's ingredients, twice over, in the camp's chest.
            foreach (var i in feast.Ingredients)
                Chest(k.Camp).AddItem(ObjectDB.instance.GetItemPrefab(i.Item), i.Amount * 2);
            k.Module.FeastAsForTest(ZNet.GetUID(), feast.Product);
            Log.Event($"{Tag}: {feast.Product} asked for at level {k.Mead.WorkLevel} (asked '{k.Module.FeastAsked}')");
            yield return TestKit.WaitUntil(() => k.Module.FeastOnTable() != null, 300f, "the feast on the table", Tag);
            laid[0] = k.Module.FeastOnTable();
            Check(6, $"At hall level {k.Mead.WorkLevel} a feast of {feast.Product} is laid on the hall's table "
                     + $"(on the table: {(laid[0] ? Utils.GetPrefabName(laid[0].gameObject) : "none")}, the ask '{k.Module.FeastAsked}')",
                laid[0] != null);
            if (laid[0] == null)
            {
                NotRun(7, "no feast was laid");
                yield break;
            }

            int servings = laid[0].GetStack();
            var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == k.Colony).ToList();
            string id = MeadHallModule.FeastId(laid[0]);
            // As many settlers as the servings allow once the players' share is kept back.
            int eaters = Mathf.Min(settlers.Count, Mathf.Max(0, servings - FeastRules.PlayersShare));
            yield return TestKit.WaitUntil(() => !laid[0] || laid[0].GetStack() <= servings - eaters, 600f, "a serving each", Tag);
            // A while longer, for a settler who would take a second serving.
            yield return new WaitForSeconds(10f);
            int left = laid[0] ? laid[0].GetStack() : 0;
            int had = settlers.Count(c => c != null && FeastRules.HadIt(c.Record.LastFeast.Feast, id));
            Check(7, $"A serving each that evening with {FeastRules.PlayersShare} left ({had} of {settlers.Count} settlers ate, "
                     + $"{servings} servings then {left})", had == eaters && left == servings - had && left >= FeastRules.PlayersShare);
        }

        /// <summary>Checks 8-12, through the kitchen's own rules over the hall as it stands.</summary>
        private static void Rules(Kitchen k)
        {
            // Bread: the dough from the preparation table, baked in the oven.
            Spawn("piece_oven", OnGround(k.Module.Middle + k.Right * 3f), k.Face, k.Made);
            k.Module.Rescan();
            var levels = k.Module.StationLevels();
            var all = MeadHallModule.Recipes;
            var bread = KitchenRules.RecipeFor("Bread", all, levels);
            if (bread == null)
                NotRun(8, "no recipe for Bread fits the hall's stations (with the oven and the preparation table)");
            else
            {
                var raw = RawOf(bread, all, levels);
                var lacks = KitchenRules.Lacks(bread, 1, all, levels, raw);
                Check(8, $"Bread through the preparation table and the oven (at the {bread.Station}, from {Say(raw)}; lacking {(lacks.Count == 0 ? "nothing" : string.Join(", ", lacks))})",
                    lacks.Count == 0 && bread.Ingredients.Any(i => KitchenRules.RecipeFor(i.Item, all, levels) != null));
            }

            var first = KitchenRules.Next(true, true, true, true, true);
            Check(9, $"Breakfast's roasts come first, before a feast and the list (the cook's next work: {first})", first == CookWork.Breakfast);

            int times = KitchenRules.WithRoom(5, 1, 0);
            Check(10, $"Nothing is made while the hall's chest is full (5 runs asked, {times} with no room)", times == 0);

            var feast = MeadHallModule.FeastRecipes.FirstOrDefault(r => KitchenRules.RecipeFor(r.Product, all, levels) != null
                && r.Ingredients.Any(i => KitchenRules.RecipeFor(i.Item, all, levels) != null));
            if (feast == null)
            {
                NotRun(11, "no feast here has a dish the hall makes");
                NotRun(12, "no feast here has a dish the hall makes");
                return;
            }
            var fromRaw = RawOf(feast, all, levels);
            var rawLacks = KitchenRules.Lacks(feast, 1, all, levels, fromRaw);
            Check(11, $"A feast of {feast.Product}, whose dish the hall makes, is laid from raw food ({Say(fromRaw)}; lacking "
                      + $"{(rawLacks.Count == 0 ? "nothing" : string.Join(", ", rawLacks))})", rawLacks.Count == 0);

            var note = KitchenView.FeastNote(feast, "", new Dictionary<string, int>(), new Dictionary<string, int>(), all, levels,
                0, 0, StorageModule.IsFood, k.Module.CookableRaw(), out var needs);
            Check(12, $"What a feast of {feast.Product} lacks is named all at once ({note}: {string.Join(", ", needs)}; "
                      + $"its raw food {fromRaw.Count} kinds)", note == FeastNoteKind.Needs && needs.Count == fromRaw.Count);
        }

        /// <summary>Checks 13-14 with Bjorn, the virtual second player: a feast laid by his own piece feeds the
        /// settlers, and both players set the list at once. 'silent' keeps Bjorn's change from arriving;
        /// 'stranger' leaves him off the colony's ward. Either must fail check 14.</summary>
        private static IEnumerator TwoPlayers(Kitchen k, VirtualPeer bjorn, string why, bool silent, bool stranger)
        {
            if (bjorn == null)
            {
                Check(13, "Bjorn joins as the second player (" + why + ")", false);
                yield break;
            }
            for (float t = 0f; t < 10f && PeerHelpers.CharacterOf(bjorn) == null; t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            // Bjorn on a ward of the player's around the hall, unless he comes as a stranger.
            var ward = PeerHelpers.Ward(k.Mead.transform.position + k.Fwd * 6f, Player.m_localPlayer.GetPlayerID(), k.Made);
            if (!stranger) PeerHelpers.Permit(ward, bjorn);

            k.Mead.SetLevel(FeastRules.FromLevel);
            var middle = OnGround(k.Module.Middle);
            if (k.Module.Tables().Count == 0) Spawn("piece_table", middle, k.Face, k.Made);
            k.Module.Rescan();
            // A feast piece of Bjorn's on the hall's table, laid by him rather than by the cook.
            var feast = MeadHallModule.FeastRecipes.Select(r => MeadHallModule.FeastPieceOf(r.Product)).FirstOrDefault(p => p.Length > 0);
            Feast his = null;
            if (feast != null && k.Module.FreeTable(out var top) != null)
            {
                var go = Spawn(feast, top, k.Face, k.Made);
                go?.GetComponent<Piece>()?.SetCreator(bjorn.PlayerId, default(Splatform.PlatformUserID));
                his = go ? go.GetComponent<Feast>() : null;
            }
            k.Module.Rescan();
            if (his == null)
            {
                NotRun(13, "no feast piece could be laid on a free table");
            }
            else
            {
                int before = his.GetStack();
                var eater = Citizen.All.FirstOrDefault(c => c != null && c.Record.ColonyId == k.Colony);
                if (eater != null) k.Module.RequestServing(MeadHallModule.FeastId(his), eater.Id);
                yield return new WaitForSeconds(2f);
                int after = his ? his.GetStack() : 0;
                Check(13, $"A feast laid by Bjorn's own piece still feeds the settlers (on the table {k.Module.FeastOnTable() == his}, "
                          + $"servings {before} then {after}, {(eater != null ? eater.CitizenName : "nobody")} asked)",
                    k.Module.FeastOnTable() == his && after == before - 1 && FeastRules.Gathers(true, after + 1));
            }

            // Both players change the list in the same frame, each a dish of their own.
            string hisDish = k.Module.Dishes().FirstOrDefault(d => d != "CookedMeat") ?? "CookedFish";
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", 3);
            if (!silent) k.Module.SetAmountAsForTest(bjorn.Uid, hisDish, 2);
            yield return new WaitForSeconds(1f);
            var list = k.Module.List;
            Check(14, $"Both players change the list at once (cooked meat {list.Amount("CookedMeat")} of 3, Bjorn's {hisDish} "
                      + $"{list.Amount(hisDish)} of 2{(silent ? "; Bjorn silent" : "")}{(stranger ? "; Bjorn a stranger" : "")})",
                list.Amount("CookedMeat") == 3 && list.Amount(hisDish) == 2);
        }

        /// <summary>Checks 17-18: after the feast's evening nobody stands in the hall's doorway, and a settler walking
        /// inside to the hemmed-in corner never leaves the walls.</summary>
        private static IEnumerator Corner(Kitchen k)
        {
            var site = k.Mead.GetComponent<ConstructionModule>();
            var door = site != null ? DevHelpers.DoorOf(site) : null;
            var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == k.Colony).ToList();
            if (door == null)
            {
                NotRun(17, "the Mead Hall has no door to stand in");
            }
            else
            {
                // Looks for 30 s, every quarter second, for anyone within a metre of the door.
                int looks = 0;
                string who = "";
                for (float t = 0; t < 30f; t += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                    var there = settlers.FirstOrDefault(c => c != null && Utils.DistanceXZ(c.transform.position, door.transform.position) < 1f);
                    if (there == null) continue;
                    looks++;
                    who = there.CitizenName;
                }
                Check(17, $"Nobody in the hall's doorway after the feast's evening ({looks} of 120 looks found {(who.Length > 0 ? who : "somebody")} there)", looks == 0);
            }

            // The corner: the point within the walls farthest from the door, or from the middle without one.
            var from = door != null ? door.transform.position : k.Module.Middle;
            Vector3? corner = null;
            for (float x = -12f; x <= 12f; x += 1f)
                for (float z = -12f; z <= 12f; z += 1f)
                {
                    var p = OnGround(k.Module.Middle + new Vector3(x, 0f, z));
                    if (!k.Module.WithinWalls(p)) continue;
                    if (corner == null || Utils.DistanceXZ(p, from) > Utils.DistanceXZ(corner.Value, from)) corner = p;
                }
            var walker = settlers.FirstOrDefault(c => c != null && c != k.Cook);
            var ai = walker ? walker.GetComponent<CitizenAI>() : null;
            if (corner == null || ai == null)
            {
                NotRun(18, corner == null ? "no point found within the hall's walls" : "no settler to walk");
                yield break;
            }
            walker.transform.position = OnGround(k.Module.Middle);
            ai.TestWalk(corner.Value, 30f);
            int outside = 0;
            for (float t = 0; t < 30f && Utils.DistanceXZ(walker.transform.position, corner.Value) > 0.75f; t += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                if (!k.Module.WithinWalls(walker.transform.position)) outside++;
            }
            Check(18, $"{walker.CitizenName} walks inside to the hemmed-in corner and never goes out ({outside} looks outside, "
                      + $"{Utils.DistanceXZ(walker.transform.position, corner.Value):0.0} m from the corner at the end)", outside == 0);
        }

        /// <summary>Checks 19-21, with Colony.SettlersEat off: the cook keeps no reserve, a newcomer needs no food,
        /// and nobody is hungry.</summary>
        private static IEnumerator EatOff(Kitchen k)
        {
            bool eat = Creative.SettlersEat(k.Colony);
            if (eat) Log.Event($"{Tag}: the colony's settlers eat: set Colony.SettlersEat off first; checks 19-21 must fail");
            int reserve = KitchenRules.Reserve(k.Module.Settlers(), KitchenRules.ReserveDays(ColonyConfig.CookReserveDays.Value, eat));
            // One raw meat and a list of one: with no reserve the cook makes it.
            Chest(k.Camp).AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 1);
            k.Module.SetAmountAsForTest(ZNet.GetUID(), "CookedMeat", 1);
            yield return TestKit.WaitUntil(() => k.Module.CountOf("CookedMeat") >= 1, 180f, "1 cooked meat", Tag);
            Check(19, $"The cook keeps no reserve ({reserve} meals kept back, {k.Module.CountOf("CookedMeat")} of 1 cooked)",
                reserve == 0 && k.Module.CountOf("CookedMeat") == 1);

            var rules = k.Hall.NewcomerRules;
            var waits = Newcomers.WaitsFor(k.Hall.Needs(), rules);
            Check(20, $"A newcomer needs no food ({rules.FoodEach} food each, waiting for {waits})",
                rules.FoodEach == 0 && waits != NewcomerWait.Food);

            var settlers = Citizen.All.Where(c => c != null && c.Record.ColonyId == k.Colony).ToList();
            var hungry = settlers.Where(c => c.Record.Hungry).Select(c => c.CitizenName).ToList();
            Check(21, $"The People list shows nobody hungry ({hungry.Count} of {settlers.Count}{(hungry.Count > 0 ? ": " + string.Join(", ", hungry) : "")})",
                hungry.Count == 0);
        }

        /// <summary>The raw food a recipe comes from: each ingredient the kitchen makes stands as its own recipe's
        /// ingredients, as deep as KitchenRules.Lacks follows them.</summary>
        private static Dictionary<string, int> RawOf(KitchenRecipe r, IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> levels)
        {
            var raw = new Dictionary<string, int>(System.StringComparer.Ordinal);
            void Add(string item, int n, int depth)
            {
                var sub = depth < KitchenRules.LacksDepth ? KitchenRules.RecipeFor(item, all, levels) : null;
                if (sub == null || sub.Product == r.Product)
                {
                    raw[item] = (raw.TryGetValue(item, out var m) ? m : 0) + n;
                    return;
                }
                // Enough runs of the sub-recipe for the amount asked.
                int runs = (n + System.Math.Max(1, sub.Makes) - 1) / System.Math.Max(1, sub.Makes);
                foreach (var j in sub.Ingredients) Add(j.Item, j.Amount * runs, depth + 1);
            }
            foreach (var i in r.Ingredients) Add(i.Item, i.Amount, 0);
            return raw;
        }

        private static string Say(IReadOnlyDictionary<string, int> items) => string.Join(", ", items.Select(kv => $"{kv.Value} {kv.Key}"));

        private static Inventory Chest(ColonyBuilding b) => b.Storage.GetComponent<Container>().GetInventory();

        private static int In(ColonyBuilding b, string item)
        {
            return b && b.Storage ? (b.Storage.Contents().TryGetValue(item, out int c) ? c : 0) : 0;
        }

        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++;
            else s_fail++;
            Log.Event($"{Tag}: check {n} {(ok ? "ok" : "FAIL")} {what}");
        }

        /// <summary>A check the program has nothing to measure by: logged, counted neither way.</summary>
        private static void NotRun(int n, string why) => Log.Event($"{Tag}: check {n} not run: {why}");

        private static GameObject Spawn(string prefab, Vector3 at, Quaternion facing, List<GameObject> made) =>
            CookTest.Spawn(prefab, at, facing, made);

        private static Vector3 OnGround(Vector3 at) => CookTest.OnGround(at);

        private static void SetFuel(Fireplace fire, float fuel) => CookTest.SetFuel(fire, fuel);
    }
}
