/*
 * Checks the plug-in's rules against hand-built packages and a booted TestWorld. The protocol and
 * settings tests work on MenuSnapshot and Settings alone. The catalogue test registers its own
 * prefabs and spawners before building a Catalogue. The server tests add remote players with Peer,
 * push requests or reports through ZRoutedRpc.DeliverFrom, then read the reply or the world's
 * records. Each world test gets its own TestWorld, whose config gives a zero countdown and a large
 * token refill unless the test passes other text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ArenaCombat.Core;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static ArenaCombat.Tests.TestWorld;

namespace ArenaCombat.Tests;

// The plug-in's own rules that the jobs rest on: protocol, settings, catalogue and the server's refusals.
public sealed class PluginRulesTests
{
    /// <summary>
    /// Compares snapshots by every private instance field, found by reflection, plus each row's
    /// values, so a value lost in Pack or Unpack shows up even without a public property; Rows is
    /// spelled out separately because a list's ToString shows only its type.
    /// </summary>
    private static string Describe(MenuSnapshot s) =>
        string.Join("|", typeof(MenuSnapshot).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.Name != "Rows").Select(f => $"{f.Name}={f.GetValue(s)}")) +
        string.Concat(s.Rows.Select(r => $"|{r.Prefab},{r.Name},{r.Tier},{r.Aquatic},{string.Join(",", r.Costs)}"));

    [Fact]
    public void MenuSnapshot_RoundTripsAndRefusesOtherVersionsAndRowCounts()
    {
        // Every field gets a non-default value; Units is past the int range, so it checks a 64-bit
        // field, and the second row leaves Costs unset.
        var sent = new MenuSnapshot
        {
            Piece = new ZDOID(7, 9), Request = 3, LatestTier = 4, Phase = 2, Remaining = 5, Capacity = 6, Count = 7, Maximum = 8,
            Units = 9_000_000_000L, Regeneration = 1.5f, Radius = 2.5f, InteractionDistance = 3.5f, DiscountPerTier = 0.25f, Grace = 11,
            AdminBuildOnly = true, Invulnerable = true, CoinLimitEnabled = true, BuilderIsAdmin = true, PreventEnvironmentalDamage = true,
            CoinAvailable = 12, CoinCapacity = 13, CoinsPerHour = 14.5f, CurrentEnemy = "Troll", Message = "Hello",
            Rows = { new MenuRow { Prefab = "Boar", Name = "Boar", Tier = 0, Aquatic = true, Costs = new[] { 1, 2, 3, 4, 5, 6 } }, new MenuRow { Prefab = "Neck", Name = "Neck", Tier = 1 } }
        };
        Assert.Equal(Describe(sent), Describe(MenuSnapshot.Unpack(new ZPackage(sent.Pack().GetArray()))));
        // Overwrites one int in a packed snapshot: either the first four bytes or the last four
        // bytes, which in an empty snapshot Unpack reads as the row count.
        ZPackage Patched(MenuSnapshot s, bool last, int value)
        {
            byte[] bytes = s.Pack().GetArray();
            BitConverter.GetBytes(value).CopyTo(bytes, last ? bytes.Length - 4 : 0);
            return new ZPackage(bytes);
        }
        // A leading value of 4 instead of the packed one is refused outright.
        Assert.Throws<InvalidOperationException>(() => MenuSnapshot.Unpack(Patched(sent, false, 4)));
        foreach (int rows in new[] { -1, 4097 })
            Assert.Contains("catalogue size", Assert.Throws<InvalidOperationException>(() => MenuSnapshot.Unpack(Patched(new MenuSnapshot(), true, rows))).Message);
        // 4096 passes the bounds check, so it is the largest count accepted; reading then runs out
        // of bytes because no rows follow.
        Assert.Throws<EndOfStreamException>(() => MenuSnapshot.Unpack(Patched(new MenuSnapshot(), true, 4096)));
    }

    [Fact]
    public void Settings_OffsetParsesInvariantOrFallsBackAndBaseCostPricesStars()
    {
        // A unique temporary path keeps this config file apart from other tests and runs.
        string path = Path.Combine(Path.GetTempPath(), "arena-settings-" + Guid.NewGuid().ToString("N") + ".cfg");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // German culture takes the comma as decimal separator and the dot as grouping, so
            // "1.5" read with it would not give 1.5; the expected values show the offset is parsed
            // invariantly.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var settings = new Settings(new ConfigFile(path));
            Vector3 Offset(string text) { settings.SpawnOffset.Value = text; return settings.Offset; }
            // Exponent form is accepted: 3e1 gives 30.
            Assert.Equal(new Vector3(1.5f, -2f, 30f), Offset("1.5,-2,3e1"));
            // Spaces around each part are ignored.
            Assert.Equal(new Vector3(1f, 2f, 3f), Offset(" 1 , 2 ,3 "));
            // Empty text, the wrong number of parts, non-numbers, NaN, Infinity and 1e39, which
            // lies beyond float's range, all fall back to (0, 0.3, 0).
            foreach (string bad in new[] { "", "1,2", "1,2,3,4", "a,0,0", "NaN,0,0", "0,Infinity,0", "0,0,1e39" })
                Assert.Equal(new Vector3(0f, 0.3f, 0f), Offset(bad));
            settings.Cost0.Value = 1; settings.Cost1.Value = 2; settings.Cost2.Value = 3;
            // BaseCost maps 0, 1 and 2 stars to Cost0, Cost1 and Cost2; both 3 and -1 are priced
            // as Cost2.
            Assert.Equal(new[] { 1, 2, 3, 3, 3 }, new[] { 0, 1, 2, 3, -1 }.Select(settings.BaseCost));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.Delete(path);
        }
    }

    [Fact]
    public void Catalogue_TiersByOverrideDvergrKnownSpawnerThenFactionAndLeavesOutTheExcluded()
    {
        using var w = new TestWorld();
        var container = new GameObject("Test prefabs");
        // Unity does not wake components under an inactive object, so the test prefabs stay inert
        // templates instead of live creatures.
        container.SetActive(false);
        // Builds a hostile-looking prefab with a network view, a Character carrying display name,
        // faction and boss flag, and MonsterAI, and lists it among the scene's prefabs.
        GameObject Foe(string name, string display = null, Character.Faction faction = Character.Faction.ForestMonsters, bool boss = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(container.transform, false);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            (c.m_name, c.m_faction, c.m_boss) = (display ?? name, faction, boss);
            go.AddComponent<MonsterAI>();
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }
        // Spawn entries go on a live SpawnSystemList; passing enabled false adds a disabled entry.
        var spawners = new GameObject("Test spawners").AddComponent<SpawnSystemList>();
        void Spawns(GameObject prefab, Heightmap.Biome biome, bool enabled = true) =>
            spawners.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_biome = biome, m_enabled = enabled });
        Foe("Ulv"); Foe("DvergerAshlands", "Dvergr", Character.Faction.Dverger);
        Spawns(Foe("DvergerDeepNorth", "Dvergr", Character.Faction.Dverger), Heightmap.Biome.Meadows);
        Spawns(Foe("Bat"), Heightmap.Biome.Meadows);
        var crab = Foe("Crab");
        // Crab has enabled Plains and Swamp|Mountain entries and a disabled Meadows entry; its
        // expected tier of 2 shows the disabled entry is not counted.
        Spawns(crab, Heightmap.Biome.Plains); Spawns(crab, Heightmap.Biome.Swamp | Heightmap.Biome.Mountain); Spawns(crab, Heightmap.Biome.Meadows, false);
        Spawns(Foe("Fish"), Heightmap.Biome.Ocean);
        Foe("Frostling", faction: Character.Faction.DeepNorth);
        Spawns(Foe("Frostbite", faction: Character.Faction.DeepNorth), Heightmap.Biome.Meadows);
        Foe("Mystery"); Foe("Worse");
        Foe("Brute", boss: true); Foe("GoblinBruteBros"); Foe("Ghost_sleeping"); Foe("Ulv_Summoned"); Foe("Buddy", faction: Character.Faction.PlayerSpawned);
        Foe("Hatchling"); Foe("Lox");
        foreach (string mage in new[] { "DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" }) Foe(mage, "Dvergr mage", Character.Faction.Dverger);
        Foe("Ab", "Twin"); Foe("Aa_x", "Twin (big)");

        var settings = w.Host.Plugin.Settings;
        // The leading space, the unparseable value for Mystery and the 8 for Worse test how
        // overrides are read; the overrides on Brute, GoblinBruteBros, Ulv_Summoned and Buddy do
        // not bring them into the catalogue.
        settings.TierOverrides.Value = " Ulv=6,DvergerAshlands=2,Brute=1,GoblinBruteBros=1,Ulv_Summoned=1,Buddy=1,Ab=1,Aa_x=1,Mystery=x,Worse=8";
        // Names are split on commas, with spaces around them ignored.
        settings.ExcludedEnemies.Value = "Hatchling, Lox";
        var tiers = new Catalogue(settings).Enemies.ToDictionary(e => e.Key, e => e.Value.Tier);
        // Ulv and DvergerAshlands take their overrides; DvergerDeepNorth gets 7 despite a Meadows
        // spawner, as does Frostling with none; Frostbite's Meadows spawner gives 0 ahead of the
        // DeepNorth faction; the three mage variants share 5; Ab keeps its override of 1.
        var expected = new (string, int)[] { ("Ulv", 6), ("DvergerAshlands", 2), ("DvergerDeepNorth", 7), ("Bat", 3), ("Crab", 2), ("Frostling", 7), ("Frostbite", 0),
            ("DvergerMageFire", 5), ("DvergerMageIce", 5), ("DvergerMageSupport", 5), ("Ab", 1) };
        foreach (var (prefab, tier) in expected) Assert.True(tiers.TryGetValue(prefab, out int got) && got == tier, $"{prefab}: {got}, expected {tier}");
        // Left out: Fish, whose only spawner is Ocean; Mystery and Worse, with no valid tier; the
        // boss, GoblinBruteBros, Ghost_sleeping, Ulv_Summoned and the player-spawned Buddy; the
        // two excluded names; the base DvergerMage; and Aa_x, whose display name differs from Ab's
        // only by a bracketed suffix.
        foreach (string absent in new[] { "Fish", "Mystery", "Worse", "Brute", "GoblinBruteBros", "Ghost_sleeping", "Ulv_Summoned", "Buddy", "Hatchling", "Lox", "DvergerMage", "Aa_x" })
            Assert.False(tiers.ContainsKey(absent), absent);
        // A hostile prefab left without a tier is reported in the log.
        Assert.Contains("No arena tier for hostile prefab Mystery", w.Output);

        // With DvergerMageIce gone, the rebuilt catalogue lists DvergerMage, so the base mage is
        // left out only while that variant exists.
        ZNetScene.instance.m_prefabs.RemoveAll(p => p && p.name == "DvergerMageIce");
        Assert.True(new Catalogue(settings).Enemies.ContainsKey("DvergerMage"));
    }

    [Fact]
    public void Request_SendsMoveCloserToRequestersNotBesideACoordinator()
    {
        using var w = new TestWorld();
        // The build command leaves exactly one activator record.
        w.Run("build");
        var piece = Assert.Single(Records(Plugin.ActivatorPrefab));
        Vector3 near = piece.GetPosition() + Vector3.right * 2f;
        // 501 stands 2 m from the piece and is ready; 502 is 8.5 m away; 503 is at 501's spot but
        // not ready; 504's character record is marked dead.
        Peer(501, near); Peer(502, piece.GetPosition() + Vector3.right * 8.5f); Peer(503, near, ready: false);
        Peer(504, near).Set(ZDOVars.s_dead, true);
        var answer = Ask(501, piece.m_uid, MenuAction.Open);
        // An empty message together with catalogue rows is the accepted answer.
        Assert.Equal("", answer.Message);
        Assert.Contains(answer.Rows, r => r.Prefab == "Boar");
        const string closer = "Move closer to the Arena Coordinator.";
        // Distance, an unready peer and a dead character each get the same refusal.
        foreach (long peer in new long[] { 502, 503, 504 }) Assert.Equal(closer, Ask(peer, piece.m_uid, MenuAction.Open).Message);
        // Naming the controller record instead of the activator is refused even for the accepted
        // peer.
        Assert.Equal(closer, Ask(501, w.Controller().m_uid, MenuAction.Open).Message);
    }

    [Fact]
    public void Summon_RefusesUnavailableChoicesShortTokensBusyAndHiddenCoordinators()
    {
        // A refill rate of zero and a one-second countdown keep the encounter pending while the
        // later requests arrive.
        using var w = new TestWorld("[Reserve]\nTokensPerMinute = 0\n[Encounter]\nCountdownSeconds = 1\n");
        w.Run("build");
        var piece = Assert.Single(Records(Plugin.ActivatorPrefab)).m_uid;
        Peer(501, Vector3.zero);
        // Each tuple changes one thing from a valid Boar summon: an unknown prefab, Greydwarf,
        // Eikthyr, stars 3 and -1, and strengths of 9 and 31 tenths; all get the same refusal.
        foreach (var (enemy, stars, tenths) in new[] { ("Nobody", 0, 10), ("Greydwarf", 0, 10), ("Eikthyr", 0, 10), ("Boar", 3, 10), ("Boar", -1, 10), ("Boar", 0, 9), ("Boar", 0, 31) })
            Assert.Equal("That enemy, star level, or strength is unavailable.", Ask(501, piece, MenuAction.Summon, enemy, stars, false, tenths).Message);
        // The loot summon is refused on tokens, while the same Boar summon without loot goes
        // through on the next line.
        Assert.Equal("Not enough reserve tokens.", Ask(501, piece, MenuAction.Summon, "Boar", 0, true).Message);
        Assert.Equal("Summon reserved. Prepare for battle!", Ask(501, piece, MenuAction.Summon, "Boar").Message);
        // While the reserved encounter exists, a second summon is refused.
        Assert.Equal("This Arena Coordinator already has an encounter.", Ask(501, piece, MenuAction.Summon, "Boar").Message);
        w.Spawned("Boar");
        // Once the Boar appears, even opening the menu is refused for a short time.
        Assert.Equal("Arena Coordinator is briefly inactive after spawning.", Ask(501, piece, MenuAction.Open).Message);
    }

    [Fact]
    public void CoinPayout_PaysOnlyTheOwnerOfALiveLootSourceOnce()
    {
        using var w = new TestWorld();
        w.Run("build");
        w.Summon("Boar", "Loot");
        // The Boar is a live loot source carrying home and encounter keys, which each payout must
        // repeat.
        var boar = w.Spawned("Boar").GetZDO();
        Peer(501, Vector3.zero);
        long self = ZDOMan.GetSessionID();
        string home = boar.GetString(Data.Home), encounter = boar.GetString(Data.Encounter);
        int Paid(long sender, ZDOID source, string h, string e, int amount)
        {
            int before = Coins();
            var p = new ZPackage();
            // Payload order is source record, home, encounter, amount, position, then a false
            // flag.
            p.Write(source); p.Write(h); p.Write(e); p.Write(amount); p.Write(boar.GetPosition()); p.Write(false);
            ZRoutedRpc.instance.DeliverFrom(sender, ArenaServer.CoinPayoutRpc, p);
            return Coins() - before;
        }
        // Refused in turn: a sender with no registered peer, a peer that does not own the source,
        // a source record that does not exist, a wrong home, a stale encounter, and amounts of 0
        // and 10,001.
        Assert.Equal(0, Paid(31337, boar.m_uid, home, encounter, 3));
        Assert.Equal(0, Paid(501, boar.m_uid, home, encounter, 3));
        Assert.Equal(0, Paid(self, new ZDOID(self, 999_999), home, encounter, 3));
        Assert.Equal(0, Paid(self, boar.m_uid, "elsewhere", encounter, 3));
        Assert.Equal(0, Paid(self, boar.m_uid, home, "earlier", 3));
        Assert.Equal(0, Paid(self, boar.m_uid, home, encounter, 0));
        Assert.Equal(0, Paid(self, boar.m_uid, home, encounter, 10_001));
        // Ownership moves to 501, so from here only 501's claim is paid, and only the first time.
        boar.SetOwner(501);
        Assert.Equal(0, Paid(self, boar.m_uid, home, encounter, 3));
        Assert.Equal(3, Paid(501, boar.m_uid, home, encounter, 3));
        Assert.Equal(0, Paid(501, boar.m_uid, home, encounter, 3));
    }

    [Fact]
    public void PlayerDefeated_IgnoresReportsThatDoNotMatchTheSenderOrEncounter()
    {
        using var w = new TestWorld();
        w.Run("build");
        w.Summon("Boar");
        var boar = w.Spawned("Boar");
        var controller = w.Controller();
        // Peer 501 is a connected player standing away from the arena.
        Peer(501, new Vector3(0f, 0f, 80f));
        ZDOID me = w.Host.Player.GetZDOID(), arena = boar.GetZDOID();
        // A Greydwarf outside the encounter stands in as an unrelated attacker.
        ZDOID wild = Character.s_characters.First(c => c.name.StartsWith("Greydwarf(")).GetZDOID();
        string home = controller.GetString(Data.Key), encounter = controller.GetString(Data.Encounter);
        void Report(long sender, ZDOID victim, ZDOID attacker, string h, string e)
        {
            var p = new ZPackage();
            p.Write(victim); p.Write(attacker); p.Write(h); p.Write(e);
            ZRoutedRpc.instance.DeliverFrom(sender, ArenaServer.DefeatRpc, p);
        }
        long self = ZDOMan.GetSessionID();
        // Refused reports: one sent by a peer that does not own the victim, one naming the outside
        // attacker, one with a wrong home and one with a stale encounter.
        Report(501, me, arena, home, encounter);
        Report(self, me, wild, home, encounter);
        Report(self, me, arena, "elsewhere", encounter);
        Report(self, me, arena, home, "earlier");
        // The wait gives any accepted report time to act; the encounter must still be active with
        // its Boar alive.
        w.Run("wait 0.1");
        Assert.Equal(EncounterPhase.Active, State(controller).Phase);
        Assert.True(boar);
        // A matching report ends the encounter: the phase returns to Ready and the Boar is
        // destroyed, which Unity's bool conversion reports as false.
        Report(self, me, arena, home, encounter);
        w.Run("wait 0.1");
        Assert.Equal(EncounterPhase.Ready, State(controller).Phase);
        Assert.False(boar);
    }
}
