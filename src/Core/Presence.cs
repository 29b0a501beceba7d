using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether someone's presence is known. "Could not look" and "is gone" are different
    /// strengths of evidence.
    /// </summary>
    public enum Presence
    {
        /// <summary>Could not look — not loaded. Says nothing either way.</summary>
        Unknown,

        /// <summary>Looked, and found nobody.</summary>
        Gone,

        /// <summary>Found.</summary>
        Present
    }
}
