/*
 * Plans and records hauling errands between storehouses and work sites. CourierTask is one errand:
 * its Key tells errands apart, and Encode and Decode write it as six escaped pipe-separated
 * fields. CourierClaims maps each courier id to the errand he holds and when he took it, hands out
 * the first unheld errand of a plan, expires or forgets holds, and saves itself as tab-separated
 * lines that embed the task encoding. CourierRules holds level-based counts and which site types
 * are producers, while CourierSite, StoreFacts and StoreChest carry planner input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    public static class CourierRules
    {
        public const float FullShare = 0.75f;
        public const int PickupAtLeast = 10;

        // Couriers per storehouse level, and the load a courier carries, growing with the level.
        public static int Couriers(int level) { return GuardLevels.Guards(level); }
        /// <summary>
        /// For example, level 3, carry 20 and perLevel 10 gives 20 + 10 * 2 = 40, if
        /// HutLevels.Clamp leaves 3 as it is.
        /// </summary>
        public static int Load(int level, int carry, int perLevel)
        { return carry + perLevel * (HutLevels.Clamp(level) - 1); }

        // The work sites whose goods a storehouse collects.
        static readonly string[] s_producers = { "lumberjack_hut", "forager_hut", "farm", "miner_hut", "smelter_hut" };
        /// <summary>
        /// Exact match against the producer list; null is never a producer.
        /// </summary>
        public static bool IsProducer(string typeId) { return typeId != null && Array.IndexOf(s_producers, typeId) >= 0; }
        /// <summary>
        /// Settlers carry in their free time only for a storehouse with no courier.
        /// </summary>
        public static bool FreeTimeCarries(bool storehouseHasCourier) { return !storehouseHasCourier; }
        /// <summary>
        /// Only ordinary sites get the switch, never the town hall, builder hut or storehouse.
        /// </summary>
        public static bool HasTakeRestSwitch(bool isTownHall, bool isBuilderHut, bool isStorehouse)
        { return !isTownHall && !isBuilderHut && !isStorehouse; }
    }

    // One errand, exactly as a settler carries it: a whole number of an item from
    // `from` to `to`.
    public sealed class CourierTask
    {
        public string Key
        {
            get
            {
                // Amount is not in the key, so two errands that differ only in amount count as one
                // for claims. For example, Kind 2 from "a" to "b" carrying "wood" with no Need
                // gives "2:a:b:wood".
                return ((int)Kind).ToString(CultureInfo.InvariantCulture) + ":" + From + ":" + To + ":" + (Need.Length > 0 ? Need : Item);
            }
        }
        public string From = "";
        public string To = "";
        public string Item = "";
        // What the errand is for, when that differs from the item carried; the key uses it first.
        public string Need = "";
        public CourierTaskKind Kind;
        public int Amount;

        // A task's one written form, shared by the save file and the claims.
        public string Encode()
        { return string.Join("|", ((int)Kind).ToString(CultureInfo.InvariantCulture), Esc(From), Esc(To), Esc(Item), Esc(Need), Amount.ToString(CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Backslash is escaped first so the later escapes are not doubled. Pipe becomes \p so
        /// fields never hold the separator, and tab and newline are escaped because CourierClaims
        /// uses them as separators.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\t", "\\t").Replace("\n", "\\n"); }
        static string Unesc(string s)
        {
            // A string with no backslash has nothing to undo and is returned unchanged.
            if (s.IndexOf('\\') < 0) { return s; }
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is kept as it is.
                if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
                char n = s[++i];
                // \t, \p and \n map back to their characters. Any other escaped character,
                // including a second backslash, is kept as it is.
                b.Append(n == 't' ? '\t' : (n == 'p' ? '|' : (n == 'n' ? '\n' : n)));
            }
            return b.ToString();
        }
        // Null for a string that is not one — empty fields are real here (no To, no Need).
        public static CourierTask Decode(string text)
        {
            string[] p = (text ?? "").Split('|');
            // Escaping guarantees six fields for anything Encode wrote.
            if (p.Length != 6) { return null; }
            int kind, amount;
            // Kind must lie in 0..5. Amount may be any int, including negative.
            if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out kind) || kind < 0 || kind > 5 || !int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) { return null; }
            CourierTask t = new CourierTask();
            t.Kind = (CourierTaskKind)kind; t.From = Unesc(p[1]); t.To = Unesc(p[2]); t.Item = Unesc(p[3]); t.Need = Unesc(p[4]); t.Amount = amount;
            return t;
        }
    }

    // Which courier holds which errand, and since when.
    public sealed class CourierClaims
    {
        /// <summary>
        /// The default age, in seconds, after which Expire drops a hold.
        /// </summary>
        public const double HoldSeconds = 300d;

        // One courier, one trip at a time.
        public CourierTask For(string courierId)
        {
            Held h;
            // A null or empty id, or a courier holding nothing, gives null.
            return string.IsNullOrEmpty(courierId) || !_held.TryGetValue(courierId, out h) ? null : h.Task;
        }
        public double Since(string courierId)
        {
            Held h;
            // A courier holding nothing reads 0.
            return string.IsNullOrEmpty(courierId) || !_held.TryGetValue(courierId, out h) ? 0d : h.Since;
        }

        // Whoever is holding an errand keeps it until it is done. A courier who just
        // finished his is handed the first errand of the plan nobody holds.
        public CourierTask Assign(System.Collections.Generic.IReadOnlyList<CourierTask> plan, string courierId, double now, string lastDone = "")
        {
            if (string.IsNullOrEmpty(courierId)) { return null; }
            CourierTask held = For(courierId);
            // The hold is released only when lastDone matches its key. Otherwise the held errand
            // is returned even if the plan no longer contains it.
            bool dropped = held != null && !string.IsNullOrEmpty(lastDone) && held.Key == lastDone;
            if (dropped) { _held.Remove(courierId); }
            else if (held != null) { return held; }
            if (plan == null) { return null; }
            // Keys held by every courier. The just-finished key was removed above, so it is added
            // back to keep it from being handed out again at once.
            var taken = new System.Collections.Generic.HashSet<string>(_held.Values.Select(h => h.Task.Key));
            if (dropped) { taken.Add(lastDone); }
            // The first non-null errand in plan order whose key nobody holds, so two couriers
            // never share a key.
            CourierTask chosen = plan.FirstOrDefault(t => t != null && !taken.Contains(t.Key));
            // Since is stamped only on a new claim. Keeping a hold never refreshes it, so Expire
            // counts from the original claim.
            if (chosen != null) { _held[courierId] = new Held { Task = chosen, Since = now }; }
            return chosen;
        }

        public void Release(string courierId) { if (!string.IsNullOrEmpty(courierId)) { _held.Remove(courierId); } }

        // A trip held longer than the hold is dropped.
        public int Expire(double now, double seconds = HoldSeconds)
        {
            // Only holds strictly older than the limit are dropped. The list is materialized first
            // because removing while enumerating a Dictionary throws.
            var gone = _held.Where(h => now - h.Value.Since > seconds).Select(h => h.Key).ToList();
            foreach (string k in gone) { _held.Remove(k); }
            return gone.Count;
        }
        public void Forget(Func<string, bool> stillHired)
        {
            if (stillHired == null) { return; }
            // Drops every courier the predicate rejects. A null predicate leaves all holds in
            // place.
            foreach (string k in _held.Keys.Where(c => !stillHired(c)).ToList()) { _held.Remove(k); }
        }
        public int Count { get { return _held.Count; } }

        /// <summary>
        /// Sorted by courier id in ordinal order, so the listing is stable.
        /// </summary>
        public IEnumerable<KeyValuePair<string, CourierTask>> All { get { return _held.OrderBy(h => h.Key, StringComparer.Ordinal).Select(h => new KeyValuePair<string, CourierTask>(h.Key, h.Value.Task)); } }

        sealed class Held { public CourierTask Task; public double Since; }
        /// <summary>
        /// The only state here, with at most one hold per courier id.
        /// </summary>
        readonly Dictionary<string, Held> _held = new Dictionary<string, Held>();

        // One line per courier: id, since (round-trip, invariant) and the task.
        public string Encode()
        { return string.Join("\n", _held.OrderBy(h => h.Key, StringComparer.Ordinal).Select(h => h.Key + "\t" + h.Value.Since.ToString("R", CultureInfo.InvariantCulture) + "\t" + h.Value.Task.Encode())); }
        /// <summary>
        /// Reverses Encode. Empty or null text gives no claims, and a repeated courier id keeps its
        /// last line.
        /// </summary>
        public static CourierClaims Decode(string text)
        {
            CourierClaims c = new CourierClaims();
            // A line that does not read is skipped.
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] p = line.Split('\t');
                double since;
                // A line needs exactly three fields, a non-empty id and a since value
                // RecordCodec.TryParseFinite accepts. The task field splits cleanly because Esc
                // escapes tabs and newlines.
                if (p.Length != 3 || p[0].Length == 0 || !RecordCodec.TryParseFinite(p[1], out since)) { continue; }
                CourierTask task = CourierTask.Decode(p[2]);
                // A line whose task does not decode is dropped as well.
                if (task != null) { c._held[p[0]] = new Held { Task = task, Since = since }; }
            }
            return c;
        }
    }

    // What the planner knows about one site at a settlement tick.
    public sealed class CourierSite
    {
        public string Id = "";
        public GroundPoint At;
        public bool IsStorehouse;
        public bool IsTownHall;
        public bool IsBuilderHut;
        public bool IsProducer;
        /// <summary>
        /// Starts true for every site.
        /// </summary>
        public bool TakeRest = true;
        public float Fill;
        public List<KeepEntry> Short = new List<KeepEntry>();
        /// <summary>
        /// Counts by item name.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> Spare = new System.Collections.Generic.Dictionary<string, int>();
        // Whether a store may give to this site's need; null takes anything.
        public System.Func<string, bool> CanTake;
    }

    // One storehouse's live state.
    public sealed class StoreFacts
    {
        /// <summary>
        /// Starts at level 1, open and not closing.
        /// </summary>
        public int Level = 1;
        public bool Open = true;
        public bool Closing;
        public string Id = "";
        public Dictionary<string, int> Clearing = new Dictionary<string, int>();
        public Dictionary<string, int> DropOff = new Dictionary<string, int>();
        public List<StoreChest> Chests = new List<StoreChest>();
        public bool InsideHasRoom;
    }

    // A chest's own contents and the room it has for an item; no room rule means no limit.
    public sealed class StoreChest
    {
        public System.Func<string, int> RoomFor;
        /// <summary>
        /// A chest with no room rule reports int.MaxValue, which callers read as no limit.
        /// </summary>
        public int Room(string item) { return RoomFor == null ? int.MaxValue : RoomFor(item); }
        public Dictionary<string, int> Items = new Dictionary<string, int>();
    }
}
