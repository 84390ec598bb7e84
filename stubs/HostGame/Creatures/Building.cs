// Stand-in for the host game: build pieces and the things that can be hit (buildings, trees, logs, rocks).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
}

// Shared by every hittable prop: a health kept in the ZDO (starting at m_health), removal at zero.
public abstract class DamageableProp : MonoBehaviour
{
    public static readonly List<DamageableProp> s_props = new List<DamageableProp>();

    public float m_health = 100f;

    protected void Awake() => s_props.Add(this);
    protected void OnDestroy() => s_props.Remove(this);

    public abstract void Damage(HitData hit);

    public float GetHealth() => HostUtil.ZDOOf(this)?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;

    // Lowers the health; false when it was already gone.
    protected bool TakeDamage(float damage)
    {
        ZDO zdo = HostUtil.ZDOOf(this);
        float health = GetHealth();
        if (zdo == null || health <= 0f) return false;
        // Damage lands at full value in this stub; the host game first applies the object's damage
        // modifiers and can ignore hits from too weak a tool.
        health = System.Math.Max(0f, health - damage);
        zdo.Set(ZDOVars.s_health, health);
        // At zero this stub only removes the object, while in the host game a felled tree leaves a
        // log and broken rocks and destructibles drop their loot.
        if (health <= 0f) HostUtil.Remove(gameObject);
        return true;
    }
}

public class WearNTear : DamageableProp
{
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_staticPosition;
    public bool m_burnable = true;
    public bool m_autoCreateFragments = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => ApplyDamage(hit.GetTotalDamage(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null) => TakeDamage(damage);
}

public class Destructible : DamageableProp
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => TakeDamage(hit.GetTotalDamage());
}

public class TreeBase : DamageableProp
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => TakeDamage(hit.GetTotalDamage());
}

public class TreeLog : DamageableProp
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => TakeDamage(hit.GetTotalDamage());
}

public class MineRock : DamageableProp
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => RPC_Hit(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit) => TakeDamage(hit.GetTotalDamage());
}

public class MineRock5 : DamageableProp
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => TakeDamage(hit.GetTotalDamage());
}
