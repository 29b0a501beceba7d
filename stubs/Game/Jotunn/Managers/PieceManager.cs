// Stand-in for Jotunn.Managers.PieceManager: the mods' build pieces, put into the build tools' piece tables.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager s_instance;

        public static PieceManager Instance => s_instance ??= new PieceManager();

        /// <summary>Raised once the mods' pieces are in their piece tables.</summary>
        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// <summary>Adds a piece: its prefab becomes one the game knows, and it is offered in its piece table.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null)
            {
                Logger.LogError("Cannot add a piece without a prefab");
                return false;
            }
            if (GetPiece(customPiece.PiecePrefab.name) != null)
            {
                Logger.LogWarning("Piece " + customPiece.PiecePrefab.name + " is already added");
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            AddToTable(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            foreach (var piece in _pieces)
                if (piece.PiecePrefab != null && piece.PiecePrefab.name == pieceName) return piece;
            return null;
        }

        /// <summary>
        /// The piece table of that name: "Hammer" (a build tool's item name) gives the tool's table, else a prefab
        /// holding a PieceTable by that name (e.g. "_HammerPieceTable"); null when there is none.
        /// </summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var tool = PrefabManager.Cache.GetPrefab<ItemDrop>(name);
            if (tool != null && tool.m_itemData?.m_shared?.m_buildPieces != null) return tool.m_itemData.m_shared.m_buildPieces;
            return PrefabManager.Cache.GetPrefab<PieceTable>(name) ?? PrefabManager.Cache.GetPrefab<PieceTable>("_" + name + "PieceTable");
        }

        private void AddToTable(CustomPiece piece)
        {
            var table = GetPieceTable(piece.PieceTable);
            if (table == null)
            {
                if (!string.IsNullOrEmpty(piece.PieceTable)) Logger.LogWarning("Piece " + piece + ": no piece table " + piece.PieceTable + " yet");
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        // ---- The host's part. ----

        /// <summary>
        /// The host calls this once the game's prefabs are up: pieces added earlier go into their piece tables, then
        /// OnPiecesRegistered is raised.
        /// </summary>
        public static void RaisePiecesRegistered()
        {
            foreach (var piece in Instance._pieces) Instance.AddToTable(piece);
            EventRaiser.Raise(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }
    }
}
