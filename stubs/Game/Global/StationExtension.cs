// Stand-in for the game's StationExtension: a crafting station's upgrade piece.
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}
