/*
 * Holds the timing, fading and sizing rules for thralls' speech bubbles, plus a short history of
 * states for display. Reading time goes from Letters, which weights wide scripts, through
 * ReadingSeconds. The spacing between lines comes from NextLineAt and MaySpeak. Visibility comes
 * from Strength, by distance, and WallStrength, by time hidden, with the shared Between helper
 * shaping the distance curves. StateHistory keeps a bounded run of named states with their start
 * times, skipping a state repeated in a row.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // What a thrall's bubble lasts and how far it carries.
    public static class BubbleRules
    {
        public const float BaseSeconds = 1.5f;       // the least any bubble lasts before its letters
        public const float LettersPerSecond = 15f;   // how fast a bubble is read
        public const float FewestSeconds = 3f;
        public const float MostSeconds = 8f;

        // What a wide letter counts next to a Latin one for the reading time.
        public const int WideLetterWeight = 3;

        // The letters of a line as the reading time counts them: a Latin letter is one, a
        // wide (kana, hangul, CJK) letter is WideLetterWeight, and markup and white space
        // count for nothing.
        public static int Letters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int weight = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A '<' with no later '>' is not markup and counts as a letter.
                if (c == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        i = close;   // markup is not a letter
                        continue;
                    }
                }
                // The low half of a surrogate pair is skipped, so the pair counts only once.
                if (char.IsLowSurrogate(c) || char.IsWhiteSpace(c))
                {
                    continue;
                }
                // A surrogate pair is counted once, by its high half.
                weight += IsWide(c) || (char.IsHighSurrogate(c) && IsWidePlane(text, i)) ? WideLetterWeight : 1;
            }
            return weight;
        }

        // Whether the surrogate pair at `i` (its high half) is a CJK ideograph of the
        // supplementary planes.
        private static bool IsWidePlane(string text, int i)
        {
            if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false;
            int cp = char.ConvertToUtf32(text[i], text[i + 1]);
            // Planes 2 and 3 hold the supplementary CJK ideographs; any other pair counts as one
            // letter.
            return cp >= 0x20000 && cp <= 0x3FFFF;
        }

        // Kana, CJK ideographs, hangul syllables and CJK compatibility ideographs.
        private static bool IsWide(char c)
        {
            return (c >= 0x3040 && c <= 0x30FF) || (c >= 0x3400 && c <= 0x9FFF)
                || (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0xF900 && c <= 0xFAFF);
        }

        public static float ReadingSeconds(string text)
        {
            // Example: 30 Latin letters give 1.5 + 2 = 3.5 s, and 10 wide letters weigh 30 and
            // give the same; 'Hi' gives about 1.63 s, which is raised to 3.
            return Clamp(BaseSeconds + Letters(text) / LettersPerSecond, FewestSeconds, MostSeconds);
        }

        // The wait after one line faded before the next may show.
        public const float GapSeconds = 1f;
        public const float NameGap = 6f;     // the tail's end above the nameplate

        // How long a bubble behind a wall keeps full strength ...
        public const float WallHoldSeconds = 1f;

        // ... and over how long it then fades out.
        public const float WallFadeSeconds = 0.5f;

        // How far a bubble carries, in metres.
        public const float Reach = 15f;

        public static float NextLineAt(float lastFadedAt)
        {
            // The gap is counted from when the last line faded, not from when it showed.
            return lastFadedAt + GapSeconds;
        }

        public static bool MaySpeak(float now, float lastFadedAt)
        {
            return now >= NextLineAt(lastFadedAt);
        }

        // How bright a bubble is at this distance: nothing past 15 metres. A thrall's bubble
        // is full out to 12 metres and fades to a third by 15; the others are full out to 6
        // metres, a third at 12 and nothing at 15.
        public static float Strength(BubbleKind kind, float metres)
        {
            // Past 15 m every kind is silent, whatever its curve would give.
            if (metres > 15f)
            {
                return 0;
            }
            if (kind == BubbleKind.Npc)
            {
                // Example: an Npc bubble at 13.5 m is halfway from 1 to a third, so two thirds.
                return Between(metres, 12f, 15f, 1f, 1f / 3f);
            }
            // Example: another kind at 9 m is halfway from 1 to a third, so two thirds; at 13.5 m
            // it is halfway from a third to 0, so a sixth.
            return metres <= 12f
                ? Between(metres, 6f, 12f, 1f, 1f / 3f)
                : Between(metres, 12f, 15f, 1f / 3f, 0f);
        }

        // How bright a bubble is while behind a wall, given for how long it has been hidden:
        // full until then, nothing at once when it was not seen before, else full for
        // WallHoldSeconds and then fading over WallFadeSeconds.
        public static float WallStrength(float secondsBehind, bool seenBefore)
        {
            if (secondsBehind <= 0)
            {
                return 1;
            }
            // Example: seen before and hidden for 1.25 s gives 1 - 0.25 / 0.5 = 0.5; at 1.5 s or
            // more it is 0.
            return seenBefore ? Clamp(1 - (secondsBehind - WallHoldSeconds) / WallFadeSeconds, 0, 1) : 0;
        }

        // The bubble's scale at this distance: full out to 5 metres, three quarters from 15.
        public static float Size(float metres)
        {
            // Example: at 10 m the scale is 0.875.
            return Between(metres, 5f, 15f, 1, 0.75f);
        }

        // Where the tail ends: above the nameplate when there is one, else over the head.
        public static float TailEnd(float? nameTop, float overHead)
        {
            return nameTop.HasValue ? nameTop.Value + NameGap : overHead;
        }

        // One line from `atFrom` at `from` to `atTo` at `to`, held at the ends outside them.
        private static float Between(float x, float from, float to, float atFrom, float atTo)
        {
            if (x <= from) return atFrom;
            if (x >= to) return atTo;
            // Every call here passes `from` below `to`, so the division never meets zero.
            return atFrom + (atTo - atFrom) * (x - from) / (to - from);
        }

        private static float Clamp(float x, float low, float high)
        {
            if (x < low) return low;
            if (x > high) return high;
            return x;
        }
    }

    // The last states something was in, each with the time it was reached.
    public sealed class StateHistory
    {
        private readonly int _capacity;
        private readonly List<string> _states = new List<string>();
        private readonly List<double> _times = new List<double>();

        public StateHistory(int capacity = 10)
        {
            // At least one entry is kept, even for a capacity of 0 or less.
            _capacity = Math.Max(1, capacity);
        }

        // The same state in a row keeps the time it was first reached.
        public void Add(string state, double at)
        {
            // Null is stored as empty text, which Lines shows as '-'.
            state = state ?? "";
            // Only the newest entry is compared, so a state that returns after another one is
            // added again.
            if (_states.Count > 0 && _states[_states.Count - 1] == state)
            {
                return;
            }
            _states.Add(state);
            _times.Add(at);
            // The oldest entry is dropped, from both lists together, so states and times stay
            // paired by index.
            if (_states.Count > _capacity)
            {
                _states.RemoveAt(0);
                _times.RemoveAt(0);
            }
        }

        // From the newest, each with how long ago it was reached.
        public List<string> Lines(double now, Func<string, string> words)
        {
            var lines = new List<string>();
            for (int i = _states.Count - 1; i >= 0; i--)
            {
                // `words` turns a state into display text; without it the raw state is shown.
                string state = _states[i].Length == 0 ? "-" : (words != null ? words(_states[i]) : _states[i]);
                lines.Add(state + " (" + Ago(now - _times[i]) + ")");
            }
            return lines;
        }

        private static string Ago(double seconds)
        {
            // Under two minutes the time is shown in whole seconds and otherwise in whole minutes;
            // a time in the future shows as 0 s ago. Example: 95 gives '95 s ago' and 200 gives '3
            // min ago'.
            return seconds < 120
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} s ago", Math.Max(0, seconds))
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} min ago", seconds / 60);
        }
    }
}
