using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The ids of colonists whose body has gone, saved comma-separated, without duplicates and
    /// at most <see cref="MaxRemembered"/> of them.
    /// </summary>
    public static class DeathList
    {
        /// <summary>How many ids are remembered.</summary>
        public const int MaxRemembered = 200;

        /// <summary>
        /// Ids are trimmed and duplicates dropped in order of first appearance before the cap is
        /// applied.
        /// </summary>
        public static List<string> Parse(string saved) =>
            (saved ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct()
            .Take(MaxRemembered).ToList();

        /// <summary>The list with one id added, newest first, at most <see cref="MaxRemembered"/> ids.</summary>
        public static string Add(string saved, string citizenId)
        {
            var ids = Parse(saved);
            // An id already listed stays where it is rather than moving to the front.
            if (string.IsNullOrEmpty(citizenId) || ids.Contains(citizenId)) return string.Join(",", ids);
            ids.Insert(0, citizenId);
            // At the cap, the oldest id falls off the end.
            return string.Join(",", ids.Take(MaxRemembered));
        }
    }

    /// <summary>
    /// The colony's keepsakes: one encoded record per fallen colonist, keyed by their id.
    /// </summary>
    public sealed class Keepsakes
    {
        private readonly Dictionary<string, string> _byId = new Dictionary<string, string>();

        /// <summary>Kept colonists.</summary>
        public int Count => _byId.Count;

        /// <summary>Their keepsake, null for a colonist with none.</summary>
        public string Get(string citizenId) =>
            citizenId != null && _byId.TryGetValue(citizenId, out string kept) ? kept : null;

        /// <summary>
        /// Lays a colonist's keepsake. False where nothing changed, and where the new record is of
        /// an earlier life than the one already kept.
        /// </summary>
        public bool Set(string citizenId, string keepsake)
        {
            if (string.IsNullOrEmpty(citizenId) || string.IsNullOrEmpty(keepsake) ||
                _byId.TryGetValue(citizenId, out string old) && old == keepsake) return false;
            if (old != null)
            {
                var proposed = CitizenRecord.Decode(keepsake);
                var kept = CitizenRecord.Decode(old);
                // When either record does not decode, the new one replaces the old.
                if (proposed != null && kept != null && proposed.Life < kept.Life) return false;
            }
            _byId[citizenId] = keepsake;
            return true;
        }

        /// <summary>Keeps only the keepsakes of the given members. False where nothing changed.</summary>
        public bool Retain(ICollection<string> members)
        {
            // Ids are gathered first because the dictionary cannot change while it is read.
            var lost = _byId.Keys.Where(id => !members.Contains(id)).ToList();
            foreach (string id in lost) _byId.Remove(id);
            return lost.Count > 0;
        }

        /// <summary>The saved field, ordered by id.</summary>
        public string Encode() => RecordCodec.Encode(_byId.OrderBy(k => k.Key, StringComparer.Ordinal));

        /// <summary>A field decoded, skipping entries with an empty id or value.</summary>
        public static Keepsakes Decode(string text)
        {
            var keepsakes = new Keepsakes();
            foreach (var kept in RecordCodec.Decode(text))
                if (kept.Key.Length > 0 && kept.Value.Length > 0) keepsakes._byId[kept.Key] = kept.Value;
            return keepsakes;
        }
    }
}
