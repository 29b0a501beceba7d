/*
 * Keeps the list a scan function returns and hands it out again until it is maxAgeSeconds old,
 * measured on the clock the caller passes to Get. A clock that has gone backwards also forces a
 * new scan, a null scan result is kept as an empty list, and Invalidate makes the very next Get
 * scan whatever the time.
 */
using System;
using System.Collections.Generic;
namespace VikingColonies.Core
{
    public sealed class ScanCache<T>
    {
        private readonly Func<List<T>> _scan;
        private readonly float _maxAgeSeconds;
        private List<T> _items = new List<T>();
        /// <summary>
        /// Negative infinity makes the first Get scan whatever now is.
        /// </summary>
        private double _scannedAt = double.NegativeInfinity;
        // The cached list. Callers only read it, and only within one tick, so
        // handing over the one list is safe and saves copying it every time.
        public ScanCache(Func<List<T>> scan, float maxAgeSeconds)
        {
            _scan = scan;
            _maxAgeSeconds = maxAgeSeconds;
        }
        public IReadOnlyList<T> Get(double now)
        {
            // `now` jumps backwards when a world is loaded again; a list made
            // against the old clock would otherwise stay in place a long time.
            if (now - _scannedAt >= _maxAgeSeconds || now < _scannedAt)
            {
                _items = _scan() ?? new List<T>();
                _scannedAt = now;
            }
            return _items;
        }
        public void Invalidate() { _scannedAt = double.NegativeInfinity; }
    }
}
