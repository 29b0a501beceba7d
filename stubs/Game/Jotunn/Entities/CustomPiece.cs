// Stand-in for Jotunn.Entities.CustomPiece: a mod's build piece, a clone of a game piece set up from a PieceConfig.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; set; }
        public Piece Piece { get; set; }
        /// <summary>The piece table (build tool) the piece is offered in.</summary>
        public string PieceTable { get; set; }

        /// <summary>
        /// Clones the game's piece <paramref name="baseName"/> as <paramref name="name"/> and sets it up from the config;
        /// when there is no such piece, PiecePrefab and Piece stay null.
        /// </summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Setup(pieceConfig);
        }

        private void Setup(PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig?.PieceTable;
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Logger.LogError("CustomPiece " + PiecePrefab.name + " has no Piece component");
                return;
            }
            pieceConfig?.Apply(Piece);
        }

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : base.ToString();
    }
}
