/*
 * Declares the plugin's configuration entries, bound through BepInEx into sections for reserve,
 * coin drops, costs, encounter, building and catalogue. Numeric entries get defaults and an
 * AcceptableValueRange; boolean and string entries get plain descriptions. Each entry is a live
 * ConfigEntry, so readers get the current value through .Value rather than a copy taken at
 * startup. BaseCost maps a star count to one of the three cost entries. Offset turns the
 * SpawnOffset text into a vector and uses a fixed default whenever the text does not parse to
 * three finite numbers.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace ArenaCombat;

internal sealed class Settings
{
    /// <summary>
    /// Entries are read through .Value at each use, so later edits to the config are picked up by
    /// later reads.
    /// </summary>
    internal readonly ConfigEntry<int> Capacity, Cost0, Cost1, Cost2, LootCost, Countdown, Grace, MaximumActivators, CoinCapacity;
    internal readonly ConfigEntry<float> Regeneration, Radius, DefeatRadius, Discount, InteractDistance, CoinsPerHour;
    internal readonly ConfigEntry<bool> AdminBuildOnly, Invulnerable, CoinLimitEnabled, PreventEnvironmentalDamage;
    internal readonly ConfigEntry<string> TierOverrides, ExcludedEnemies, SpawnOffset;

    internal Settings(ConfigFile config)
    {
        // Each AcceptableValueRange limits its entry to the stated bounds; for example, Capacity
        // stays within 0..1000000.
        Capacity = config.Bind("Reserve", "Capacity", 200, new ConfigDescription(
            "Maximum tokens per Arena Coordinator.", new AcceptableValueRange<int>(0, 1000000)));
        Regeneration = config.Bind("Reserve", "TokensPerMinute", 5f, new ConfigDescription(
            "Real-time regeneration, including unloaded areas and server downtime.", new AcceptableValueRange<float>(0f, 100000f)));
        // Booleans and strings are bound with a plain description and no range.
        CoinLimitEnabled = config.Bind("CoinDrops", "Enabled", true,
            "Limit native Coins dropped by arena creatures across the entire world. Other loot and natural creatures are unaffected. False restores unlimited arena coins.");
        CoinCapacity = config.Bind("CoinDrops", "Capacity", 100, new ConfigDescription(
            "Shared maximum coin allowance. Starts full once per world; persists independently of Coordinators. Zero prevents arena coin drops while the limit is enabled.",
            new AcceptableValueRange<int>(0, 1000000)));
        CoinsPerHour = config.Bind("CoinDrops", "CoinsPerHour", 100f, new ConfigDescription(
            "Coins replenished per real hour, including server downtime, up to Capacity. Zero disables replenishment.",
            new AcceptableValueRange<float>(0f, 1e6f)));
        Cost0 = config.Bind("Costs", "ZeroStar", 5, new ConfigDescription(
            "Latest-biome zero-star base cost when loot is enabled; practice fights are free.", new AcceptableValueRange<int>(0, 1000000)));
        Cost1 = config.Bind("Costs", "OneStar", 15, new ConfigDescription(
            "Latest-biome one-star base cost when loot is enabled; practice fights are free.", new AcceptableValueRange<int>(0, 1000000)));
        Cost2 = config.Bind("Costs", "TwoStar", 30, new ConfigDescription(
            "Latest-biome two-star base cost when loot is enabled; practice fights are free.", new AcceptableValueRange<int>(0, 1000000)));
        LootCost = config.Bind("Costs", "LootSurcharge", 20, new ConfigDescription(
            "Added before the biome discount when loot is enabled.", new AcceptableValueRange<int>(0, 1000000)));
        // Limited to 0..1, so one tier's discount can never exceed the whole cost.
        Discount = config.Bind("Costs", "DiscountPerTier", 0.2f, new ConfigDescription(
            "Linear discount per tier behind current progression. 0.20 makes five tiers behind free.", new AcceptableValueRange<float>(0f, 1f)));
        Countdown = config.Bind("Encounter", "CountdownSeconds", 5, new ConfigDescription(
            "Delay before spawning.", new AcceptableValueRange<int>(0, 300)));
        Radius = config.Bind("Encounter", "PlayerRadiusMeters", 15f, new ConfigDescription(
            "A living connected player must be this close to each arena creature.", new AcceptableValueRange<float>(1f, 500f)));
        DefeatRadius = config.Bind("Encounter", "DefeatPlayerRadiusMeters", 15f, new ConfigDescription(
            "After an arena enemy kills a player, immediately end its entire encounter if no living connected player is within this distance of the killing enemy. Bypasses the normal despawn grace period.",
            new AcceptableValueRange<float>(1f, 500f)));
        Grace = config.Bind("Encounter", "DespawnGraceSeconds", 20, new ConfigDescription(
            "Continuous time with no nearby player before silent despawn. Returning players reset the timer.", new AcceptableValueRange<int>(0, 3600)));
        InteractDistance = config.Bind("Encounter", "InteractionDistanceMeters", 8f, new ConfigDescription(
            "Server-validated menu interaction distance.", new AcceptableValueRange<float>(2f, 30f)));
        PreventEnvironmentalDamage = config.Bind("Encounter", "PreventEnvironmentalDamage", true,
            "Prevent arena creatures and their attack effects from damaging buildings, trees, rocks, and changing terrain. Players and other creatures still take normal combat damage. Applied to newly summoned encounters; existing older encounters use the current server setting.");
        // The default text matches the fallback vector returned by Offset.
        SpawnOffset = config.Bind("Encounter", "SpawnOffset", "0,0.3,0",
            "Local X,Y,Z offset in meters. Default spawns at the Arena Coordinator, slightly above its base.");
        AdminBuildOnly = config.Bind("Building", "AdminBuildOnly", true,
            "Only server admins or the local host may build new Arena Coordinators. Anyone may use them.");
        MaximumActivators = config.Bind("Building", "MaximumActivators", 10, new ConfigDescription(
            "World-wide placement limit; 0 is unlimited.", new AcceptableValueRange<int>(0, 10000)));
        Invulnerable = config.Bind("Building", "Invulnerable", true,
            "Prevent damage to Arena Coordinators; hammer removal still works.");
        // Stored as a raw string; this class does no parsing or validation of it.
        TierOverrides = config.Bind("Catalogue", "EnemyTierOverrides", "",
            "Comma-separated Prefab=Tier entries. Tiers 0..7: Meadows through Deep North. Example: Serpent=0,Bat=3");
        ExcludedEnemies = config.Bind("Catalogue", "ExcludedEnemies", "",
            "Comma-separated enemy prefab names hidden from the arena. Bosses, minibosses, and friendly summons are always excluded.");
    }

    /// <summary>
    /// 0 selects Cost0 and 1 selects Cost1. Every other value, including 2, negatives and numbers
    /// above 2, falls to Cost2.
    /// </summary>
    internal int BaseCost(int stars) => stars switch { 1 => Cost1.Value, 0 => Cost0.Value, _ => Cost2.Value };

    internal Vector3 Offset
    {
        get
        {
            // Parsing uses the invariant culture, so "0.3" works whatever the system locale. Input
            // like "1,2" has two parts and takes the fallback.
            var parts = SpawnOffset.Value.Split(',');
            // The NaN and infinity tests on the sum reject any NaN part, and also reject finite
            // parts whose sum overflows, such as 3e38 three times.
            if (parts.Length == 3 &&
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) &&
                !float.IsNaN(x + y + z) && !float.IsInfinity(x + y + z))
                return new Vector3(x, y, z);
            // Fallback used for any malformed text; it equals the default SpawnOffset string.
            return new Vector3(0f, 0.3f, 0f);
        }
    }
}
