/*
 * Counts consecutive Gone reports and confirms a disappearance only once the required number
 * arrive in a row; any other report wipes the count.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Decides whether a citizen counts as gone. A person may be counted gone only after they have
    /// been seen away from the colony in several checks that happened while their area was loaded. One
    /// bad moment — a load that took a second too long, a frame that dropped — then proves nothing by
    /// itself.
    /// </summary>
    public sealed class GoneTracker
    {
        private readonly int _needed;
        private int _streak;

        public GoneTracker(int confirmations = 3)
        {
            // At least one confirmation is always required, so 0 or a negative count behaves like
            // 1.
            _needed = System.Math.Max(1, confirmations);
        }

        public int Streak { get { return _streak; } }
        public Presence Last { get; private set; } = Presence.Unknown;

        /// <summary>Record one check; true once enough checks in a row found them missing.</summary>
        public bool Observe(Presence presence)
        {
            Last = presence;
            // Unknown resets the streak just as Present does, so with 3 needed, the reports Gone,
            // Gone, Unknown, Gone leave a streak of 1. Once the count is reached, each further
            // Gone keeps returning true.
            if (presence != Presence.Gone) { _streak = 0; return false; }
            _streak++;
            return _streak >= _needed;
        }

        /// <summary>Forget the streak — for when people have been placed back where they belong.</summary>
        public void Reset() { _streak = 0; }
    }
}
