// Stand-in for the game's VisEquipment: what a character visibly wears and holds (by item hash), its model and
// colours; no meshes are built.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public bool m_isPlayer;

    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_currentHairItemHash;
    private int m_currentBeardItemHash;
    private int m_currentLeftItemHash;
    private int m_currentChestItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentLegItemHash;
    private int m_currentShoulderItemHash;
    private List<GameObject> m_chestItemInstances = new List<GameObject>();

    public void SetModel(int index) => m_modelIndex = index;

    public void SetSkinColor(Vector3 color) => m_skinColor = color;

    public void SetHairColor(Vector3 color) => m_hairColor = color;

    public void SetHairItem(int hash) => m_currentHairItemHash = hash;

    public void SetBeardItem(int hash) => m_currentBeardItemHash = hash;

    public void SetLeftItem(int hash, int variant, int quality) => m_currentLeftItemHash = hash;

    /// <summary>Wears the chest item of that hash; true when it changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash) return false;
        m_currentChestItemHash = hash;
        m_chestItemInstances.Clear();
        return true;
    }

    public void SetChestItem(int hash) => SetChestEquipped(hash);
}
