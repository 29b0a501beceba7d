// Stand-in for Jotunn.Configs.PieceConfig: what a mod's piece is called, where it is built and what it costs.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        /// <summary>The piece table (build tool) the piece is offered in, e.g. <see cref="PieceTables.Hammer"/>.</summary>
        public string PieceTable { get; set; } = string.Empty;
        /// <summary>The build menu tab, e.g. <see cref="PieceCategories.Misc"/>.</summary>
        public string Category { get; set; } = string.Empty;
        /// <summary>The prefab name of the station needed nearby, e.g. <see cref="CraftingStations.Workbench"/>; empty needs none.</summary>
        public string CraftingStation { get; set; } = string.Empty;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null) Requirements = Requirements.Concat(new[] { requirement }).ToArray();
        }

        public void AddRequirement(string item, int amount, bool recover = false) =>
            AddRequirement(new RequirementConfig(item, amount, 0, recover));

        /// <summary>Sets the config on the piece: name, description, tab, station and costs (items the game doesn't know are left out).</summary>
        public void Apply(Piece piece)
        {
            if (piece == null) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            piece.m_enabled = Enabled;
            if (!string.IsNullOrEmpty(Category))
            {
                if (Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
                else Logger.LogWarning("Piece " + piece.name + ": no build menu tab " + Category);
            }
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                var station = PrefabManager.Cache.GetPrefab<global::CraftingStation>(CraftingStation);
                if (station == null) Logger.LogWarning("Piece " + piece.name + ": no crafting station " + CraftingStation);
                piece.m_craftingStation = station;
            }
            var resources = new List<Piece.Requirement>();
            foreach (var requirement in Requirements)
            {
                var resource = requirement.GetRequirement();
                if (resource == null) Logger.LogWarning("Piece " + piece.name + ": no item " + requirement.Item);
                else resources.Add(resource);
            }
            piece.m_resources = resources.ToArray();
        }
    }
}
