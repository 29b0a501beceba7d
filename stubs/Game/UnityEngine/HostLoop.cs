// The engine stand-in's own frame loop (no Unity type): the host calls Frame() or Run(seconds); each frame runs
// Start, FixedUpdate, Update, Invokes, coroutines, LateUpdate and due Destroys on live scripts, and advances Time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class HostLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, double due)> pendingDestroys = new List<(Object, double)>();

        /// <summary>Unscaled seconds one frame lasts.</summary>
        public static float FrameStep { get; set; } = 0.02f;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        internal static long FixedStepCount { get; private set; }

        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroys.Add((target, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        private static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return new List<MonoBehaviour>(behaviours);
        }

        private static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.isActiveAndEnabled;

        /// <summary>One frame of the engine.</summary>
        public static void Frame()
        {
            Time.BeginFrame(FrameStep);
            RunStarts();

            // Fixed steps due by now.
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue + 1E-7)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                FixedStepCount++;
                Time.inFixedStep = true;
                try
                {
                    foreach (var mb in Live())
                        if (Runs(mb) && mb.started) Call(mb, "FixedUpdate");
                    foreach (var mb in Live())
                        if (!mb.destroyed) mb.StepCoroutines(Coroutine.Phase.Fixed);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }

            foreach (var mb in Live())
                if (Runs(mb) && mb.started) Call(mb, "Update");
            foreach (var mb in Live())
                if (!mb.destroyed) mb.RunInvokes();
            foreach (var mb in Live())
                if (!mb.destroyed) mb.StepCoroutines(Coroutine.Phase.Update);
            foreach (var mb in Live())
                if (Runs(mb) && mb.started) Call(mb, "LateUpdate");
            foreach (var mb in Live())
                if (!mb.destroyed) mb.StepCoroutines(Coroutine.Phase.EndOfFrame);

            RunDestroys();
        }

        /// <summary>Runs frames until the given seconds of game time have passed (unscaled time when paused).</summary>
        public static void Run(float seconds)
        {
            if (seconds <= 0f) return;
            if (Time.timeScale <= 0f)
            {
                var frames = (int)Math.Ceiling(seconds / FrameStep - 1E-6);
                for (var i = 0; i < frames && !QuitRequested; i++) Frame();
                return;
            }
            var end = Time.timeValue + seconds - 1E-6;
            while (Time.timeValue < end && !QuitRequested)
            {
                Frame();
                if (Time.timeScale <= 0f) break;
            }
        }

        /// <summary>The end: OnApplicationQuit on every script, then every object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Shutdown()
        {
            QuitRequested = true;
            foreach (var mb in Live())
                if (!mb.destroyed && mb.awoken) ScriptMessages.Call(mb, "OnApplicationQuit");
            foreach (var go in GameObject.LiveObjects())
                if (!go.destroyed && go.transform.parent == null) go.DestroyNow();
            pendingDestroys.Clear();
        }

        private static void RunStarts()
        {
            // Scripts added by a Start get theirs in the same pass.
            for (var pass = 0; pass < 16; pass++)
            {
                var any = false;
                foreach (var mb in Live())
                {
                    if (mb.started || !Runs(mb)) continue;
                    mb.started = true;
                    any = true;
                    ScriptMessages.Call(mb, "Start");
                }
                if (!any) break;
            }
        }

        private static void Call(MonoBehaviour mb, string message)
        {
            if (ScriptMessages.Has(mb, message)) ScriptMessages.Call(mb, message);
        }

        private static void RunDestroys()
        {
            if (pendingDestroys.Count == 0) return;
            var now = Time.timeAsDouble + 1E-7;
            var due = pendingDestroys.FindAll(p => p.due <= now);
            pendingDestroys.RemoveAll(p => p.due <= now);
            foreach (var (target, _) in due)
                if (!target.destroyed) target.DestroyNow();
        }
    }
}
