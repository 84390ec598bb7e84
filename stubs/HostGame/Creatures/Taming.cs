// Stand-in for the host game: creature AI, taming (feeding, petting, saddles, commands) and breeding.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage }

    public bool m_aggravatable;
    protected bool m_alerted;
    protected GameObject m_follow;

    protected ZDO GetZDO() => HostUtil.ZDOOf(this);

    public void SetHuntPlayer(bool hunt) => GetZDO()?.Set(ZDOVars.s_huntPlayer, hunt);
    public bool HuntPlayer() => GetZDO()?.GetBool(ZDOVars.s_huntPlayer, false) ?? false;

    public bool IsAggravated() => GetZDO()?.GetBool(ZDOVars.s_aggravated, false) ?? false;

    public void SetAggravated(bool aggravated, AggravatedReason reason)
    {
        if (m_aggravatable || !aggravated) GetZDO()?.Set(ZDOVars.s_aggravated, aggravated);
    }

    public bool IsAlerted() => m_alerted;
    public void Alert() => m_alerted = true;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        GetZDO()?.Set(ZDOVars.s_follow, go ? go.name : "");
    }

    // Whether it attacks players: wild monsters do; Dvergr and animals only when aggravated or hunting.
    public bool IsHostile()
    {
        var character = GetComponent<Character>();
        if (!character || character.IsTamed()) return false;
        bool peaceful = character.m_faction is Character.Faction.Dverger or Character.Faction.AnimalsVeg or
            Character.Faction.TrainingDummy or Character.Faction.Players;
        return !peaceful || IsAggravated() || HuntPlayer();
    }
}

public class MonsterAI : BaseAI
{
    // Food the host puts in front of the creature; eaten by the next UpdateConsumeItem.
    public ItemDrop.ItemData m_offeredItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeTame()
    {
        GetComponent<Character>().SetTamed(true);
        SetAggravated(false, AggravatedReason.Damage);
        m_alerted = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_offeredItem == null) return false;
        ItemDrop.ItemData food = m_offeredItem;
        m_offeredItem = null;
        Tameable tameable = GetComponent<Tameable>();
        if (tameable) tameable.OnConsumedItem(food);
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    // How long a meal keeps it fed.
    private const double FedSeconds = 60.0;

    public bool m_startsTamed;
    public bool m_commandable = true;
    public float m_tamingTime = 30f;
    public ItemDrop m_saddleItem;
    protected Character m_character;
    protected MonsterAI m_monsterAI;
    protected ZNetView m_nview;
    private double m_lastUpdate;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID>("Command", RPC_Command);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_lastUpdate = HostUtil.Now;
        if (m_startsTamed) m_character.SetTamed(true);
        if (!m_character.IsTamed()) InvokeRepeating("TamingUpdate", 3f, 3f);
    }

    private ZDO GetZDO() => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetRemainingTime() => GetZDO()?.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) ?? m_tamingTime;
    public bool HaveSaddle() => GetZDO()?.GetBool(ZDOVars.s_haveSaddleHash, false) ?? false;

    public bool IsHungry()
    {
        long fed = GetZDO()?.GetLong(ZDOVars.s_tameLastFeeding, 0L) ?? 0L;
        // In this stub a meal lasts a fixed 60 s; in the host game the fed time is set separately
        // for each tameable creature.
        return fed == 0L || HostUtil.Now * 1000.0 - fed > FedSeconds * 1000.0;
    }

    public void OnConsumedItem(ItemDrop.ItemData item)
    {
        GetZDO()?.Set(ZDOVars.s_tameLastFeeding, (long)(HostUtil.Now * 1000.0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (!m_character || m_character.IsTamed()) return;
        if (m_monsterAI) m_monsterAI.MakeTame();
        else m_character.SetTamed(true);
        if (m_character.IsTamed()) CancelInvoke("TamingUpdate");
    }

    // Counts the taming time down by the time elapsed while fed; tames at zero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        double now = HostUtil.Now;
        float elapsed = (float)(now - m_lastUpdate);
        m_lastUpdate = now;
        ZDO zdo = GetZDO();
        if (zdo == null || !m_nview.IsOwner() || m_character.IsTamed() || IsHungry()) return;
        float left = System.Math.Max(0f, GetRemainingTime() - elapsed);
        zdo.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) Tame();
    }

    // Pets a tame creature; with alt held, commands it (follow / stay).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_character.IsTamed(0f)) return false;
        if (alt && m_commandable) { m_nview.InvokeRPC(ZNetView.Everybody, "Command", user.GetZDOID()); return true; }
        (user as Player)?.Message(MessageHud.MessageType.Center, m_character.m_name + " is happy");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        bool saddle = item != null && (!m_saddleItem || item.m_shared.m_name == m_saddleItem.m_itemData.m_shared.m_name);
        if (!saddle || HaveSaddle() || !m_character.IsTamed(0f)) return false;
        m_nview.InvokeRPC(ZNetView.Everybody, "AddSaddle");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Command(long sender, ZDOID characterID)
    {
        if (!m_commandable || !m_monsterAI || !m_character.IsTamed(0f)) return;
        if (m_monsterAI.GetFollowTarget()) { m_monsterAI.SetFollowTarget(null); return; }
        m_monsterAI.SetFollowTarget(ZNetScene.instance ? ZNetScene.instance.FindInstance(characterID) : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddSaddle(long sender)
    {
        if (HaveSaddle() || !m_character.IsTamed(0f)) return;
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetSaddle(long sender, bool enabled) => GetZDO()?.Set(ZDOVars.s_haveSaddleHash, enabled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = Localization.instance.Localize(m_character.m_name);
        if (!m_character.IsTamed(0f))
            return text + (IsHungry() ? " (wild, hungry)" : " (wild, taming " + (int)(100f * (1f - GetRemainingTime() / m_tamingTime)) + "%)");
        text += " (tame)";
        if (HaveSaddle()) text += " saddled";
        if (m_monsterAI && m_monsterAI.GetFollowTarget()) text += " following";
        return text;
    }
}

public class Procreation : MonoBehaviour
{
    // No birth while this many of its kind are within 10 m.
    private const int MaxCreatures = 4;
    private const float CheckRange = 10f;

    public GameObject m_offspring;
    public float m_updateInterval = 10f;
    public int m_requiredLovePoints = 3;
    protected Character m_character;
    protected ZNetView m_nview;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        InvokeRepeating("Procreate", m_updateInterval, m_updateInterval);
    }

    // A tame creature gains a love point each time; with enough it gives birth beside itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_offspring || !m_character || !m_character.IsTamed(0f)) return;
        int near = 0;
        foreach (Character c in Character.s_characters)
            if (c && c.m_name == m_character.m_name && Vector3.Distance(c.transform.position, transform.position) <= CheckRange) near++;
        if (near >= MaxCreatures) return;
        ZDO zdo = m_nview.GetZDO();
        int love = zdo.GetInt(ZDOVars.s_lovePoints, 0) + 1;
        if (love < m_requiredLovePoints) { zdo.Set(ZDOVars.s_lovePoints, love); return; }
        zdo.Set(ZDOVars.s_lovePoints, 0);
        zdo.Set(ZDOVars.s_pregnant, 0L);
        // This stub gives birth as soon as enough love points are gathered and needs no partner;
        // in the host game the creature needs a partner nearby, becomes pregnant and gives birth
        // only after a pregnancy time.
        Instantiate(m_offspring, transform.position + new Vector3(1f, 0f, 1f), transform.rotation);
    }
}
