/*
 * Tells vc_preview when a design's support has settled: once the count of standing pieces and the
 * sum of their support have held still for a while, or, failing that, after two minutes.
 */
using System;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Fed one reading a second (seconds since the pieces went up, how many stand, the sum of
    /// their support); Settled turns true when the last readings agree for QuietSeconds, or at
    /// GiveUpSeconds with GaveUp set.
    /// </summary>
    internal sealed class PreviewSettle
    {
        private const float QuietSeconds = 10f;
        private const float GiveUpSeconds = 120f;
        // A support sum that moves less than this share between readings counts as still.
        private const float StillShare = 0.01f;

        private int _standing = -1;
        private float _sum;
        private float _stillSince;

        public bool Settled { get; private set; }
        public bool GaveUp { get; private set; }

        public void Add(float seconds, int standing, float sum)
        {
            bool still = standing == _standing && Math.Abs(sum - _sum) <= StillShare * Math.Max(1f, Math.Abs(_sum));
            // A change starts the quiet time again from this reading.
            if (!still) _stillSince = seconds;
            _standing = standing;
            _sum = sum;
            if (seconds - _stillSince >= QuietSeconds) Settled = true;
            else if (seconds >= GiveUpSeconds) Settled = GaveUp = true;
        }
    }
}
