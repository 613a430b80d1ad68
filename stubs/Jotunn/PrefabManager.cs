// A plain stand-in of Jotunn holding only the members this mod calls, so that its code runs; not the real Jotunn.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>The vanilla prefabs (the scene's and the items') and the mod's own, by name.</summary>
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();
        private GameObject clones;

        static PrefabManager()
        {
            GameHost.PrefabsReady += VanillaPrefabsReady;
        }

        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised each time the game's prefabs exist, after the mod's own are put back into the scene.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The mod's own prefab of that name, else the scene's, else the item's; null when none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (custom.TryGetValue(name, out GameObject prefab)) return prefab;
            prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab ? prefab : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>
        /// A copy of baseItem under the new name, held under an inactive object so that it stays a
        /// prefab: nothing on it wakes, and the scene can make live copies of it.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseItem)
        {
            if (!clones)
            {
                clones = new GameObject("Cloned prefabs");
                clones.SetActive(false);
                Object.DontDestroyOnLoad(clones);
            }
            GameObject clone = Object.Instantiate(baseItem, clones.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab) => Add(customPrefab.Prefab);

        /// <summary>Keeps the prefab by its name, replacing one of the same name, and puts it into the scene's prefabs.</summary>
        internal void Add(GameObject prefab)
        {
            custom[prefab.name] = prefab;
            AddToScene(prefab);
        }

        private static void AddToScene(GameObject prefab)
        {
            if (!ZNetScene.instance) return;
            ZNetScene.instance.m_prefabs.RemoveAll(known => known && known.name == prefab.name);
            ZNetScene.instance.m_prefabs.Add(prefab);
        }

        private static void VanillaPrefabsReady()
        {
            foreach (GameObject prefab in Instance.custom.Values)
            {
                Rebind(prefab.GetComponent<Piece>());
                AddToScene(prefab);
            }
            PieceManager.Instance.AddToTables();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A piece of the mod's own takes the station and the items of this world, found by the names of those it had.</summary>
        private static void Rebind(Piece piece)
        {
            if (!piece) return;
            if (piece.m_craftingStation is object) piece.m_craftingStation = Instance.GetPrefab(piece.m_craftingStation.name)?.GetComponent<CraftingStation>();
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement.m_resItem is object) requirement.m_resItem = Instance.GetPrefab(requirement.m_resItem.name)?.GetComponent<ItemDrop>();
        }
    }
}
