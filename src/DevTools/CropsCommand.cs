/*
 * Logs one line for each build piece of the Cultivator item, then prints a count to the console.
 * Each line says whether the mod's CropList includes the piece, matched by prefab name through a
 * HashSet. It also shows what the plant grows into, whether that grown prefab or the piece itself
 * can be picked, and the piece's cost.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_crops: lists the Cultivator's pieces — name, what grows into
    /// them, whether the plant yields (pickable), whether the plant itself yields, what that costs, whether
    /// it's already a farm's crop — and CropList.Crops, for filling in the entries.
    /// </summary>
    internal sealed class CropsCommand : ConsoleCommand
    {
        public override string Name => "vc_crops";
        public override string Help => "VikingColonies: list the Cultivator's pieces and which the Farm's list takes as crops (into the log).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Unity's bool conversion makes a missing ObjectDB, a missing item, or a missing
            // ItemDrop all end at "no Cultivator".
            var tool = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            var table = tool ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { BuildCommand.Print("vc_crops: no Cultivator"); return; }
            var crops = new System.Collections.Generic.HashSet<string>(CropList.Crops.Select(c => c.Piece));
            foreach (var p in table.m_pieces.Where(x => x != null))
            {
                var plant = p.GetComponent<Plant>();
                var pickable = p.GetComponent<Pickable>();
                // Only the first non-null grown prefab is examined.
                var grown = plant != null && plant.m_grownPrefabs != null ? plant.m_grownPrefabs.FirstOrDefault(g => g != null) : null;
                var grownPickable = grown != null ? grown.GetComponent<Pickable>() : null;
                var piece = p.GetComponent<Piece>();
                // Costs are joined as amount and item name, so two resources of 1 and 2 read as "1
                // A+2 B"; a piece with no resource list gets an empty string.
                var cost = piece != null && piece.m_resources != null
                    ? string.Join("+", piece.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_amount + " " + r.m_resItem.name))
                    : "";
                Log.Event("vc_crops: " + p.name + ": " + (crops.Contains(p.name) ? "CROP" : "not a crop") + "; plant " + (plant != null)
                    + " (grows into " + (grown != null ? grown.name : "-") + ", "
                    + "pickable " + (grownPickable != null) + (grownPickable != null && grownPickable.m_itemPrefab != null ? " " + grownPickable.m_itemPrefab.name : "") + "); "
                    + "itself pickable " + (pickable != null) + (pickable != null && pickable.m_itemPrefab != null ? " " + pickable.m_itemPrefab.name + (pickable.m_respawnTimeMinutes > 0 ? " regrows" : "") : "") + "; costs " + cost);
            }
            // The piece total includes null entries, which the loop skipped.
            BuildCommand.Print("vc_crops: " + table.m_pieces.Count + " Cultivator pieces, " + crops.Count + " crops (see the log)");
        }
    }
}
