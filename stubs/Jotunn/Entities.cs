// Stand-in for Jotunn: custom prefab and piece records and the piece config.
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab; Piece = prefab ? prefab.GetComponent<Piece>() : null; PieceConfig = config;
        }
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public List<RequirementConfig> Requirements { get; } = new();

        /// <summary>
        /// The recover argument is dropped here, while Jotunn's RequirementConfig keeps it as
        /// Recover.
        /// </summary>
        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount });
    }
}
