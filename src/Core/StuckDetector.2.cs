using System;

namespace VikingColonies.Core;

/// <summary>
/// Knows when a settler has stopped getting closer to where it meant to go. Progress is
/// distance to the target measured against the closest it has been, NOT speed -- a path
/// walked round in circles has plenty of speed and still is not getting anywhere.
/// </summary>
public sealed class StuckDetector
{
    private readonly float _minProgress;   // [m] closer than the best counts as progress
    private readonly double _timeout;      // [s] without progress before calling it stuck

    private float _best = float.MaxValue;
    private double _lastProgress = double.NaN;

    public StuckDetector(float minProgressMeters = 0.5f, double timeoutSeconds = 10.0)
    {
        _minProgress = minProgressMeters;
        _timeout = timeoutSeconds;
    }

    public void Reset()
    {
        _best = float.MaxValue;
        _lastProgress = double.NaN;
    }

    /// <param name="distance">distance to the target right now, [m]</param>
    /// <param name="now">clock, [s]</param>
    /// <returns>true when the settler should stop trying this route</returns>
    public bool Update(float distance, double now)
    {
        // The first call only sets the best and the clock. After that, progress needs the distance
        // below the best by more than the minimum; e.g. best 10 m with 0.5 needs under 9.5 m.
        if (double.IsNaN(_lastProgress) || distance < _best - _minProgress)
        {
            _best = Math.Min(_best, distance);
            _lastProgress = now;
            return false;
        }
        // A settler walking away or circling never beats the best, so it times out after the
        // timeout from the last real progress.
        return now - _lastProgress >= _timeout;
    }
}
