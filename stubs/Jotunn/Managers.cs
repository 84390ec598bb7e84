// Stand-in for Jotunn: the prefab and piece managers (prefabs kept under an inactive container, registered with ZNetScene).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        // The host raises this once the scene's prefabs exist.
        public static event Action OnVanillaPrefabsAvailable;
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        private readonly Dictionary<string, GameObject> prefabs = new();
        private GameObject container;

        // Inactive, so nothing below it ever wakes.
        private Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("PrefabContainer");
                    container.SetActive(false);
                }
                return container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject own) && own) return own;
            if (!ZNetScene.instance) return null;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab && prefab.name == name) return prefab;
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            GameObject copy = Object.Instantiate(source, Container);
            copy.name = name;
            prefabs[name] = copy;
            return copy;
        }

        public void AddPrefab(CustomPrefab customPrefab) => Register(customPrefab.Prefab);

        internal void Register(GameObject prefab)
        {
            prefab.transform.SetParent(Container, false);
            prefabs[prefab.name] = prefab;
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab))
                ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        // The host's build menu reads this list.
        public readonly List<CustomPiece> Pieces = new();

        public void AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece.PiecePrefab;
            PrefabManager.Instance.Register(prefab);
            if (customPiece.Piece)
            {
                customPiece.Piece.m_name = customPiece.PieceConfig.Name;
                customPiece.Piece.m_description = customPiece.PieceConfig.Description;
            }
            // A piece re-added under the same name (or one whose prefab is gone) is replaced.
            Pieces.RemoveAll(p => !p.PiecePrefab || p.PiecePrefab.name == prefab.name);
            Pieces.Add(customPiece);
        }
    }
}
