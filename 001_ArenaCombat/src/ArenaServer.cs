/*
 * Runs the server side of arena encounters. Update is called each frame: it binds four routed RPCs
 * whenever the RPC instance changes and clears per-world caches whenever the object manager
 * changes. After that, Scan walks every world object every 5 s to register controllers and
 * enemies, give each activator piece a hidden controller object and load the coin bank, and Tick
 * runs every 0.1 s to advance countdowns, spawn enemies and, once a second, check player presence.
 * Clients call Request for a menu snapshot or to reserve a summon and get the answer through
 * Respond and Reply, while PlayerDefeated and CoinPayout end encounters and pay coins from a
 * persistent allowance. Encounter state lives as keyed values on controller and bank objects, and
 * in-memory dictionaries index those objects by key, piece and creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ArenaCombat;

internal sealed class ArenaServer
{
    /// <summary>
    /// Reflected handle to the object manager's private ID-to-object dictionary; Scan,
    /// FinishDefeatedEncounter and EnsureCoinBank read it to enumerate every loaded world object,
    /// copying the values to an array first so the loops work on a snapshot while objects are
    /// destroyed.
    /// </summary>
    private static readonly FieldInfo WorldObjects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    /// <summary>
    /// Names of the routed RPCs registered in Update; sender and receiver must use these exact
    /// strings.
    /// </summary>
    internal const string RequestRpc = "ArenaCombat.Request.v1";
    internal const string ReplyRpc = "ArenaCombat.Reply.v1";
    internal const string DefeatRpc = "ArenaCombat.PlayerDefeated.v1";
    private readonly Plugin plugin;
    /// <summary>
    /// RPC instance the handlers were last registered on; Update compares it by reference, so a new
    /// instance triggers re-registration and a full cache reset.
    /// </summary>
    private ZRoutedRpc boundRpc;
    internal const string CoinPayoutRpc = "ArenaCombat.CoinPayout.v1";
    private ZDOMan boundWorld;
    /// <summary>
    /// Enemy catalogue built from settings; Scan rebuilds it whenever the combined override and
    /// exclusion settings differ from catalogueSettings.
    /// </summary>
    private Catalogue catalogue;
    private string catalogueSettings = "";
    /// <summary>
    /// Maps a controller's "arena.key" string to its object ID; enemies store the same string as
    /// "arena.home", which is how Tick, PlayerDefeated and CoinPayout find an enemy's controller.
    /// </summary>
    private readonly Dictionary<string, ZDOID> controllers = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an activator piece ID to its controller ID; its count is compared against
    /// MaximumActivators and sent in menu snapshots.
    /// </summary>
    private readonly Dictionary<ZDOID, ZDOID> controllersByPiece = new();
    /// <summary>
    /// IDs of arena enemies registered by Observe; Tick checks each one on presence ticks and drops
    /// IDs whose objects are gone.
    /// </summary>
    private readonly HashSet<ZDOID> creatures = new();
    /// <summary>
    /// Player deaths reported through PlayerDefeated; LivingPlayers prunes it and passes each
    /// player's own health and dead flag through it before counting them alive.
    /// </summary>
    private readonly Core.DeathPresenceTracker<ZDOID> deaths = new();
    private ZDOID coinBankId = ZDOID.None;
    /// <summary>
    /// In-memory copy of the coin allowance, loaded by EnsureCoinBank from the bank object and
    /// written back by WriteCoinBank; null until the first load.
    /// </summary>
    private Core.CoinAllowance coinAllowance;
    /// <summary>
    /// Snapshots of arena enemies, so a coin payout can still be checked against an enemy whose
    /// object has already been destroyed.
    /// </summary>
    private readonly Dictionary<ZDOID, CoinSource> coinSources = new();
    /// <summary>
    /// Last unscaled request time per throttle key, used by Request to drop calls that arrive less
    /// than 0.2 s apart.
    /// </summary>
    private readonly Dictionary<long, float> requestTimes = new();
    /// <summary>
    /// Per-enemy grace timers for the player-presence check; entries for enemies no longer in
    /// creatures are dropped at the end of every Tick.
    /// </summary>
    private readonly Dictionary<ZDOID, Core.PresenceGrace> presence = new();
    private float nextScan;
    private float nextTick;
    private float nextPresenceTick;
    /// <summary>
    /// False until the first Scan of the current world has cancelled leftover countdowns; Tick does
    /// not run while it is false.
    /// </summary>
    private bool loaded;

    private Settings Settings => plugin.Settings;

    internal ArenaServer(Plugin plugin) => this.plugin = plugin;

    internal void Update()
    {
        // A new RPC instance means a new session, so every cached object ID and timestamp from the
        // old one is discarded along with the registration.
        if (ZRoutedRpc.instance is not null && boundRpc != ZRoutedRpc.instance)
        {
            boundRpc = ZRoutedRpc.instance;
            boundRpc.Register<ZPackage>(RequestRpc, Request);
            boundRpc.Register<ZPackage>(ReplyRpc, Reply);
            boundRpc.Register<ZPackage>(CoinPayoutRpc, CoinPayout);
            boundRpc.Register<ZPackage>(DefeatRpc, PlayerDefeated);
            controllers.Clear();
            controllersByPiece.Clear();
            creatures.Clear();
            requestTimes.Clear();
            boundWorld = null;
            catalogue = null;
            loaded = false;
            presence.Clear();
            deaths.Clear();
            ResetCoinWorld();
        }
        // Everything below runs only on a server that has a scene, an object manager and a zone
        // system.
        if (!ZNet.instance || !ZNet.instance.IsServer() || !ZNetScene.instance ||
            ZDOMan.instance is null || !ZoneSystem.instance) return;
        // Switching to another object manager instance invalidates all cached IDs, so the caches
        // are cleared and the timers zeroed, which makes the next lines scan and tick at once.
        if (boundWorld != ZDOMan.instance)
        {
            boundWorld = ZDOMan.instance;
            loaded = false;
            catalogue = null;
            controllers.Clear();
            controllersByPiece.Clear();
            creatures.Clear();
            presence.Clear();
            deaths.Clear();
            ResetCoinWorld();
            nextScan = nextTick = nextPresenceTick = 0f;
        }

        try
        {
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 5f;
                Scan();
            }
            // Ticking waits for the first scan so encounters left in Countdown by a previous run
            // are cancelled before any could spawn.
            if (!loaded) return;
            // Ticks are 0.1 s apart and presence checks 1 s apart, so roughly one tick in ten runs
            // with checkPresence true.
            if (Time.unscaledTime >= nextTick)
            {
                nextTick = Time.unscaledTime + 0.1f;
                bool checkPresence = Time.unscaledTime >= nextPresenceTick;
                if (checkPresence) nextPresenceTick = Time.unscaledTime + 1f;
                Tick(checkPresence);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so Update keeps running on later frames;
            // the scan and tick timers were already advanced, so a failing Scan is retried 5 s
            // later.
            plugin.Error(ex);
        }
    }

    private void Scan()
    {
        // Two settings strings are joined into one key, so a change to either one produces a new
        // key and a rebuilt catalogue.
        string key = Settings.TierOverrides.Value + "|" + Settings.ExcludedEnemies.Value;
        if (catalogue is null || key != catalogueSettings)
        {
            catalogue = new Catalogue(Settings);
            catalogueSettings = key;
        }
        var all = ((Dictionary<ZDOID, ZDO>)WorldObjects.GetValue(ZDOMan.instance)).Values.ToArray();
        // Existing controllers are observed before EnsureController runs on the pieces, so
        // controllersByPiece already holds each piece's controller and no second controller is
        // created for it.
        foreach (ZDO zdo in all.Where(z => z.IsValid() && (Data.IsController(z) || Data.IsEnemy(z))))
            Observe(zdo);
        foreach (ZDO piece in all.Where(z => z.IsValid() && Data.IsActivator(z))) EnsureController(piece);
        EnsureCoinBank();
        // On the first scan of a world, every encounter still in Countdown is cancelled and its
        // remaining counter is zeroed, so nothing spawns from a reservation made in an earlier
        // run.
        if (!loaded)
        {
            foreach (ZDO controller in CurrentControllers())
            {
                var state = Data.Read(controller);
                if (state.Phase == Core.EncounterPhase.Countdown)
                {
                    state.Cancel(Settings.Capacity.Value);
                    Data.Write(controller, state);
                    controller.Set("arena.remaining", 0);
                }
            }
            loaded = true;
        }
    }

    internal void Observe(ZDO zdo)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !zdo.IsValid()) return;
        // Controllers without a key cannot be indexed and are ignored.
        if (Data.IsController(zdo))
        {
            string key = zdo.GetString("arena.key");
            if (key == "") return;
            var piece = Data.PieceId(zdo);
            // When a different controller for the same piece is already registered and still
            // exists, the newcomer is destroyed, so each piece keeps a single controller.
            if (controllersByPiece.TryGetValue(piece, out var old) && old != zdo.m_uid &&
                ZDOMan.instance.GetZDO(old) is not null)
            {
                SilentDestroy(zdo);
                return;
            }
            controllers[key] = zdo.m_uid;
            controllersByPiece[piece] = zdo.m_uid;
        }
        else if (Data.IsEnemy(zdo))
        {
            // Enemies are both queued for presence checks and cached as coin sources at the moment
            // they are seen.
            creatures.Add(zdo.m_uid);
            CacheCoinSource(zdo);
        }
    }

    private IEnumerable<ZDO> CurrentControllers()
    {
        // The IDs are copied first so Tick can remove entries from controllers while iterating;
        // IDs whose objects are missing are skipped but kept.
        foreach (var id in controllers.Values.ToArray())
        {
            var z = ZDOMan.instance.GetZDO(id);
            if (z is not null && z.IsValid()) yield return z;
        }
    }

    private ZDO EnsureController(ZDO piece)
    {
        // A mapping whose controller object no longer exists is dropped, and a new controller is
        // made below.
        if (controllersByPiece.TryGetValue(piece.m_uid, out var old))
        {
            var found = ZDOMan.instance.GetZDO(old);
            if (found is not null) return found;
            controllersByPiece.Remove(piece.m_uid);
        }
        // With admin-only building, pieces placed by anyone not confirmed as an admin are
        // destroyed instead of getting a controller.
        if (Settings.AdminBuildOnly.Value && !IsAuthorizedBuilder(piece))
        {
            plugin.Warn("Removed an unauthorized Arena Coordinator: its original builder is not recognized as a server admin.");
            SilentDestroy(piece);
            return null;
        }
        // A limit of 0 means no limit; with a limit of 3 and three pieces already mapped, a fourth
        // piece is destroyed.
        if (Settings.MaximumActivators.Value > 0 && controllersByPiece.Count >= Settings.MaximumActivators.Value)
        {
            plugin.Warn("Removed an over-limit Arena Coordinator: the world placement limit has been reached.");
            SilentDestroy(piece);
            return null;
        }
        // The controller is a persistent object at the piece's position and rotation, linked to
        // the piece through a Spawned connection and given a random 32-hex-digit key.
        var id = ZDOMan.instance.CreateNewZDO(piece.GetPosition(), "ArenaCombat_Reserve".GetStableHashCode());
        id.SetPrefab("ArenaCombat_Reserve".GetStableHashCode());
        id.Persistent = true;
        id.Type = ZDO.ObjectType.Solid;
        id.SetRotation(piece.GetRotation());
        id.SetConnection(ZDOExtraData.ConnectionType.Spawned, piece.m_uid);
        id.Set("arena.key", Guid.NewGuid().ToString("N"));
        // The new controller starts with a fresh EncounterState whose reserve bank is stamped with
        // the current time.
        Data.Write(id, new Core.EncounterState(new Core.ReserveBank(0, Data.Now, 0), 0, 0));
        // Observe places the new controller in both controllers and controllersByPiece.
        Observe(id);
        return id;
    }


    /// <summary>
    /// Checks in order: the host's own local player, then a ready peer whose player ID matches the
    /// recorded creator (or, with no creator recorded, the peer that created the object), then the
    /// world's player history at the stored creator index, and finally accepts an object with no
    /// creator only if this server session created it.
    /// </summary>
    private bool IsAuthorizedBuilder(ZDO piece)
    {
        long creator = piece.GetLong(ZDOVars.s_creator);
        if (Player.m_localPlayer && ZNet.instance.IsServer() && creator != 0 &&
            creator == Player.m_localPlayer.GetPlayerID()) return true;
        ZNetPeer peer = creator != 0
            ? ZNet.instance.GetPeers().FirstOrDefault(peer => peer.IsReady() && peer.m_playerID == creator)
            : ZNet.instance.GetPeer(piece.m_uid.UserID);
        if (peer is not null) return IsAdmin(peer.m_uid);
        int index = piece.GetInt(ZDOVars.s_creatorIndex, -1);
        // The history index is used only when it lies inside the list and its ID is valid;
        // otherwise the check falls through to the last rule.
        if (index >= 0 && ZNet.World is not null && index < ZNet.World.m_playerHistory.Count)
        {
            var historyId = ZNet.World.m_playerHistory[index].m_id;
            if (historyId.IsValid) return ZNet.instance.IsAdmin(historyId.ToString());
        }
        return creator == 0 && piece.m_uid.UserID == ZDOMan.GetSessionID();
    }

    private bool IsAdmin(long peerId)
    {
        // The server's own session counts as admin; any other peer is checked by the host name of
        // its socket against the admin list.
        if (peerId == ZDOMan.GetSessionID()) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(peerId);
        return peer is not null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }

    private ZDOID CharacterForPeer(long sender)
    {
        // A sender equal to the server's session ID is the host player; peers that are not ready
        // yield ZDOID.None.
        if (sender == ZDOMan.GetSessionID()) return ZNet.instance.LocalPlayerCharacterID;
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        return peer is not null && peer.IsReady() ? peer.m_characterID : ZDOID.None;
    }

    private ZDO PlayerForPeer(long sender)
    {
        ZDO player = ZDOMan.instance.GetZDO(CharacterForPeer(sender));
        // Health defaults to 100 when unset, so a player object without a health value counts as
        // alive unless its dead flag is set.
        return player is not null && player.GetFloat(ZDOVars.s_health, 100f) > 0f &&
               !player.GetBool(ZDOVars.s_dead, false) ? player : null;
    }

    internal void ReportPlayerDeath(ZDOID victim, ZDOID attacker, SpawnTag tag)
    {
        if (ZRoutedRpc.instance is null) return;
        // Field order here must match the reads in PlayerDefeated: victim, attacker, home key,
        // encounter ID.
        var p = new ZPackage();
        p.Write(victim);
        p.Write(attacker);
        p.Write(tag.Home);
        p.Write(tag.Encounter);
        ZRoutedRpc.instance.InvokeRoutedRPC(DefeatRpc, p);
    }

    private List<ZDO> LivingPlayers()
    {
        long now = Data.Now;
        // Old death reports are pruned before filtering, so a player stays counted as dead only as
        // long as the tracker keeps the report.
        deaths.Prune(now);
        return ZNet.instance.GetAllCharacterZDOS().Where(player => deaths.IsAlive(player.m_uid,
            player.GetFloat(ZDOVars.s_health, 100f) > 0f && !player.GetBool(ZDOVars.s_dead, false), now)).ToList();
    }

    private void PlayerDefeated(long sender, ZPackage p)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance is null || !ZNetScene.instance) return;
        try
        {
            ZDOID victimId = p.ReadZDOID(), attackerId = p.ReadZDOID();
            string home = p.ReadString(), encounter = p.ReadString();
            // Home and encounter strings must be 1 to 80 characters, and the victim must be the
            // sender's own character.
            if (home.Length == 0 || home.Length > 80 || encounter.Length == 0 || encounter.Length > 80 ||
                victimId.IsNone() || victimId != CharacterForPeer(sender)) return;
            ZDO victim = ZDOMan.instance.GetZDO(victimId), attacker = ZDOMan.instance.GetZDO(attackerId);
            // The victim must be owned by the sender, and the attacker must be an unsuppressed
            // arena enemy tagged with the same home and encounter that were sent.
            if (victim is null || !victim.IsValid() || victim.GetOwner() != sender ||
                !Data.IsEnemy(attacker) || attacker.GetBool("arena.suppress") ||
                attacker.GetString("arena.home") != home || attacker.GetString("arena.encounter") != encounter)
                return;
            if (!loaded) Scan();
            ZDO controller = controllers.TryGetValue(home, out var id) ? ZDOMan.instance.GetZDO(id) : null;
            // Only an active, unsuppressed controller running this same encounter can be ended by
            // a defeat.
            if (controller is null || controller.GetBool("arena.suppress") || controller.GetInt("arena.phase") != (int)Core.EncounterPhase.Active ||
                controller.GetString("arena.encounter") != encounter) return;
            // The death is recorded before LivingPlayers is called, so the victim is excluded from
            // the survivors check.
            deaths.Report(victimId, Data.Now);
            // With a DefeatRadius of 30 and another living player 20 m from the attacker, the
            // encounter goes on; it ends only when nobody alive is within the radius.
            if (LivingPlayers().Any(player => Vector3.Distance(player.GetPosition(), attacker.GetPosition()) <= Settings.DefeatRadius.Value)) return;
            FinishDefeatedEncounter(controller, home, encounter);
        }
        catch (Exception ex)
        {
            plugin.Error(ex);
        }
    }

    private void FinishDefeatedEncounter(ZDO controller, string home, string encounter)
    {
        // The server takes ownership before writing, finishes the state and clears the countdown,
        // empty timer and pending enemy so the menu shows no encounter.
        controller.SetOwner(ZDOMan.GetSessionID());
        var state = Data.Read(controller);
        state.Finish();
        Data.Write(controller, state);
        controller.Set("arena.remaining", 0);
        controller.Set("arena.empty", 0L);
        controller.Set("arena.pending", "");
        // Every enemy tagged with this home and encounter is destroyed wherever it is, and its
        // presence and creature entries are removed with it.
        foreach (var enemy in ((Dictionary<ZDOID, ZDO>)WorldObjects.GetValue(ZDOMan.instance)).Values.ToArray()
                 .Where(z => z.IsValid() && Data.IsEnemy(z) && z.GetString("arena.home") == home &&
                             z.GetString("arena.encounter") == encounter))
        {
            SilentDestroy(enemy);
            presence.Remove(enemy.m_uid);
            creatures.Remove(enemy.m_uid);
        }
        plugin.LogInfo("Arena encounter ended after player defeat: no surviving player in range.");
    }

    private void Request(long sender, ZPackage p)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance is null || !ZNetScene.instance) return;
        ZDOID piece = ZDOID.None;
        int serial = 0;
        try
        {
            // Packet layout, version 2: piece ID, client serial, query type, enemy prefab, stars,
            // loot flag, strength in tenths; other versions are ignored.
            int version = p.ReadInt();
            if (version != 2) return;
            piece = p.ReadZDOID();
            serial = p.ReadInt();
            int queryType = p.ReadInt();
            string enemyPrefab = p.ReadString();
            int stars = p.ReadInt();
            bool wantLoot = p.ReadBool();
            int strengthTenths = p.ReadInt();
            if (enemyPrefab.Length > 160 || queryType is < 0 or > 2) return;
            // Flipping the top bit for type 1 gives summons a separate throttle key from other
            // queries by the same sender; each key accepts one request per 0.2 s.
            long key = sender ^ (queryType == 1 ? long.MinValue : 0);
            if (requestTimes.TryGetValue(key, out float last) && Time.unscaledTime - last < 0.2f) return;
            requestTimes[key] = Time.unscaledTime;
            // Type 2 needs no piece and no nearby player: it answers any known sender with a
            // snapshot that has settings but no controller rows.
            if (queryType == 2)
            {
                if (sender != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(sender) is null) return;
                if (!loaded) Scan();
                Respond(sender, ZDOID.None, serial, null, "");
                return;
            }
            // Status (type 0) and summon (type 1) require a living player within InteractDistance
            // of a real activator piece.
            ZDO player = PlayerForPeer(sender), target = ZDOMan.instance.GetZDO(piece);
            if (player is null || target is null || !Data.IsActivator(target) ||
                Vector3.Distance(player.GetPosition(), target.GetPosition()) > Settings.InteractDistance.Value)
            {
                Respond(sender, piece, serial, null, "Move closer to the Arena Coordinator.");
                return;
            }
            // Scanning first fills controllersByPiece, so EnsureController finds an existing
            // controller instead of creating another one.
            if (!loaded) Scan();
            ZDO controller = EnsureController(target);
            if (controller is null) { Respond(sender, piece, serial, null, "Arena Coordinator unavailable."); return; }
            // Set to 5000 ms after a spawn in Tick; until then the piece answers with a notice and
            // no state change.
            if (controller.GetLong("arena.hiddenUntil") > Data.WorldNow)
            {
                Respond(sender, piece, serial, controller,
                    "Arena Coordinator is briefly inactive after spawning.");
                return;
            }
            var state = Data.Read(controller);
            // The reserve is refilled to the current time before any cost is checked, and the
            // refill is stored by Data.Write below even for a status query.
            state.Bank.Refill(Data.Now, Settings.Capacity.Value, (decimal)Settings.Regeneration.Value);
            string message = "";
            if (queryType == 1)
            {
                int latest = Core.ArenaRules.LatestTier(ZoneSystem.instance.GetGlobalKey);
                // Strength must pass DifficultyRules, stars must be 0 to 2, and the enemy must be
                // in the catalogue, unlocked by the latest tier and not a boss.
                if (!Core.DifficultyRules.IsValid(strengthTenths) || stars is < 0 or > 2 ||
                    !catalogue.Enemies.TryGetValue(enemyPrefab, out var definition) || definition.Tier > latest ||
                    definition.Template.GetComponent<Character>().m_boss)
                    message = "That enemy, star level, or strength is unavailable.";
                else
                {
                    int cost = Core.ArenaRules.Cost(Settings.BaseCost(stars), Settings.LootCost.Value,
                        wantLoot, latest, definition.Tier, (decimal)Settings.Discount.Value);
                    // A summon is only accepted while the controller is Ready; TryBegin decides
                    // whether the reserve covers the cost and, when it does, the pending fields
                    // are stored below.
                    if (state.Phase != Core.EncounterPhase.Ready) message = "This Arena Coordinator already has an encounter.";
                    else if (!state.TryBegin(cost, Data.Now, Settings.Countdown.Value))
                        message = "Not enough reserve tokens.";
                    else
                    {
                        // These fields are read later by Tick, Spawn and SpawnTag.FromController,
                        // and the fresh encounter ID ties spawned enemies to this reservation.
                        controller.Set("arena.pending", enemyPrefab);
                        controller.Set("arena.stars", stars);
                        controller.Set("arena.strengthTenths", strengthTenths);
                        controller.Set("arena.lootPercent", Core.DifficultyRules.LootPercent(strengthTenths));
                        controller.Set("arena.noEnvironment", Settings.PreventEnvironmentalDamage.Value);
                        controller.Set("arena.loot", wantLoot);
                        controller.Set("arena.encounter", Guid.NewGuid().ToString("N"));
                        controller.Set("arena.remaining", Settings.Countdown.Value);
                        controller.Set("arena.empty", 0L);
                        message = "Summon reserved. Prepare for battle!";
                    }
                }
            }
            Data.Write(controller, state);
            Respond(sender, piece, serial, controller, message);
        }
        catch (Exception ex)
        {
            plugin.Error(ex);
            // An error reply is sent only when the piece ID was read, so the client can match it
            // to its request.
            if (!piece.IsNone()) Respond(sender, piece, serial, null, "The summon could not be processed.");
        }
    }

    private void Respond(long sender, ZDOID piece, int serial, ZDO controller, string message)
    {
        // The coin allowance is refilled and stored first, so CoinAvailable reflects the current
        // time.
        RefillCoinBank();
        var snapshot = new MenuSnapshot
        {
            Piece = piece, Request = serial, LatestTier = Core.ArenaRules.LatestTier(ZoneSystem.instance.GetGlobalKey),
            Capacity = Settings.Capacity.Value, Regeneration = Settings.Regeneration.Value,
            DiscountPerTier = Settings.Discount.Value,
            CoinLimitEnabled = Settings.CoinLimitEnabled.Value, CoinAvailable = coinAllowance.Available,
            CoinCapacity = Settings.CoinCapacity.Value, CoinsPerHour = Settings.CoinsPerHour.Value,
            Radius = Settings.Radius.Value,
            InteractionDistance = Settings.InteractDistance.Value,
            Grace = Settings.Grace.Value, AdminBuildOnly = Settings.AdminBuildOnly.Value,
            Invulnerable = Settings.Invulnerable.Value,
            BuilderIsAdmin = IsAdmin(sender), PreventEnvironmentalDamage = Settings.PreventEnvironmentalDamage.Value,
            Count = controllersByPiece.Count, Maximum = Settings.MaximumActivators.Value,
            Message = message
        };
        // Without a controller the snapshot carries settings only, with no phase, countdown or
        // enemy rows.
        if (controller is not null)
        {
            snapshot.Units = controller.GetLong("arena.units");
            snapshot.Phase = controller.GetInt("arena.phase");
            snapshot.Remaining = controller.GetInt("arena.remaining");
            snapshot.CurrentEnemy = controller.GetString("arena.pending");
            // Rows list unlocked enemies from the highest tier down, ties sorted by name using
            // ordinal comparison.
            foreach (var definition in catalogue.Enemies.Values.Where(e => e.Tier <= snapshot.LatestTier)
                         .OrderByDescending(e => e.Tier).ThenBy(e => e.Name, StringComparer.Ordinal))
            {
                var row = new MenuRow { Prefab = definition.Prefab, Name = definition.Name,
                    Tier = definition.Tier, Aquatic = definition.Aquatic };
                // Six costs per row at index stars times 2 plus loot; for example, two stars with
                // loot is index 5.
                for (int s = 0; s <= 2; s++)
                    for (int i = 0; i < 2; i++)
                        row.Costs[s * 2 + i] = Core.ArenaRules.Cost(Settings.BaseCost(s), Settings.LootCost.Value,
                            i == 1, snapshot.LatestTier, definition.Tier, (decimal)Settings.Discount.Value);
                snapshot.Rows.Add(row);
            }
        }
        boundRpc.InvokeRoutedRPC(sender, ReplyRpc, snapshot.Pack());
    }

    private void Reply(long sender, ZPackage p)
    {
        if (!ZNet.instance || boundRpc is null) return;
        // Only the server may send replies: on the host that is its own session ID, on a client it
        // is the peer marked as server, and 0 means no server peer was found.
        long server = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetPeers()
            .Where(peer => peer.m_server).Select(peer => peer.m_uid).FirstOrDefault();
        if (sender != server || server == 0) return;
        try { plugin.Menu.Receive(MenuSnapshot.Unpack(p)); }
        catch (Exception ex) { plugin.Error(ex); }
    }

    /// <summary>
    /// First validates enemies on presence ticks and counts survivors per home key, then advances
    /// every controller: removing orphans, running countdowns and spawning, and ending active
    /// encounters that stay empty.
    /// </summary>
    private void Tick(bool checkPresence)
    {
        long now = Data.Now;
        var players = LivingPlayers();
        var occupied = new Dictionary<string, int>(StringComparer.Ordinal);
        // Enemy checks run only on presence ticks; on other ticks the loop is empty and occupied
        // stays empty, which the Active branch below allows because it also requires checkPresence.
        foreach (var id in checkPresence ? creatures.ToArray() : Array.Empty<ZDOID>())
        {
            ZDO enemy = ZDOMan.instance.GetZDO(id);
            if (enemy is null || !enemy.IsValid()) { creatures.Remove(id); continue; }
            string home = enemy.GetString("arena.home");
            var owner = controllers.TryGetValue(home, out var ownerId) ? ZDOMan.instance.GetZDO(ownerId) : null;
            // An enemy stays only while its controller exists, is unsuppressed and Active on the
            // same encounter, and the controller's piece still exists.
            bool valid = owner is not null && !owner.GetBool("arena.suppress") &&
                owner.GetInt("arena.phase") == (int)Core.EncounterPhase.Active &&
                enemy.GetString("arena.encounter") == owner.GetString("arena.encounter");
            var piece = owner is null ? null : ZDOMan.instance.GetZDO(Data.PieceId(owner));
            if (!valid || piece is null || enemy.GetBool("arena.suppress"))
            { SilentDestroy(enemy); creatures.Remove(id); continue; }
            if (enemy.GetBool(ZDOVars.s_tamed))
            {
                plugin.Warn("Removed an arena creature with an unexpected tamed flag.");
                SilentDestroy(enemy); presence.Remove(id); creatures.Remove(id); continue;
            }
            // A grace entry starts at 0 for a newly checked enemy; a true result from Check, given
            // whether any living player is within Radius, removes the enemy.
            if (!presence.TryGetValue(id, out var grace)) presence[id] = grace = new Core.PresenceGrace(0L);
            if (grace.Check(players.Any(player => Vector3.Distance(player.GetPosition(), enemy.GetPosition()) <= Settings.Radius.Value),
                now, Settings.Grace.Value))
            { SilentDestroy(enemy); presence.Remove(id); creatures.Remove(id); continue; }
            occupied[home] = occupied.TryGetValue(home, out var count) ? count + 1 : 1;
        }
        foreach (var controller in CurrentControllers())
        {
            if (controller.GetBool("arena.suppress")) continue;
            var piece = ZDOMan.instance.GetZDO(Data.PieceId(controller));
            // A controller whose piece is gone or no longer an activator is destroyed and removed
            // from both maps.
            if (piece is null || !Data.IsActivator(piece))
            {
                string key = controller.GetString("arena.key");
                controllersByPiece.Remove(Data.PieceId(controller)); SilentDestroy(controller); controllers.Remove(key);
                continue;
            }
            // The server takes ownership so its writes to the controller are the ones kept.
            controller.SetOwner(ZDOMan.GetSessionID());
            var state = Data.Read(controller);
            // The reserve refills once a second, on presence ticks only.
            if (checkPresence) state.Bank.Refill(now, Settings.Capacity.Value, (decimal)Settings.Regeneration.Value);
            if (state.Phase == Core.EncounterPhase.Countdown)
            {
                // With DeadlineMs 2300 ms ahead of now the menu shows 3 seconds; past the deadline
                // it shows 0.
                controller.Set("arena.remaining", (int)Math.Max(0, Math.Ceiling((state.DeadlineMs - now) / 1000.0)));
                if (state.CanSpawn(now))
                {
                    // If no living player is near the piece when the countdown allows spawning,
                    // the reservation is cancelled instead.
                    if (!players.Any(p => Vector3.Distance(p.GetPosition(), piece.GetPosition()) <= Settings.Radius.Value))
                        state.Cancel(Settings.Capacity.Value);
                    else
                    {
                        ZDO spawned = null;
                        try
                        {
                            string prefab = controller.GetString("arena.pending");
                            int latest = Core.ArenaRules.LatestTier(ZoneSystem.instance.GetGlobalKey);
                            // The pending enemy is looked up again because settings or the latest
                            // tier may have changed since it was reserved.
                            if (!catalogue.Enemies.TryGetValue(prefab, out var definition) || definition.Tier > latest)
                                throw new InvalidOperationException("Enemy no longer available.");
                            spawned = Spawn(piece, controller, definition);
                            state.SpawnSucceeded();
                            // The piece is hidden for 5000 ms of world time after a spawn, and
                            // Request refuses interaction until hiddenUntil passes.
                            long showAt = Data.WorldNow + 5000;
                            controller.Set("arena.hiddenUntil", showAt);
                            Activator.Conceal(piece.m_uid, showAt);
                        }
                        catch (Exception ex)
                        {
                            // Any partly created enemy is removed and the reservation cancelled,
                            // so a failed spawn leaves no encounter running.
                            if (spawned is not null) SilentDestroy(spawned);
                            state.Cancel(Settings.Capacity.Value);
                            plugin.Error(ex);
                        }
                    }
                }
            }
            else if (state.Phase == Core.EncounterPhase.Active && checkPresence)
            {
                string key = controller.GetString("arena.key");
                if (occupied.ContainsKey(key)) controller.Set("arena.empty", 0L);
                else
                {
                    long empty = controller.GetLong("arena.empty");
                    // The empty timer starts when no enemy is counted, and it restarts if the
                    // stored time is later than now; for example, emptiness starting at 10000 ends
                    // the encounter at 13000 or later.
                    if (empty == 0 || empty > now) controller.Set("arena.empty", now);
                    else if (now - empty >= 3000) { state.Finish(); controller.Set("arena.empty", 0L); }
                }
            }
            // State is written back on every tick, including refills and cancellations.
            Data.Write(controller, state);
        }
        if (checkPresence) PruneCoinSources();
        // Grace timers are kept only for enemies still tracked.
        foreach (var id in presence.Keys.Where(id => !creatures.Contains(id)).ToArray()) presence.Remove(id);
    }

    private ZDO Spawn(ZDO piece, ZDO controller, EnemyDefinition definition)
    {
        // The spawn point is the configured offset rotated by the piece's rotation, so it turns
        // with the piece.
        Vector3 position = piece.GetPosition() + piece.GetRotation() * Settings.Offset;
        var source = definition.Template.GetComponent<ZNetView>();
        var id = ZDOMan.instance.CreateNewZDO(position, definition.Prefab.GetStableHashCode());
        try
        {
            id.SetPrefab(definition.Prefab.GetStableHashCode());
            id.Persistent = true;
            id.Type = source.m_type;
            id.Distant = source.m_distant;
            id.SetRotation(piece.GetRotation());
            // Stored stars 0 to 2 become levels 1 to 3.
            int stars = controller.GetInt("arena.stars") + 1;
            id.Set(ZDOVars.s_level, stars, false);
            // Maximum health is base health times level times the strength multiplier; for
            // example, base 100 at level 2 with a multiplier of 1.5 gives 300.
            float max = definition.Template.GetComponent<Character>().GetMaxHealthBase() * stars *
                (float)Core.DifficultyRules.Strength(Data.Strength(controller));
            id.Set(ZDOVars.s_maxHealth, max);
            id.Set(ZDOVars.s_despawnInDay, false);
            id.Set(ZDOVars.s_eventCreature, false);
            if (definition.Dvergr) { id.Set(ZDOVars.s_aggravated, true); id.Set(ZDOVars.s_huntPlayer, true); }
            // The encounter tag copied from the controller is what Tick, PlayerDefeated and
            // CoinPayout later match against the controller.
            SpawnTag.FromController(controller).Apply(id);
            Observe(id);
            return id;
        }
        catch
        {
            // The half-built object is destroyed and the exception rethrown, so Tick cancels the
            // reservation.
            SilentDestroy(id);
            throw;
        }
    }

    /// <summary>
    /// The server takes ownership and sets "arena.suppress" before destroying, and the coin source
    /// is cached after the flag is set, so the cache reflects the suppressed object.
    /// </summary>
    internal static void SilentDestroy(ZDO zdo)
    {
        if (ZDOMan.instance is null || !zdo.IsValid()) return;
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set("arena.suppress", true);
        if (Data.IsEnemy(zdo)) Plugin.Instance?.Server.CacheCoinSource(zdo);
        ZDOMan.instance.DestroyZDO(zdo);
    }

    private void ResetCoinWorld()
    {
        // A new world gets a new bank lookup; coin sources and the loaded allowance from the old
        // one no longer apply.
        coinSources.Clear(); coinBankId = ZDOID.None; coinAllowance = null;
    }

    internal void CacheCoinSource(ZDO zdo)
    {
        // Each call replaces the cached snapshot with the enemy's current values.
        if (ZNet.instance && ZNet.instance.IsServer() && Data.IsEnemy(zdo)) coinSources[zdo.m_uid] = new CoinSource(zdo);
    }

    private void EnsureCoinBank()
    {
        var bank = ZDOMan.instance.GetZDO(coinBankId);
        // Fast path: the known bank still exists and the allowance is loaded, so only ownership is
        // refreshed.
        if (bank is not null && bank.IsValid() && coinAllowance is not null)
        {
            bank.SetOwner(ZDOMan.GetSessionID()); return;
        }
        // Otherwise the first bank object found in the world is used, or a new one is created
        // holding the full capacity.
        bank = ((Dictionary<ZDOID, ZDO>)WorldObjects.GetValue(ZDOMan.instance)).Values
            .FirstOrDefault(z => z.IsValid() && Data.IsCoinBank(z));
        long now = Data.Now;
        if (bank is null)
        {
            bank = ZDOMan.instance.CreateNewZDO(Vector3.zero, "ArenaCombat_CoinAllowance".GetStableHashCode());
            bank.SetPrefab("ArenaCombat_CoinAllowance".GetStableHashCode());
            bank.Persistent = true; bank.Type = ZDO.ObjectType.Solid;
            // Units are stored at one million per coin; a capacity of 500 coins starts at
            // 500000000 units.
            bank.Set("arena.units", Settings.CoinCapacity.Value * 1000000L);
            bank.Set("arena.updated", now);
        }
        bank.SetOwner(ZDOMan.GetSessionID());
        var claims = new Dictionary<string, Core.CoinClaim>(StringComparer.Ordinal);
        byte[] data = bank.GetByteArray("arena.coinClaims");
        // Receipt format, version 1: a count from 0 to 65536, then key, charged amount and time
        // per receipt; malformed data throws and is logged by the caller's handler.
        if (data is not null && data.Length > 0)
        {
            var package = new ZPackage(data);
            if (package.ReadInt() != 1) throw new InvalidOperationException("Unsupported saved coin allowance.");
            int count = package.ReadInt();
            if (count < 0 || count > 65536) throw new InvalidOperationException("Invalid coin receipt count.");
            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString(); int charged = package.ReadInt(); long at = package.ReadLong();
                if (key.Length > 160 || charged is < 0 or > 10000) throw new InvalidOperationException("Invalid coin receipt.");
                claims[key] = new(charged, at);
            }
        }
        coinBankId = bank.m_uid;
        // A missing update time falls back to now.
        coinAllowance = new Core.CoinAllowance(bank.GetLong("arena.units"), bank.GetLong("arena.updated", now),
            bank.GetLong("arena.coinRemainder"), claims);
    }

    private void RefillCoinBank()
    {
        EnsureCoinBank();
        // The allowance is refilled to the current time, then only the totals are stored, without
        // rewriting receipts.
        coinAllowance.Refill(Data.Now, Settings.CoinCapacity.Value, (decimal)Settings.CoinsPerHour.Value);
        WriteCoinBank(false);
    }

    private void WriteCoinBank(bool receipts)
    {
        var bank = ZDOMan.instance.GetZDO(coinBankId);
        if (bank is null || coinAllowance is null) throw new InvalidOperationException("Coin allowance unavailable.");
        bank.SetOwner(ZDOMan.GetSessionID());
        bank.Set("arena.units", coinAllowance.Units);
        bank.Set("arena.updated", coinAllowance.UpdatedAtMs);
        bank.Set("arena.coinRemainder", coinAllowance.Remainder);
        // Receipts are rewritten only when requested, in the layout EnsureCoinBank reads.
        if (!receipts) return;
        var package = new ZPackage();
        package.Write(1);
        package.Write(coinAllowance.Claims.Count);
        foreach (var pair in coinAllowance.Claims)
        { package.Write(pair.Key); package.Write(pair.Value.Charged); package.Write(pair.Value.AtMs); }
        bank.Set("arena.coinClaims", package.GetArray());
    }

    internal void RequestCoinPayout(SpawnTag tag, int amount, Vector3 position, bool cheated)
    {
        if (tag.Source.IsNone() || ZRoutedRpc.instance is null) return;
        var package = new ZPackage();
        package.Write(tag.Source); package.Write(tag.Home); package.Write(tag.Encounter);
        package.Write(amount); package.Write(position); package.Write(cheated);
        ZRoutedRpc.instance.InvokeRoutedRPC(CoinPayoutRpc, package);
    }

    private void CoinPayout(long sender, ZPackage p)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance is null || !ZNetScene.instance) return;
        try
        {
            ZDOID source = p.ReadZDOID();
            string home = p.ReadString(), encounter = p.ReadString();
            int amount = p.ReadInt();
            Vector3 position = p.ReadVector3();
            bool cheated = p.ReadBool();
            // Home and encounter must be 1 to 80 characters and the amount 1 to 10000; the sender
            // must be the server or a known peer.
            if (source.IsNone() || home.Length == 0 || home.Length > 80 || encounter.Length == 0 || encounter.Length > 80 || amount is < 1 or > 10000) return;
            if (sender != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(sender) is null) return;
            if (!loaded) Scan();
            var enemy = ZDOMan.instance.GetZDO(source);
            // A live enemy refreshes its cache entry before the check, so the newest values are
            // compared.
            if (enemy is not null && enemy.IsValid()) CacheCoinSource(enemy);
            // The payout needs a cached enemy owned by the sender, with loot enabled and not
            // suppressed, tied to the same home and encounter, and seen within the last 120000 ms.
            if (!coinSources.TryGetValue(source, out var cached) || cached.Owner != sender || !cached.Loot || cached.Suppressed ||
                cached.Home != home || cached.Encounter != encounter || Data.Now < cached.SeenAt ||
                Data.Now - cached.SeenAt >= 120000L) return;
            var owner = controllers.TryGetValue(home, out var owningId) ? ZDOMan.instance.GetZDO(owningId) : null;
            if (owner is null || owner.GetBool("arena.suppress") || owner.GetString("arena.encounter") != encounter) return;
            // A drop position that is not finite or lies more than 100 m from the cached enemy is
            // replaced by a point 1 m above the enemy.
            if (!Finite(position) || Vector3.Distance(position, cached.Position) > 100f) position = cached.Position + Vector3.up;
            EnsureCoinBank();
            string key = source.ToString();
            // Claims are keyed by the enemy's ID string, so the allowance sees repeat claims for
            // the same enemy; the amount granted may be less than requested.
            int finalAmount = coinAllowance.Claim(key, amount, Data.Now, Settings.CoinCapacity.Value,
                (decimal)Settings.CoinsPerHour.Value, Settings.CoinLimitEnabled.Value);
            // If spawning fails, the claim is undone and stored before rethrowing, so coins that
            // never appeared are not charged.
            try { if (finalAmount > 0) SpawnCoins(finalAmount, position, sender, cheated || cached.Cheated); }
            catch { coinAllowance.Undo(key, Settings.CoinCapacity.Value); WriteCoinBank(true); throw; }
            WriteCoinBank(true);
        }
        catch (Exception ex) { plugin.Error(ex); }
    }

    private static bool Finite(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
        !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);

    private static void SpawnCoins(int amount, Vector3 position, long owner, bool cheated)
    {
        var prefab = ZNetScene.instance.GetPrefab(Data.CoinPrefabHash);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) throw new InvalidOperationException("Native Coins prefab unavailable.");
        var view = prefab.GetComponent<ZNetView>();
        var created = new List<ZDO>();
        try
        {
            for (int remaining = amount; remaining > 0;)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // Coins are split into stacks no larger than the item's maximum stack size, with a
                // floor of 1; 250 coins with a maximum of 100 become stacks of 100, 100 and 50.
                item.m_stack = Math.Min(remaining, Math.Max(1, item.m_shared.m_maxStackSize));
                item.m_worldLevel = (byte)global::Game.m_worldLevel;
                item.m_cheated = cheated;
                var stack = ZDOMan.instance.CreateNewZDO(position, Data.CoinPrefabHash);
                created.Add(stack);
                stack.SetPrefab(Data.CoinPrefabHash);
                stack.Persistent = true; stack.Type = view.m_type; stack.Distant = view.m_distant;
                stack.SetRotation(Quaternion.identity);
                ItemDrop.SaveToZDO(item, stack, -1);
                // Each stack is handed to the requesting peer.
                stack.SetOwner(owner);
                remaining -= item.m_stack;
            }
        }
        catch
        {
            // On failure every stack created so far is removed, so a payout spawns either all of
            // its stacks or none.
            foreach (var stack in created) SilentDestroy(stack);
            throw;
        }
    }

    private void PruneCoinSources()
    {
        long now = Data.Now;
        // A cached source is dropped once its object is gone and it is 120 s old or stamped in the
        // future.
        foreach (var pair in coinSources.Where(s => ZDOMan.instance.GetZDO(s.Key) is null &&
                     (now < s.Value.SeenAt || now - s.Value.SeenAt >= 120000L)).ToArray())
            coinSources.Remove(pair.Key);
        // Receipts for sources no longer cached are pruned, and the bank is rewritten only when
        // Prune reports a change.
        if (coinAllowance is not null && coinAllowance.Prune(now,
                new HashSet<string>(coinSources.Keys.Select(id => id.ToString()), StringComparer.Ordinal)))
            WriteCoinBank(true);
    }
}
