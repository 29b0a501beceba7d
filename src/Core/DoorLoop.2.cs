namespace VikingColonies.Core
{
    // Tells when a settler heading for a door keeps getting no nearer to it.
    //
    // Each check for the same key counts as a pass unless the settler got at
    // least Nearer metres closer than its best so far, which starts the count
    // again. A new key, or a gap longer than LoopGap, starts over.
    public sealed class DoorLoop
    {
        public const int Passes = 3;
        public const float Nearer = 1f;
        public const double LoopGap = 30.0;
        public const double NoWayFor = 300.0;

        private string _key;
        private int _passes;
        private float _best;
        private double _last;

        // True once Passes checks in a row got no nearer; the count then starts
        // over.
        public bool Passed(string key, float distance, double now)
        {
            // A first call always resets, since _key starts null.
            if (key != _key || now - _last > LoopGap)
            {
                _key = key;
                _passes = 0;
                // Starting at MaxValue means the first check always counts as getting nearer and
                // sets the count to 1.
                _best = float.MaxValue;
            }

            // Only a gain of more than Nearer resets the count; small steps closer still count as
            // a pass.
            if (distance < _best - Nearer)
            {
                _best = distance;
                _passes = 1;
            }
            else _passes++;

            _last = now;
            if (_passes < Passes)
                return false;

            // Clearing the key makes the next call start fresh.
            _key = null;
            return true;
        }

        public void Arrived()
        {
            _key = null;
        }
    }
}
