// Stand-in for the game's PieceTable: the pieces a build tool offers, and those the player may build now.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// UpdateAvailable refills the available set and the per-category lists from m_pieces, and the
/// getters read them.
/// </summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;

    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    private Piece.PieceCategory m_selectedCategory;

    /// <summary>The pieces known (by name) or free to build, by category.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            // player and hideUnavailable are unused here, and knowledge is only a name lookup; the
            // game asks the player whether each piece is known.
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(piece.m_name)) continue;
            m_availablePieces.Add(piece);
            int category = (int)piece.m_category;
            if (category >= 0 && category < m_availablePiecesByCategory.Count) m_availablePiecesByCategory[category].Add(piece);
        }
    }

    public List<Piece> GetAvailablePieces() => new List<Piece>(m_availablePieces);

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;

    public void SetCategory(int index) => m_selectedCategory = (Piece.PieceCategory)index;
}
