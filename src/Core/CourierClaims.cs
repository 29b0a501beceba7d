using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{

    /// <summary>
    /// One courier errand; its wire form is pipe-separated fields, each text field escaped.
    /// </summary>
    public sealed class CourierTask
    {
        public CourierTaskKind Kind;
        public string From = "", To = "";

        /// <summary>A step's item, or empty.</summary>
        public string Item = "";

        /// <summary>The need the errand serves — used in the task's identity in place of the item when set.</summary>
        public string Need = "";
        public int Amount;

        /// <summary>
        /// A task's IDENTITY — Kind plus the places and the need (or item). The claim set
        /// (<see cref="CourierClaims"/>) keys claims by this.
        /// </summary>
        public string Key => ((int)Kind).ToString(CultureInfo.InvariantCulture) + ":" + From + ":" + To
                             + ":" + (Need.Length > 0 ? Need : Item);

        /// <summary>
        /// The fields joined with '|'; a backslash, '|', tab or newline inside a field is escaped,
        /// so ids containing any of them survive the round trip.
        /// </summary>
        public string Encode() =>
            string.Join("|", new[]
            {
                ((int)Kind).ToString(CultureInfo.InvariantCulture),
                Esc(From), Esc(To), Esc(Item), Esc(Need),
                Amount.ToString(CultureInfo.InvariantCulture)
            });

        /// <summary>
        /// The backslash is doubled first; doing it after the others would double the backslashes
        /// they add.
        /// </summary>
        private static string Esc(string s)
            => (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\t", "\\t").Replace("\n", "\\n");

        private static string Unesc(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept as is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char k = s[++i];
                // Any other escaped character stands for itself, which is how a doubled backslash
                // becomes one.
                sb.Append(k == 'p' ? '|' : k == 't' ? '\t' : k == 'n' ? '\n' : k);
            }
            return sb.ToString();
        }

        public static CourierTask Decode(string text)
        {
            var p = (text ?? "").Split('|');
            // Escaping removes raw '|' from fields, so a valid task always splits into exactly six
            // parts.
            if (p.Length != 6
                || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kind)
                || kind < 0 || kind > 5
                || !int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
                return null;
            return new CourierTask { Kind = (CourierTaskKind)kind, From = Unesc(p[1]), To = Unesc(p[2]),
                Item = Unesc(p[3]), Need = Unesc(p[4]), Amount = amount };
        }
    }

    /// <summary>
    /// What each courier is holding, and the whole rule for the claim: a courier who has no
    /// claim takes the top unclaimed task, and a courier who has one keeps it — so two
    /// couriers on the same errand is impossible rather than dealt with.
    /// </summary>
    /// <remarks>
    /// A claim ends when its step is carried, when it is released, when its courier is no longer
    /// hired, or when nothing has come of it for <see cref="HoldSeconds"/>.
    /// </remarks>
    public sealed class CourierClaims
    {
        /// <summary>Nothing has come of an errand in this long — the board moves on.</summary>
        public const double HoldSeconds = 5.0 * 60.0;

        /// <summary>Since when each courier (id) has held their task, and which one.</summary>
        private readonly Dictionary<string, Held> _held = new Dictionary<string, Held>();

        private sealed class Held
        {
            public CourierTask Task;

            /// <summary>The game's clock when the claim was taken.</summary>
            public double Since;
        }

        /// <summary>How many claims are held — read-only.</summary>
        public int Count => _held.Count;

        /// <summary>Every held claim, courier-sorted.</summary>
        public IEnumerable<KeyValuePair<string, CourierTask>> All
            => _held.OrderBy(h => h.Key, StringComparer.Ordinal).Select(h => new KeyValuePair<string, CourierTask>(h.Key, h.Value.Task));

        /// <summary>The task a given courier is holding, or null.</summary>
        public CourierTask For(string courierId)
            => string.IsNullOrEmpty(courierId) || !_held.TryGetValue(courierId, out var x) ? null : x.Task;

        /// <summary>The game's clock at which the given courier claimed their task, or 0.</summary>
        public double Since(string courierId)
            => string.IsNullOrEmpty(courierId) || !_held.TryGetValue(courierId, out var x) ? 0d : x.Since;

        /// <summary>
        /// The one decision: what the courier carries NEXT.
        /// </summary>
        /// <remarks>
        /// <paramref name="lastDone"/> — the key of the step just carried — lets the courier move
        /// on without a full re-plan: the finished step is skipped even if the plan still lists it.
        /// </remarks>
        public CourierTask Assign(IReadOnlyList<CourierTask> plan, string courierId, double now, string lastDone = "")
        {
            if (string.IsNullOrEmpty(courierId)) return null;
            var mine = For(courierId);
            // Only a HELD task can be the one just carried — a lastDone with no matching claim
            // does not advance.
            bool advance = mine != null && !string.IsNullOrEmpty(lastDone) && mine.Key == lastDone;
            // The finished claim is dropped before choosing, so it does not block the next task.
            if (advance) _held.Remove(courierId);
            else if (mine != null) return mine; // work on it still
            if (plan == null) return null;
            // Keys held by other couriers are excluded, so two couriers never hold the same key.
            var taken = new HashSet<string>(_held.Values.Select(h => h.Task.Key));
            // The just-finished key is barred too, so a plan that still lists it is not picked
            // again.
            if (advance) taken.Add(lastDone);
            var next = plan.FirstOrDefault(t => t != null && !taken.Contains(t.Key));
            // Nothing free leaves the courier without a claim and returns null.
            if (next != null) _held[courierId] = new Held { Task = next, Since = now };
            return next;
        }

        /// <summary>Let a courier's task go.</summary>
        public void Release(string courierId) { if (!string.IsNullOrEmpty(courierId)) _held.Remove(courierId); }

        /// <summary>Let every claim older than <paramref name="seconds"/> go. Returns the count let go.</summary>
        /// <param name="now">The game's clock, in seconds.</param>
        public int Expire(double now, double seconds = HoldSeconds)
        {
            // Strictly older than the window: a claim exactly HoldSeconds old is kept.
            var stale = _held.Where(h => (now - h.Value.Since) > seconds)
                             .Select(h => h.Key).ToList();
            foreach (var k in stale) _held.Remove(k);
            return stale.Count;
        }

        /// <summary>Let go every claim whose courier is no longer hired, as asked of
        /// <paramref name="stillHired"/> by id.</summary>
        public void Forget(Func<string, bool> stillHired)
        {
            if (stillHired == null) return;
            // The keys are copied to a list first so removal does not change the dictionary while
            // iterating it.
            foreach (var gone in _held.Keys.Where(c => !stillHired(c)).ToList()) _held.Remove(gone);
        }

        /// <summary>Encode — one line per claim, courier-sorted (Ordinal), so writes don't churn:
        /// "id \t since \t task".</summary>
        public string Encode()
            => string.Join("\n", _held.OrderBy(h => h.Key, StringComparer.Ordinal)
                                      .Select(h => h.Key + "\t" + h.Value.Since.ToString("R", CultureInfo.InvariantCulture) + "\t" + h.Value.Task.Encode()));

        /// <summary>Parse a stored claim set (empty lines and anything unreadable are skipped).</summary>
        public static CourierClaims Decode(string text)
        {
            var c = new CourierClaims();
            foreach (var line in (text ?? "").Split('\n'))
            {
                // "id \t since \t task"
                var fields = line.Split('\t');
                if (fields.Length != 3 || fields[0].Length == 0
                    || !RecordCodec.TryParseFinite(fields[1], out double since)) continue;
                var task = CourierTask.Decode(fields[2]);
                if (task == null) continue;
                // A later line for the same courier replaces an earlier one.
                c._held[fields[0]] = new Held { Task = task, Since = since };
            }
            return c;
        }
    }
}
