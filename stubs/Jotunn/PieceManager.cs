// A plain stand-in of Jotunn holding only the members this mod calls, so that its code runs; not the real Jotunn.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>The mod's buildable pieces, in their piece tables and among the scene's prefabs.</summary>
    public class PieceManager
    {
        private readonly Dictionary<string, CustomPiece> pieces = new Dictionary<string, CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// Adds the piece to its piece table and to the scene's prefabs, replacing a piece of the
        /// same name; false when there is no such piece table.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (!GetPieceTable(customPiece.PieceTable)) return false;
            pieces[customPiece.PiecePrefab.name] = customPiece;
            PrefabManager.Instance.Add(customPiece.PiecePrefab);
            AddToTable(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;

        /// <summary>The piece table of the item of that name, e.g. "Hammer"; null when none.</summary>
        public PieceTable GetPieceTable(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return item ? item.m_itemData.m_shared.m_buildPieces : null;
        }

        /// <summary>
        /// A vanilla category by its name; a custom one, such as "Airships", gets a value of its own
        /// past the vanilla ones, kept for that name.
        /// </summary>
        internal Piece.PieceCategory Category(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla)) return vanilla;
            if (!categories.TryGetValue(name, out Piece.PieceCategory category))
                categories[name] = category = (Piece.PieceCategory)(Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Max() + 1 + categories.Count);
            return category;
        }

        /// <summary>
        /// Puts the pieces back into their tables, as a new world's tables lack them, with the
        /// station and the items of that world.
        /// </summary>
        internal void AddToTables()
        {
            foreach (CustomPiece piece in pieces.Values)
            {
                piece.Apply();
                AddToTable(piece);
            }
        }

        private void AddToTable(CustomPiece piece)
        {
            PieceTable table = GetPieceTable(piece.PieceTable);
            if (!table) return;
            table.m_pieces.RemoveAll(known => known && known.name == piece.PiecePrefab.name);
            table.m_pieces.Add(piece.PiecePrefab);
        }
    }
}
