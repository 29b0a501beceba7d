/*
 * Static front over one shared SeededStreams instance from TestKit. SetSeed changes the seed that
 * every later call draws from, and For hands out a Random for each purpose and subject name.
 * Value, both Range overloads and NewId all go through that same instance, so the seed has to be
 * set before draws that are meant to repeat.
 */
using System;
using TestKit;

namespace VikingColonies.Core
{
    // ONE place for chance. Set a seed and every stream hangs off it - same
    // seed, same outcomes. The seeded derivation and ids live in TestKit; this
    // wrapper keeps the call sites on VikingColonies types.
    public static class ColonyRandom
    {
        static readonly SeededStreams s_streams = new SeededStreams();

        public static int? Seed { get { return s_streams.Seed; } }

        public static void SetSeed(int? seed) { s_streams.SetSeed(seed); }

        public static Random For(string purpose, string who) { return s_streams.For(purpose, who); }

        /// <summary>One [0,1) draw for a named purpose and subject.</summary>
        public static float Value(string purpose, string who)
        {
            return (float)For(purpose, who).NextDouble();
        }

        // A float in [min, max) for a named purpose and subject.
        public static float Range(string purpose, string who, float min, float max)
        {
            // Scales one Value draw: min 2, max 6 and a draw of 0.25 give 3.
            return min + (max - min) * Value(purpose, who);
        }

        // An integer in [min, maxExclusive) for a named purpose and subject;
        // min when the range is empty.
        public static int Range(string purpose, string who, int min, int maxExclusive)
        {
            // The guard returns min without drawing, e.g. Range(p, w, 5, 5) gives 5; Random.Next
            // would throw when min exceeds maxExclusive.
            return maxExclusive <= min ? min : For(purpose, who).Next(min, maxExclusive);
        }

        // A new id from the seeded streams.
        public static string NewId()
        {
            return s_streams.NewId();
        }

        // 32-bit FNV-1a string hash; delegated so callers keep the name.
        public static uint Fnv1a(string text) { return SeededStreams.Fnv1a(text); }
    }
}
