namespace VikingColonies.Core
{
    // Several save requests close together must not write a file each, but the
    // last one must still be written.
    public sealed class SaveThrottle
    {
        public const float Gap = 0.5f;
        float _last = float.NegativeInfinity;
        bool _waiting;

        // True when the caller must write now; false means: a write is owed at or
        // after the last write + Gap, and the caller must call Due() until then.
        public bool SaveNow(float now)
        {
            // _last starts at negative infinity, so the very first request always writes at once.
            if (now - _last >= Gap)
            {
                Saved(now);
                return true;
            }
            // A request inside the gap only marks a write as owed. Later requests in the same gap
            // collapse into that one write.
            _waiting = true;
            return false;
        }

        // True while a write is owed and the gap has passed.
        public bool Due(float now)
        {
            return _waiting && now - _last >= Gap;
        }

        // The caller wrote the file.
        public void Saved(float now)
        {
            _last = now;
            _waiting = false;
        }

        // Whatever was owed is dropped.
        public void Forget()
        {
            _waiting = false;
        }
    }
}
