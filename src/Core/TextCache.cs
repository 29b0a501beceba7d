/*
 * Keeps one decoded value for the latest text, so a repeated text skips decoding; null is read as
 * empty. The reference check avoids comparing characters when the same string comes back. Only one
 * text is held, so alternating between two texts decodes every time.
 */
using System;

namespace VikingColonies.Core
{
    // The last text read and the value it decodes to. The same text gives back the held value; a changed text is
    // decoded again.
    public sealed class TextCache<T>
    {
        public TextCache(Func<string, T> decode) { _decode = decode; }

        public T Get(string text)
        {
            text = text ?? "";
            if (_have && (ReferenceEquals(text, _text) || string.Equals(text, _text, StringComparison.Ordinal)))
                return _value;

            _text  = text;
            _value = _decode(text);
            _have  = true;
            return _value;
        }

        private readonly Func<string, T> _decode;
        private string _text;
        private T      _value;
        private bool   _have;
    }
}
