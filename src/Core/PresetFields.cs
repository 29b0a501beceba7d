using System;

namespace VikingColonies.Core
{
    /// <summary>The fields of a difficulty preset that a match is bound to.</summary>
    [Flags]
    public enum PresetFields
    {
        HungryWorkSpeed = 1,
        NewcomerFood = 2,
        GearWear = 4,
        YieldScale = 8,
        UpkeepScale = 16,
        DangerShift = 32
    }
}
