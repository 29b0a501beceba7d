/*
 * Times how long someone has been still finishing without a break and stops asking after 60
 * seconds of it. A false stillFinishing restarts the count, but giving up lasts until Reset.
 */
namespace VikingColonies.Core
{
    // How long we wait for one still finishing before giving up; seconds.
    public sealed class FinishingClock
    {
        public const float Limit = 60f;
        public bool Asks { get { return !_gaveUp; } }

        // Whether one more tick is to be asked of them.
        public bool Wait(bool stillFinishing, float now)
        {
            if (_gaveUp) { return false; }
            if (!stillFinishing) { _since = -1f; return false; }
            if (_since < 0f) { _since = now; }
            // First seen still finishing at 10, ticks are asked for until now reaches 70.
            if (now - _since < Limit) { return true; }
            _gaveUp = true;
            return false;
        }

        // Back to the starting state.
        public void Reset()
        {
            _since = -1f;
            _gaveUp = false;
        }

        float _since = -1f;
        bool _gaveUp;
    }
}
