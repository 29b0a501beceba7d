// Stand-in for the game's SE_Rested: the rested effect, and the comfort level of a spot that sets its length.
using System.Collections.Generic;
using UnityEngine;

public class SE_Rested : SE_Stats
{
    private const float ComfortRadius = 10f;

    /// <summary>1, plus 1 under a roof, plus the best comfort of each comfort group among the pieces near the spot.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (inShelter) comfort++;
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, ComfortRadius, pieces);
        var bestByGroup = new Dictionary<Piece.ComfortGroup, int>();
        foreach (Piece piece in pieces)
        {
            if (piece.m_comfort <= 0) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
            {
                comfort += piece.m_comfort;
                continue;
            }
            bestByGroup.TryGetValue(piece.m_comfortGroup, out int best);
            if (piece.m_comfort > best) bestByGroup[piece.m_comfortGroup] = piece.m_comfort;
        }
        foreach (int best in bestByGroup.Values) comfort += best;
        return comfort;
    }
}
