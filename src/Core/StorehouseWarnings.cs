using System;

namespace VikingColonies.Core;

/// <summary>The tooltip's two straight answers.</summary>
public static class StorehouseWarnings
{
    /// <summary>A colony with no Storehouse, or with no couriers and nothing held, gets no
    /// warning; a full store says so first, then anything still held.</summary>
    public static StorehouseWarning For(bool hasStorehouse, bool storeFull, int couriers, int holding)
    {
        // Math.Max folds both counts: only when both couriers and holding are zero or below is
        // there nothing to warn about.
        if (!hasStorehouse || Math.Max(couriers, holding) <= 0) return StorehouseWarning.None;
        if (storeFull) return StorehouseWarning.Full;
        // A store that is not full but has couriers and nothing held gets no warning.
        return holding > 0 ? StorehouseWarning.Holding : StorehouseWarning.None;
    }
}
