// Stand-in for the game's Recipe: what an item costs to craft and where.
using UnityEngine;

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}
