// Stand-in for the game's InventoryGrid: a grid of item slots in the inventory window, made from its element prefab; nothing is drawn.
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 10f;

    private Inventory m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}
