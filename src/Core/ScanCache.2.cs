using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The result of a scan, remembered for a short while so that several askers within
    /// that time share one scan.
    /// </summary>
    public sealed class ScanCache<T>
    {
        private readonly Func<List<T>> _scan;
        private readonly float _maxAgeSeconds;
        private List<T> _items = new List<T>();
        private double _scannedAt = double.NegativeInfinity;

        public ScanCache(Func<List<T>> scan, float maxAgeSeconds)
        {
            _scan = scan;
            _maxAgeSeconds = maxAgeSeconds;
        }

        public IReadOnlyList<T> Get(double now)
        {
            // A clock going backwards also forces a new scan, so a stale result is not kept
            // forever.
            if (now - _scannedAt >= _maxAgeSeconds || now < _scannedAt)
            {
                // A null scan result is stored as empty so callers never see null.
                _items = _scan() ?? new List<T>();
                _scannedAt = now;
            }
            return _items;
        }

        public void Invalidate()
        {
            // Negative infinity makes the next Get always scan.
            _scannedAt = double.NegativeInfinity;
        }
    }
}
