/*
 * Turns raw network counters into running totals and a single log line. PerKeyCounter and
 * PerSecondTally each build a total out of values that are read again and again. Line divides the
 * measured totals by the elapsed seconds to give rates, using the invariant culture so the text
 * reads the same on every machine.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>Adds up how far a value moved since it was last read, per key.</summary>
    public sealed class PerKeyCounter
    {
        private readonly Dictionary<object, int> _last = new Dictionary<object, int>();

        public long Total { get; private set; }

        public void Read(object key, int now)
        {
            // The first read for a key only records a baseline, and each later read adds the
            // change since the previous one; reads of 10 then 25 add 15, and a drop adds a
            // negative change.
            if (_last.TryGetValue(key, out var last)) Total += now - last;
            _last[key] = now;
        }
    }

    /// <summary>Adds up the last second's count each time a timer wraps around.</summary>
    public sealed class PerSecondTally
    {
        private float _lastTimer = -1f;

        public long Total { get; private set; }

        public void Read(float timer, long lastSecond)
        {
            // A timer reading lower than the last one means it wrapped, so the finished second's
            // count is added once; the very first call only records the timer.
            if (_lastTimer >= 0f && timer < _lastTimer) Total += lastSecond;
            _lastTimer = timer;
        }
    }

    /// <summary>
    /// How much the colony costs to keep together on the network, measured in bytes
    /// and objects per second.
    ///
    /// Kept pure so a test can say what the line reads.
    /// </summary>
    public static class NetMeasure
    {
        /// <summary>The one line the server's log gets, with every number rounded to what it can tell.</summary>
        /// <param name="campChanges">
        /// How many times the camp's object was sent while it was measured: -2 if the camp
        /// unloaded meanwhile, any other negative number if no camp was loaded.
        /// </param>
        public static string Line(double seconds, long sentBytes, long recvBytes,
            long sentObjects, long recvObjects, long campChanges, int campBytes,
            int settlers, int settlerBytes)
        {
            // Returning here keeps every rate below from dividing by zero or by a negative time.
            if (seconds <= 0) return "vc_netstat: nothing measured (no time passed)";
            string camp;
            if (campChanges == -2) camp = "the camp unloaded meanwhile";
            else if (campChanges < 0) camp = "no camp loaded";
            else
            {
                // An upper bound that assumes the whole camp object went out on each change; 20
                // changes of 2048 bytes over 60 s is 40960 bytes, about 0.7 KB/s.
                double sent = (double)campChanges * campBytes;
                camp = FormattableString.Invariant($"the camp's object {(double)campBytes / 1024d:0.0} KB, changed {campChanges} times ({campChanges * 60.0 / seconds:0.0} a minute; ") +
                    FormattableString.Invariant($"sent whole each time, at most {sent / seconds / 1024d:0.0} KB/s") +
                    (sentBytes > 0 ? FormattableString.Invariant($", {Math.Round(100 * sent / sentBytes):0}% of what was sent)") : ")");
            }
            // The per-object size is an average and is skipped at zero settlers, which avoids
            // dividing by zero.
            string who = settlers > 0
                ? FormattableString.Invariant($"{settlers} settlers' objects {(double)settlerBytes / settlers / 1024d:0.0} KB each")
                : "0 settlers' objects";
            return FormattableString.Invariant($"vc_netstat: over {seconds:0} s: sent {sentBytes / seconds / 1024d:0.0} KB/s ({(sentObjects) / seconds:0.0} objects/s), ") +
                   FormattableString.Invariant($"received {recvBytes / seconds / 1024d:0.0} KB/s ({recvObjects / seconds:0.0} objects/s); ") +
                   camp + "; " + who;
        }
    }
}
