using System;
using System.Collections.Generic;
using System.Linq;
using ArenaCombat.Core;
using HarmonyLib;
using UnityEngine;

namespace ArenaCombat;

internal static class ArenaDifficulty
{
    /// <summary>Scale a hit's damage by the strength recorded on its arena attacker.</summary>
    internal static void ScaleHit(ref HitData hit)
    {
        if (hit is null || hit.m_attacker.IsNone() || ZDOMan.instance is null) return;
        ZDO zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
        if (!Data.IsEnemy(zdo)) return;
        float strength = (float)DifficultyRules.Strength(Data.Strength(zdo));
        // Unit strength leaves the hit untouched and avoids a clone.
        if (strength == 1) return;

        // Clone before scaling so the caller's hit stays unchanged.
        hit = hit.Clone();
        hit.m_damage.Modify(strength);
    }

    /// <summary>Set while the extra drop rolls are generated, so the nested drop list is left unscaled.</summary>
    [ThreadStatic] private static bool rollingBonus;

    internal static void ScaleLoot(CharacterDrop drops, ref List<KeyValuePair<GameObject, int>> result)
    {
        // Inside bonus rolls the nested GenerateDropList call would run this hook again; the flag
        // stops it from scaling twice.
        if (rollingBonus) return;
        ZNetView view = drops.GetComponent<ZNetView>();
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        // Only arena foes flagged for loot and not suppressed are scaled; all others keep the
        // game's drop list.
        if (!Data.IsEnemy(zdo) || !zdo.GetBool("arena.loot") || zdo.GetBool("arena.suppress")) return;

        int loot = Data.LootRate(zdo);
        if (loot == 100) return;

        var scaled = new List<KeyValuePair<GameObject, int>>();
        foreach (KeyValuePair<GameObject, int> drop in result)
            if (IsItem(drop.Key)) Add(scaled, drop, Math.Min(loot, 100));
            else scaled.Add(drop); // Non-item drops are kept as they are.

        if (loot > 100)
        {
            List<CharacterDrop.Drop> all = drops.m_drops;
            try
            {
                rollingBonus = true;
                // Bonus rolls use only item drops, so spawned creatures are never multiplied.
                drops.m_drops = all.Where(drop => IsItem(drop.m_prefab)).ToList();
                // Each full 100 percent beyond the first adds one complete roll and the remainder
                // adds a partial roll; 250 gives one roll at 100 and one at 50.
                for (int remaining = loot - 100; remaining > 0; remaining -= 100)
                    foreach (var drop in drops.GenerateDropList()) Add(scaled, drop, Math.Min(remaining, 100));
            }
            finally { drops.m_drops = all; rollingBonus = false; }
        }
        result = scaled;
    }

    private static bool IsItem(GameObject prefab) =>
        prefab && prefab.GetComponent<ItemDrop>() && !prefab.GetComponent<Character>();

    private static void Add(List<KeyValuePair<GameObject, int>> output, KeyValuePair<GameObject, int> drop, int percent)
    {
        int amount = DifficultyRules.ScaleCount(Math.Max(0, drop.Value), percent,
            percent == 100 ? 1 : UnityEngine.Random.value);
        if (amount > 0) output.Add(new KeyValuePair<GameObject, int>(drop.Key, amount));
    }
}

/// <summary>Scale an arena enemy's base health by its recorded strength.</summary>
[HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
internal static class ArenaHealthScalePatch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        // Players are skipped even if their ZDO carries arena data.
        if (__instance.IsPlayer()) return; // Players are never scaled.
        ZNetView view = __instance.GetComponent<ZNetView>();
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        if (Data.IsEnemy(zdo)) __result *= (float)DifficultyRules.Strength(Data.Strength(zdo));
    }
}

/// <summary>Scale damage from arena enemies on the owner of the character that is hit.</summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class ArenaAttackScalePatch
{
    private static void Prefix(Character __instance, ref HitData hit)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        // Scaling only on the owner applies it once, where the damage is actually resolved, and
        // not on every peer that sees the call.
        if (view && view.IsValid() && view.IsOwner()) ArenaDifficulty.ScaleHit(ref hit);
    }
}
