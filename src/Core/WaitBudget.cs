/*
 * Tracks one wait for something in the world. It is built with a budget, fed Tick repeatedly with
 * the frame time, the frame rate and whether the area is loaded, and checked through Expired. Note
 * then gives the closing log line, if any.
 */
namespace VikingColonies.Core
{
    // How long to wait for something in the world, in seconds. Loaded time is
    // counted at a share of real time that falls with the frame rate (down to a
    // third), so a slow game waits longer in real seconds. Time with the area not
    // loaded counts apart, and ends the wait once it reaches a multiple of the budget.
    public sealed class WaitBudget
    {
        public float Seconds { get; }
        // The real seconds waited.
        public float Waited { get; private set; }
        // The seconds counted while the area was loaded.
        public float Counted { get; private set; }
        // The real seconds the area was not loaded for.
        public float Unloaded { get; private set; }

        public const float FullFps = 60f;
        public const float LeastShare = 1f / 3f;
        // A wait ends once the area has been unloaded for this many times its budget.
        public const float UnloadedLimit = 5f;
        public const float SlowSeconds = 10f;

        public WaitBudget(float seconds) { Seconds = seconds; }

        /// <summary>
        /// The small margins absorb float drift. A 10 s budget ends after 10 counted seconds or 50
        /// unloaded ones.
        /// </summary>
        public bool Expired => Counted >= Seconds - 0.0001f || Unloaded >= Seconds * UnloadedLimit - 0.001f;

        public void Tick(float dt, float fps, bool areaLoaded)
        {
            Waited += dt;
            // Unloaded time never adds to Counted.
            if (!areaLoaded) { Unloaded += dt; return; }
            // At 30 fps the share is 0.5, so a 10 s budget takes 20 real seconds; at 10 fps the
            // share of 1/6 is lifted to 1/3, taking 30 s.
            float share = fps >= FullFps ? 1f : fps / FullFps;
            if (share < LeastShare) share = LeastShare;
            Counted += dt * share;
        }

        // The line a wait's end prints, or nothing. A wait that gave up is always
        // told; one that was met only when it took long enough to be worth a note.
        public string Note(string what, bool met)
        {
            if (!met) return $"gave up after {Waited:0} s waiting for {what}" + Why();
            // Since && binds tighter than ||, a met wait stays silent if it took under 10 s, or if
            // it counted under half its budget with barely any unloaded time.
            if (Waited < SlowSeconds || Counted < Seconds * 0.5f && Unloaded < 0.5f) return null;
            return $"waited {Waited:0} s for {what}" + Why();
        }

        private string Why()
        {
            // Unloaded time is the reason given first, ahead of a slow game.
            if (Unloaded >= 0.5f) return $" (its area not loaded for {Unloaded:0} s)";
            if (Counted < Waited - 0.5f) return $" ({Counted:0} s of its {Seconds:0} counted: a slow game)";
            return "";
        }
    }
}
