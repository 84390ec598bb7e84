/*
 * Builds the arena's roster of non-boss opponents and a tier for each. The Catalogue constructor
 * gathers candidate prefabs from several sources: the scene, a fixed name list, Dvergr names,
 * configured overrides and enabled spawners. It keeps only prefabs that carry Character, MonsterAI
 * and ZNetView and that no exclusion rule removes. Each tier comes from the first source that
 * knows the prefab, and the roster is then cut down to one representative per encounter.
 * EnemyDefinition holds the resulting per-prefab data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArenaCombat.Core;
using Jotunn.Managers;
using UnityEngine;

namespace ArenaCombat;

/// <summary>
/// Immutable per-prefab record. The constructor reads the prefab's Character component without
/// checking for it, so it relies on the Catalogue filter having passed only prefabs that have one.
/// </summary>
internal sealed class EnemyDefinition
{
    internal readonly string Prefab;
    internal readonly string Name;
    internal readonly int Tier;
    internal readonly GameObject Template;
    internal readonly bool Aquatic;
    internal readonly bool Dvergr;

    internal EnemyDefinition(GameObject prefab, int tier)
    {
        Template = prefab;
        Prefab = prefab.name;
        string raw = prefab.GetComponent<Character>().m_name;
        Dvergr = prefab.GetComponent<Character>().m_faction == Character.Faction.Dverger;
        // Dvergr prefabs go through the Dvergr naming rule, which also receives the prefab name;
        // every other prefab goes through the base name rule.
        Name = Dvergr ? RosterRules.DvergrName(Prefab, raw) : RosterRules.BaseName(raw);
        Tier = tier;
        // Only these four prefab names are flagged aquatic; every other prefab gets false.
        Aquatic = Prefab == "Serpent" || Prefab == "BonemawSerpent" || Prefab is "Leech" or "Leech_cave";
    }
}

internal sealed class Catalogue
{
    // Fallback tiers for prefabs that have no override.
    private static readonly Dictionary<string, int> Known = BuildKnown();

    // Exact boss prefab names that never enter the arena roster.
    private static readonly System.Collections.Generic.HashSet<string> BossNames = new(StringComparer.Ordinal)
    {
        "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
        "SeekerQueen", "Fader", "FrozenKing", "FrozenKing_p2", "FrozenKing_p3"
    };

    /// <summary>
    /// Each space-separated string is one generation, and its array index becomes the tier, so Boar
    /// is 0 and Serpent is 1. A name listed twice would keep its last index.
    /// </summary>
    private static Dictionary<string, int> BuildKnown()
    {
        var known = new Dictionary<string, int>(StringComparer.Ordinal);
        string[] generations = {
            "Boar Neck Greyling",
            "Greydwarf Greydwarf_Elite Greydwarf_Shaman Troll Troll_sleeping Skeleton Skeleton_NoArcher Skeleton_Meadows Skeleton_Meadows_noarcher Ghost Ghost_sleeping Serpent",
            "Abomination Blob BlobElite Draugr Draugr_Elite Draugr_Ranged Draugr_sleeping Draugr_Elite_sleeping Draugr_Ranged_sleeping Leech Leech_cave Skeleton_Poison Skeleton_Swamps Skeleton_Swamps_noarcher Surtling Wraith Bat_Swamp",
            "Wolf Hatchling Fenring Fenring_Cultist Bat StoneGolem Ulv Skeleton_Mountains Skeleton_Mountains_noarcher",
            "Goblin GoblinArcher GoblinBrute GoblinShaman Lox Deathsquito BlobTar",
            "Seeker SeekerBrute SeekerBrood Gjall Tick",
            "Asksvin Charred_Archer Charred_Mage Charred_Melee Charred_Melee_Dyrnwyn Charred_Twitcher Morgen Morgen_NonSleeping Volture FallenValkyrie BlobLava BonemawSerpent",
            "Barka Bjorn Bjorn_sleeping BlobFrost BlobMork BlobMorkMini Elaking ElakingLantern ElakingMole FallenWarrior FrostWisp Frysling Ghost_Void GoblinDeepNorth Goblin_Gem Greydwarf_Frozen Greydwarf_Shaman_Frozen Hive JotunWarrior JotunWarriorDualWield JotunWitch Mistile Skeleton_DeepNorth TentaRoot_wild TheHive TrollFrost Unbjorn Writhan"
        };
        for (int generation = 0; generation < generations.Length; generation++)
            foreach (string name in generations[generation].Split(' ')) known[name] = generation;
        return known;
    }

    internal Catalogue(Settings settings)
    {
        Enemies = new Dictionary<string, EnemyDefinition>(StringComparer.Ordinal);

        // Names in the comma-separated exclusion setting are trimmed and then matched
        // case-sensitively.
        var excluded = new HashSet<string>(settings.ExcludedEnemies.Value.Split(',').Select(x => x.Trim()),
            StringComparer.Ordinal);
        var overrides = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each entry must look like name=tier with a tier below ArenaRules.Biomes.Length.
        // Malformed or out-of-range entries are dropped silently, and a later entry for the same
        // name wins; for example "Troll = 4" stores Troll at 4.
        foreach (string item in settings.TierOverrides.Value.Split(','))
        {
            string[] parts = item.Split('=');
            if (parts.Length == 2 && int.TryParse(parts[1], out int tier) &&
                tier >= 0 && tier < ArenaRules.Biomes.Length) overrides[parts[0].Trim()] = tier;
        }

        // Registered scene prefabs first, then the known, Dvergr and overridden names from the prefab manager.
        var prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        // Later sources overwrite earlier ones by name, so a prefab manager or spawner object
        // replaces a scene prefab of the same name.
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            if ((bool)prefab) prefabs[prefab.name] = prefab;
        foreach (string name in Known.Keys.Concat(RosterRules.DvergrPrefabs).Concat(overrides.Keys).Distinct(StringComparer.Ordinal))
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if ((bool)prefab) prefabs[name] = prefab;
        }

        // Every enabled spawner adds its prefab; keep the lowest biome tier it spawns in.
        var spawnTier = new Dictionary<string, int>(StringComparer.Ordinal);
        // A spawner covering both Meadows and Swamp gives tier 0, and a lower tier from any other
        // spawner replaces a higher one. Spawners whose biome mask holds none of the names in
        // BiomeTier add nothing.
        foreach (SpawnSystemList list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
            foreach (var spawn in list.m_spawners)
                if ((bool)spawn.m_prefab && spawn.m_enabled)
                {
                    int biomeTier = BiomeTier(spawn.m_biome);
                    if (biomeTier >= 0)
                    {
                        prefabs[spawn.m_prefab.name] = spawn.m_prefab;
                        if (!spawnTier.TryGetValue(spawn.m_prefab.name, out int previous) || biomeTier < previous)
                            spawnTier[spawn.m_prefab.name] = biomeTier;
                    }
                }

        foreach (GameObject prefab in prefabs.Values)
        {
            Character character = prefab.GetComponent<Character>();
            // Prefabs lacking any of the three components are skipped; this is also what lets
            // EnemyDefinition read Character unchecked.
            if (!character || !prefab.GetComponent<MonsterAI>() || !prefab.GetComponent<ZNetView>()) continue;

            if (character.m_boss || excluded.Contains(prefab.name) || AlwaysExclude(prefab.name, character)) continue;

            // The lookup order sets priority: a configured override beats the Dvergr rule, which
            // beats the fixed list, which beats the lowest spawn tier.
            if (!overrides.TryGetValue(prefab.name, out int tier) &&
                !RosterRules.TryDvergrTier(prefab.name, out tier) &&
                !Known.TryGetValue(prefab.name, out tier) && !spawnTier.TryGetValue(prefab.name, out tier))
            {
                // Unclassified DeepNorth members take the top tier; any other unknown is reported and skipped.
                string faction = character.m_faction.ToString();
                // 7 is the DeepNorth position in BiomeTier's order.
                if (faction == "DeepNorth") tier = 7;
                else
                {
                    Plugin.Instance.Warn($"No arena tier for hostile prefab {prefab.name}; add an EnemyTierOverrides entry to include it.");
                    continue;
                }
            }
            Enemies[prefab.name] = new EnemyDefinition(prefab, tier);
        }

        // Drop the generic mage when all three specialised mages are present.
        if (Enemies.ContainsKey("DvergerMageFire") && Enemies.ContainsKey("DvergerMageIce") &&
            Enemies.ContainsKey("DvergerMageSupport")) Enemies.Remove("DvergerMage");

        // Keep only one representative prefab per encounter.
        var representatives = new HashSet<string>(
            RosterRules.Representatives(Enemies.Values.Select(enemy => new RosterEntry(enemy.Prefab, enemy.Name, enemy.Tier))).Select(entry => entry.Prefab),
            StringComparer.Ordinal);
        // Names are copied with ToArray before removal, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (string name in Enemies.Keys.Where(name => !representatives.Contains(name)).ToArray()) Enemies.Remove(name);

        Plugin.Instance.LogInfo($"Arena catalogue contains {Enemies.Count} distinct non-boss opponents.");
    }

    internal readonly Dictionary<string, EnemyDefinition> Enemies;

    // Bosses, minibosses, sleepers, summons, companions, aspects and young animals.
    private static bool AlwaysExclude(string name, Character character)
    {
        string faction = character.m_faction.ToString();
        // Case handling differs per rule: "_sleeping", "_Summoned" and "spiritcaller" ignore case,
        // while "_Calf" and "_calf" are listed separately because the other suffix checks are
        // ordinal.
        return BossNames.Contains(name) || name.EndsWith("_sleeping", StringComparison.OrdinalIgnoreCase) || RosterRules.IsMiniboss(name) || name == "DvergerTest" ||
            character is Player || faction is "Players" or "Boss" or "PlayerSpawned" or "TrainingDummy" ||
            name.StartsWith("Aspect_", StringComparison.Ordinal) || name.IndexOf("spiritcaller", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.EndsWith("_Summoned", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_Fader", StringComparison.Ordinal) ||
            name == "Skeleton_Friendly" || name == "BlobAspect" || name == "Skeleton_aspect" ||
            name == "TentaRoot" || name == "staff_greenroots_tentaroot" || name.EndsWith("_cub", StringComparison.Ordinal) ||
            name.EndsWith("_Calf", StringComparison.Ordinal) || name.EndsWith("_calf", StringComparison.Ordinal) ||
            name.EndsWith("_piggy", StringComparison.Ordinal) || name.EndsWith("_hatchling", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the index of the first biome in this order that is set in the flag mask, or -1 when
    /// none is. A name the Biome enum does not define is skipped. For example, Meadows|Mountain
    /// returns 0 and Mountain|Plains returns 3.
    /// </summary>
    private static int BiomeTier(Heightmap.Biome biomes)
    {
        string[] order = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
        for (int tier = 0; tier < order.Length; tier++)
            if (Enum.TryParse(order[tier], out Heightmap.Biome biome) && (biomes & biome) != 0) return tier;
        return -1;
    }
}
