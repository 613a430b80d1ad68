// A plain stand-in of Jotunn holding only the members this mod calls, so that its code runs; not the real Jotunn.
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A buildable piece: a clone of a vanilla prefab under a new name, with the config applied to its Piece.</summary>
    public class CustomPiece
    {
        private readonly PieceConfig config;

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(baseName);
            if (!vanilla) throw new InvalidOperationException("No vanilla prefab named " + baseName + " to clone as " + name);
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            if (!PiecePrefab.GetComponent<Piece>()) throw new InvalidOperationException(baseName + " has no Piece to make " + name + " from");
            config = pieceConfig;
            Apply();
        }

        public GameObject PiecePrefab { get; }

        internal string PieceTable => config.PieceTable;

        /// <summary>Applies the config, looking the station and the items up in the current world's prefabs.</summary>
        internal void Apply() => config.Apply(PiecePrefab.GetComponent<Piece>());
    }

    /// <summary>A prefab of the mod's own, known to the prefab manager and the scene once added.</summary>
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        internal GameObject Prefab { get; }
    }
}
