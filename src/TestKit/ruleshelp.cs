/*
 * Two test helpers. RuleWatch checks named rules and prints a failure line at most once per rule
 * and subject within a repeat interval, and it counts how many frames in a row a condition has
 * held. SeededStreams gives each purpose-and-name pair its own random generator built only from
 * the seed, so a seeded run repeats exactly. Callers pass the current time into Emit and keep the
 * lines it adds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TestKit {

// A set of self-checking rules. Each rule can be switched off by name. Each line for a
// rule and subject is printed at most once per repeat interval. Reset starts the whole
// board afresh.
public sealed class RuleWatch
{
    readonly string _name;
    readonly double _repeatSeconds;
    /// <summary>
    /// The names of rules that are switched off. A rule is on whenever its name is not here, so a
    /// name that is not in Rules also counts as on.
    /// </summary>
    readonly HashSet<string> _off = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The last time a line was printed, keyed by "rule|subject", in the same units as the now
    /// passed to Emit.
    /// </summary>
    readonly Dictionary<string, double> _lastLine = new Dictionary<string, double>(StringComparer.Ordinal);
    // How many frames in a row each (kind, subject) has held.
    readonly Dictionary<string, Dictionary<string, int>> _looks =
        new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

    /// <summary>
    /// A null rules list becomes an empty one. A name that appears twice makes ToDictionary throw.
    /// </summary>
    public RuleWatch(string name, IEnumerable<string> rules, double repeatSeconds)
    {
        _name = name ?? "watchdog";
        Rules = (rules ?? new string[0]).ToList();
        _repeatSeconds = repeatSeconds;
        // Seen holds only the rules given here and starts each at zero. Emit counts a rule outside
        // this list without adding a key for it.
        Seen = Rules.ToDictionary(r => r, r => 0, StringComparer.Ordinal);
    }

    public IReadOnlyList<string> Rules { get; }
    // rule -> lines printed (a rule pinned on some subject may print for each)
    public Dictionary<string, int> Seen { get; }

    // The line a rule prints; subject detail goes here, never into the rule name.
    public string Line(string rule, string details) => _name + ": FAIL " + rule + " (" + details + ")";

    public bool IsOn(string rule) => !_off.Contains(rule);

    /// <summary>
    /// Returns false and changes nothing for a rule not in Rules, so a misspelt name cannot switch
    /// off a real rule.
    /// </summary>
    public bool SetRule(string rule, bool on)
    {
        if (!Rules.Contains(rule)) return false;
        if (on) _off.Remove(rule); else _off.Add(rule);
        return true;
    }

    /// <summary>
    /// Every rule is switched on again, the repeat timers and frame counts are dropped, and Seen
    /// keeps its keys but goes back to zero.
    /// </summary>
    public void Reset()
    {
        _off.Clear();
        _lastLine.Clear();
        _looks.Clear();
        foreach (string r in Rules) Seen[r] = 0;
    }

    // Whether a condition has held on `looks` frames in a row for this kind and subject.
    // A frame on which it does not hold starts the count again.
    public bool Held(string kind, string subject, bool holds, int looks = 2)
    {
        Dictionary<string, int> probe;
        if (!_looks.TryGetValue(kind, out probe))
            _looks[kind] = probe = new Dictionary<string, int>(StringComparer.Ordinal);
        // A null subject is stored as "", so null and "" share one count.
        string s = subject ?? "";
        // With looks 2, the first holding frame stores 1 and returns false, and the second stores
        // 2 and returns true. A frame that does not hold in between sends the next holding frame
        // back to 1.
        if (!holds) { probe.Remove(s); return false; }
        probe.TryGetValue(s, out int n);
        probe[s] = n + 1;
        return n + 1 >= looks;
    }

    // Drop the frame counts of subjects that are not there any more, so a subject that
    // leaves and comes back is watched from its first frame again.
    public void Forget(string kind, ICollection<string> present)
    {
        if (!_looks.TryGetValue(kind, out Dictionary<string, int> probe)) return;
        // The keys to drop are copied first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (string k in probe.Keys.Where(k => !present.Contains(k)).ToList()) probe.Remove(k);
    }

    // A rule fired; printed at most once per rule-and-subject within the repeat interval to
    // keep the log short. Subject, when given, names the one thing that broke when several
    // broke at once; the detail goes in the line, not the rule name.
    public void Emit(List<string> lines, double now, string rule, string subject, string details)
    {
        if (!IsOn(rule)) return;
        string key = rule + "|" + subject;
        // With _repeatSeconds 10, a line printed at now 0 is suppressed at 5 and printed again at
        // 10, since 10 - 0 < 10 is false.
        if (_lastLine.TryGetValue(key, out double t) && now - t < _repeatSeconds) return;
        // The timer is set only when a line prints, so suppressed calls do not push the next
        // allowed print later.
        _lastLine[key] = now;
        if (Seen.ContainsKey(rule)) Seen[rule]++;
        lines.Add(Line(rule, details));
    }
}

// ------------------------------------------------------------------------------------------
//  Every random choice a test tool makes takes a generator from here. With a seed, each
//  purpose-and-name pair gets its own generator, derived from the seed and the pair alone,
//  so asking for one never advances another and the same run repeats step for step. With
//  no seed they all share one ordinary unseeded generator.
// ------------------------------------------------------------------------------------------
public sealed class SeededStreams
{
    /// <summary>
    /// Every unseeded request gets this one generator, so with no seed each request advances the
    /// others.
    /// </summary>
    readonly Random _unseeded = new Random();
    readonly Dictionary<string, Random> _streams = new Dictionary<string, Random>(StringComparer.Ordinal);

    public int? Seed { get; private set; }

    public void SetSeed(int? seed)
    {
        Seed = seed;
        // Cached generators are dropped so that the next For call rebuilds each one from the new
        // seed. Setting the same seed again restarts every stream from its first value.
        _streams.Clear();
    }

    // The generator for this purpose and name; unseeded when there is no seed.
    public Random For(string purpose, string who)
    {
        if (!Seed.HasValue) return _unseeded;
        string key = purpose + "|" + who;
        if (!_streams.TryGetValue(key, out Random r))
        {
            unchecked
            {
                // The text hashed is the seed, then "|" and the key. For example, seed 42 with
                // purpose "ids" and who "" hashes "42|ids|", which is the same on every run.
                uint h = Fnv1a(Seed.Value.ToString(CultureInfo.InvariantCulture) + "|" + key);
                // The mask clears the top bit, so the Random seed is never negative.
                _streams[key] = r = new Random((int)(h & 0x7FFFFFFF));
            }
        }
        return r;
    }

    // A stable hex identifier from the session seed; null with no seed.
    public string NewId()
    {
        if (!Seed.HasValue) return null;
        var g = new byte[16];
        // Each call advances the "ids" stream, so ids differ within a run but repeat in the same
        // order under the same seed. Format "N" gives 32 hex digits with no hyphens.
        For("ids", "").NextBytes(g);
        return new Guid(g).ToString("N");
    }

    public static uint Fnv1a(string text)
    {
        unchecked
        {
            // Each UTF-8 byte is XORed in and the result is multiplied, and the unchecked block
            // lets the product wrap. Null hashes like "".
            uint h = 2166136261; foreach (byte b in Encoding.UTF8.GetBytes(text ?? "")) { h ^= b; h *= 16777619; }
            return h;
        }
    }
}
}
