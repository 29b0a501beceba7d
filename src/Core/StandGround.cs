using System.Collections.Generic;

namespace VikingColonies.Core;

/// <summary>
/// What the colony remembers about running away from one thing and being
/// chased back again.
///
/// Running gets settlers home, and a colony recognises the danger towards
/// its alarm. But a settler who stands up for some things and runs from
/// others can turn on a spot forever: everything chasing them is for them,
/// so each arrival reads as settlers pulling at the coattail to run on.
///
/// Running three times from the same creature in ten minutes is the colony
/// deciding that this one counts, and standing firm against it for as long
/// as the memory lasts.
/// </summary>
public sealed class StandGround
{
    /// <summary>
    /// Times from the same creature within the window before the colony
    /// stands firm against it.
    /// </summary>
    public const int StandAfterFlees = 3;

    /// <summary>
    /// How long the colony remembers, and how long it holds firm for.
    /// </summary>
    public const double MemorySeconds = 600;

    /// <summary>
    /// Flee times per creature kind, pruned to the memory window on each new flee.
    /// </summary>
    private readonly Dictionary<string, List<double>> _flees = new Dictionary<string, List<double>>();
    /// <summary>
    /// The time until which the colony stands firm against each kind.
    /// </summary>
    private readonly Dictionary<string, double> _until = new Dictionary<string, double>();

    /// <summary>
    /// Noted when a settler flees it for real.
    /// </summary>
    public void NoteFlee(string kind, double now)
    {
        if (string.IsNullOrEmpty(kind))
        {
            return;
        }

        if (!_flees.TryGetValue(kind, out List<double> times))
        {
            _flees[kind] = times = new List<double>();
        }

        times.Add(now);
        // Only flees within the last 600 seconds count; the one just added always survives.
        times.RemoveAll(t => t < now - MemorySeconds);
        if (times.Count < StandAfterFlees)
        {
            return;
        }

        // The third recent flee sets a stand until 600 seconds from now, and clearing the times
        // means three more flees are needed to extend it.
        _until[kind] = now + MemorySeconds;
        times.Clear();
    }

    /// <summary>
    /// Whether the colony holds firm against this one.
    /// </summary>
    public bool Standing(string kind, double now)
    {
        // The stand ends strictly at the stored time; an unknown kind is never stood against.
        return !string.IsNullOrEmpty(kind) && _until.TryGetValue(kind, out double until) && now < until;
    }
}
