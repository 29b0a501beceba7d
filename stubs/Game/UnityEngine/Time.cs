// Stand-in for UnityEngine.Time: game time, advanced by HostLoop one fixed step a frame, scaled by timeScale.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static double timeValue;
        internal static double unscaledTimeValue;
        internal static double fixedTimeValue;
        internal static float deltaTimeValue;
        internal static float unscaledDeltaTimeValue;
        internal static bool inFixedStep;
        private static float scale = 1f;
        private static readonly Stopwatch frameClock = Stopwatch.StartNew();

        public static float time => inFixedStep ? (float)fixedTimeValue : (float)timeValue;
        public static double timeAsDouble => inFixedStep ? fixedTimeValue : timeValue;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaTimeValue;
        public static float unscaledTime => (float)unscaledTimeValue;
        public static double unscaledTimeAsDouble => unscaledTimeValue;
        public static float unscaledDeltaTime => unscaledDeltaTimeValue;
        /// <summary>
        /// The same as the frame's deltaTime here; Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTimeValue;
        public static float fixedTime => (float)fixedTimeValue;
        public static double fixedTimeAsDouble => fixedTimeValue;
        public static float fixedUnscaledTime => (float)unscaledTimeValue;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// Scaled time since start here; Unity counts from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => (float)timeValue;
        public static bool inFixedTimeStep => inFixedStep;
        public static int frameCount { get; internal set; }
        public static int renderedFrameCount => frameCount;
        public static int captureFramerate { get; set; }

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        private static double lastRealtime;

        /// <summary>The host's unscaled time plus the real time spent inside the current frame, never going back.</summary>
        public static double realtimeSinceStartupAsDouble
        {
            get
            {
                var now = unscaledTimeValue + frameClock.Elapsed.TotalSeconds;
                if (now < lastRealtime) now = lastRealtime;
                lastRealtime = now;
                return now;
            }
        }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        internal static void BeginFrame(float step)
        {
            frameCount++;
            frameClock.Restart();
            unscaledDeltaTimeValue = step;
            unscaledTimeValue += step;
            deltaTimeValue = step * scale;
            timeValue += deltaTimeValue;
        }
    }
}
