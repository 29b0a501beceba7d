using System;
using System.Collections.Generic;

namespace VikingColonies.Core;

/// <summary>Where a settler takes a meal when their own chest is full: a Storehouse kept free first, then the Town Hall, then the nearest chest with room.</summary>
public static class FullChest
{
    public static string Choose(IReadOnlyList<ChestRoom> chests, GroundPoint me)
    {
        if (chests == null)
        {
            return null;
        }

        // A Storehouse is a place a colony keeps free; a Town Hall as well when it has no Storehouse.
        foreach (ChestRoom chest in chests)
        {
            // The first Storehouse in the list with room is taken, nearest or not.
            if (chest.IsStorehouse && chest.HasRoom)
            {
                return chest.BuildingId;
            }
        }

        foreach (ChestRoom chest in chests)
        {
            // Only reached when no Storehouse has room; again the first in list order.
            if (chest.IsTownHall && chest.HasRoom)
            {
                return chest.BuildingId;
            }
        }

        string nearest = null;
        float best = float.MaxValue;
        foreach (ChestRoom chest in chests)
        {
            ChestRoom c = chest;
            if (!c.HasRoom)
            {
                continue;
            }

            // Flat distance on X and Z, as in StockRuns.
            float dist = (float)Math.Sqrt((c.At.X - me.X) * (c.At.X - me.X) + (c.At.Z - me.Z) * (c.At.Z - me.Z));
            if (dist < best)
            {
                best = dist;
                nearest = c.BuildingId;
            }
        }

        // Null when no chest has room.
        return nearest;
    }
}
