/*
 * Turns a cloned vanilla training-dummy prefab into a buildable, immobile arena coordinator piece
 * and registers two bare persistent network prefabs for reserve and coin data. Awake creates the
 * shared Settings, ArenaServer and ArenaMenu objects and applies every Harmony patch in the
 * assembly. It then defers prefab work until the game's vanilla prefabs exist. Each frame the
 * server logic runs before the menu. Teardown unsubscribes, closes the menu and removes the
 * patches.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ArenaCombat
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lormelor.valheim.arenacombat";
        public const string Name = "Arena Combat";
        public const string Version = "0.1.14";
        public const string ActivatorPrefab = "ArenaCombat_Activator";
        public const string ControllerPrefab = "ArenaCombat_Reserve";
        public const string CoinBankPrefab = "ArenaCombat_CoinAllowance";

        /// <summary>
        /// Set once in Awake; the Harmony patches reach the server, menu and settings through this
        /// static, so none of them may run before Awake.
        /// </summary>
        internal static Plugin Instance;
        internal Settings Settings;
        internal ArenaServer Server;
        internal ArenaMenu Menu;
        private Harmony harmony;
        /// <summary>
        /// Guards RegisterPrefabs against a second run, because the vanilla-prefabs event can be
        /// raised more than once.
        /// </summary>
        private bool registered;

        private void Awake()
        {
            Instance = this;
            Settings = new Settings(Config);
            Server = new ArenaServer(this);
            Menu = new ArenaMenu(this);
            harmony = new Harmony(Guid);
            harmony.PatchAll();
            // Cloning needs the vanilla dummy to exist, so registration waits for this event
            // instead of running in Awake.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            Logger.LogInfo("Arena Combat loaded. Install this mod and Jotunn on the server and every client.");
        }

        private void RegisterPrefabs()
        {
            if (registered) return;
            GameObject source = PrefabManager.Instance.GetPrefab("piece_TrainingDummy");
            // Unity's overloaded boolean test catches a prefab that is null as well as one that
            // was destroyed. On failure nothing is registered and the handler stays subscribed.
            if (!source)
            {
                Logger.LogError("T.W.I.G. prefab piece_TrainingDummy is missing. This game version is unsupported.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(ActivatorPrefab, source);
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                // Strip the model's AI, animation and network sync components.
                if (component is BaseAI || component is CharacterDrop ||
                    component is CharacterAnimEvent || component is FootStep ||
                    component is VisEquipment || component is ZSyncTransform ||
                    component is ZSyncAnimation || component is Tameable ||
                    component is Procreation || component is RandomAnimation ||
                    component is LevelEffects) UnityEngine.Object.DestroyImmediate(component);
            }
            // Character components are removed in a separate pass after the listed ones, so the
            // clone keeps no creature behaviour at all.
            foreach (Character character in prefab.GetComponentsInChildren<Character>(true))
                UnityEngine.Object.DestroyImmediate(character);
            // A kinematic, gravity-free body with every axis frozen keeps the placed coordinator
            // fixed where it was built.
            foreach (Rigidbody body in prefab.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.useGravity = false;
                body.constraints = RigidbodyConstraints.FreezeAll;
            }

            foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true))
                animator.applyRootMotion = false;
            // The root and every collider move to the "piece" layer so building and placement
            // raycasts treat the clone like an ordinary build piece.
            int placementLayer = LayerMask.NameToLayer("piece");
            prefab.layer = placementLayer;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                collider.gameObject.layer = placementLayer;
            WearNTear durability = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
            // The settings give 2500 health, no roof or support wear, no support for other pieces,
            // a static position and no burning.
            durability.m_health = 2500f; durability.m_noRoofWear = false;
            durability.m_noSupportWear = false; durability.m_supports = false;
            durability.m_staticPosition = true; durability.m_burnable = false;
            durability.m_autoCreateFragments = false;
            // Drop the wear-state visuals.
            durability.m_new = null; durability.m_worn = null; durability.m_broken = null;
            // This relies on the dummy carrying a ZNetView; making it persistent keeps placed
            // coordinators saved with the world.
            ZNetView groupView = prefab.GetComponent<ZNetView>();
            groupView.m_persistent = true;
            prefab.AddComponent<Activator>();

            PieceConfig config = new PieceConfig
            {
                Name = "Arena Coordinator",
                Description = "Choose an arena opponent. Its reserve replenishes over time.",
                PieceTable = "Hammer", Category = "Arena",
                CraftingStation = "piece_workbench"
            };
            config.AddRequirement("Wood", 10, true);
            config.AddRequirement("Stone", 5, true);
            // Registers a Hammer piece in the Arena category that needs a workbench and costs 10
            // Wood and 5 Stone, both refunded on deconstruction.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));

            GameObject controllerPrefab = new GameObject(ControllerPrefab);
            // Keep the blueprint inactive while its components are added.
            controllerPrefab.SetActive(false);
            ZNetView controllerView = controllerPrefab.AddComponent<ZNetView>();
            controllerView.m_persistent = true;
            // Controller records use the Solid ZDO type; on the server, ReserveOwnershipPatch
            // redirects any owner assignment for them to the server's own session.
            controllerView.m_type = ZDO.ObjectType.Solid;
            controllerPrefab.AddComponent<ReserveView>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(controllerPrefab, false));
            // Reactivated only after Jotunn holds the prefab, so its ZNetView Awake never ran on
            // the template itself.
            controllerPrefab.SetActive(true);

            // Export a small never-instantiated record for each activator's
            // replenishing coin reserve.
            GameObject coinBankPrefab = new GameObject(CoinBankPrefab);
            coinBankPrefab.SetActive(false);
            // The coin bank gets only a network identity and no behaviour component; its data
            // lives entirely in its persistent ZDO.
            ZNetView coinBankView = coinBankPrefab.AddComponent<ZNetView>();
            coinBankView.m_persistent = true;
            coinBankView.m_type = ZDO.ObjectType.Solid;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(coinBankPrefab, false));
            coinBankPrefab.SetActive(true);
            registered = true;
            // Unsubscribing after success stops later raises of the event from running this again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            Logger.LogInfo("Registered the passive T.W.I.G. Arena Coordinator and its reserve record.");
        }

        private void Update()
        {
            // ArenaServer updates before ArenaMenu within the same frame.
            Server.Update();
            Menu.Update();
        }

        private void OnDestroy()
        {
            // Also unsubscribes here because a failed registration returns early and leaves the
            // handler attached.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            Menu?.Close();
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// These wrappers let other classes write through this plugin's BepInEx logger.
        /// </summary>
        internal void LogInfo(string text) { Logger.LogInfo(text); }
        internal void Warn(string text) { Logger.LogWarning(text); }
        internal void Error(Exception error) { Logger.LogError(error); }
    }
}
