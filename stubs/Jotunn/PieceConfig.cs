// A plain stand-in of Jotunn holding only the members this mod calls, so that its code runs; not the real Jotunn.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>What a custom piece is: its texts, piece table, category, station, icon and cost.</summary>
    public class PieceConfig
    {
        private readonly List<(string item, int amount, bool recover)> requirements = new List<(string, int, bool)>();

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>The name of the item whose piece table holds the piece, e.g. "Hammer".</summary>
        public string PieceTable { get; set; }

        public string Category { get; set; }

        /// <summary>The prefab name of the station needed nearby, e.g. "forge".</summary>
        public string CraftingStation { get; set; }

        public Sprite Icon { get; set; }

        /// <summary>An item, by its prefab name, that building the piece takes.</summary>
        public void AddRequirement(string item, int amount, bool recover) => requirements.Add((item, amount, recover));

        /// <summary>Sets what this names on the piece; the station and the items are looked up by prefab name.</summary>
        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Category != null) piece.m_category = PieceManager.Instance.Category(Category);
            if (CraftingStation != null) piece.m_craftingStation = Find<CraftingStation>(CraftingStation);
            if (Icon) piece.m_icon = Icon;
            piece.m_resources = requirements
                .Select(r => new Piece.Requirement { m_resItem = Find<ItemDrop>(r.item), m_amount = r.amount, m_recover = r.recover })
                .ToArray();
        }

        private static T Find<T>(string prefabName) where T : Component
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            T found = prefab ? prefab.GetComponent<T>() : null;
            return found ? found : throw new InvalidOperationException("No " + typeof(T).Name + " on a prefab named " + prefabName);
        }
    }
}
