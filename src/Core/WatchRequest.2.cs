using System;
using System.Globalization;

namespace VikingColonies.Core
{
    // What vc_watch was asked for: a settler and how long to watch it, a stop
    // for that settler's watch, or a stop for every watch.
    public sealed class WatchRequest
    {
        public const float DefaultSeconds = 60f;
        public const float MaxSeconds = 600f;

        // The error given for any request that does not parse.
        public const string Usage = "vc_watch <settler|nearest> [seconds] (0 stops that watch), or vc_watch off";

        public bool Valid { get; private set; }
        public string Error { get; private set; } = "";
        public string Target { get; private set; } = "";

        // Seconds <= 0 stops the watch of this settler.
        public float Seconds { get; private set; }
        public bool Stop { get; private set; }
        public bool StopAll { get; private set; }

        public static WatchRequest Parse(string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
                return new WatchRequest { Error = Usage };

            var target = args[0].Trim();
            if (string.Equals(target, "off", StringComparison.OrdinalIgnoreCase))
                return new WatchRequest { Valid = true, StopAll = true };

            var seconds = DefaultSeconds;
            // Parsed with the invariant culture, so "1.5" works on every locale; NaN is refused
            // because it would pass through the comparisons below.
            if (args.Length > 1 && (!float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out seconds) || float.IsNaN(seconds)))
                return new WatchRequest { Error = Usage };

            // Zero and negative stop the watch rather than clamp; infinity clamps to MaxSeconds.
            if (seconds <= 0)
                return new WatchRequest { Valid = true, Target = target, Stop = true };

            return new WatchRequest
            {
                Valid = true,
                Target = target,
                Seconds = Math.Max(1f, Math.Min(MaxSeconds, seconds)),
            };
        }
    }
}
