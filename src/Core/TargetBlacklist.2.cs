using System.Collections.Generic;

namespace VikingColonies.Core;

/// <summary>
/// Remembers work a settler gave up on, so it does not go straight back to the same work.
/// Nothing else is stopped -- only the work that failed, and only for a while.
/// </summary>
public sealed class TargetBlacklist
{
    private readonly double _durationSeconds;
    private readonly Dictionary<string, double> _blockedUntil = new();

    public TargetBlacklist(double durationSeconds) => _durationSeconds = durationSeconds;

    /// <summary>
    /// Adding again moves the end out from now; it does not add to time left.
    /// </summary>
    public void Add(string id, double now) => _blockedUntil[id] = now + _durationSeconds;

    public bool IsBlocked(string id, double now)
    {
        // A null id is never blocked.
        if (id == null || !_blockedUntil.TryGetValue(id, out var until)) return false;
        if (now < until) return true;
        // An expired entry is dropped on the first look after it ends, so the dictionary only
        // shrinks when asked about.
        _blockedUntil.Remove(id);
        return false;
    }
}
