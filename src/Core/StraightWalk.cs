using System;

namespace VikingColonies.Core;

/// <summary>
/// The last-resort way around: if a settler has not moved for a while, hop, and on the
/// next stop step a little off the line -- two sidesteps to the first side, then two to
/// the other, so the walk does not flip back and forth every time.
/// </summary>
public sealed class StraightWalk
{
    public const double CheckSeconds = 1.0;
    public const float Progress = 0.25f;   // [m] moved since the last check counts as walking
    public const double AsideSeconds = 0.8;

    /// <summary>
    /// Position at the last check; moved is measured from here, not from where the walk started.
    /// </summary>
    private float _x, _z;
    private double _checkAt;
    private double _asideUntil = double.NegativeInfinity;
    private int _firstSide = 1;

    public int Side { get; private set; } = 1;

    public void Start(float x, float z, double now, int firstSide)
    {
        _x = x; _z = z;
        _checkAt = now;
        _asideUntil = double.NegativeInfinity;
        _stops = 0;
        _asides = 0;
        // Any non-negative side counts as +1, so 0 starts to the first side rather than standing
        // still.
        _firstSide = firstSide >= 0 ? 1 : -1;
        Side = _firstSide;
    }

    public UnstuckMove Next(float x, float z, double now)
    {
        // While we step off, keep stepping off until that ends.
        if (now < _asideUntil) return UnstuckMove.Sidestep;
        if (now - _checkAt < CheckSeconds) return UnstuckMove.None;
        var moved = Math.Sqrt((x - _x) * (x - _x) + (z - _z) * (z - _z));
        _x = x; _z = z;
        _checkAt = now;
        // Walking again clears the stop count, so the next stop starts with a hop again; the aside
        // count is kept, so sidesteps go on alternating.
        if (moved >= Progress) { _stops = 0; return UnstuckMove.None; }
        _stops++;
        // Odd stops hop and even stops sidestep: hop, step, hop, step.
        if (_stops % 2 == 1) return UnstuckMove.Hop;
        // Two sidesteps to one side, then two to the other.
        Side = _asides / 2 % 2 == 0 ? _firstSide : -_firstSide;
        _asides++;
        // Sidestep lasts AsideSeconds and returns early at the top of Next until then, without
        // moving the check.
        _asideUntil = now + AsideSeconds;
        return UnstuckMove.Sidestep;
    }

    private int _stops, _asides;
}
