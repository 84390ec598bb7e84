// Stand-in for the host game: natural spawners, plain creature components and the item ZDO keys.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// Parts of a creature's model and animation with no behaviour here (a piece made from a creature strips them).
public class CharacterAnimEvent : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class RandomAnimation : MonoBehaviour { }
public class LevelEffects : MonoBehaviour { }

public static partial class ZDOVars
{
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
}
