/*
 * Tracks a guard's recent blocks in a queue of timestamps and keeps a time until which his shield
 * arm stays down; Blocked and Raised must be given the same clock. Guarding combines that state
 * with the time since his own blow and any guard time left.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>A guard's shield arm: whether blocking has let it drop.</summary>
    /// <remarks>Blocked counts the blows his shield turns aside (3 within 3 s and he
    /// lowers it for 1.5 s); Raised says it is not down now.</remarks>
    public sealed class ShieldGuard
    {
        public const int Blocks = 3;
        public const double Within = 3;
        public const double Lowered = 1.5;

        readonly Queue<double> _blocks = new Queue<double>();
        /// <summary>
        /// Negative infinity keeps the arm raised before any block has been counted.
        /// </summary>
        double _downUntil = double.NegativeInfinity;

        /// <summary>False while the arm is lowered after three blocks within three
        /// seconds; true again once the lowered time has passed.</summary>
        public bool Raised(double now) { return now >= _downUntil; }

        /// <summary>A blow was turned aside: count it, and lower the arm if that is the
        /// third within the last seconds (the count starts over with it).</summary>
        public void Blocked(double now)
        {
            _blocks.Enqueue(now);
            // Entries more than Within seconds older than this block fall away, while one exactly
            // 3 s old stays. Example: blocks at 0, 1 and 2.9 lower the arm until 4.4; blocks at 0,
            // 2 and 3.5 leave only two in the queue.
            while (_blocks.Count > 0 && now - _blocks.Peek() > Within) { _blocks.Dequeue(); }
            if (_blocks.Count < Blocks) { return; }

            _downUntil = now + Lowered;
            _blocks.Clear();
        }

        /// <summary>Seconds after his own blow during which he guards without a guard
        /// timer (Pause), and after which he does not guard at all (SwingOverdue).</summary>
        public const float Pause = 0.5f;
        public const float SwingOverdue = 2.5f;

        /// <summary>The shield defends while the arm is raised and his own blow is less
        /// than SwingOverdue ago, and either within Pause of it or with guard time left.</summary>
        public static bool Guarding(bool raised, float sinceOwnBlow, float guardLeft)
        {
            // Example: raised, 1.0 s after his own blow and no guard time left gives false; with
            // 0.2 s of guard time left it gives true; at 2.5 s or later it is false whatever is
            // left.
            return raised && sinceOwnBlow < SwingOverdue && (sinceOwnBlow < Pause || guardLeft > 0f);
        }
    }
}
