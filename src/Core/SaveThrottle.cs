/*
 * Limits one entity's saves to one per half second. A refused SaveNow marks a save as waiting; Due
 * turns true once the gap has passed, Saved records a save made and clears the wait, and Forget
 * drops it.
 */
namespace VikingColonies.Core
{
    // One per saved entity; seconds.
    public sealed class SaveThrottle
    {
        public const float Gap = 0.5f;
        float _last = float.NegativeInfinity;
        bool _waiting;

        // Whether the save is done now. When it is not, the owner asks again
        // once the window has run out -- a change that fell inside the window
        // must not be lost just because it came after the last of them.
        public bool SaveNow(float now)
        {
            if (now - _last >= Gap)
            {
                Saved(now);
                return true;
            }
            _waiting = true;
            return false;
        }
        /// <summary>
        /// Saved at 1.0 and refused at 1.2, Due is true from 1.5.
        /// </summary>
        public bool Due(float now) { return _waiting && now - _last >= Gap; }
        public void Saved(float now)
        {
            _last = now;
            _waiting = false;
        }
        public void Forget() { _waiting = false; }
    }
}
