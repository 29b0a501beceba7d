// Stand-in for BepInEx.Configuration.AcceptableValueBase: what values a setting accepts, and the nearest accepted one.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        /// <summary>The value itself when accepted, else the nearest accepted value.</summary>
        public abstract object Clamp(object value);

        /// <summary>The "# Acceptable ..." comment line written above the setting in its file.</summary>
        public abstract string ToDescriptionString();
    }
}
