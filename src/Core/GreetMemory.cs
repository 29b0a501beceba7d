/*
 * Keeps a per-settler, per-player record of the day of the last greeting. ShouldGreet only reads
 * it, so the caller must call Mark after greeting or the same greeting repeats.
 */
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    /// <summary>Remembers the day each settler last greeted each player, so a greeting comes once a
    /// day and only when the player is near.</summary>
    public sealed class GreetMemory
    {
        /// <summary>
        /// Any day other than the stored one counts as a new day, and no stored entry means never
        /// greeted; the distance bound is inclusive.
        /// </summary>
        public bool ShouldGreet(string settlerId, long playerId, int today, float distance)
            => distance <= FreeTimeRules.LookAtPlayer && (!_greeted.TryGetValue(Key(settlerId, playerId), out var day)
                || day != today);

        public void Mark(string settlerId, long playerId, int today)
            => _greeted[Key(settlerId, playerId)] = today;

        private static string Key(string settlerId, long playerId)
            => settlerId + "|" + playerId.ToString(CultureInfo.InvariantCulture);

        private readonly Dictionary<string, int> _greeted = new Dictionary<string, int>();
    }
}
