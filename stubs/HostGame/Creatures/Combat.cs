// Stand-in for the host game: attack areas, projectiles, ground strikes, effects and ground changes.
using System.Collections.Generic;
using System.Linq;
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
    private bool m_done;

    // Nothing to set up; the plug-in patches it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, float damageMultiplier = 1f) => m_owner = owner;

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
        foreach (Component target in HostUtil.InRange(transform.position, m_radius, m_owner, m_hitProps))
            OnHit(target, target.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Component target, Vector3 hitPoint) => HostUtil.Hit(target, m_damage, m_owner);
}

// Flies along its velocity; hits the first character or prop within 1 m, or the ground after 4 s.
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public GameObject m_spawnOnHit;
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
        Component target = HostUtil.InRange(transform.position, 1f, m_owner, true).FirstOrDefault();
        if (target || m_age >= 4f) OnHit(target, transform.position);
    }

    // target null: the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Component target, Vector3 hitPoint)
    {
        if (m_didHit) return;
        m_didHit = true;
        HostUtil.Hit(target, m_damage, m_owner);
        SpawnOnHit(target ? target.gameObject : null, hitPoint);
        HostUtil.Remove(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Vector3 hitPoint) => Attack.Spawn(m_spawnOnHit, hitPoint, m_owner);
}

public class Attack
{
    // A strike that lands on the ground: places the prefab (a crater, an area) with the attacker as owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character) =>
        Spawn(prefab, hitPoint, character);

    // Places the prefab with its areas owned by the attacker.
    internal static GameObject Spawn(GameObject prefab, Vector3 at, Character owner)
    {
        if (!prefab) return null;
        GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
        foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>()) aoe.Setup(owner);
        return go;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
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
            if (!effect.m_prefab) continue;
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

    // Where the ground was changed, in order, for the host to count.
    public static readonly List<Vector3> s_groundChanges = new List<Vector3>();
}

// A one-off ground edit (a crater): changes the ground when it wakes, then goes.
public class TerrainOp : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        Heightmap.s_groundChanges.Add(transform.position);
        HostUtil.Remove(gameObject);
    }
}

// A lasting ground edit: registers when it wakes, unless it was disabled first.
public class TerrainModifier : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        if (enabled) Heightmap.s_groundChanges.Add(transform.position);
    }
}
