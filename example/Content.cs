// The example host doing the game's part: the host game's prefabs (items, creatures, props, attacks), built in code.
using System.Collections.Generic;
using UnityEngine;
using Faction = global::Character.Faction;
using ItemType = global::ItemDrop.ItemData.ItemType;

namespace ArenaCombat.Example;

/// <summary>
/// Builds every prefab into one list. The fields root and made hold the container and list only for
/// the current Build, and the helpers below add to them, so the helpers work only when called from
/// inside Build.
/// </summary>
internal static class Content
{
    // Attack parts the host uses for the "smash" line.
    internal const string Area = "attack_area", Shot = "attack_projectile", GroundStrike = "attack_groundstrike", GroundEffect = "vfx_ground_level";

    private static Transform root;
    private static List<GameObject> made;

    // Every prefab is made under the inactive container, so none of them ever wakes.
    internal static List<GameObject> Build(Transform container)
    {
        root = container;
        made = new List<GameObject>();
        // Items come first because creature drops and the boar's saddle refer to them. Max stacks
        // are 100 for coins, 1 for the saddle and 20 for the rest.
        var coins = Item("Coins", ItemType.Material, 100);
        var meat = Item("RawMeat", ItemType.Material, 20);
        var leather = Item("LeatherScraps", ItemType.Material, 20);
        var resin = Item("Resin", ItemType.Material, 20);
        var saddle = Item("Saddle", ItemType.Utility, 1);

        // The piece the plug-in clones into its Coordinator: a creature-like dummy.
        var dummy = Networked("piece_TrainingDummy");
        dummy.AddComponent<Piece>().m_name = "Training dummy";
        // The dummy has 1000 health and the TrainingDummy faction, plus AI, drops, a rigidbody, a
        // collider, an animator and a model child with a renderer.
        Setup(dummy.AddComponent<Character>(), "Training dummy", 1000, Faction.TrainingDummy);
        dummy.AddComponent<MonsterAI>();
        dummy.AddComponent<CharacterDrop>();
        dummy.AddComponent<Rigidbody>();
        dummy.AddComponent<Collider>();
        dummy.AddComponent<Animator>();
        var model = new GameObject("model");
        model.transform.SetParent(dummy.transform, false);
        model.AddComponent<MeshRenderer>();

        // Made with persistent false, unlike the creatures, items and props.
        var player = Networked("Player", false);
        Setup(player.AddComponent<Player>(), "Player", 100, Faction.Players);
        player.AddComponent<Collider>();

        // Drops are ranges: raw meat 1 to 2, leather scraps 1, and one trophy.
        var boar = Creature("Boar", "Boar", 10, Faction.AnimalsVeg, Drop(meat, 1, 2), Drop(leather, 1, 1), Drop(Trophy("Boar"), 1, 1));
        var tame = boar.AddComponent<Tameable>();
        tame.m_tamingTime = 8f;
        tame.m_saddleItem = saddle.GetComponent<ItemDrop>();
        var breed = boar.AddComponent<Procreation>();
        // The boar breeds more boars, checking every 4 s and needing 2 love points.
        breed.m_offspring = boar;
        breed.m_updateInterval = 4f;
        breed.m_requiredLovePoints = 2;
        Creature("Neck", "Neck", 5, Faction.ForestMonsters, Drop(Trophy("Neck"), 1, 1));
        var greydwarf = Creature("Greydwarf", "Greydwarf", 40, Faction.ForestMonsters, Drop(coins, 5, 10), Drop(resin, 1, 2), Drop(Trophy("Greydwarf"), 1, 1));
        var shaman = Creature("Greydwarf_Shaman", "Greydwarf shaman", 60, Faction.ForestMonsters, Drop(resin, 1, 2), Drop(Trophy("GreydwarfShaman"), 1, 1));
        // The shaman's ability summons greydwarfs.
        shaman.AddComponent<SpawnAbility>().m_spawnPrefab = greydwarf;
        var troll = Creature("Troll", "Troll", 600, Faction.ForestMonsters, Drop(coins, 10, 20), Drop(Trophy("Troll"), 1, 1));
        var ragdoll = Networked("Troll_ragdoll", false);
        ragdoll.AddComponent<Ragdoll>();
        // Only the troll has a ragdoll prefab, and that ragdoll is itself not persistent.
        troll.GetComponent<Character>().m_ragdoll = ragdoll;
        Creature("Serpent", "Serpent", 800, Faction.SeaMonsters, Drop(Trophy("Serpent"), 1, 1));
        Creature("Draugr", "Draugr", 100, Faction.Undead, Drop(Trophy("Draugr"), 1, 1));
        // One whose death spawns creatures.
        var blob = Creature("Blob", "Blob", 50, Faction.Undead, Drop(resin, 1, 1));
        // Min and max are both 2, so the elite drops exactly two Blob creatures.
        Creature("BlobElite", "Oozer", 150, Faction.Undead, Drop(blob, 2, 2));
        Creature("Wolf", "Wolf", 80, Faction.MountainMonsters, Drop(Trophy("Wolf"), 1, 1));
        Creature("Dverger", "Dvergr rogue", 200, Faction.Dverger, Drop(coins, 10, 20));
        Creature("Eikthyr", "Eikthyr", 500, Faction.Boss, Drop(Trophy("Eikthyr"), 1, 1)).GetComponent<Character>().m_boss = true;
        // Two not in the plug-in's known table: one graded by its spawner, one by its faction.
        Creature("Deer", "Deer", 10, Faction.AnimalsVeg, Drop(leather, 1, 1));
        // The Iceling gets no drops at all.
        Creature("Iceling", "Iceling", 300, Faction.DeepNorth);

        // The tree has 100 health and the rock has 200.
        Networked("Beech").AddComponent<TreeBase>().m_health = 100f;
        Networked("rock4").AddComponent<MineRock5>().m_health = 200f;
        var wall = Networked("wood_wall");
        wall.AddComponent<Piece>().m_name = "Wood wall";
        // The wall is a building piece with 100 health.
        wall.AddComponent<WearNTear>().m_health = 100f;

        var area = Networked(Area, false).AddComponent<Aoe>();
        // The area hit reaches props within radius 4 for 10 blunt damage.
        area.m_hitProps = true;
        area.m_radius = 4f;
        area.m_damage.m_blunt = 10f;
        var shot = Networked(Shot, false).AddComponent<Projectile>();
        shot.m_damage.m_pierce = 20f;
        // The projectile deals 20 pierce damage and spawns the area prefab on hit.
        shot.m_spawnOnHit = area.gameObject;
        // A ground strike has no network view: a protected one is simply destroyed.
        Plain(GroundStrike).AddComponent<TerrainOp>();
        // The ground effect is a plain object too, with a TerrainModifier and no network view.
        Plain(GroundEffect).AddComponent<TerrainModifier>();
        // The list holds every object made, including items, trophies, the ragdoll and the attack
        // parts.
        return made;
    }

    // The natural spawners the catalogue reads for creatures it has no tier for.
    internal static void AddSpawners(GameObject host, List<GameObject> prefabs)
    {
        var list = host.AddComponent<SpawnSystemList>();
        // Adds three spawners: Neck and Deer in the Meadows, Greydwarf in the Black Forest.
        // Prefabs are matched by exact name, and a name not in the list leaves m_prefab null.
        foreach (var (name, biome) in new[] { ("Neck", Heightmap.Biome.Meadows), ("Deer", Heightmap.Biome.Meadows), ("Greydwarf", Heightmap.Biome.BlackForest) })
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = name, m_biome = biome, m_prefab = prefabs.Find(p => p.name == name) });
    }

    private static GameObject Plain(string name)
    {
        var go = new GameObject(name);
        // worldPositionStays false keeps the local transform unchanged under the container.
        go.transform.SetParent(root, false);
        made.Add(go);
        return go;
    }

    private static GameObject Networked(string name, bool persistent = true)
    {
        var go = Plain(name);
        // Networked objects are persistent unless told otherwise.
        go.AddComponent<ZNetView>().m_persistent = persistent;
        return go;
    }

    private static void Setup(Character character, string name, float health, Faction faction)
    {
        character.m_name = name;
        character.m_health = health;
        character.m_faction = faction;
    }

    private static GameObject Creature(string prefab, string name, float health, Faction faction, params CharacterDrop.Drop[] drops)
    {
        var go = Networked(prefab);
        Setup(go.AddComponent<Character>(), name, health, faction);
        go.AddComponent<MonsterAI>();
        go.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
        go.AddComponent<Collider>();
        return go;
    }

    private static CharacterDrop.Drop Drop(GameObject item, int min, int max) =>
        new() { m_prefab = item, m_amountMin = min, m_amountMax = max };

    private static GameObject Item(string name, ItemType type, int maxStack, Sprite icon = null)
    {
        var go = Networked(name);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        // Only trophies pass an icon; other items keep their default icons.
        if (icon) shared.m_icons = new[] { icon };
        return go;
    }

    private static GameObject Trophy(string creature) =>
        Item("Trophy" + creature, ItemType.Trophy, 20, new Sprite { name = "trophy_" + creature.ToLowerInvariant() });
}
