/*
 * Gathers, at most once every five seconds per hall, the cooking stations, cauldron and
 * preparation table, tables and feasts standing on a hall's floor, and derives from them the
 * station levels that decide which recipes the kitchen can make. Recipes and feast pieces are read
 * once from the game's prefabs and recipe database into static caches shared by every hall, and a
 * static registry maps colonies and stations back to their hall. The standing stock list, the
 * asked feast and the Yule mark live in the hall's ZDO; clients send RPCs and only the owner
 * writes, after a permission check. Feast servings go by RPC to whichever machine owns the feast,
 * which answers the asking machine so the settler there is marked as fed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// A Mead Hall's kitchen: the cooking stations, crafting stations, tables and feasts over its floor, the
    /// list of what is always kept in stock (a ZDO string, "vc_kitchen"), and the feasts the colony asks for.
    /// </summary>
    public class MeadHallModule : MonoBehaviour
    {
        /// <summary>
        /// Height band around the post's y for the floor: a point counts from one metre below to
        /// eight metres above, so a post at y=10 covers y 9 to 18.
        /// </summary>
        private const float Below = 1f;
        private const float Above = 8f;
        /// <summary>
        /// TableEdge widens a table's footprint on every side and also lowers the lowest accepted
        /// height under its top; OverTable is how far above the top a spot still counts as on it.
        /// </summary>
        private const float TableEdge = 0.25f;
        private const float OverTable = 1f;
        /// <summary>
        /// A table's top middle counts as taken when any feast stands within this distance of it.
        /// </summary>
        private const float FeastClear = 1f;

        // Anything the colony takes from its own hands crosses the wire as a request, and the hall
        // checks the maker is a maker before it says yes.
        private const string RpcSetAmount = "vc_KitchenSet";

        // Only the owner writes the hall's ZDO; a client asks, the owner handles.
        private const string RpcFeast = "vc_KitchenFeast";
        /// <summary>
        /// Sent to the owner when a feast has been laid, so it can clear the ask if it matches.
        /// </summary>
        private const string RpcFeastLaid = "vc_KitchenFeastLaid";
        /// <summary>
        /// Sent back to one sender to show a localized message token, with an optional argument.
        /// </summary>
        private const string RpcMessage = "vc_KitchenMessage";

        // A serving of a feast is taken by the settler standing at it, whichever machine he computes on; the
        // serving left on the table is the feast's own value, and only its owner changes it.
        private const string RpcServing = "vc_KitchenServing";
        /// <summary>
        /// The feast owner's answer to a serving request, sent only to the machine that asked.
        /// </summary>
        private const string RpcServed = "vc_KitchenServed";
        /// <summary>
        /// Every hall whose view was valid in Awake; OnDestroy removes it again, so For and Of only
        /// search halls that are still alive.
        /// </summary>
        private static readonly List<MeadHallModule> s_all = new List<MeadHallModule>();

        /// <summary>
        /// Cache of cooked item names; an empty set is built again on the next read, so a read
        /// before the prefabs load is never kept.
        /// </summary>
        private static HashSet<string> s_cooked;
        /// <summary>
        /// s_recipes holds the final list once the scene, both crafting stations and the recipe
        /// database were loaded; s_partial holds an incomplete answer, reused only for two seconds
        /// after s_partialAt.
        /// </summary>
        private static List<KitchenRecipe> s_recipes;
        private static List<KitchenRecipe> s_partial;
        private static float s_partialAt;
        /// <summary>
        /// Zero means not looked up yet; Rescan fills it the first time it runs.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// Dish name to the feast piece prefab that lays it; stays empty until Recipes has built a
        /// final list.
        /// </summary>
        private static Dictionary<string, string> s_feastPieces = new Dictionary<string, string>(StringComparer.Ordinal);
        private ZNetView _nview;
        private ColonyBuilding _building;
        private ConstructionModule _site;
        private WorkerModule _workers;
        /// <summary>
        /// One overlap buffer shared by all halls; Rescan doubles it whenever a query fills it, so
        /// it only ever grows.
        /// </summary>
        private static Collider[] s_hits = new Collider[128];
        /// <summary>
        /// Starts at zero, so the first query of any list triggers a scan.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Reflection handle on the station's non-public slot reader; when it cannot be found,
        /// Becoming counts nothing.
        /// </summary>
        private static readonly MethodInfo s_getSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");

        /// <summary>A station's conversions by what it takes, kept per station instance.</summary>
        private static readonly Dictionary<CookingStation, Dictionary<string, CookingStation.ItemConversion>> s_takes = new Dictionary<CookingStation, Dictionary<string, CookingStation.ItemConversion>>();

        /// <summary>
        /// Rebuilt by Rescan and ordered nearest to the post first; readers drop destroyed entries
        /// before returning them.
        /// </summary>
        private readonly List<CookingStation> _stations = new List<CookingStation>();
        private readonly List<CraftingStation> _crafting = new List<CraftingStation>();
        private readonly List<Piece> _tables = new List<Piece>();
        private readonly List<Feast> _feasts = new List<Feast>();

        /// <summary>Dishes already served from one feast, one settler's once: feast id + "/" + settler id.</summary>
        private readonly HashSet<string> _served = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced wholesale by Rescan rather than edited, so a caller holding the old map keeps a
        /// consistent copy.
        /// </summary>
        private Dictionary<string, int> _levels = new Dictionary<string, int>(StringComparer.Ordinal);
        public ColonyBuilding Building => _building;
        public bool IsValid => _nview != null && _nview.IsValid() && _building != null;

        /// <summary>Every cooking station on the floor this building cooks for; the colony's kitchen is all of them together.</summary>
        public IReadOnlyList<CookingStation> Stations()
        {
            // Scans again when the five-second timer has run out; destroyed stations are then
            // removed, because Unity compares a destroyed object equal to null.
            if (Time.time >= _nextScan) Rescan();
            _stations.RemoveAll(s => s == null);
            return _stations;
        }

        /// <summary>
        /// The cauldron on the floor with the highest level, or null.
        /// </summary>
        public CraftingStation Cauldron() => Crafting("piece_cauldron");
        public CraftingStation PrepTable() => Crafting("piece_preptable");

        /// <summary>
        /// Keeps the station with the strictly highest level, so on a tie the earlier one wins,
        /// which after Rescan's ordering is the nearer; a station at level zero is never picked.
        /// Cauldrons at levels 2 and 3 give the level 3 one.
        /// </summary>
        private CraftingStation Crafting(string prefab)
        {
            if (Time.time >= _nextScan) Rescan();
            _crafting.RemoveAll(s => s == null);
            CraftingStation best = null;
            var bestLevel = 0;
            foreach (var station in _crafting)
            {
                if (Utils.GetPrefabName(station.gameObject) != prefab) continue;
                var level = station.GetLevel(true);
                if (level <= bestLevel) continue;
                best = station;
                bestLevel = level;
            }

            return best;
        }

        /// <summary>
        /// Exposes the crafting count without triggering a scan.
        /// </summary>
        internal int CraftingCountForTest => _crafting.Count;

        /// <summary>The work surfaces on the floor - planks, stone or black marble.</summary>
        public IReadOnlyList<Piece> Tables()
        {
            if (Time.time >= _nextScan) Rescan();
            _tables.RemoveAll(t => t == null);
            return _tables;
        }

        // Plank and stone tables by their prefix, the black marble one by its own name.
        internal static bool IsTable(string prefab) =>
            prefab.StartsWith("piece_table", StringComparison.Ordinal) || prefab == "piece_blackmarble_table";

        /// <summary>The bounds of every solid, enabled collider of the table.</summary>
        public static bool TableBounds(Piece table, out Bounds bounds)
        {
            // The out value is set first, so it is defined even when the table is null.
            bounds = default;
            var any = false;
            if (table == null) return false;
            // The first usable collider sets the bounds and each later one is encapsulated into
            // them; trigger or disabled colliders are skipped, and false comes back when none is
            // left.
            foreach (var c in table.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (any) bounds.Encapsulate(c.bounds);
                else bounds = c.bounds;
                any = true;
            }

            return any;
        }

        /// <summary>Is this spot on a table the hall stands over - the plank one or the black marble one, whatever it is made of.</summary>
        public bool OnATable(Vector3 point) => TableUnder(point, out _) != null;

        /// <summary>The table the spot is standing on or just over, and its bounds: within a quarter metre of its
        /// edges, and from a quarter metre below its top to a metre above it.</summary>
        public Piece TableUnder(Vector3 point, out Bounds bounds)
        {
            // Tables come nearest first, so the nearest table that matches wins.
            foreach (var table in Tables())
            {
                if (!TableBounds(table, out bounds)) continue;
                // Example: a top at y=1.0 accepts y from 0.75 to 2.0, and x or z up to 0.25
                // outside the collider bounds.
                if (point.x < bounds.min.x - TableEdge || point.x > bounds.max.x + TableEdge ||
                    point.z < bounds.min.z - TableEdge || point.z > bounds.max.z + TableEdge) continue;
                if (point.y >= bounds.max.y - TableEdge && point.y <= bounds.max.y + OverTable) return table;
            }

            // The out value would otherwise hold the last table's bounds, so it is reset before
            // null is returned.
            bounds = default;
            return null;
        }

        /// <summary>Where a dish sits on the table - the middle of its top.</summary>
        public static Vector3 TopOf(Bounds table) => new Vector3(table.center.x, table.max.y, table.center.z);

        /// <summary>A table whose top middle has no feast within a metre of it, and that spot; null when none.</summary>
        public Piece FreeTable(out Vector3 top)
        {
            top = Vector3.zero;
            // Tables must be read first: its rescan also refreshes the feasts checked below.
            var tables = Tables();
            _feasts.RemoveAll(f => f == null);
            foreach (var table in tables)
            {
                if (!TableBounds(table, out var bounds)) continue;
                var at = TopOf(bounds);
                // A table is skipped when any feast, on a table or not, stands within FeastClear
                // of its top middle.
                if (_feasts.Any(f => Vector3.Distance(f.transform.position, at) <= FeastClear)) continue;
                top = at;
                return table;
            }

            return null;
        }

        public Feast FeastOnTable()
        {
            if (Time.time >= _nextScan) Rescan();
            _feasts.RemoveAll(f => f == null);
            // Only a feast with servings left and sitting on a table counts; an eaten-out or
            // misplaced one is ignored.
            return _feasts.FirstOrDefault(f => f.GetStack() > 0 && OnATable(f.transform.position));
        }

        /// <summary>The kinds of station on the floor with their levels: the fires and the oven at 1, the cauldron
        /// and the preparation table at their upgraded level.</summary>
        public IReadOnlyDictionary<string, int> StationLevels()
        {
            if (Time.time >= _nextScan) Rescan();
            return _levels;
        }

        /// <summary>
        /// The dishes this kitchen can make with the stations it has.
        /// </summary>
        public List<string> Dishes() => KitchenRules.Dishes(Recipes, StationLevels(), IsDish);

        /// <summary>Everything the stations cook off a fire, whatever of it their level can - meat, fish and eggs.</summary>
        public ICollection<string> CookableRaw()
        {
            // Fire recipes are built with exactly one ingredient, so the first ingredient is the
            // raw item the fire takes.
            var levels = StationLevels();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in Recipes)
                if (r.OnFire && r.Ingredients.Count > 0 && KitchenRules.CanMakeHere(r, levels)) names.Add(r.Ingredients[0].Item);
            return names;
        }

        /// <summary>How many of a dish the hall's store, its stations and its worker's carry hold between them.</summary>
        public int CountOf(string dish)
        {
            // Zero for an empty name or a hall that is not valid; the store lookup leaves zero
            // when the dish is absent.
            if (string.IsNullOrEmpty(dish) || !IsValid) return 0;
            var inStore = 0;
            if (_building.Storage != null) _building.Storage.Contents().TryGetValue(dish, out inStore);
            // Adds, for every station, the slots that will end up as this dish, finished or still
            // cooking.
            var onFire = Stations().Sum(s => Becoming(s, dish));
            var carried = 0;
            // The carry is only counted while the worker is loaded.
            if (_workers != null && _workers.FindWorker(out var citizen, out _) == WorkerModule.WorkerState.Loaded)
                carried = citizen.Carry.Count(dish);
            return KitchenRules.Count(inStore, onFire, carried);
        }

        /// <summary>How many of a station's slots are going to become one thing.</summary>
        internal static int Becoming(CookingStation station, string dish)
        {
            // Zero when the station, its slot array or the reflected reader is missing.
            if (station == null || s_getSlot == null || station.m_slots == null) return 0;
            var takes = Takes(station);
            var n = 0;
            for (var i = 0; i < station.m_slots.Length; i++)
            {
                // The reader's out parameters come back through this array: slot index in, then
                // the item name at 1 and the status at 3.
                var args = new object[] { i, null, null, null, null };
                s_getSlot.Invoke(station, args);
                var name = args[1] as string;
                // A status that could not be read becomes -1, which matches neither case below.
                var status = args[3] != null ? Convert.ToInt32(args[3]) : -1;
                if (string.IsNullOrEmpty(name)) continue;
                // At status 1 the slot's name is compared with the dish directly; at status 0 the
                // slot's item is mapped through the station's conversions to what it becomes. A
                // slot holding a raw item whose conversion leads to the dish counts once.
                if (status == 1 && name == dish) n++;
                else if (status == 0 && takes.TryGetValue(name, out var c) && c.m_to != null && c.m_to.gameObject.name == dish) n++;
            }

            return n;
        }

        /// <summary>Whether the hall has a worker at all.</summary>
        public bool HasCook
        {
            get
            {
                // Any worker state but None counts, loaded or not.
                if (_workers == null) return false;
                return _workers.FindWorker(out _, out _) != WorkerModule.WorkerState.None;
            }
        }

        /// <summary>The Mead Hall of a colony, or null.</summary>
        public static MeadHallModule For(string colonyId)
        {
            // An empty colony id matches nothing; otherwise the first live hall of that colony is
            // returned.
            return string.IsNullOrEmpty(colonyId)
                ? null
                : s_all.FirstOrDefault(h => h != null && h.IsValid && h._building.ColonyId == colonyId);
        }

        /// <summary>The Mead Hall a cooking station belongs to, or null.</summary>
        public static MeadHallModule Of(CookingStation station)
        {
            // Asks each live hall whether the station lies on its floor, by the same rule Rescan
            // uses.
            return station == null ? null : s_all.FirstOrDefault(h => h != null && h.IsValid && h.Owns(station));
        }

        /// <summary>Is this point over this Mead Hall's own floor - inside its wall room if the colony built one,
        /// and not far above or below it; by Holds if it did not. The height band is what keeps one
        /// colony's floor off another's when a cliff between two holdings puts one hall's fire under the other's feet.</summary>
        public bool WithinWalls(Vector3 point)
        {
            // Without a room the plain floor test is used; with one, the height band and the wall
            // test must both hold.
            if ((_site != null ? _site.RoomFootprint : null) == null) return Holds(point);
            return point.y >= transform.position.y - Below && point.y <= transform.position.y + Above &&
                   HouseGather.InsideWalls(_site, point);
        }

        /// <summary>The middle of the hall's own floor, at the height of its post.</summary>
        public Vector3 Middle
        {
            get
            {
                // Falls back to the post's position when the building has no room.
                var fp = _site != null ? _site.RoomFootprint : null;
                if (fp == null) return transform.position;
                return new Vector3(fp.Middle.X, transform.position.y, fp.Middle.Z);
            }
        }

        /// <summary>
        /// Is this point on this building's floor: inside the height band, and inside its room - inset for a house -
        /// or within eight metres of the post when it has no room.
        /// </summary>
        public bool Holds(Vector3 point)
        {
            // The height band is checked first, so a point outside it is refused whatever its
            // horizontal position.
            var up = transform.position.y;
            if (point.y < up - Below || point.y > up + Above) return false;
            var fp = _site != null ? _site.RoomFootprint : null;
            // A house holds its floor inset by half a metre.
            if (fp != null) return (_site.IsHouse ? fp.Grow(-0.5f) : fp).Contains(CoreVectors.V(point));
            // Without a room the floor is a circle of eight metres around the post, measured flat.
            return Utils.DistanceXZ(point, transform.position) <= 8f;
        }

        /// <summary>Every cooked piece that some cooking station can turn into, or that the cauldron or the oven crafts - cached once found.</summary>
        public static ICollection<string> Cooked
        {
            get
            {
                // A non-empty cache is returned at once; an empty one is built again.
                if (s_cooked is { Count: > 0 }) return s_cooked;
                var names = new HashSet<string>();

                if (ZNetScene.instance != null)
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                    {
                        var station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                        // Every prefab with a cooking station adds the products of all its
                        // conversions.
                        if (station == null || station.m_conversion == null) continue;
                        foreach (var conversion in station.m_conversion)
                            if (conversion?.m_to != null)
                                names.Add(conversion.m_to.gameObject.name);
                    }

                // Recipes crafted at a station whose name token is that of the cauldron or the
                // oven add their items too.
                if (ObjectDB.instance != null)
                    foreach (var recipe in ObjectDB.instance.m_recipes)
                        if (recipe?.m_item != null && recipe.m_craftingStation != null && recipe.m_craftingStation.m_name is "$piece_cauldron" or "$piece_oven")
                            names.Add(recipe.m_item.gameObject.name);

                s_cooked = names;
                return names;
            }
        }

        /// <summary>Every dish the kitchen's kinds of station can make, cached once the scene and the recipes are loaded.</summary>
        public static IReadOnlyList<KitchenRecipe> Recipes
        {
            get
            {
                // The final list wins; else a partial answer less than two seconds old; else
                // everything is built afresh.
                if (s_recipes != null) return s_recipes;
                // An answer read before the world is up is only kept for two seconds.
                if (s_partial != null && Time.realtimeSinceStartup - s_partialAt < 2f) return s_partial;
                var recipes = new List<KitchenRecipe>();
                var scene = ZNetScene.instance;

                // Each fire and the oven adds one recipe per conversion: one of the input makes
                // its output, marked as on the fire.
                if (scene != null)
                    foreach (var name in new[] { "piece_cookingstation", "piece_cookingstation_iron", "piece_oven" })
                    {
                        var prefab = scene.GetPrefab(name);
                        var station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                        if (station == null || station.m_conversion == null) continue;
                        foreach (var conversion in station.m_conversion)
                        {
                            if (conversion?.m_from == null || conversion.m_to == null) continue;
                            recipes.Add(new KitchenRecipe
                            {
                                Product = conversion.m_to.gameObject.name,
                                Station = name,
                                OnFire = true,
                                Ingredients = { new Ingredient { Item = conversion.m_from.gameObject.name, Amount = 1 } },
                            });
                        }
                    }

                // What is crafted at the cauldron and the preparation table counts too; their stations are
                // known by the names the recipes carry.
                var stationFor = new Dictionary<string, string>(StringComparer.Ordinal);
                // Recipes name their station by its name token, so both tokens are mapped back to
                // the prefab names used elsewhere.
                if (scene != null)
                    foreach (var name in new[] { "piece_cauldron", "piece_preptable" })
                    {
                        var prefab = scene.GetPrefab(name);
                        var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                        if (station != null && !string.IsNullOrEmpty(station.m_name)) stationFor[station.m_name] = name;
                    }

                // Only an answer with the scene, both stations and the recipes loaded is kept for good.
                var final = scene != null && stationFor.Count == 2 && ObjectDB.instance != null && ObjectDB.instance.m_recipes.Count > 0;
                if (ObjectDB.instance != null)
                    foreach (var recipe in ObjectDB.instance.m_recipes)
                    {
                        // Disabled recipes, recipes without an item or station, and recipes
                        // needing only one of their ingredients are left out, as are those at any
                        // other station.
                        if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_craftingStation == null) continue;
                        if (recipe.m_requireOnlyOneIngredient || !stationFor.TryGetValue(recipe.m_craftingStation.m_name, out var station)) continue;
                        // Makes and Level are raised to at least 1, so a recipe giving zero or
                        // needing level zero is stored as one and level 1.
                        var made = new KitchenRecipe
                        {
                            Product = recipe.m_item.gameObject.name,
                            Makes = Math.Max(1, recipe.m_amount),
                            Station = station,
                            Level = Math.Max(1, recipe.m_minStationLevel),
                        };
                        foreach (var resource in recipe.m_resources)
                            if (resource?.m_resItem != null && resource.m_amount > 0)
                                made.Ingredients.Add(new Ingredient { Item = resource.m_resItem.gameObject.name, Amount = resource.m_amount });
                        // A recipe with no ingredient of positive amount is dropped.
                        if (made.Ingredients.Count > 0) recipes.Add(made);
                    }

                // A partial list is returned without building feast pieces, so the feast map stays
                // as it was.
                if (!final)
                {
                    s_partial = recipes;
                    s_partialAt = Time.realtimeSinceStartup;
                    return recipes;
                }

                // Reaching here means final was true, so the scene used below is not null.
                s_partial = null;

                // Every piece with a Feast, with its food and what it is built of, matched to the dishes the
                // preparation table makes.
                var pieces = new List<FeastPiece>();
                // Each prefab with a Feast is recorded with its food item, or "" without one, and
                // the items its piece is built from.
                foreach (var prefab in scene.m_prefabs)
                {
                    var feast = prefab != null ? prefab.GetComponent<Feast>() : null;
                    if (feast == null) continue;
                    var staged = new FeastPiece { Prefab = prefab.name, Food = feast.m_foodItem != null ? feast.m_foodItem.gameObject.name : "" };
                    var piece = prefab.GetComponent<Piece>();
                    if (piece != null && piece.m_resources != null)
                        foreach (var resource in piece.m_resources)
                            if (resource?.m_resItem != null) staged.Needs.Add(resource.m_resItem.gameObject.name);
                    pieces.Add(staged);
                }

                // Only products of the preparation table are passed as candidate dishes for the
                // feast map.
                s_feastPieces = FeastRules.PiecesByItem(pieces, new HashSet<string>(recipes.Where(x => x.Station == "piece_preptable").Select(x => x.Product), StringComparer.Ordinal));
                s_recipes = recipes;
                Log.Info($"Kitchen: {recipes.Count} recipes at the hall's kinds of station, {s_feastPieces.Count} of them feasts ({pieces.Count} feast pieces: " +
                         string.Join(", ", s_feastPieces.Select(f => $"{f.Key} lays {f.Value}").ToArray()) + ")");
                return recipes;
            }
        }

        /// <summary>Is this item laid as a feast - a dish some feast piece is made of?</summary>
        public static bool IsFeast(string item) =>
            !string.IsNullOrEmpty(item) && (s_recipes != null || Recipes.Count > 0) && s_feastPieces.ContainsKey(item);

        /// <summary>The piece a feast of this dish is laid with, or "".</summary>
        public static string FeastPieceOf(string item) =>
            !string.IsNullOrEmpty(item) && IsFeast(item) && s_feastPieces.TryGetValue(item, out var piece) ? piece : "";

        /// <summary>
        /// Filters the recipe list to the products that are laid as feasts.
        /// </summary>
        public static IEnumerable<KitchenRecipe> FeastRecipes => Recipes.Where(r => IsFeast(r.Product));

        /// <summary>
        /// A dish must give food value and not be laid as a feast, so feast dishes never appear in
        /// the kitchen's dish list.
        /// </summary>
        public static bool IsDish(string item) => FoodItems.Value(item) > 0f && !IsFeast(item);

        /// <summary>
        /// What a station takes and makes, by what it takes - asked of every station for every dish in the kitchen, so it is kept.
        /// </summary>
        public static Dictionary<string, CookingStation.ItemConversion> Takes(CookingStation station)
        {
            // A null station gets a fresh empty map that is not cached.
            if (station == null) return new Dictionary<string, CookingStation.ItemConversion>();
            if (s_takes.TryGetValue(station, out var take)) return take;
            // Destroyed stations are swept out of the cache once it holds more than 32.
            if (s_takes.Count > 32)
                foreach (var gone in s_takes.Keys.Where(s => s == null).ToList()) s_takes.Remove(gone);
            take = new Dictionary<string, CookingStation.ItemConversion>();
            // The map is cached before it is filled, so a station with no conversions is stored
            // with an empty map.
            s_takes[station] = take;
            if (station.m_conversion == null) return take;
            // Keyed by input item name; when two conversions take the same item, the first one is
            // kept.
            foreach (var conversion in station.m_conversion)
                if (conversion?.m_from != null && conversion.m_to != null && !take.ContainsKey(conversion.m_from.gameObject.name))
                    take[conversion.m_from.gameObject.name] = conversion;
            return take;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _building = GetComponent<ColonyBuilding>();
            _site = GetComponent<ConstructionModule>();
            _workers = GetComponent<WorkerModule>();
            // A hall whose view is not valid is neither registered nor given its RPC handlers.
            if (_nview == null || !_nview.IsValid()) return;
            s_all.Add(this);
            _nview.Register<string, int>(RpcSetAmount, OnSetAmount);
            _nview.Register<string>(RpcFeast, OnFeast);
            _nview.Register<string>(RpcFeastLaid, OnFeastLaid);
            _nview.Register<string, string>(RpcMessage, OnMessage);
            _nview.Register<string, string>(RpcServing, OnServing);
            _nview.Register<string, string>(RpcServed, OnServed);
        }

        /// <summary>
        /// Null when the view is missing or not valid, so the string properties below fall back to
        /// "".
        /// </summary>
        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>The saved list, or "" when nothing is kept.</summary>
        public string SavedList => Zdo?.GetString("vc_kitchen") ?? "";

        /// <summary>The saved list - what is always kept - decoded.</summary>
        public KitchenList List => KitchenList.Decode(SavedList);

        public void RequestSetAmount(string dish, int amount)
        {
            // Without a target the RPC goes to the hall's owner; names the list may not hold are
            // dropped before sending.
            if (_nview != null && _nview.IsValid() && KitchenList.MayHold(dish)) _nview.InvokeRPC(RpcSetAmount, dish, amount);
        }

        /// <summary>The owner's half of the RPC - the writer's standing checked here too, whatever asked.</summary>
        internal void SetAmountAsForTest(long sender, string dish, int amount) { OnSetAmount(sender, dish, amount); }

        /// <summary>
        /// Only the owner acts, so only one machine writes the list.
        /// </summary>
        private void OnSetAmount(long sender, string dish, int amount)
        {
            if (_nview == null || !_nview.IsOwner()) return;
            // This RPC is the writer's half of the cook's kitchen list: a stranger's machine could set
            // another colony's recipe amount, so the guard applies as it does to orders and priorities.
            if (!ColonyPermissions.SenderMayManage(_building, sender))
            {
                // The refused sender alone is told, by a message token with no argument.
                _nview.InvokeRPC(sender, RpcMessage, "$vc_not_your_colony", "");
                return;
            }

            // Once the recipes are known, a dish is only kept if it is a dish the kitchen has a recipe for.
            if (amount > 0 && Recipes.Count > 0 && (!IsDish(dish) || !Recipes.Any(r => r.Product == dish))) return;
            // Decodes the stored string, changes one entry and writes the whole list back.
            var list = List;
            list.SetAmount(dish, amount);
            _nview.GetZDO().Set("vc_kitchen", list.Encode());
        }

        /// <summary>The feast the colony asked for, by its item's name; "" when none.</summary>
        public string FeastAsked => Zdo?.GetString("vc_feast_ask") ?? "";

        /// <summary>Ask for a feast - one comes to the table and stands there until it is eaten.</summary>
        public void RequestFeast(string item)
        {
            if (_nview != null && _nview.IsValid() && !string.IsNullOrEmpty(item)) _nview.InvokeRPC(RpcFeast, item);
        }

        /// <summary>Take back the asked feast.</summary>
        public void RequestCancelFeast()
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcFeast, "");
        }

        internal void FeastAsForTest(long sender, string item) { OnFeast(sender, item); }

        /// <summary>
        /// Only the owner acts on a feast request.
        /// </summary>
        private void OnFeast(long sender, string item)
        {
            if (_nview == null || !_nview.IsOwner()) return;
            // Laying (or taking back) a feast spends the colony's food: a stranger's machine may do
            // neither to this hall's stock.
            if (!ColonyPermissions.SenderMayManage(_building, sender))
            {
                _nview.InvokeRPC(sender, RpcMessage, "$vc_not_your_colony", "");
                return;
            }

            // An empty item takes back the ask and whoever made it.
            if (string.IsNullOrEmpty(item))
            {
                _nview.GetZDO().Set("vc_feast_ask", "");
                _nview.GetZDO().Set("vc_feast_by", "");
                return;
            }

            // The request is refused when the item is not a feast, no recipe for it fits the
            // stations standing, or FeastRules.CanAsk says no given the work level, a preparation
            // table, an ask already waiting and a feast already on a table.
            if (!IsFeast(item) || KitchenRules.RecipeFor(item, Recipes, StationLevels()) == null ||
                !FeastRules.CanAsk(_building.WorkLevel, PrepTable() != null, FeastAsked.Length > 0, FeastOnTable() != null))
            {
                _nview.InvokeRPC(sender, RpcMessage, "$vc_feast_cant_ask", 3.ToString(CultureInfo.InvariantCulture));
                return;
            }

            _nview.GetZDO().Set("vc_feast_ask", item);
            // An empty asker marks the ask as the colony's own, not Yule's.
            _nview.GetZDO().Set("vc_feast_by", "");
            Log.Info($"{_building.TypeId} {_building.Id}: a feast asked for ({item})");
        }

        /// <summary>A feast was laid - the owner of this Mead Hall is told, so the colony's ask clears only
        /// when it is the asked one.</summary>
        public void FeastLaid(string item)
        {
            // Sent to the hall's owner, which decides whether to clear.
            if (_nview != null && _nview.IsValid() && !string.IsNullOrEmpty(item)) _nview.InvokeRPC(RpcFeastLaid, item);
        }

        private void OnFeastLaid(long sender, string item)
        {
            // Only the owner acts, and an empty item never clears anything.
            if (_nview == null || !_nview.IsOwner() || string.IsNullOrEmpty(item)) return;
            // Only the asked feast clears, and only on the word of a machine that may clear it.
            if (FeastAsked != item) return;
            if (!MayClearFeast(sender)) return;
            _nview.GetZDO().Set("vc_feast_ask", "");
            _nview.GetZDO().Set("vc_feast_by", "");
        }

        /// <summary>This machine itself, a manager of the colony, or the machine that owns the hall's loaded
        /// worker may clear the colony's feast ask.</summary>
        private bool MayClearFeast(long sender)
        {
            // The owner's own machine may always clear; then managers; then whoever owns the
            // loaded worker's view.
            if (ZNet.instance != null && sender == ZNet.GetUID()) return true;
            if (ColonyPermissions.SenderMayManage(_building, sender)) return true;
            // No loaded worker means no worker machine to trust, so the answer is false.
            if (_workers == null || _workers.FindWorker(out var citizen, out _) != WorkerModule.WorkerState.Loaded) return false;
            var worker = citizen.GetComponent<ZNetView>();
            return worker != null && worker.IsValid() && worker.GetZDO().GetOwner() == sender;
        }

        /// <summary>A feast's own id, unchanged across the wire and the disk - its ZDO's.</summary>
        public static string FeastId(Feast feast)
        {
            var nview = feast != null ? feast.GetComponent<ZNetView>() : null;
            // "" when the feast has no valid view, so such a feast never matches a requested id.
            return nview != null && nview.IsValid() ? nview.GetZDO().m_uid.ToString() : "";
        }

        /// <summary>
        /// Takes one serving off a feast - the servings left on it - and tells every machine it was eaten.
        /// Run by whoever owns the feast.
        /// </summary>
        public static bool TakeServing(Feast feast, out int left)
        {
            // left starts as the feast's servings, so a refused take reports the count unchanged.
            left = feast != null ? feast.GetStack() : 0;
            var nview = feast != null ? feast.GetComponent<ZNetView>() : null;
            // Only the feast's owner may take, and only when FeastRules.MayTake allows the current
            // count.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || !FeastRules.MayTake(left)) return false;
            // Stored servings drop by one, except that the last serving stores -1. Example: 3
            // becomes 2 and left is 2; 1 becomes -1 and left is 0.
            nview.GetZDO().Set(ZDOVars.s_value, left <= 1 ? -1 : left - 1);
            nview.InvokeRPC(ZNetView.Everybody, "RPC_OnEat");
            left = left - 1;
            return true;
        }

        /// <summary>An eater asks the feast's owner for one of its servings - by id, from any computer.</summary>
        public void RequestServing(string feastId, string settlerId)
        {
            // Sent to every machine, since the feast's owner need not own the hall; each receiver
            // checks for itself whether it owns the feast.
            if (_nview != null && _nview.IsValid() && !string.IsNullOrEmpty(feastId) && !string.IsNullOrEmpty(settlerId))
                _nview.InvokeRPC(ZNetView.Everybody, RpcServing, feastId, settlerId);
        }

        /// <summary>On the feast's owner the serving is taken, once per settler, and the asking machine is answered.</summary>
        private void OnServing(long sender, string feastId, string settlerId)
        {
            // Rescans if due so a freshly laid feast can be found by its id.
            if (Time.time >= _nextScan) Rescan();
            var mine = _feasts.FirstOrDefault(f => f != null && FeastId(f) == feastId);
            var nview = mine != null ? mine.GetComponent<ZNetView>() : null;
            // Every machine that does not own the feast returns here, so only one takes the
            // serving.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // A settler who already took from this feast is ignored, so a repeated request cannot
            // take a second serving.
            if (_served.Contains(feastId + '/' + settlerId)) return;
            if (!TakeServing(mine, out var left)) return;
            // The pair is recorded only after a serving was really taken, so a refused take can be
            // asked again.
            _served.Add(feastId + '/' + settlerId);
            Log.Info($"A settler run on another computer takes a serving of {Utils.GetPrefabName(mine.gameObject)} at the Mead Hall's table ({left} left)");
            // Only the asking machine is answered, where the settler is looked up.
            _nview.InvokeRPC(sender, RpcServed, feastId, settlerId);
        }

        private void OnServed(long sender, string feastId, string settlerId)
        {
            // Machines where that settler is not loaded find nothing and return.
            var mine = Citizen.All.FirstOrDefault(c => c != null && c.Id == settlerId);
            if (mine == null || EnvMan.instance == null || ZNet.instance == null) return;
            // Marks the feast against the current in-game day, then has the settler's mood worked
            // out again.
            mine.MarkFeast(feastId, EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()));
            MoodTracker.WorkOut(mine);
            Log.Info($"{mine.CitizenName} takes a serving at the Mead Hall's table (from the feast's owner)");
        }

        private void OnMessage(long sender, string token, string arg)
        {
            // An empty argument leaves the localized text as it is; otherwise it is filled in as a
            // format string.
            var s = Localization.instance.Localize(token);
            Windows.Reply(string.IsNullOrEmpty(arg) ? s : string.Format(s, arg));
        }

        /// <summary>What the kitchen list holds of each dish, given what the chest says is there, what the colony's
        /// other stores and the worker's carry hold, and what breakfast keeps back.</summary>
        public IReadOnlyDictionary<string, int> Held(IReadOnlyDictionary<string, int> inChest)
        {
            var recipes = Recipes;
            var levels = StationLevels();
            // The list a cook would hold - with a feast asked for folded in when one is waiting.
            var list = CooksList(levels);
            // An empty list skips the stock gathering entirely.
            if (list.Entries.Count == 0) return KitchenRules.Held(list, null);
            // The stock held between runs is worked out from the chest, the recipes and levels,
            // and everything the colony has to cook with, then adjusted for the breakfast dishes
            // and the settler count.
            var between = KitchenRules.BetweenHeld(list, inChest, recipes, levels, HaveForList(inChest));
            return KitchenRules.HeldAfterBreakfast(KitchenRules.Held(list, between), inChest, KitchenRules.BreakfastDishes(recipes, levels), Cooked, StorageModule.IsFood, Settlers());
        }

        /// <summary>The kitchen list the kitchen keeps, with a feast the colony asked for bought into it while no
        /// feast stands on a table. Without an ask it is the list, untouched.</summary>
        public KitchenList CooksList(IReadOnlyDictionary<string, int> levels = null)
        {
            var asked = FeastAsked;
            // The plain list is returned when nothing is asked, the ask is not a feast, or a feast
            // already stands on a table.
            if (asked.Length == 0 || !IsFeast(asked) || FeastOnTable() != null) return List;
            levels ??= StationLevels();
            return KitchenRules.WithFeast(List, KitchenRules.RecipeFor(asked, Recipes, levels), Recipes, levels);
        }

        /// <summary>What the colony has to cook the list with: the hall's chest, the spare contents of the colony's
        /// other stores, and the carry in the worker's hands.</summary>
        private Dictionary<string, int> HaveForList(IReadOnlyDictionary<string, int> inChest)
        {
            var have = new Dictionary<string, int>(StringComparer.Ordinal);

            // Sums counts per item, ignoring empty names and counts of zero or less.
            void Add(string item, int n)
            {
                if (string.IsNullOrEmpty(item) || n <= 0) return;
                have[item] = have.TryGetValue(item, out var t) ? t + n : n;
            }

            if (inChest != null)
                foreach (var kv in inChest) Add(kv.Key, kv.Value);
            foreach (var store in BuilderTools.ColonyStores(_building.ColonyId, _building, transform.position))
            {
                // The hall's own store is skipped, because its contents come in through the chest
                // argument.
                if (store == null || store.GetComponent<MeadHallModule>() == this) continue;
                foreach (var kv in store.SpareContents(false)) Add(kv.Key, kv.Value);
            }

            // The carry is only added while the worker is loaded.
            if (_workers != null && _workers.FindWorker(out var citizen, out _) == WorkerModule.WorkerState.Loaded)
                foreach (var item in citizen.Carry.ItemNames) Add(item, citizen.Carry.Count(item));
            return have;
        }

        /// <summary>How many settlers the colony has, for the portions: the roster when its town hall stands,
        /// else every settler still standing under the colony's name.</summary>
        public int Settlers()
        {
            var colony = _building.ColonyId;
            // The town hall's roster counts when it stands; otherwise settlers loaded on this
            // machine whose record names the colony.
            var hall = ColonyBuilding.FindTownHall(colony)?.GetComponent<TownHallModule>();
            if (hall != null) return hall.Roster.Entries.Count;
            return Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
        }

        private void OnDestroy() { s_all.Remove(this); }

        /// <summary>The cooking stations, crafting stations, tables and feasts on the floor this building cooks for
        /// are found again. One overlap serves all four lists and the map of station levels, each by its component.</summary>
        public void Rescan()
        {
            // The timer moves on before the validity check, so an invalid hall does not try again
            // on every call.
            _nextScan = Time.time + 5f;
            if (!IsValid) return;
            if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small");
            // The sphere covers the building's room when it has one, its eight metres when it has not.
            var fp = _site != null ? _site.RoomFootprint : null;
            // With a room the sphere sits on the room's centre at post height, with a radius of
            // its half diagonal plus a metre: half sizes 4 and 3 give 5 + 1 = 6. Without a room 9
            // metres covers the eight-metre floor.
            var me = fp != null ? new Vector3(fp.Centre.X, transform.position.y, fp.Centre.Z) : transform.position;
            var radius = fp != null ? Mathf.Sqrt(fp.HalfX * fp.HalfX + fp.HalfZ * fp.HalfZ) + 1f : 9f;
            var count = Physics.OverlapSphereNonAlloc(me, radius, s_hits, s_mask, QueryTriggerInteraction.Collide);
            // A full buffer may have dropped hits, so it is doubled and the query run again until
            // some room is left.
            while (count == s_hits.Length)
            {
                s_hits = new Collider[s_hits.Length * 2];
                count = Physics.OverlapSphereNonAlloc(me, radius, s_hits, s_mask, QueryTriggerInteraction.Collide);
            }

            var stations = new List<CookingStation>();
            var crafting = new List<CraftingStation>();
            var tables = new List<Piece>();
            var feasts = new List<Feast>();
            var seen = new HashSet<Piece>();
            for (var i = 0; i < count; i++)
            {
                if (s_hits[i] == null) continue;
                // Stations are taken from every collider before the piece test below, so a station
                // is found even when its piece was seen already.
                var station = s_hits[i].GetComponentInParent<CookingStation>();
                if (station != null && !stations.Contains(station) && Inside(station)) stations.Add(station);
                var piece = s_hits[i].GetComponentInParent<Piece>();
                // Each piece is handled once however many of its colliders were hit.
                if (piece == null || !seen.Add(piece)) continue;
                if (!Inside(piece)) continue;
                var prefab = Utils.GetPrefabName(piece.gameObject);
                var craft = piece.GetComponent<CraftingStation>();
                // Only cauldrons and preparation tables are kept as crafting stations.
                if (craft != null && prefab is "piece_cauldron" or "piece_preptable") crafting.Add(craft);
                var feast = piece.GetComponent<Feast>();
                // A piece with a Feast is never taken as a table, even if its prefab name looks
                // like one.
                if (feast != null) feasts.Add(feast);
                else if (IsTable(prefab)) tables.Add(piece);
            }

            // Ordered by distance from the post, not the room's centre, so nearest means nearest
            // to the post.
            var from = transform.position;
            stations = stations.OrderBy(s => (s.transform.position - from).sqrMagnitude).ToList();
            crafting = crafting.OrderBy(s => (s.transform.position - from).sqrMagnitude).ToList();
            tables = tables.OrderBy(t => (t.transform.position - from).sqrMagnitude).ToList();
            // Both change flags only decide whether a log line is written.
            var changed = stations.Count != _stations.Count || stations.Any(s => !_stations.Contains(s));
            var craftingChanged = crafting.Count != _crafting.Count || crafting.Any(s => !_crafting.Contains(s)) || tables.Count != _tables.Count || tables.Any(t => !_tables.Contains(t));

            _stations.Clear();
            _stations.AddRange(stations);
            _crafting.Clear();
            _crafting.AddRange(crafting);
            _tables.Clear();
            _tables.AddRange(tables);
            _feasts.Clear();
            _feasts.AddRange(feasts);

            var levels = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var station in stations)
            {
                var name = Utils.GetPrefabName(station.gameObject);
                // Fires and the oven have no upgrades here, so each kind present counts as level
                // 1.
                if (name is "piece_cookingstation" or "piece_cookingstation_iron" or "piece_oven") levels[name] = 1;
            }

            foreach (var station in crafting)
            {
                var name = Utils.GetPrefabName(station.gameObject);
                // The highest level among stations of the same kind is kept.
                levels[name] = Math.Max(levels.TryGetValue(name, out var l) ? l : 0, station.GetLevel(true));
            }

            _levels = levels;
            if (changed) Log.Info($"{_building.TypeId} {_building.Id}: {stations.Count} cooking stations inside");
            if (craftingChanged) Log.Info($"{_building.TypeId} {_building.Id}: kitchen {string.Join(", ", levels.Select(l => $"{l.Key} {l.Value}").ToArray())}; {tables.Count} tables");
        }

        /// <summary>Is this a networked piece on the floor this building cooks for, and so counted for its kitchen.</summary>
        private bool Inside(Component piece)
        {
            // Pieces without a valid network view are left out.
            var view = piece.GetComponent<ZNetView>();
            return view != null && view.IsValid() && Owns(piece);
        }

        /// <summary>Is this piece on the floor this building cooks for - by the house's own rule for a house, its own floor for the Mead Hall.</summary>
        private bool Owns(Component piece)
        {
            // Houses use their own belonging rule; every other building uses the plain floor test.
            if (_site == null || !_site.IsHouse) return Holds(piece.transform.position);
            return HouseGather.Belongs(_site, piece.GetComponent<Piece>());
        }

        /// <summary>Who the asked feast is by: "yule" when Yule asked for it, "" otherwise.</summary>
        public string FeastBy => Zdo?.GetString("vc_feast_by") ?? "";

        /// <summary>How often the owner looks whether Yule asks for a feast or takes one back.</summary>
        private const float YuleCheckSeconds = 5f;
        private float _yuleCheck;
        private int _yuleLookedDay = -1;

        private void Update()
        {
            // Runs at most every five seconds, and only on the owner.
            _yuleCheck -= Time.deltaTime;
            if (_yuleCheck > 0f) return;
            _yuleCheck = YuleCheckSeconds;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _building == null || EnvMan.instance == null) return;
            var now = EnvMan.instance.GetDay();
            // The mark from an earlier Yule ask is read back, together with the day it was asked.
            Yule.ReadAskMark(_nview.GetZDO().GetString("vc_feast_yule"), out var mark, out var asked);
            // A Yule ask that Yule.TakeBack says has lapsed is cleared and nothing else is done
            // this round.
            if (Yule.TakeBack(FeastBy, asked, now))
            {
                _nview.GetZDO().Set("vc_feast_ask", "");
                _nview.GetZDO().Set("vc_feast_by", "");
                Log.Event($"{_building.TypeId} {_building.Id}: yule: the Yule feast not laid on night 1 is taken back");
                return;
            }

            // Asks at most once per in-game day; the day is only recorded once Yule.MayAskFeast
            // has agreed.
            if (_yuleLookedDay == now) return;
            var state = TownHallModule.YuleOf(_building.ColonyId);
            // A cook counts only when the same feast conditions as a colony request also hold.
            var hasCook = HasCook && FeastRules.CanAsk(_building.WorkLevel, PrepTable() != null, FeastAsked.Length > 0, FeastOnTable() != null);
            if (!Yule.MayAskFeast(state, now, FeastAsked, hasCook, mark)) return;
            _yuleLookedDay = now;
            var feast = YuleFeast();
            // The day stays recorded even when nothing can be spared, so it is not tried again
            // until the next day.
            if (feast == null)
            {
                Log.Event($"{_building.TypeId} {_building.Id}: yule: no feast the colony can spare, Yule is at the fire");
                return;
            }

            // The feast is asked in Yule's name and the mark records the Yule year and day.
            _nview.GetZDO().Set("vc_feast_ask", feast.Product);
            _nview.GetZDO().Set("vc_feast_by", "yule");
            _nview.GetZDO().Set("vc_feast_yule", Yule.AskMark(state.YuleYear, now));
            Log.Event($"{_building.TypeId} {_building.Id}: yule: a feast asked for Yule ({feast.Product})");
        }

        /// <summary>The first feast the colony's stores can spare with its settlers' reserve of meals kept back,
        /// that the stations standing can make, or null when none fits.</summary>
        private KitchenRecipe YuleFeast()
        {
            // held counts what may go into a feast; meals counts every store's spare food, for the
            // reserve test.
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            var meals = new Dictionary<string, int>(StringComparer.Ordinal);
            // The hall's own store lends what it can spare for a feast, every other store of the colony its spare contents.
            foreach (var store in BuilderTools.ColonyStores(_building.ColonyId, _building, transform.position))
            {
                if (store == null) continue;
                foreach (var kv in store.SpareContents(false)) AddYule(meals, kv.Key, kv.Value);
                // The hall's own store lends only what SpareForFeast allows per item; every other
                // store lends its spare contents.
                if (store == _building.Storage)
                    foreach (var name in store.Contents().Keys) AddYule(held, name, store.SpareForFeast(name));
                else
                    foreach (var kv in store.SpareContents(false)) AddYule(held, kv.Key, kv.Value);
            }

            // The meals the spare food makes, against the reserve the settlers need.
            var cookable = CookableRaw();
            var mealsMade = KitchenRules.Meals(meals, StorageModule.IsFood, cookable);
            // The meals the spare food makes are weighed against a reserve for the settler count
            // over the configured days.
            var reserve = KitchenRules.Reserve(Settlers(), ColonyConfig.CookReserveDays.Value);
            // The first recipe FeastRules.FeastSpared returns is chosen, or null when it returns
            // none.
            return KitchenRules.FeastSpared(Recipes, StationLevels(), held, mealsMade, reserve, StorageModule.IsFood, cookable, IsFeast).FirstOrDefault();
        }

        private static void AddYule(Dictionary<string, int> into, string item, int n)
        {
            // Counts of zero or less are ignored, so no item is ever added with nothing to spare.
            if (n <= 0) return;
            into[item] = into.TryGetValue(item, out var t) ? t + n : n;
        }
    }
}
