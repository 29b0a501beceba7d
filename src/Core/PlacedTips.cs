using System;

namespace VikingColonies.Core
{
    /// <summary>The tips a newly placed hut still asks Hugin to show.</summary>
    [Flags]
    public enum PlacedTips
    {
        None = 0,
        Builder = 1,
        Storehouse = 2
    }
}
