/*
 * Parses vc_watch's arguments into a request that can't be changed afterwards. On failure, Error
 * holds Usage and Valid is false. "off" sets StopAll, and a zero or negative duration sets Stop
 * for the named target. Any other duration becomes Seconds, clamped between 1 and MaxSeconds.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Globalization;

    // What the vc_watch command in the game asks for: the character to keep watch over and for
    // how long. `vc_watch`'s word "off" stops every watch.
    public sealed class WatchRequest
    {
        public const float DefaultSeconds = 60f;
        public const float MaxSeconds = 600f;
        public const string Usage = "vc_watch <settler|nearest> [seconds] (0 stops that watch), or vc_watch off";

        /// <summary>
        /// Valid false always comes with Error set to Usage; Valid true leaves Error empty.
        /// </summary>
        public bool Valid { get; private set; }
        public string Error { get; private set; } = "";
        public string Target { get; private set; } = "";
        public float Seconds { get; private set; }
        public bool Stop { get; private set; }

        // "off" (vc_watch off): every watch stops, not one character's.
        public bool StopAll { get; private set; }

        public static WatchRequest Parse(string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                return new WatchRequest { Error = Usage };
            }

            // The target is trimmed and taken as written, without checking that it names anyone.
            string target = args[0].Trim();
            // "off" in any case stops every watch, even if a duration follows it.
            if (string.Equals(target, "off", StringComparison.OrdinalIgnoreCase))
            {
                return new WatchRequest { Valid = true, StopAll = true };
            }

            float seconds = DefaultSeconds;
            // Words after the second are ignored, and a missing duration means DefaultSeconds.
            if (args.Length > 1)
            {
                // Invariant: a decimal point whatever the culture.
                if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || float.IsNaN(seconds))
                {
                    // Only unreadable text and NaN fail here. Infinity parses, so "Infinity" is
                    // clamped to MaxSeconds and "-Infinity" stops that watch.
                    return new WatchRequest { Error = Usage };
                }
            }

            // Zero or less stops that character's watch.
            if (seconds <= 0f)
            {
                return new WatchRequest { Valid = true, Target = target, Stop = true };
            }

            // 0.5 gives 1, 90 stays 90, and 9999 gives 600.
            return new WatchRequest
            {
                Valid = true,
                Target = target,
                Seconds = Math.Max(1f, Math.Min(MaxSeconds, seconds)),
            };
        }
    }
}
