// Stand-in for Jotunn.Configs.RequirementConfig: one resource a piece costs, by the item's prefab name.
using Jotunn.Managers;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; } = string.Empty;
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, its item read from the prefab cache; null when no item has that name.</summary>
        public Piece.Requirement GetRequirement()
        {
            var item = PrefabManager.Cache.GetPrefab<ItemDrop>(Item);
            if (item == null) return null;
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }
}
