/*
 * Logs one line for each non-null piece in the Cultivator's build table. Each line says whether
 * the piece's prefab name is among the Farm list's crop pieces, whether it is a Plant and what its
 * grown form gives when picked, whether the piece itself is pickable and regrows, and what it
 * costs. The console only gets totals, so the details must be read from the log. Without ObjectDB,
 * or without a Cultivator that has a piece table, it prints one message and stops.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools {
    /// <summary>
    /// <c>vc_crops</c> — lists the Cultivator's plantable pieces and marks which the Farm's
    /// list takes as crops (to spot a seed item that has no crop prefab beside it).
    /// </summary>
    internal sealed class CropsCommand : ConsoleCommand {
        public override string Name => "vc_crops";
        public override string Help => "VikingColonies: list the Cultivator's pieces and which the Farm's list takes as crops (into the log).";
        public override bool IsCheat => true;

        public override void Run(string[] args) {
            GameObject cultivator = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            PieceTable table = cultivator != null ? cultivator.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) {
                BuildCommand.Print("vc_crops: no Cultivator");
                return;
            }
            // The Farm list's piece names go into a set, so each piece needs only one lookup. A
            // name listed twice counts once, so the printed crop count is of distinct names.
            HashSet<string> crops = new HashSet<string>(CropList.Crops.Select(c => c.Piece));
            foreach (GameObject piece in table.m_pieces.Where(p => p != null)) {
                Plant plant = piece.GetComponent<Plant>();
                Pickable itself = piece.GetComponent<Pickable>();
                // Only the first non-null grown prefab is examined, so a plant with several grown
                // variants is described by that one alone; '-' is logged when there is none.
                GameObject grown = plant != null && plant.m_grownPrefabs != null
                    ? plant.m_grownPrefabs.FirstOrDefault(g => g != null) : null;
                Pickable fromGrown = grown != null ? grown.GetComponent<Pickable>() : null;
                Piece p = piece.GetComponent<Piece>();
                // The cost joins amount-and-item pairs with '+', so resources of 1 and 5 give "1
                // <item>+5 <item>". Entries with no item are dropped, and a prefab without a Piece
                // logs an empty cost.
                string cost = p != null && p.m_resources != null
                    ? string.Join("+", p.m_resources.Where(r => r.m_resItem != null)
                          .Select(r => r.m_amount + " " + r.m_resItem.name))
                    : "";
                Log.Event($"vc_crops: {piece.name}: {(crops.Contains(piece.name) ? "CROP" : "not a crop")}; "
                          + $"plant {plant != null} (grows into {(grown != null ? grown.name : "-")}, "
                          + $"pickable {fromGrown != null}{(fromGrown != null && fromGrown.m_itemPrefab != null ? " " + fromGrown.m_itemPrefab.name : "")}); "
                          + $"itself pickable {itself != null}{(itself != null && itself.m_itemPrefab != null ? " " + itself.m_itemPrefab.name + (itself.m_respawnTimeMinutes > 0f ? " regrows" : "") : "")}; "
                          + $"costs {cost}");
            }
            // The piece total counts the null entries skipped above, and the crop total is the
            // size of the Farm list's set, not the number of matches found here.
            BuildCommand.Print($"vc_crops: {table.m_pieces.Count} Cultivator pieces, {crops.Count} crops (see the log)");
        }
    }
}
