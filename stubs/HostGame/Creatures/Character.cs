// Stand-in for the host game: characters (creatures and the player), hits and the hover/use interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// One hit: who dealt it and how much of each kind of damage.
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_pierce;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_pierce *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_pierce;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, DeepNorth
    }

    // Every awake, not yet destroyed character (areas and the host look here for "who is near").
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public GameObject m_ragdoll;
    public HitData m_lastHit;
    protected bool m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake() => s_characters.Add(this);

    protected void OnDestroy() => s_characters.Remove(this);

    public ZDO GetZDO() => HostUtil.ZDOOf(this);

    public ZDOID GetZDOID() => GetZDO()?.m_uid ?? ZDOID.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealthBase() => m_health;

    public int GetLevel() => GetZDO()?.GetInt(ZDOVars.s_level, 1) ?? 1;

    public float GetMaxHealth() => GetZDO()?.GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase() * GetLevel()) ?? GetMaxHealthBase() * GetLevel();

    public float GetHealth() => GetZDO()?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? GetMaxHealth();

    public void SetHealth(float health) => GetZDO()?.Set(ZDOVars.s_health, System.Math.Max(0f, health));

    public bool IsDead() => m_dead || (GetZDO()?.GetBool(ZDOVars.s_dead, false) ?? false);
    public bool IsPlayer() => this is Player;

    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || GetZDO() == null || hit == null) return;
        m_lastHit = hit;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // Marks the creature dead, drops its loot (or leaves a ragdoll holding it) and removes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        GetZDO()?.Set(ZDOVars.s_dead, true);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        var drops = drop ? drop.GenerateDropList() : new List<KeyValuePair<GameObject, int>>();
        if (m_ragdoll)
        {
            GameObject ragdoll = Instantiate(m_ragdoll, transform.position, transform.rotation);
            Ragdoll body = ragdoll.GetComponent<Ragdoll>();
            if (body) body.Setup(drops);
        }
        else if (drops.Count > 0) CharacterDrop.DropItems(drops, transform.position, 1f, false);
        HostUtil.Remove(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTamed(bool tamed) => RPC_SetTamed(ZDOMan.GetSessionID(), tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTamed(long sender, bool tamed)
    {
        ZDO zdo = GetZDO();
        if (zdo == null || zdo.GetBool(ZDOVars.s_tamed, false) == tamed) return;
        zdo.Set(ZDOVars.s_tamed, tamed);
        GetComponent<BaseAI>()?.SetAggravated(false, BaseAI.AggravatedReason.Damage);
    }

    public bool IsTamed() => GetZDO()?.GetBool(ZDOVars.s_tamed, false) ?? false;

    // Tame-only behaviour asks through this overload (the pet logic, breeding, hover text).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTamed(float maxLovePoints) => IsTamed();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1;

    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => false;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    // Places a copy of the piece 3 m in front of the player, recorded as built by this player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!piece) return false;
        Vector3 at = transform.position + transform.rotation * new Vector3(0f, 0f, 3f);
        GameObject placed = Instantiate(piece.gameObject, at, transform.rotation);
        ZNetView view = placed.GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, GetPlayerID());
        return true;
    }

    // A player is not removed: it lies dead until revived.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_dead = true;
        GetZDO()?.Set(ZDOVars.s_dead, true);
        SetHealth(0f);
    }

    public void Revive()
    {
        m_dead = false;
        GetZDO()?.Set(ZDOVars.s_dead, false);
        SetHealth(GetMaxHealth());
    }
}

internal static class HostUtil
{
    // Networked objects go through the scene (their ZDO goes too); others are simply destroyed.
    internal static void Remove(GameObject go)
    {
        if (!go) return;
        if (ZNetScene.instance && go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
    }

    internal static ZDO ZDOOf(Component c)
    {
        var view = c.GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO() : null;
    }

    // Live characters (but one) within the radius, then, with props on, the props within it.
    internal static IEnumerable<Component> InRange(Vector3 center, float radius, Character except, bool props)
    {
        foreach (Character c in Character.s_characters.ToArray())
            if (c && c != except && !c.IsDead() && Vector3.Distance(c.transform.position, center) <= radius) yield return c;
        if (!props) yield break;
        foreach (DamageableProp prop in DamageableProp.s_props.ToArray())
            if (prop && Vector3.Distance(prop.transform.position, center) <= radius) yield return prop;
    }

    // Deals the damage to a character or prop, as from the owner; false for anything else (the ground).
    internal static bool Hit(Component target, HitData.DamageTypes damage, Character owner)
    {
        var hit = new HitData { m_damage = damage, m_attacker = owner ? owner.GetZDOID() : ZDOID.None };
        if (target is Character c) c.Damage(hit);
        else if (target is DamageableProp prop) prop.Damage(hit);
        else return false;
        return true;
    }

    internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
}
