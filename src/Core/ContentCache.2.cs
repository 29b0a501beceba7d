using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Remembers the value last decoded from a blob, so an unchanged blob — the same array or
    /// the same bytes — is not decoded again.
    /// </summary>
    public sealed class ContentCache<T> where T : class
    {
        private byte[] _blob;
        private T _value;

        /// <summary>The decoded value for <paramref name="blob"/>; null for a null blob.</summary>
        public T Get(byte[] blob, Func<byte[], T> decode)
        {
            if (blob == null)
            {
                _blob = null;
                _value = null;
                return null;
            }
            // Same array instance: returned without comparing bytes.
            if (blob == _blob) return _value;
            // Equal bytes in a new array keep the old value and remember the new array, so the
            // next call hits the fast path.
            if (_blob != null && Same(blob, _blob))
            {
                _blob = blob;
                return _value;
            }
            _blob = blob;
            // The decode result is cached even when null, and handed back for an identical blob
            // without decoding again.
            _value = decode(blob);
            return _value;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
