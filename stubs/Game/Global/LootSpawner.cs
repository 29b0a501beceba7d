// Stand-in for the game's LootSpawner: a spawner of loot that waits while a monster is near.
using UnityEngine;

public class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();
    public float m_respawnTimeMinuts = 10f;
    public float m_spawnCheckDistance = 10f;

    // Whether a living creature that isn't a player's is within range of the point.
    public static bool IsMonsterInRange(Vector3 pos, float range)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || character.IsPlayer() || character.IsTamed()) continue;
            if (character.GetFaction() == Character.Faction.Players || character.GetFaction() == Character.Faction.AnimalsVeg) continue;
            if (Vector3.Distance(character.transform.position, pos) < range) return true;
        }
        return false;
    }
}
