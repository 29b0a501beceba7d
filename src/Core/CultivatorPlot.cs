/*
 * Holds one worker's state on the plot he is cultivating. Arrive starts a plot and back-dates its
 * clock by the time already worked. MaySwing gates each swing on both the plot's worked time and
 * the real time since the last swing, and Swung records one. Resume restarts the clock after a
 * break, Left marks the plot abandoned and Clear drops it. Swings, lead and PushedOff stay as they
 * are until the next Arrive.
 */
namespace VikingColonies.Core
{
    // The plot a worker is cultivating, with his own clock on it and the swings he has
    // made there.
    public sealed class CultivatorPlot
    {
        // The plot being worked, or "" when there is none.
        public string Place { get; private set; } = "";

        // How many swings the worker has done on his plot.
        public int Swings { get; private set; }

        // How long he may draw the first swing before it is due.
        public float Lead { get; private set; }

        // Whether work on this plot has begun.
        public bool Begun(string place)
        {
            // An empty Place means there is no plot, so an empty place never counts as begun.
            return Place.Length > 0 && place == Place;
        }

        // His own clock on the plot.
        private float _startedAt;

        public float Spent(float now) { return now - _startedAt; }

        // Whether the worker was taken away from the plot before finishing it.
        public bool PushedOff { get; private set; }

        // Whether the worker may swing now.
        public bool MaySwing(bool inRightHand, bool inAttack, float worked, float plotSeconds, float now)
        {
            // worked is the plot's own worked time, and it is what SwingNow receives as the time
            // at the plot.
            if (!inRightHand || inAttack || Place.Length == 0 || worked >= plotSeconds)
            {
                return false;
            }
            // The gap between swings is kept whatever the plot's clock says.
            if (now - _lastSwingAt < CultivatorHand.SwingGapSeconds)
            {
                return false;
            }
            return CultivatorHand.SwingNow(worked, plotSeconds, Swings, Lead, false);
        }

        /// <summary>
        /// Starts at negative infinity so the first swing after Arrive or Resume always passes the
        /// gap check.
        /// </summary>
        private float _lastSwingAt = float.NegativeInfinity;

        // A swing landed.
        public void Swung(float now)
        {
            Swings++;
            _lastSwingAt = now;
        }

        // He begins a plot; if it is the plot he is already on, nothing is restarted.
        // Returns whether the plot was begun.
        public bool Arrive(string place, float worked, float now, float lead)
        {
            // Arriving again at the same plot keeps its swings, lead and clock. A null place is
            // stored as "" and so leaves no plot.
            if (place == Place)
            {
                return false;
            }
            Place = place ?? "";
            Swings = 0;
            Lead = lead;
            PushedOff = false;
            // Time already worked on the plot counts as spent.
            _startedAt = now - worked;
            _lastSwingAt = float.NegativeInfinity;
            return true;
        }

        // Work on the current plot taken up again, keeping the time already worked.
        public void Resume(float worked, float now)
        {
            if (Place.Length > 0)
            {
                _startedAt = now - worked;
                _lastSwingAt = float.NegativeInfinity;
            }
        }

        // He left the plot before finishing it.
        public void Left(string place) { if (Place.Length > 0 && place == Place) { PushedOff = true; } }

        // The plot is done with.
        public void Clear() { Place = ""; }
    }
}
