using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// A value remembered while a revision number stays the same and worked out again
    /// once it changes.
    /// </summary>
    public sealed class RevisionCache<T> where T : class
    {
        private T _value;
        private uint _revision;

        /// <summary>
        /// The remembered value when the revision has not moved and there is one, the
        /// value <paramref name="read"/> works out otherwise, which becomes the one to
        /// remember.
        /// </summary>
        public T Get(uint revision, Func<T> read)
        {
            // A null value forces a read, so a read that gives null is tried again on every call.
            if (_value == null || revision != _revision)
            {
                _value = read();
                _revision = revision;
            }
            return _value;
        }

        /// <summary>
        /// Forgets the remembered value, so the next asking reads it again.
        /// </summary>
        public void Forget()
        {
            // The revision is kept; clearing the value alone is enough to force a read.
            _value = null;
        }
    }
}
