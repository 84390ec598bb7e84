/*
 * Runs each gameplay job end to end through the plug-in inside a simulated host. TestWorld loads a
 * config text and Run feeds player commands such as build, use, walk and wait. The tests then
 * inspect the host's output, the screen text and the networked records. Encounter state is read
 * from the controller record with State, so token amounts appear in millionths: 25 tokens is
 * 25_000_000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ArenaCombat.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ArenaCombat.Tests.TestWorld;

namespace ArenaCombat.Tests;

// One test per job of the design (section 5), each through the plug-in as the example host runs it.
public sealed class JobTests
{
    private const EncounterPhase Ready = EncounterPhase.Ready, Countdown = EncounterPhase.Countdown, Active = EncounterPhase.Active;

    [Fact]
    public void Job01_AwakeBindsSettingsPatchesAndLogs()
    {
        // Out-of-range settings are expected to be clamped, capacity to 1000000 and distance to 2.
        // The file must be rewritten with those values plus defaults for omitted sections such as
        // [CoinDrops].
        using var w = new TestWorld("[Reserve]\nCapacity = 5000000\n[Encounter]\nCountdownSeconds = 7\nInteractionDistanceMeters = 1\n");
        var settings = w.Host.Plugin.Settings;
        Assert.Equal((1000000, 7, 2f), (settings.Capacity.Value, settings.Countdown.Value, settings.InteractDistance.Value));
        string file = File.ReadAllText(w.Host.ConfigFile);
        foreach (string line in new[] { "[CoinDrops]", "Capacity = 1000000", "CountdownSeconds = 7", "InteractionDistanceMeters = 2", "EnemyTierOverrides = ", "AdminBuildOnly = True" })
            Assert.Contains(line, file);
        Assert.Contains("Arena Combat loaded.", w.Output);

        // Every type carrying HarmonyPatch must resolve to a target that lists this plug-in's Guid
        // among its owners, so a declared but unapplied patch fails. The ?? turns an unpatched
        // method into an empty list instead of a null.
        var patches = typeof(Plugin).Assembly.GetTypes().Select(t => t.GetCustomAttribute<HarmonyPatch>()).Where(a => a != null).ToList();
        Assert.Equal(53, patches.Count);
        foreach (var patch in patches)
        {
            var target = AccessTools.Method(patch.info.declaringType, patch.info.methodName, patch.info.argumentTypes);
            Assert.True(target != null, patch.info.methodName);
            Assert.Contains(Plugin.Guid, (IEnumerable<string>)Harmony.GetPatchInfo(target)?.Owners ?? Array.Empty<string>());
        }
    }

    [Fact]
    public void Job02_RegistersThePieceAndRecordsOrLogsAMissingDummy()
    {
        using (var w = new TestWorld())
        {
            // The predicate uses the engine object's implicit bool, so only pieces with a live
            // prefab count.
            var piece = Assert.Single(PieceManager.Instance.Pieces, p => p.PiecePrefab);
            var c = piece.PieceConfig;
            Assert.Equal(("Arena Coordinator", "Hammer", "Arena", "piece_workbench"), (c.Name, c.PieceTable, c.Category, c.CraftingStation));
            Assert.Equal(new[] { "Wood 10", "Stone 5" }, c.Requirements.Select(r => r.Item + " " + r.Amount));
            var prefab = piece.PiecePrefab;
            Assert.True(prefab.GetComponent<Activator>() && !prefab.GetComponent<Character>() && !prefab.GetComponent<BaseAI>());
            Assert.Equal(2500f, prefab.GetComponent<WearNTear>().m_health);
            Assert.True(Prefab(Plugin.ControllerPrefab).GetComponent<ReserveView>() && Prefab(Plugin.CoinBankPrefab));
        }
        // Removing the dummy once vanilla prefabs exist must log it missing and register no piece.
        // The handler is detached in finally because the event is static and would reach later
        // tests.
        Action hide = () => ZNetScene.instance.m_prefabs.RemoveAll(p => p && p.name == "piece_TrainingDummy");
        PrefabManager.OnVanillaPrefabsAvailable += hide;
        try
        {
            using var w = new TestWorld();
            Assert.Contains("piece_TrainingDummy is missing", w.Output);
            Assert.DoesNotContain(PieceManager.Instance.Pieces, p => p.PiecePrefab);
        }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= hide; }
    }

    [Fact]
    public void Job03_PlacementAndScanKeepCoordinatorsWithinTheRules()
    {
        using var w = new TestWorld("[Building]\nMaximumActivators = 1\n");
        w.Run("build", "use", "escape");
        Assert.Contains("Message: The server's Arena Coordinator limit has been reached.", w.Run("build"));
        var own = Assert.Single(Records(Plugin.ActivatorPrefab));
        // Creates a persistent coordinator record directly with a chosen creator, bypassing the
        // build checks. After 5.1 s the scan must remove the stranger's and the one over the limit
        // of 1, leaving a single controller.
        ZDO Placed(long creator)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(20f, 0f, creator % 10), Plugin.ActivatorPrefab.GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_creator, creator);
            return zdo;
        }
        ZDO stranger = Placed(777), extra = Placed(w.Host.Player.GetPlayerID());
        EngineHost.Step(5.1f);
        Assert.Equal((true, false, false), (own.IsValid(), stranger.IsValid(), extra.IsValid()));
        Assert.Single(Records(Plugin.ControllerPrefab));
        Assert.Contains("Removed an unauthorized Arena Coordinator", w.Output);
        Assert.Contains("Removed an over-limit Arena Coordinator", w.Output);

        // As a client, building waits for settings until the server replies. A snapshot requiring
        // admin from a non-admin builder then refuses it.
        ZNet.instance.m_isServer = false;
        new ZRoutedRpc();
        EngineHost.Step(0.02f);
        Assert.Contains("Message: Waiting for arena server settings.", w.Run("build"));
        ZNet.instance.m_peers.Add(new ZNetPeer(99, "server") { m_server = true });
        ZRoutedRpc.instance.DeliverFrom(99, ArenaServer.ReplyRpc, new MenuSnapshot { AdminBuildOnly = true, BuilderIsAdmin = false }.Pack());
        Assert.Contains("Message: The server has not granted you admin permission to build Arena Coordinators.", w.Run("build"));
        Assert.Single(Records(Plugin.ActivatorPrefab));
    }

    [Fact]
    public void Job04_CoordinatorsIgnoreEveryDamagePath()
    {
        using var w = new TestWorld();
        // Every damage route must leave the coordinator at 2500, and ApplyDamage must report no
        // damage. The wall, hit for 30 by the same command, ends at 70, so ordinary pieces still
        // take damage.
        w.Run("build", "hit coordinator 900", "hit wall 30");
        var wear = w.Host.Nearest<Activator>().GetComponent<WearNTear>();
        var hit = new HitData(900) { m_attacker = w.Host.Player.GetZDOID() };
        wear.RPC_Damage(0, hit);
        Assert.False(wear.ApplyDamage(900, hit));
        Assert.Equal(2500f, wear.GetHealth());
        Assert.Equal(70f, DamageableProp.s_props.OfType<WearNTear>().Single(p => p != wear).GetHealth());
    }

    [Fact]
    public void Job05_StatusShowsPhaseAndCountdownAndHidesAfterASpawn()
    {
        // Right after the spawn, hover text and label are empty and use does nothing. Five seconds
        // later the hover shows Active and use opens the active view.
        using var w = new TestWorld("[Encounter]\nCountdownSeconds = 1\n");
        w.Run("build");
        var station = w.Host.Nearest<Activator>();
        Assert.StartsWith("Arena Coordinator — Ready", station.GetHoverText());
        w.Summon("Boar");
        var label = station.GetComponentInChildren<TextMesh>();
        Assert.StartsWith("Arena Coordinator — Countdown", station.GetHoverText());
        Assert.Equal("1", label.text);
        w.Spawned("Boar");
        w.Run("wait 0.1");
        Assert.Equal(("", ""), (station.GetHoverText(), label.text));
        Assert.Contains("Nothing happens.", w.Run("use"));
        Assert.Contains("Menu: closed", w.Screen);
        EngineHost.Step(5f);
        Assert.StartsWith("Arena Coordinator — Active", station.GetHoverText());
        w.Run("use");
        Assert.Contains("(Encounter active)", w.Screen);
    }

    [Fact]
    public void Job06_MenuShowsReserveAndUnlockedOpponentsPollsAndCloses()
    {
        using var w = new TestWorld();
        // The 1.1 s waits let the menu's refresh run, which is why a newly granted key shows
        // Greydwarf only after a wait. A full 200 / 200 reserve gives a fill of 810.
        w.Run("build", "use", "wait 1.1");
        string screen = w.Screen;
        Assert.Contains("Reserve: 200 / 200  •  +100000 tokens/minute", screen);
        Assert.Contains("Input blocked: yes", screen);
        var fill = GUIManager.CustomGUIFront.GetComponentsInChildren<Image>().Single(i => i.name == "Reserve fill");
        Assert.Equal(810f, fill.rectTransform.sizeDelta.x);
        Assert.Contains("Boar / Meadows", screen);
        Assert.DoesNotContain("Greydwarf", w.Menu);
        w.Run("key defeated_eikthyr", "wait 1.1");
        Assert.Contains("Greydwarf / Black Forest", w.Menu);
        // At 11.5 m the player is only warned and the menu stays open; at 13 m it closes. Escape
        // must also release the input block.
        w.Run("walk 0 11.5");
        w.Until(() => w.Output.Contains("Message: Move closer to the Arena Coordinator."), 2.5f);
        Assert.DoesNotContain("Menu: closed", w.Screen);
        w.Run("walk 0 13");
        Assert.Contains("Menu: closed", w.Screen);
        w.Run("walk 0 0", "use", "escape");
        Assert.Contains("Menu: closed", w.Screen);
        Assert.Contains("Input blocked: no", w.Screen);
    }

    [Fact]
    public void Job07_FiltersAndChoicesSetTheQuoteAndDetails()
    {
        using var w = new TestWorld();
        // Eikthyr's key prices Neck with a 20% discount at 20 tokens. Two stars and one strength
        // step give 40 at 1.1x, whose loot is 50 + 10 = 60%. Biome 2, 0 stars and 1.0x then show
        // Greydwarf at 25 tokens, full price.
        w.Run("key defeated_eikthyr", "build", "use", "type neck");
        Assert.Contains("1 shown", w.Screen);
        Assert.DoesNotContain("Boar", w.Menu);
        w.Run("click Neck", "click Loot rewards");
        Assert.Contains("20 tokens", w.Screen);
        Assert.Contains("50% native loot • 20% discount | Item drops and trophies enabled.", w.Screen);
        w.Run("click 2 stars", "click +");
        Assert.Contains("40 tokens", w.Screen);
        Assert.Contains("1.1x", w.Screen);
        Assert.Contains("60% native loot", w.Screen);
        w.Run("click Practice");
        Assert.Contains("FREE", w.Screen);
        Assert.Contains("No item drops or trophies.", w.Screen);
        w.Run("type ", "biome 2", "click Greydwarf", "click Loot rewards", "click 0 stars", "click -");
        string screen = w.Menu;
        Assert.Contains("Greydwarf shaman / Black Forest", screen);
        Assert.DoesNotContain("Boar", screen);
        Assert.Contains("25 tokens", screen);
        Assert.Contains("50% native loot • Full price | Coins: 100/100 shared • +100/hour", screen);
    }

    [Fact]
    public void Job08_SummonReservesTokensAndStartsTheCountdown()
    {
        // Capacity 100 starts full, so reserving the Boar's 25 tokens leaves 75 tokens, stored as
        // 75_000_000.
        using var w = new TestWorld("[Reserve]\nCapacity = 100\n[Encounter]\nCountdownSeconds = 30\n");
        w.Run("build");
        w.Summon("Boar", "Loot");
        var state = State(w.Controller());
        Assert.Equal((Countdown, 75_000_000L, 25), (state.Phase, state.Bank.Units, state.Bank.Reserved));
        Assert.Contains("(Counting down…)", w.Screen);
    }

    [Fact]
    public void Job09_CountdownSpawnsAtTheOffsetOrRefundsWhenNobodyIsNear()
    {
        // A rate of 0 freezes the balance, so getting all 100 tokens back shows the refund when
        // nobody is near at the deadline. The second spawn is level 2 with 30 health at 1.5
        // strength, at the station plus the offset, and costs 100 − 65 = 35 tokens.
        using var w = new TestWorld("[Reserve]\nTokensPerMinute = 0\n[Encounter]\nCountdownSeconds = 1\nSpawnOffset = 1,0.5,2\n");
        w.Run("build", "use");
        var controller = w.Controller();
        controller.Set(Data.Units, 100_000_000L);
        w.Summon("Boar", "Loot", 1, 15);
        w.Run("walk 0 40");
        w.Until(() => State(controller).Phase == Ready, 3f);
        Assert.Equal((100_000_000L, 0), (State(controller).Bank.Units, State(controller).Bank.Reserved));
        Assert.Empty(w.Arena);

        w.Run("walk 0 0");
        w.Summon("Boar", "Loot", 1, 15);
        var boar = w.Spawned("Boar");
        Assert.Equal((2, 30f, 30f), (boar.GetLevel(), boar.GetMaxHealth(), boar.GetHealth()));
        Assert.True(boar.transform.position == w.Host.Nearest<Activator>().transform.position + new Vector3(1f, 0.5f, 2f));
        Assert.Equal((Active, 65_000_000L), (State(controller).Phase, State(controller).Bank.Units));
    }

    [Fact]
    public void Job10_AbsentCreaturesVanishTheEncounterEndsAndOrphansGo()
    {
        // The boar survives while the player is near, then vanishes 0.9 to 4 s after the player
        // leaves, dropping nothing. The encounter returns to Ready only later.
        using var w = new TestWorld("[Encounter]\nDespawnGraceSeconds = 1\n");
        w.Run("build");
        w.Summon("Boar", "Loot");
        var boar = w.Spawned("Boar");
        var controller = w.Controller();
        w.Run("wait 1.2");
        Assert.True(boar);
        w.Run("walk 0 40");
        Assert.InRange(w.Until(() => !boar, 4f), 0.9f, 4f);
        Assert.Empty(ItemDrop.s_instances);
        Assert.Equal(Active, State(controller).Phase);
        Assert.InRange(w.Until(() => State(controller).Phase == Ready, 6f), 2.5f, 5f);
        // Destroying the coordinator must remove its orphaned controller record within a second.
        ZNetScene.instance.Destroy(w.Host.Nearest<Activator>().gameObject);
        w.Until(() => !controller.IsValid(), 1f);
    }

    [Fact]
    public void Job11_ADefeatWithNobodyNearEndsTheEncounter()
    {
        using var w = new TestWorld();
        w.Run("build");
        w.Summon("Boar");
        var boar = w.Spawned("Boar");
        var controller = w.Controller();
        // A peer 3 m from the boar keeps the encounter alive through the player's death. Once the
        // peer is 60 m away, the next death ends it.
        var friend = Peer(501, boar.transform.position + Vector3.right * 3f);
        Assert.Contains("you died", w.Run("attacked 1000"));
        Assert.True(boar);
        Assert.Equal(Active, State(controller).Phase);
        friend.SetPosition(new Vector3(0f, 0f, 60f));
        Assert.Contains("you died", w.Run("attacked 1000"));
        Assert.Equal(Ready, State(controller).Phase);
        Assert.False(boar);
        Assert.Empty(w.Arena);
    }

    [Fact]
    public void Job12_StrengthScalesHealthAndDamage()
    {
        using var w = new TestWorld();
        w.Run("build");
        // At 1.5 strength the boar's base and current maximum health are 15, and its 10-point hit
        // costs the player 15. A wild boar's 10 is unscaled, taking 85 to 75.
        w.Summon("Boar", tenths: 15);
        var boar = w.Spawned("Boar");
        Assert.Equal((15f, 15f), (boar.GetMaxHealth(), boar.GetMaxHealthBase()));
        w.Run("attacked 10");
        Assert.Equal(85f, w.Host.Player.GetHealth());
        var wild = Character.s_characters.First(c => c.name.StartsWith("Boar(") && c != boar);
        w.Host.Player.Damage(new HitData(10) { m_attacker = wild.GetZDOID() });
        Assert.Equal(75f, w.Host.Player.GetHealth());
    }

    [Fact]
    public void Job13_PracticeDropsNothingAndLootScalesWithBonusRolls()
    {
        using var w = new TestWorld();
        // Boars drop exactly 4 scraps. Practice drops nothing; at 2.0 strength the loot percent is
        // 50 + 10 × 10 = 150, so 4 × 1.5 = 6 land within 3 m.
        Prefab("Boar").GetComponent<CharacterDrop>().m_drops = new() { new CharacterDrop.Drop { m_prefab = Prefab("LeatherScraps"), m_amountMin = 4, m_amountMax = 4 } };
        w.Run("build", "walk 30 0", "build");
        int Dropped(string mode, int tenths, int x)
        {
            w.Run($"walk {x} 0");
            w.Summon("Boar", mode, tenths: tenths);
            Vector3 at = w.Spawned("Boar").transform.position;
            w.Run("hit creature 1000");
            return ItemDrop.s_instances.Where(i => Vector3.Distance(i.transform.position, at) < 3f).Sum(i => i.m_itemData.m_stack);
        }
        Assert.Equal(0, Dropped("Practice", 10, 0));
        Assert.Equal(6, Dropped("Loot", 20, 30));
    }

    [Fact]
    public void Job14_CoinsComeFromTheSharedAllowanceWhichRefillsAndIsSaved()
    {
        // 7200 coins per hour is 2 per second. With a stack limit of 2, the 5 coins drop as stacks
        // of 1, 2 and 2, leaving the shared bank below one coin.
        using var w = new TestWorld("[CoinDrops]\nCapacity = 5\nCoinsPerHour = 7200\n");
        Prefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 2;
        w.Run("key defeated_eikthyr", "build");
        w.Summon("Greydwarf", "Loot", tenths: 15);
        string source = w.Spawned("Greydwarf").GetZDOID().ToString();
        w.Run("hit creature 1000");
        Assert.Equal(new[] { 1, 2, 2 }, ItemDrop.s_instances.Where(i => i.name.StartsWith("Coins(")).Select(i => i.m_itemData.m_stack).OrderBy(n => n));
        var bank = Assert.Single(Records(Plugin.CoinBankPrefab));
        Assert.True(bank.GetLong(Data.Units) < 1_000_000L);
        // Expects one saved receipt for the Greydwarf's id with 5 coins, the same after a restart.
        // The restarted balance of at least 2 coins is one second at this rate, capped at 5.
        void Receipt(ZDO record)
        {
            var receipts = new ZPackage(record.GetByteArray(Data.CoinClaims));
            Assert.Equal((1, 1, source, 5), (receipts.ReadInt(), receipts.ReadInt(), receipts.ReadString(), receipts.ReadInt()));
        }
        Receipt(bank);
        w.Restart(1000);
        bank = Assert.Single(Records(Plugin.CoinBankPrefab));
        Receipt(bank);
        Assert.InRange(bank.GetLong(Data.Units), 2_000_000L, 5_000_000L);
    }

    [Fact]
    public void Job15_SummonsRagdollsAndTheirDropsInheritTheTag()
    {
        using var w = new TestWorld();
        var shaman = Prefab("Greydwarf_Shaman");
        shaman.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab("Neck") });
        shaman.GetComponent<Character>().m_ragdoll = Prefab("Troll_ragdoll");
        w.Run("key defeated_eikthyr", "build");
        w.Summon("Greydwarf_Shaman");
        var caster = w.Spawned("Greydwarf_Shaman");
        var controller = w.Controller();
        bool Tagged(ZDO z) => z.GetString(Data.Home) == controller.GetString(Data.Key) && z.GetString(Data.Encounter) == controller.GetString(Data.Encounter);
        // After 0.7 s the ability must yield two tagged Greydwarfs. The caster's swapped ragdoll
        // must be tagged, and so must the Neck its destruction releases.
        w.Run("ability", "wait 0.7");
        Assert.Equal(2, w.Arena.Count(c => c.name.StartsWith("Greydwarf(") && Tagged(c.GetZDO())));
        caster.Damage(new HitData(1000) { m_attacker = w.Host.Player.GetZDOID() });
        var body = Assert.Single(Resources.FindObjectsOfTypeAll<Ragdoll>(), r => r.gameObject.activeInHierarchy);
        Assert.True(Tagged(body.GetComponent<ZNetView>().GetZDO()));
        body.DestroyNow();
        w.Until(() => w.Arena.Any(c => c.name.StartsWith("Neck(")), 1f);
        Assert.True(Tagged(w.Arena.Single(c => c.name.StartsWith("Neck(")).GetZDO()));
    }

    [Fact]
    public void Job16_ArenaCreaturesStayWildDvergrHuntAndStationsLetThemPass()
    {
        using var w = new TestWorld();
        w.Run("key defeated_goblinking", "build");
        w.Summon("Boar");
        var boar = w.Spawned("Boar");
        // Taming through every route, even writing the tamed flag into the record, must leave the
        // boar untamed, unsaddled and unfed. Commands and three procreations give no follow target
        // and no new boar.
        string said = w.Run("tame");
        Assert.Contains("RawMeat to Boar: refused", said);
        Assert.Contains("Hover: Boar | Arena opponent — cannot be tamed", said);
        var tameable = boar.GetComponent<Tameable>();
        tameable.Tame();
        boar.SetTamed(true);
        tameable.RPC_SetSaddle(0, true);
        var zdo = boar.GetZDO();
        Assert.Equal((false, false, 0L), (boar.IsTamed(), zdo.GetBool(ZDOVars.s_haveSaddleHash), zdo.GetLong(ZDOVars.s_tameLastFeeding)));
        zdo.Set(ZDOVars.s_tamed, true);
        Assert.False(boar.IsTamed(0f));
        tameable.RPC_Command(0, w.Host.Player.GetZDOID());
        for (int i = 0; i < 3; i++) boar.GetComponent<Procreation>().Procreate();
        zdo.Set(ZDOVars.s_tamed, false);
        Assert.False(boar.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.Equal(2, Character.s_characters.Count(c => c.name.StartsWith("Boar(")));

        // Only the arena boar ignores collisions with its own coordinator, not with the second one
        // 30 m away. A Dvergr summoned there is hostile after 0.1 s.
        var station = w.Host.Nearest<Activator>().GetComponent<Collider>();
        var wild = Character.s_characters.First(c => c.name.StartsWith("Boar(") && c != boar);
        Assert.True(Physics.GetIgnoreCollision(boar.GetComponent<Collider>(), station));
        Assert.False(Physics.GetIgnoreCollision(wild.GetComponent<Collider>(), station));
        w.Run("walk 30 0", "build");
        w.Summon("Dverger");
        var dvergr = w.Spawned("Dverger");
        w.Run("wait 0.1");
        Assert.True(dvergr.GetComponent<BaseAI>().IsHostile());
        Assert.False(Physics.GetIgnoreCollision(boar.GetComponent<Collider>(), w.Host.Nearest<Activator>().GetComponent<Collider>()));
    }

    [Fact]
    public void Job17_ArenaAttacksSpareTheEnvironmentNaturalOnesDoNot()
    {
        using var w = new TestWorld();
        // Props are sorted by name and the coordinators are left out, so the health string
        // compares the same props each time. A natural Greydwarf changes the props and adds two
        // ground changes; the arena boar changes neither.
        var props = DamageableProp.s_props.Where(p => !p.GetComponent<Activator>()).OrderBy(p => p.name).ToList();
        string Props() => string.Join(",", props.Select(p => p.GetHealth()));
        void Strike(Character by) { foreach (var prop in props) prop.Damage(new HitData(5f) { m_attacker = by.GetZDOID() }); }
        var natural = Character.s_characters.First(c => c.name.StartsWith("Greydwarf("));
        natural.transform.position = new Vector3(0f, 0f, 4.5f);
        string before = Props();
        int ground = Heightmap.s_groundChanges.Count;
        w.Run("smash", "wait 0.1");
        Strike(natural);
        Assert.NotEqual(before, Props());
        Assert.Equal(ground + 2, Heightmap.s_groundChanges.Count);

        w.Run("build");
        w.Summon("Boar");
        var boar = w.Spawned("Boar");
        before = Props();
        ground = Heightmap.s_groundChanges.Count;
        Assert.Contains("Boar smashes", w.Run("smash", "wait 0.1"));
        Strike(boar);
        Assert.Equal(before, Props());
        Assert.Equal(ground, Heightmap.s_groundChanges.Count);
    }

    [Fact]
    public void Job18_CatalogueTiersAndExclusionsShapeTheList()
    {
        // Wolf=0 lists Wolf under Meadows from the start, and Neck is excluded. After the fader
        // key, 12 opponents appear, while Eikthyr and the training dummy never do.
        using var w = new TestWorld("[Catalogue]\nEnemyTierOverrides = Wolf=0\nExcludedEnemies = Neck\n");
        w.Run("build", "use");
        Assert.Contains("Wolf / Meadows", w.Screen);
        Assert.Contains("Deer / Meadows", w.Screen);
        w.Run("key defeated_fader", "wait 1.1");
        string screen = w.Menu;
        foreach (string row in new[] { "Iceling / Deep North", "Dvergr rogue / Mistlands", "Draugr / Swamp", "Greydwarf / Black Forest", "Boar / Meadows", "12 opponents" })
            Assert.Contains(row, screen);
        foreach (string absent in new[] { "Neck", "Eikthyr", "Training dummy" })
            Assert.DoesNotContain(absent, screen);
    }

    [Fact]
    public void Job19_RestartRefundsCountdownsRefillsForDowntimeAndKeepsServerOwnership()
    {
        // The restart must refund the 25 reserved tokens and zero Remaining. 35 tokens is that
        // refund plus 10, which is one second at 600 per minute.
        using var w = new TestWorld("[Reserve]\nCapacity = 1000\nTokensPerMinute = 600\n[Encounter]\nCountdownSeconds = 60\n");
        w.Run("build", "use");
        w.Controller().Set(Data.Units, 500_000_000L);
        w.Summon("Boar", "Loot");
        var before = State(w.Controller());
        Assert.Equal((Countdown, 25), (before.Phase, before.Bank.Reserved));
        w.Restart(1000);
        w.Run("wait 0.1");
        var controller = w.Controller();
        var after = State(controller);
        Assert.Equal((Ready, 0, 0), (after.Phase, after.Bank.Reserved, controller.GetInt(Data.Remaining)));
        Assert.True(after.Bank.Units >= before.Bank.Units + 35_000_000L, $"{before.Bank.Units} -> {after.Bank.Units}");
        var bank = Assert.Single(Records(Plugin.CoinBankPrefab));
        // A peer claiming the controller and the coin bank must leave both owned by the server's
        // session.
        controller.SetOwner(501);
        bank.SetOwner(501);
        Assert.Equal((ZDOMan.GetSessionID(), ZDOMan.GetSessionID()), (controller.GetOwner(), bank.GetOwner()));
    }
}
