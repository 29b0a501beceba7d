/*
 * Caches one reference-type value per source revision, calling the reader again only when the
 * revision changes or the value was dropped.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// A slot that re-reads its value only when its source's revision has changed.
    /// </summary>
    public sealed class RevisionCache<T> where T : class
    {
        private T _value;
        private uint _revision;

        /// <summary>The cached value, re-read only when <paramref name="revision"/> is not the one it was read at.</summary>
        public T Get(uint revision, Func<T> read)
        {
            // A null value always forces a read. A reader that returns null is therefore called
            // again on every Get. The first Get always reads, even at revision 0.
            if (_value == null || revision != _revision)
            {
                _value = read();
                _revision = revision;
            }

            return _value;
        }

        /// <summary>Drop the value — the next read reads it again even at a revision it has already seen.</summary>
        public void Forget()
        {
            _value = null;
        }
    }
}
