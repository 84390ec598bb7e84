/*
 * Stops arena enemies and the effects they spawn from damaging destructibles, rocks, trees and
 * logs, and from reshaping terrain. A hit is blocked when its attacker is an arena enemy whose
 * arena.noEnvironment flag holds, or while the thread-local EnvironmentScope is protected. Patches
 * on Aoe, Projectile, Attack and EffectList open that scope around hit handling, updates and
 * effect creation, and close it in a Finalizer. Effect objects are tagged with
 * ArenaEnvironmentEffect and a replicated arena.safeEffect flag, so other peers' copies are marked
 * too.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ArenaCombat;

/// <summary>Thread-local flag for code that runs on behalf of an environment-protected arena source.</summary>
internal sealed class EnvironmentScope : System.IDisposable
{
    /// <summary>
    /// The flag is per thread, so a scope opened on one thread never affects another.
    /// </summary>
    [System.ThreadStatic] private static bool current;
    private readonly bool previous;
    /// <summary>
    /// Protection is also on while a SpawnScope with NoEnvironment is current.
    /// </summary>
    internal static bool Protected => current || SpawnScope.Current?.NoEnvironment == true;

    /// <summary>
    /// Saves the outer value and installs the new one, so scopes must be disposed in reverse order
    /// of creation or an outer value is restored too early.
    /// </summary>
    internal EnvironmentScope(bool protect)
    {
        previous = current;
        current = protect;
    }

    public void Dispose() => current = previous;
}

/// <summary>
/// Marker component; its presence on an object or any parent makes that object count as a protected
/// effect.
/// </summary>
public sealed class ArenaEnvironmentEffect : MonoBehaviour { }

internal static class EnvironmentProtection
{
    /// <summary>
    /// The per-enemy arena.noEnvironment flag wins; when it is unset, the menu's
    /// PreventEnvironmentalDamage setting decides.
    /// </summary>
    internal static bool Source(ZDO zdo) => Data.IsEnemy(zdo) &&
        zdo.GetBool("arena.noEnvironment", Plugin.Instance.Menu.PreventEnvironmentalDamage);

    internal static bool Source(Component component)
    {
        if (!component) return false;
        // Searching parents lets a child collider or effect resolve to the networked enemy that
        // owns it.
        ZNetView view = component.GetComponentInParent<ZNetView>();
        return view && view.IsValid() && Source(view.GetZDO());
    }

    /// <summary>
    /// An empty id, or no ZDO manager, yields false.
    /// </summary>
    internal static bool Source(ZDOID id) => !id.IsNone() && ZDOMan.instance is not null &&
        Source(ZDOMan.instance.GetZDO(id));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an active protected scope blocks every hit, even one
    /// with no attacker.
    /// </summary>
    internal static bool Blocks(HitData hit) => EnvironmentScope.Protected || hit is not null && Source(hit.m_attacker);

    /// <summary>
    /// Inactive children are included, so a prefab counts as an effect even when its Aoe,
    /// Projectile or terrain parts start disabled.
    /// </summary>
    internal static bool EffectPrefab(GameObject go) => go.GetComponentInChildren<Aoe>(true) ||
        go.GetComponentInChildren<Projectile>(true) || go.GetComponentInChildren<TerrainOp>(true) ||
        go.GetComponentInChildren<TerrainModifier>(true);

    /// <summary>
    /// A component counts as a protected effect if a parent carries the marker, if its ZDO has the
    /// replicated safeEffect flag, or if the networked object itself is a protected enemy.
    /// </summary>
    internal static bool Effect(Component component)
    {
        if (component.GetComponentInParent<ArenaEnvironmentEffect>()) return true;
        ZNetView view = component.GetComponentInParent<ZNetView>();
        return view && view.IsValid() && (view.GetZDO().GetBool("arena.safeEffect") ||
            Source(view.GetZDO()));
    }

    internal static void Mark(GameObject go)
    {
        // Tag the effect, stop its area hits on props and replicate the mark when owned.
        if (!go.GetComponent<ArenaEnvironmentEffect>()) go.AddComponent<ArenaEnvironmentEffect>();
        // Turning off m_hitProps keeps area hits from reaching props; it is applied to every Aoe
        // underneath, including inactive ones.
        foreach (Aoe aoe in go.GetComponentsInChildren<Aoe>(true)) aoe.m_hitProps = false;
        ZNetView view = go.GetComponentInParent<ZNetView>();
        // Only the owner writes the flag; other peers mark their copies through ViewAwake when
        // those objects wake.
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set("arena.safeEffect", true);
    }

    // Re-mark replicated effects, and effect prefabs created inside a protected scope.
    internal static void ViewAwake(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        // Views without a ZDO are left alone.
        if (zdo is null) return;
        if (zdo.GetBool("arena.safeEffect") ||
            (EnvironmentScope.Protected && EffectPrefab(view.gameObject))) Mark(view.gameObject);
    }

    /// <summary>
    /// Scopes nest: protection that is already active stays on, and the component or its owner can
    /// switch it on.
    /// </summary>
    internal static EnvironmentScope Enter(Component component, Character owner) =>
        new(EnvironmentScope.Protected || Effect(component) || Source(owner));

    internal static System.Exception Exit(System.Exception error, EnvironmentScope scope)
    {
        // Disposing here restores the outer scope even when the patched method threw. Returning
        // the exception unchanged makes Harmony rethrow it, and a null scope is tolerated.
        scope?.Dispose();
        return error;
    }
}

[HarmonyPatch(typeof(Destructible), "Damage")]
internal static class ArenaEnvironmentDestructibleDamagePatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original method, so a blocked hit deals no
    /// damage; each damage patch below applies the same rule.
    /// </summary>
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
internal static class ArenaEnvironmentDestructibleRPCDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(MineRock), "Damage")]
internal static class ArenaEnvironmentMineRockDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(MineRock), "RPC_Hit")]
internal static class ArenaEnvironmentMineRockRPCHitPatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(MineRock5), "Damage")]
internal static class ArenaEnvironmentMineRock5DamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
internal static class ArenaEnvironmentMineRock5RPCDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(TreeBase), "Damage")]
internal static class ArenaEnvironmentTreeBaseDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
internal static class ArenaEnvironmentTreeBaseRPCDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(TreeLog), "Damage")]
internal static class ArenaEnvironmentTreeLogDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
internal static class ArenaEnvironmentTreeLogRPCDamagePatch
{
    private static bool Prefix(HitData hit) => !EnvironmentProtection.Blocks(hit);
}

[HarmonyPatch(typeof(Aoe), "Setup")]
internal static class ArenaAoeSetupPatch
{
    private static void Postfix(Aoe __instance, Character owner)
    {
        // Runs after Setup, so effects launched by a protected enemy, or inside a protected scope,
        // are marked.
        if (EnvironmentScope.Protected || EnvironmentProtection.Source(owner)) EnvironmentProtection.Mark(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class ArenaProjectileSetupPatch
{
    private static void Postfix(Projectile __instance, Character owner)
    {
        if (EnvironmentScope.Protected || EnvironmentProtection.Source(owner)) EnvironmentProtection.Mark(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(Aoe), "Awake")]
internal static class ArenaAoeAwakePatch
{
    private static void Prefix(Aoe __instance)
    {
        // As a prefix this runs before Awake's own logic, so the mark is already in place while
        // the object initialises.
        if (EnvironmentScope.Protected || EnvironmentProtection.Effect(__instance))
            EnvironmentProtection.Mark(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class ArenaAoeOnHitScopePatch
{
    /// <summary>
    /// m_owner is private and is read through reflection. A value that is not a Character becomes
    /// null, leaving the decision to the active scope and the component itself.
    /// </summary>
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Aoe), "m_owner");
    /// <summary>
    /// __state carries the new scope from Prefix to Finalizer.
    /// </summary>
    private static void Prefix(Aoe __instance, out EnvironmentScope __state) =>
        __state = EnvironmentProtection.Enter(__instance, Owner.GetValue(__instance) as Character);
    private static System.Exception Finalizer(System.Exception __exception, EnvironmentScope __state) =>
        EnvironmentProtection.Exit(__exception, __state);
}

[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class ArenaProjectileOnHitScopePatch
{
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Projectile), "m_owner");
    private static void Prefix(Projectile __instance, out EnvironmentScope __state) =>
        __state = EnvironmentProtection.Enter(__instance, Owner.GetValue(__instance) as Character);
    private static System.Exception Finalizer(System.Exception __exception, EnvironmentScope __state) =>
        EnvironmentProtection.Exit(__exception, __state);
}

[HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
internal static class ArenaProjectileSpawnOnHitScopePatch
{
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Projectile), "m_owner");
    private static void Prefix(Projectile __instance, out EnvironmentScope __state) =>
        __state = EnvironmentProtection.Enter(__instance, Owner.GetValue(__instance) as Character);
    private static System.Exception Finalizer(System.Exception __exception, EnvironmentScope __state) =>
        EnvironmentProtection.Exit(__exception, __state);
}

[HarmonyPatch(typeof(Aoe), "CustomFixedUpdate")]
internal static class ArenaAoeUpdateScopePatch
{
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Aoe), "m_owner");
    private static void Prefix(Aoe __instance, out EnvironmentScope __state) =>
        __state = EnvironmentProtection.Enter(__instance, Owner.GetValue(__instance) as Character);
    private static System.Exception Finalizer(System.Exception __exception, EnvironmentScope __state) =>
        EnvironmentProtection.Exit(__exception, __state);
}

[HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
internal static class ArenaTerrainSpawnScopePatch
{
    /// <summary>
    /// Effects an attack spawns on terrain inherit protection from the attacking character.
    /// </summary>
    private static void Prefix(Character character, out EnvironmentScope __state) =>
        __state = new EnvironmentScope(EnvironmentScope.Protected || EnvironmentProtection.Source(character));
    private static System.Exception Finalizer(System.Exception __exception, EnvironmentScope __state) =>
        EnvironmentProtection.Exit(__exception, __state);
}

[HarmonyPatch(typeof(EffectList), "Create")]
internal static class ArenaEffectScopePatch
{
    /// <summary>
    /// An effect counts as protected if its parent transform, or the object behind the ZDOID
    /// argument, belongs to a protected enemy.
    /// </summary>
    private static void Prefix(Transform baseParent, ZDOID gamepadEffectsExclusiveToPlayer,
        out EnvironmentScope __state) => __state = new EnvironmentScope(EnvironmentScope.Protected ||
            EnvironmentProtection.Source(baseParent) || EnvironmentProtection.Source(gamepadEffectsExclusiveToPlayer));
    private static System.Exception Finalizer(System.Exception __exception, EnvironmentScope __state) =>
        EnvironmentProtection.Exit(__exception, __state);
}

[HarmonyPatch(typeof(TerrainOp), "Awake")]
internal static class ArenaTerrainOpPatch
{
    private static bool Prefix(TerrainOp __instance)
    {
        if (!(EnvironmentScope.Protected || EnvironmentProtection.Effect(__instance))) return true;
        // A protected terrain operation is destroyed and its Awake is skipped, so it never changes
        // the ground.
        Object.Destroy(__instance.gameObject);
        return false;
    }
}
