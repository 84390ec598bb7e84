// Stand-in for the host game: items on the ground, creature drops, ragdolls and summon abilities.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material, Utility, Trophy }

        // What every item of one kind shares.
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public int m_worldLevel;
        public bool m_cheated;

        // The copy has its own stack and flags; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    // Every item lying in the world (prefabs never wake, so they are not listed).
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    protected void Awake()
    {
        // A copied component shares the prefab's item: give this one its own, then load its saved state.
        m_itemData = m_itemData.Clone();
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) LoadFromZDO(m_itemData, view.GetZDO());
        s_instances.Add(this);
    }

    protected void OnDestroy() => s_instances.Remove(this);

    // index < 0: the item of a ground object; other indexes would be inventory slots (unused here).
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_worldLevel, item.m_worldLevel);
        zdo.Set(ZDOVars.s_cheated, item.m_cheated);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, item.m_worldLevel);
        item.m_cheated = zdo.GetBool(ZDOVars.s_cheated, item.m_cheated);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
    }

    public List<Drop> m_drops = new List<Drop>();

    // Rolls each drop's amount: (prefab, count) pairs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab) continue;
            int span = System.Math.Max(0, drop.m_amountMax - drop.m_amountMin);
            int amount = drop.m_amountMin + System.Math.Min(span, (int)(UnityEngine.Random.value * (span + 1)));
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    // One object per stack: items become stacks of at most their stack size, creatures are spawned one by one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (var pair in drops)
        {
            if (!pair.Key) continue;
            ItemDrop item = pair.Key.GetComponent<ItemDrop>();
            for (int left = pair.Value; left > 0;)
            {
                Vector3 at = centerPos + new Vector3((UnityEngine.Random.value - 0.5f) * dropArea, 0.5f, (UnityEngine.Random.value - 0.5f) * dropArea);
                GameObject go = Object.Instantiate(pair.Key, at, Quaternion.identity);
                ItemDrop placed = item ? go.GetComponent<ItemDrop>() : null;
                if (!placed) { left--; continue; }
                placed.m_itemData.m_stack = System.Math.Min(left, System.Math.Max(1, placed.m_itemData.m_shared.m_maxStackSize));
                placed.m_itemData.m_dropPrefab = pair.Key;
                placed.m_itemData.m_cheated = cheated;
                ZNetView view = go.GetComponent<ZNetView>();
                if (view && view.IsValid()) ItemDrop.SaveToZDO(placed.m_itemData, view.GetZDO(), -1);
                left -= placed.m_itemData.m_stack;
            }
        }
    }
}

// The body a creature leaves; it drops what it holds when it goes.
public class Ragdoll : MonoBehaviour
{
    private List<KeyValuePair<GameObject, int>> m_drops = new List<KeyValuePair<GameObject, int>>();
    private bool m_gone;

    // It lasts two seconds.
    protected void Awake() => Invoke("DestroyNow", 2f);

    public void Setup(List<KeyValuePair<GameObject, int>> drops) => m_drops = drops ?? new List<KeyValuePair<GameObject, int>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyNow()
    {
        if (m_gone) return;
        m_gone = true;
        if (m_drops.Count > 0) CharacterDrop.DropItems(m_drops, transform.position, 1f, false);
        HostUtil.Remove(gameObject);
    }
}

// Summons two copies of a prefab on opposite sides of its owner, 2 m away, half a second apart.
public class SpawnAbility : MonoBehaviour
{
    public GameObject m_spawnPrefab;
    protected Character m_owner;

    public void Setup(Character owner)
    {
        m_owner = owner;
        StartCoroutine(Spawn());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Spawn()
    {
        foreach (float side in new[] { 2f, -2f })
        {
            if (!m_spawnPrefab) yield break;
            Vector3 center = m_owner ? m_owner.transform.position : transform.position;
            Object.Instantiate(m_spawnPrefab, center + new Vector3(side, 0f, 0f), Quaternion.identity);
            yield return new WaitForSeconds(0.5f);
        }
    }
}
