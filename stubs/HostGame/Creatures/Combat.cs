// Stand-in for the host game: attack areas, projectiles, ground strikes, effects and ground changes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// An area hit: once, on its first frame, it hits every character in range (not its owner) and, while
// m_hitProps is on, every prop in range.
public class Aoe : MonoBehaviour
{
    public bool m_hitProps = true;
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    protected Character m_owner;
    protected ZNetView m_nview;
    private bool m_done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, float damageMultiplier = 1f)
    {
        m_owner = owner;
        if (damageMultiplier != 1f) m_damage.Modify(damageMultiplier);
    }

    private void Update()
    {
        if (m_done) return;
        m_done = true;
        CustomFixedUpdate(Time.deltaTime);
        HostUtil.Remove(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        Vector3 center = transform.position;
        foreach (Character c in Character.s_characters.ToArray())
            if (c && c != m_owner && !c.IsDead() && Vector3.Distance(c.transform.position, center) <= m_radius)
                OnHit(c, c.transform.position);
        if (!m_hitProps) return;
        foreach (DamageableProp prop in DamageableProp.s_props.ToArray())
            if (prop && Vector3.Distance(prop.transform.position, center) <= m_radius)
                OnHit(prop, prop.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Component target, Vector3 hitPoint)
    {
        HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None };
        if (target is Character c) c.Damage(hit);
        else if (target is DamageableProp prop) prop.Damage(hit);
        else return false;
        return true;
    }
}

// Flies along its velocity; hits the first character or prop within 1 m, or the ground when its time runs out.
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public GameObject m_spawnOnHit;
    public float m_ttl = 4f;
    public float m_hitRadius = 1f;
    protected Character m_owner;
    private Vector3 m_vel;
    private float m_age;
    private bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    private void Update()
    {
        if (m_didHit) return;
        transform.position = transform.position + m_vel * Time.deltaTime;
        m_age += Time.deltaTime;
        foreach (Character c in Character.s_characters.ToArray())
            if (c && c != m_owner && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) <= m_hitRadius)
            { OnHit(c, transform.position); return; }
        foreach (DamageableProp prop in DamageableProp.s_props.ToArray())
            if (prop && Vector3.Distance(prop.transform.position, transform.position) <= m_hitRadius)
            { OnHit(prop, transform.position); return; }
        if (m_age >= m_ttl) OnHit(null, transform.position);
    }

    // target null: the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Component target, Vector3 hitPoint)
    {
        if (m_didHit) return;
        m_didHit = true;
        HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None };
        if (target is Character c) c.Damage(hit);
        else if (target is DamageableProp prop) prop.Damage(hit);
        SpawnOnHit(target ? target.gameObject : null, hitPoint);
        HostUtil.Remove(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Vector3 hitPoint)
    {
        if (!m_spawnOnHit) return;
        GameObject spawned = Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        foreach (Aoe aoe in spawned.GetComponentsInChildren<Aoe>()) aoe.Setup(m_owner);
    }
}

public class Attack
{
    // A strike that lands on the ground: places the prefab (a crater, an area) with the attacker as owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        if (!prefab) return null;
        GameObject go = Object.Instantiate(prefab, hitPoint, Quaternion.identity);
        foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>()) aoe.Setup(character);
        return go;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public List<EffectData> m_effectPrefabs = new List<EffectData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    // Every change made to the ground, in order, for the host to show.
    public static readonly List<(string source, Vector3 position, float radius)> s_groundChanges = new List<(string, Vector3, float)>();

    public static void ChangeGround(string source, Vector3 position, float radius) => s_groundChanges.Add((source, position, radius));
}

// A one-off ground edit (a crater): changes the ground when it wakes, then goes.
public class TerrainOp : MonoBehaviour
{
    public float m_radius = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        Heightmap.ChangeGround(gameObject.name, transform.position, m_radius);
        HostUtil.Remove(gameObject);
    }
}

// A lasting ground edit: registers when it wakes, unless it was disabled first.
public class TerrainModifier : MonoBehaviour
{
    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public float m_levelRadius = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        if (!enabled) return;
        s_instances.Add(this);
        Heightmap.ChangeGround(gameObject.name, transform.position, m_levelRadius);
    }

    private void OnDestroy() => s_instances.Remove(this);
}
