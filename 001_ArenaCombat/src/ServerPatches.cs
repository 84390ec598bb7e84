/*
 * Harmony patches that tag arena opponents and enforce arena rules on them. SpawnTag holds an
 * encounter's data under "arena.*" ZDO keys. SpawnScope makes a tag the current one on the calling
 * thread for the length of a call that can create objects: a creature's death, ragdoll
 * destruction, or each step of a summon coroutine. The CreateNewZDO postfix copies that current
 * tag onto each new non-boss creature or ragdoll record, so drops, summons and remains inherit
 * their origin. Other patches redirect coin drops into a payout request, trim item loot, block
 * taming, feeding, breeding and saddling, force server ownership of reserve records, and gate
 * coordinator damage and placement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ArenaCombat
{
    [HarmonyPatch(typeof(TerrainModifier), "Awake")]
    internal static class ArenaTerrainModifierPatch
    {
        /// <summary>
        /// The modifier is disabled at Awake when an environment-protection scope is active or when
        /// EnvironmentProtection.Effect flags this instance.
        /// </summary>
        private static void Prefix(TerrainModifier __instance)
        {
            if (EnvironmentScope.Protected || EnvironmentProtection.Effect(__instance))
            {
                __instance.enabled = false;
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of an encounter: Home is read from "arena.key" on a controller but from
    /// "arena.home" on a creature, and Apply writes it back as "arena.home".
    /// </summary>
    internal sealed class SpawnTag
    {
        internal readonly string Home, Encounter;
        internal readonly bool Loot, NoEnvironment;
        internal readonly ZDOID Source;
        /// <summary>
        /// The defaults of 10 and 100 apply whenever a caller leaves these out, as the player death
        /// notice does.
        /// </summary>
        internal readonly int StrengthTenths, LootPercent;

        internal SpawnTag(string home, string encounter, bool loot, ZDOID source = default,
            int strengthTenths = 10, int lootPercent = 100, bool noEnvironment = true)
        {
            Home = home; Encounter = encounter; Loot = loot; Source = source;
            StrengthTenths = strengthTenths; LootPercent = lootPercent; NoEnvironment = noEnvironment;
        }

        /// <summary>
        /// Builds a tag from a controller record. "arena.noEnvironment" falls back to the
        /// PreventEnvironmentalDamage setting when the controller never stored it. Source stays
        /// empty, so ArenaCoinDropPatch ignores drops made under such a tag.
        /// </summary>
        internal static SpawnTag FromController(ZDO zdo)
        {
            string home = zdo.GetString("arena.key", "");
            string encounter = zdo.GetString("arena.encounter", "");
            bool loot = zdo.GetBool("arena.loot", false);
            int strength = Data.Strength(zdo), lootRate = Data.LootRate(zdo);
            bool noEnvironment = zdo.GetBool("arena.noEnvironment", Plugin.Instance.Settings.PreventEnvironmentalDamage.Value);
            return new SpawnTag(home, encounter, loot, default(ZDOID), strength, lootRate, noEnvironment);
        }

        /// <summary>
        /// Returns null unless the component has a valid ZNetView whose ZDO Data.IsEnemy accepts.
        /// Source is set to the creature's own id, which the coin redirect requires.
        /// </summary>
        internal static SpawnTag From(Component component)
        {
            if (!component) return null;
            ZNetView view = component.GetComponent<ZNetView>();
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            return Data.IsEnemy(zdo) ? new SpawnTag(zdo.GetString("arena.home", ""), zdo.GetString("arena.encounter", ""), zdo.GetBool("arena.loot", false), zdo.m_uid, Data.Strength(zdo), Data.LootRate(zdo), EnvironmentProtection.Source(zdo)) : null;
        }

        /// <summary>
        /// Writes the keys that From reads back. Marking the record persistent keeps a tagged
        /// creature saved instead of discarded when its area unloads.
        /// </summary>
        internal void Apply(ZDO zdo)
        {
            zdo.Set("arena.home", Home);
            zdo.Set("arena.encounter", Encounter);
            zdo.Set("arena.loot", Loot);
            zdo.Set("arena.strengthTenths", StrengthTenths);
            zdo.Set("arena.lootPercent", LootPercent);
            zdo.Set("arena.noEnvironment", NoEnvironment);
            zdo.Persistent = true;
        }
    }

    internal sealed class SpawnScope : IDisposable
    {
        /// <summary>
        /// Thread-static, so a tag set on one thread is never seen by code running on another.
        /// </summary>
        [ThreadStatic] internal static SpawnTag Current;
        /// <summary>
        /// Kept so that scopes can nest. For example, a tagged creature dying inside a summon step
        /// gets its own tag for the death, and the summon's tag returns afterwards. Scopes must be
        /// disposed in the reverse order of their creation.
        /// </summary>
        private readonly SpawnTag previous;

        internal SpawnScope(SpawnTag tag)
        {
            previous = Current;
            Current = tag;
        }

        public void Dispose() { Current = previous; }
    }

    /// <summary>
    /// A coroutine's body runs later, across frames, after Spawn has returned. Wrapping MoveNext
    /// restores the tag for every step, so creatures created in later steps are still tagged.
    /// </summary>
    internal sealed class ScopedEnumerator : IEnumerator, IDisposable
    {
        private readonly IEnumerator inner;
        private readonly SpawnTag tag;

        internal ScopedEnumerator(IEnumerator inner, SpawnTag tag)
        {
            this.inner = inner;
            this.tag = tag;
        }

        public object Current { get { return inner.Current; } }

        public bool MoveNext()
        {
            // The scope covers only this single step; code running between frames sees whatever
            // tag was current before.
            using (new SpawnScope(tag)) return inner.MoveNext();
        }

        public void Reset() { inner.Reset(); }

        /// <summary>
        /// Disposal also runs inside the scope, because disposing an iterator runs its pending
        /// finally blocks, which may create objects.
        /// </summary>
        public void Dispose()
        {
            using (new SpawnScope(tag))
            {
                IDisposable disposable = inner as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }
    }

    [HarmonyPatch(typeof(ZDO), "SetOwner")]
    internal static class ReserveOwnershipPatch
    {
        /// <summary>
        /// On the server, any owner set through SetOwner on a controller or coin-bank record is
        /// replaced with the server's own session id.
        /// </summary>
        private static void Prefix(ZDO __instance, ref long uid)
        {
            if (ZNet.instance && ZNet.instance.IsServer() && (Data.IsController(__instance) || Data.IsCoinBank(__instance)))
                uid = ZDOMan.GetSessionID();
        }
    }

    [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
    internal static class CoinSourceOwnershipPatch
    {
        private static void Postfix(ZDO __instance)
        {
            // Called after every internal owner change; any filtering of which records matter
            // happens inside CacheCoinSource.
            Plugin.Instance?.Server.CacheCoinSource(__instance);
        }
    }
    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class ObserveNetworkPatch
    {
        private static void Postfix(ZDO __instance)
        {
            // Every ZDO received from the network is passed to the server's Observe.
            Plugin.Instance?.Server.Observe(__instance);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new[] { typeof(Vector3), typeof(int) })]
    internal static class InheritEncounterPatch
    {
        // Runs for every new ZDO. Under a protection scope, a prefab flagged as an effect gets
        // "arena.safeEffect". The tag is applied only to non-boss Characters or to Ragdolls. For
        // example, a summon step under a tag that creates a skeleton tags the skeleton, while an
        // item drop created in the same step stays untagged.
        private static void Postfix(int prefabHash, ZDO __result)
        {
            SpawnTag tag = SpawnScope.Current; bool protect = EnvironmentScope.Protected;
            // Returns early when neither scope is active, or when the scene is not ready, since
            // the prefab lookup below needs it.
            if ((tag == null && !protect) || !ZNetScene.instance) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (!prefab) return;
            if (protect && EnvironmentProtection.EffectPrefab(prefab)) __result.Set("arena.safeEffect", true);
            Character c = prefab.GetComponent<Character>();
            if (tag != null && ((c && !c.m_boss) || prefab.GetComponent<Ragdoll>()))
            {
                tag.Apply(__result); Plugin.Instance.Server.Observe(__result);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class InheritPersistencePatch
    {
        private static void Postfix(ZNetView __instance)
        {
            EnvironmentProtection.ViewAwake(__instance);
            ZDO zdo = __instance.GetZDO();
            // Persistence is set again here for tagged enemies created while a scope is active, so
            // the view's setup cannot leave them transient.
            if (SpawnScope.Current != null && Data.IsEnemy(zdo))
            {
                zdo.Persistent = true;
                Plugin.Instance.Server.Observe(zdo);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class DeathScopePatch
    {
        /// <summary>
        /// A scope is pushed even when the tag is null, so an untagged creature dying inside some
        /// other scope does not pass that outer tag to its drops.
        /// </summary>
        private static void Prefix(Character __instance, out SpawnScope __state)
        {
            SpawnTag tag = SpawnTag.From(__instance);
            __state = new SpawnScope(tag);
        }

        /// <summary>
        /// Harmony runs the finalizer whether or not OnDeath throws, so the previous tag is always
        /// restored. Returning the exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, SpawnScope __state)
        {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }

    internal sealed class ArenaPlayerDeathNotice
    {
        internal readonly ZDOID Victim;
        internal readonly ZDOID Attacker;
        internal readonly SpawnTag Tag;

        internal ArenaPlayerDeathNotice(ZDOID victim, ZDOID attacker, SpawnTag tag)
        {
            Victim = victim;
            Attacker = attacker;
            Tag = tag;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class ArenaPlayerDeathPatch
    {
        private static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");

        /// <summary>
        /// Only the client that owns a living player records a notice, and only if the last hit
        /// came from an arena enemy without "arena.suppress". The tag carries only home, encounter
        /// and loot, so strength, loot rate and Source take their defaults.
        /// </summary>
        private static void Prefix(Player __instance, out ArenaPlayerDeathNotice __state)
        {
            __state = null;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner() || __instance.IsDead()) return;
            // m_lastHit is private, so it is read through reflection.
            HitData hit = LastHit.GetValue(__instance) as HitData;
            if (hit == null || hit.m_attacker.IsNone() || ZDOMan.instance == null) return;
            ZDO attackerZdo = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (!Data.IsEnemy(attackerZdo) || attackerZdo.GetBool("arena.suppress", false)) return;
            __state = new ArenaPlayerDeathNotice(view.GetZDO().m_uid, hit.m_attacker,
                new SpawnTag(attackerZdo.GetString("arena.home", ""), attackerZdo.GetString("arena.encounter", ""), attackerZdo.GetBool("arena.loot", false)));
        }

        private static void Postfix(Player __instance, ArenaPlayerDeathNotice __state)
        {
            // Reports only if the original OnDeath actually left the player dead.
            if (__state != null && __instance.IsDead())
                Plugin.Instance.Server.ReportPlayerDeath(__state.Victim, __state.Attacker, __state.Tag);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "DestroyNow")]
    internal static class RagdollScopePatch
    {
        /// <summary>
        /// Same scope pattern as character death, so objects created while the ragdoll is destroyed
        /// inherit the dead creature's tag.
        /// </summary>
        private static void Prefix(Ragdoll __instance, out SpawnScope __state)
        {
            SpawnTag tag = SpawnTag.From(__instance);
            __state = new SpawnScope(tag);
        }

        private static Exception Finalizer(Exception __exception, SpawnScope __state)
        {
            if (__state != null) __state.Dispose();
            return __exception;
        }
    }
    [HarmonyPatch(typeof(SpawnAbility), "Spawn")]
    internal static class SummonScopePatch
    {
        private static readonly FieldInfo Owner = AccessTools.Field(typeof(SpawnAbility), "m_owner");
        private static void Postfix(SpawnAbility __instance, ref IEnumerator __result)
        {
            // The tag is taken from the ability's owner first, then from the ability object
            // itself, then from any outer scope. The coroutine is wrapped only when one of these
            // is found.
            SpawnTag tag = SpawnTag.From(Owner.GetValue(__instance) as Character) ?? SpawnTag.From(__instance) ?? SpawnScope.Current;
            if (tag != null) __result = new ScopedEnumerator(__result, tag);
        }
    }
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class LootPatch
    {
        /// <summary>
        /// Untagged creatures are left alone. With "arena.suppress", an empty list is returned and
        /// the original is skipped. With loot off, the drop table is swapped for only its
        /// Character-spawning entries, so items are dropped but creature spawns still happen; the
        /// full list waits in __state.
        /// </summary>
        private static bool Prefix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result,
            out List<CharacterDrop.Drop> __state)
        {
            __state = null;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (!Data.IsEnemy(zdo)) return true;
            if (zdo.GetBool("arena.suppress", false))
            {
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
            if (!zdo.GetBool("arena.loot", false))
            {
                __state = __instance.m_drops;
                __instance.m_drops = __state.Where(drop => drop.m_prefab &&
                    drop.m_prefab.GetComponent<Character>()).ToList();
            }
            return true;
        }

        private static void Postfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Runs even when the prefix skipped the original, and is handed every creature's list
            // with no arena check here.
            ArenaDifficulty.ScaleLoot(__instance, ref __result);
        }

        private static Exception Finalizer(CharacterDrop __instance, Exception __exception,
            List<CharacterDrop.Drop> __state)
        {
            // Puts the full drop table back even if generation threw, so the component is never
            // left with the trimmed copy.
            if (__state != null) __instance.m_drops = __state;
            return __exception;
        }
    }
    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class ArenaCoinDropPatch
    {
        private static void Prefix(ref List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, bool cheated)
        {
            // Relies on the ambient scope pushed by the death or ragdoll patches. Only tags built
            // from a creature carry a Source.
            SpawnTag tag = SpawnScope.Current;
            if (tag == null || tag.Source.IsNone() || !ZNetScene.instance) return;
            List<KeyValuePair<GameObject, int>> retained = new List<KeyValuePair<GameObject, int>>();
            long coins = 0; bool hadCoins = false;
            foreach (KeyValuePair<GameObject, int> drop in drops)
            {
                if (drop.Key && ZNetScene.instance.GetPrefabHash(drop.Key) == Data.CoinPrefabHash)
                {
                    // Negative stack counts add nothing. For example, stacks of 30 and 45 coins
                    // total 75.
                    hadCoins = true; coins += Math.Max(0, drop.Value);
                }
                else retained.Add(drop);
            }
            if (!hadCoins) return;
            // Coins belong to the reserving player, never to the monster killer.
            drops = retained;
            // Coins are removed even when loot is off; a payout is requested only when loot is on,
            // capped at 10000. For example, a total of 12000 requests 10000.
            if (tag.Loot && coins > 0)
                Plugin.Instance.Server.RequestCoinPayout(tag, (int)Math.Min(10000, coins), centerPos, cheated);
        }
    }
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class CreatureSafetyPatch
    {
        /// <summary>
        /// Adds ArenaCreature once to each tagged character.
        /// </summary>
        private static void Postfix(Character __instance)
        { if (SpawnTag.From(__instance) != null && !__instance.GetComponent<ArenaCreature>())
                __instance.gameObject.AddComponent<ArenaCreature>(); }
    }

    [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
    internal static class PreventTamingPatch
    {
        /// <summary>
        /// Blocks only tamed = true on arena creatures; untaming still goes through. The taming
        /// patches below skip the original method by returning false.
        /// </summary>
        private static bool Prefix(Character __instance, bool tamed)
        { return !tamed || !Data.IsArenaCreature(__instance); }
    }
    [HarmonyPatch(typeof(Character), "SetTamed")]
    internal static class PreventDirectTamingPatch
    {
        private static bool Prefix(Character __instance, bool tamed)
        { return !tamed || !Data.IsArenaCreature(__instance); }
    }
    [HarmonyPatch(typeof(Character), "IsTamed", new[] { typeof(float) })]
    internal static class ArenaWildStatusPatch
    {
        // Arena creatures always report untamed, whatever state is stored.
        private static bool Prefix(Character __instance, ref bool __result)
        { if (!Data.IsArenaCreature(__instance)) return true; __result = false; return false; }
    }

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class PreventTameCompletionPatch
    { private static bool Prefix(Tameable __instance) { return !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class PreventTamingProgressPatch
    { private static bool Prefix(Tameable __instance) { return !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(MonsterAI), "MakeTame")]
    internal static class PreventTameAIPatch
    { private static bool Prefix(MonsterAI __instance) { return !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    internal static class PreventArenaFeedingPatch
    {
        /// <summary>
        /// Reporting false with the original skipped means an arena creature never eats.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        { if (!Data.IsArenaCreature(__instance)) return true; __result = false; return false; }
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class PreventArenaBreedingPatch
    { private static bool Prefix(Procreation __instance) { return !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class PreventArenaPettingPatch
    {
        private static bool Prefix(Tameable __instance, ref bool __result)
        { if (!Data.IsArenaCreature(__instance)) return true; __result = false; return false; }
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class PreventArenaPetItemsPatch
    {
        private static bool Prefix(Tameable __instance, ref bool __result)
        { if (!Data.IsArenaCreature(__instance)) return true; __result = false; return false; }
    }

    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class PreventArenaFollowCommandPatch
    { private static bool Prefix(Tameable __instance) { return !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(Tameable), "RPC_AddSaddle")]
    internal static class PreventArenaSaddlePatch
    { private static bool Prefix(Tameable __instance) { return !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(Tameable), "RPC_SetSaddle")]
    internal static class PreventArenaSaddleStatePatch
    { private static bool Prefix(Tameable __instance, bool enabled)
        { return !enabled || !Data.IsArenaCreature(__instance); } }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class ArenaTamingHintPatch
    {
        private static bool Prefix(Tameable __instance, ref string __result)
        {
            if (!Data.IsArenaCreature(__instance)) return true;
            Character component = __instance.GetComponent<Character>();
            // Shows the creature's localized name, or a fallback, followed by a fixed notice in
            // place of the taming text.
            __result = Localization.instance.Localize(component ? component.m_name : "Arena opponent") + "\n<color=#e5c68c>Arena opponent — cannot be tamed</color>";
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class ActivatorDamagePatch
    {
        private static bool Prefix(WearNTear __instance, ref HitData hit)
        {
            // Blocked hits are rejected outright. Otherwise the hit is scaled only where this peer
            // owns the piece, before the original applies it.
            if (BlocksDamage(__instance) || EnvironmentProtection.Blocks(hit)) return false;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner()) ArenaDifficulty.ScaleHit(ref hit);
            return true;
        }

        /// <summary>
        /// Applies only while the menu's Invulnerable flag is set, and matches either a live
        /// Activator component or a ZDO that Data.IsActivator accepts.
        /// </summary>
        internal static bool BlocksDamage(WearNTear piece)
        {
            if (!Plugin.Instance.Menu.Invulnerable) return false;
            if (piece.GetComponent<Activator>()) return true;
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && Data.IsActivator(zdo);
        }
    }

    // WearNTear validates damage on both server and client. Reject the request
    // before Valheim predicts destruction; also cover direct Damage dispatches.
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class ActivatorHitPatch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        { return !ActivatorDamagePatch.BlocksDamage(__instance) && !EnvironmentProtection.Blocks(hit); }
    }

    // Final compatibility guard for tools/effects that apply WearNTear health
    // without using Damage/RPC_Damage. It suppresses out-of-zone harm and
    // keeps activators unharmed while invulnerability is enabled.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class ActivatorHealthPatch
    {
        private static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
        { if (!ActivatorDamagePatch.BlocksDamage(__instance) && !EnvironmentProtection.Blocks(hitData)) return true;
            __result = false; return false; }
    }

    // Authoritative placement backstop. The activator recipe stays visible, but
    // a rejected request cannot consume resources or create an anchor.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class ActivatorPlacementPatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Checks run in order: whether server settings have arrived (clients only), then admin
            // permission, then the count limit. Each refusal returns false and skips the original.
            if (!piece.GetComponent<Activator>()) return true;
            ArenaMenu menu = Plugin.Instance.Menu;
            if (!ZNet.instance.IsServer() && !menu.HasServerSettings)
            {
                __instance.Message(MessageHud.MessageType.Center, "Waiting for arena server settings.");
                __result = false; return false;
            }
            if (menu.AdminBuildOnly && !menu.BuilderIsAdmin)
            {
                // Asks the menu to refresh permissions after a refusal.
                menu.RefreshBuildPermissions();
                Plugin.Instance.Warn("Coordinator placement blocked: the server reports this player is not an admin.");
                __instance.Message(MessageHud.MessageType.Center, "The server has not granted you admin permission to build Arena Coordinators.");
                __result = false; return false;
            }
            // A Maximum of 0 or less means no limit. For example, with Maximum 3 and 3 existing
            // coordinators, placement is refused.
            if (menu.Maximum > 0 && menu.ActivatorCount >= menu.Maximum)
            {
                __instance.Message(MessageHud.MessageType.Center, "The server's Arena Coordinator limit has been reached.");
                __result = false; return false;
            }
            return true;
        }
    }
}
