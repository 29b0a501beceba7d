/*
 * Holds two lists of the dead. DeathList keeps ids as a saved string. Keepsakes maps each id to
 * its keepsake, refuses one from an earlier life than the one it holds, and encodes in ordinal key
 * order so the same contents always give the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A saved, comma-separated list of citizen ids, newest first and never more than the ceiling.
    public static class DeathList
    {
        public const int MaxRemembered = 200;

        public static List<string> Parse(string saved)
        {
            // Blanks are dropped and repeats keep their first place, so a corrupted save is
            // cleaned on every read.
            return (saved ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct()
                                .Take(MaxRemembered).ToList();
        }

        // Newest first, and never more than the ceiling.
        public static string Add(string saved, string citizenId)
        {
            var ids = Parse(saved);
            // An empty or known id returns the cleaned list unchanged. Example: 200 ids plus a new
            // one drops the oldest, which is the last.
            if (string.IsNullOrEmpty(citizenId) || ids.Contains(citizenId)) return string.Join(",", ids);
            ids.Insert(0, citizenId);
            return string.Join(",", ids.Take(MaxRemembered));
        }
    }

    // One keepsake per citizen id.
    public sealed class Keepsakes
    {
        readonly Dictionary<string, string> _byId = new Dictionary<string, string>();

        public int Count { get { return _byId.Count; } }
        public string Get(string citizenId) { return citizenId != null && _byId.TryGetValue(citizenId, out var r) ? r : null; }

        // Stores the newer copy; one from an earlier life than the one held is refused.
        public bool Set(string citizenId, string keepsake)
        {
            if (string.IsNullOrEmpty(citizenId) || string.IsNullOrEmpty(keepsake)) return false;
            // An identical copy is reported as no change. A copy that will not decode, or a copy
            // from the same life, replaces the one held.
            if (_byId.TryGetValue(citizenId, out var held) && held == keepsake) return false;
            if (held != null)
            {
                var have = CitizenRecord.Decode(keepsake);
                if (have != null)
                {
                    var was = CitizenRecord.Decode(held);
                    if (was != null && have.Life < was.Life) return false;   // a stale copy of him
                }
            }
            _byId[citizenId] = keepsake;
            return true;
        }

        // Keeps only the given ids; says whether any went.
        public bool Retain(ICollection<string> members)
        {
            // Any id not among members is removed.
            var gone = _byId.Keys.Where(id => !members.Contains(id)).ToList();
            foreach (var id in gone) _byId.Remove(id);
            return gone.Count > 0;
        }

        public string Encode()
        {
            return RecordCodec.Encode(_byId.OrderBy(k => k.Key, StringComparer.Ordinal));
        }

        public static Keepsakes Decode(string text)
        {
            var r = new Keepsakes();
            // Empty keys or values are skipped, and a later duplicate overwrites an earlier one.
            foreach (var kv in RecordCodec.Decode(text)) if (kv.Key.Length > 0 && kv.Value.Length > 0) r._byId[kv.Key] = kv.Value;
            return r;
        }
    }
}
