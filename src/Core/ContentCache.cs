/*
 * Memoises the decode of a byte array, keyed on its contents: Get returns the held value for the
 * same array or an equal copy, decodes anything new, and forgets everything on null.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Decodes a replicated value once, rather than every frame it is used: the owner still uploads the
    /// same bytes many times a second, and the decode is the expensive part.
    ///
    /// A value with the same bytes as the last decoded one is accepted even when it arrives as a
    /// different array. A value with other bytes is decoded and remembered in its place.
    ///
    /// A null value means nothing has been uploaded yet, and clears what was held.
    /// </summary>
    public sealed class ContentCache<T> where T : class
    {
        private byte[] _blob;
        private T _value;

        public T Get(byte[] blob, Func<byte[], T> decode)
        {
            if (blob == null)
            {
                _blob = null;
                _value = null;
                return null;
            }
            // The same array reference is the cheap path. An equal copy is adopted as _blob, so
            // the next call with that array takes this path without comparing bytes.
            if (blob == _blob) { return _value; }
            if (_blob != null && Same(blob, _blob)) { _blob = blob; return _value; }

            _blob = blob;
            _value = decode(blob);
            return _value;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Lengths are compared first, then byte by byte, stopping at the first difference.
            if (a.Length != b.Length) { return false; }
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) { return false; }
            }
            return true;
        }
    }
}
