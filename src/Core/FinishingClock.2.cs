namespace VikingColonies.Core
{
    // How long a settler's hands wait on a thing that refuses to be finished.
    // Past the limit the settler gives up on it for good, until Reset.
    public sealed class FinishingClock
    {
        public const float Limit = 60f;
        float _since = -1f;
        bool _gaveUp;

        // True while the settler has not yet given up.
        public bool Asks
        {
            get { return !_gaveUp; }
        }

        /// <summary>
        /// Returns true while the settler should keep waiting. The clock starts on the first
        /// still-finishing call and a stop in finishing rewinds it, so only an unbroken 60 seconds
        /// gives up.
        /// </summary>
        public bool Wait(bool stillFinishing, float now)
        {
            if (_gaveUp)
                return false;
            if (!stillFinishing)
            {
                _since = -1f; // it finished: this was a wait, not a stuck
                return false;
            }
            // A negative start means no wait is running, since a real start time is never below
            // zero.
            if (_since < 0f)
                _since = now;
            if (now - _since < Limit)
                return true;
            _gaveUp = true; // one held object must not stop the others
            return false;
        }

        // A fresh start: the settler is no longer one that was given up on.
        public void Reset()
        {
            _since = -1f;
            _gaveUp = false;
        }
    }
}
