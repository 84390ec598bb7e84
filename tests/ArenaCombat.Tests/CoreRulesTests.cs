/*
 * Drives the pure rule types directly with explicit millisecond clocks: pricing, the token reserve
 * and its reservations, the encounter phases, absence and death grace windows, the shared coin
 * allowance with its receipts, difficulty scaling and roster names. No engine is involved, so each
 * expected number can be traced by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArenaCombat.Core;
using Xunit;

namespace ArenaCombat.Tests;

public sealed class CoreRulesTests
{
    /// <summary>
    /// Millionths per whole token or coin. Reservations, refund capacities and claims count whole
    /// units, while Units and Remainder are stored scaled, so reserving 3 from 5 * U leaves 2 * U.
    /// </summary>
    private const long U = 1_000_000L;
    private const long Hour = CoinAllowance.HourMs;
    private const EncounterPhase Ready = EncounterPhase.Ready, Countdown = EncounterPhase.Countdown, Active = EncounterPhase.Active;

    private static EncounterState State(long units = 0, int reserved = 0, EncounterPhase phase = Ready, long deadline = 0) =>
        new EncounterState(new ReserveBank(units, 0, reserved), phase, deadline);

    /// <summary>
    /// Snap boxes a tuple that Assert.Equal compares element by element. A boxed tuple only equals
    /// one of the same element types, hence literals such as 0L.
    /// </summary>
    private static object Snap(EncounterState s) => (s.Phase, s.DeadlineMs, s.Bank.Units, s.Bank.Reserved);

    [Fact]
    public void LatestTier_HighestHeldKeyWins()
    {
        // Holding only these two keys gives 5, not a count of 2, so the tier comes from the
        // highest key held.
        Assert.Equal(5, ArenaRules.LatestTier(k => k == "defeated_bonemass" || k == "defeated_goblinking"));
        Assert.Equal(7, ArenaRules.LatestTier(k => true));
        Assert.Equal(0, ArenaRules.LatestTier(k => false));
    }

    [Fact]
    public void Cost_DiscountsPerTierWithCeilingAndFloor()
    {
        // The expected prices fit (b + l) × (1 − discount × (tier − enemy)), rounded up and
        // floored at zero, with 0.2 per tier by default. So 150 × 0.4 = 60, 101 × 0.4 = 40.4 gives
        // 41, 150 × 0.5 = 75, and seven tiers or a full discount give 0. Practice is free.
        Assert.Equal(0, ArenaRules.Cost(100, 50, false, 4, 1));
        Assert.Equal(60, ArenaRules.Cost(100, 50, true, 4, 1));
        Assert.Equal(41, ArenaRules.Cost(101, 0, true, 4, 1));
        Assert.Equal(75, ArenaRules.Cost(100, 50, true, 2, 1, 0.5m));
        Assert.Equal(0, ArenaRules.Cost(100, 50, true, 7, 0));
        Assert.Equal(0, ArenaRules.Cost(100, 50, true, 1, 0, 1m));
    }

    [Theory]
    [InlineData(-1, 0, 0, 0.2)]
    [InlineData(0, -1, 0, 0.2)]
    [InlineData(0, 0, -1, 0.2)]
    [InlineData(0, 0, 2, 0.2)]
    [InlineData(0, 0, 0, -0.01)]
    [InlineData(0, 0, 0, 1.01)]
    public void Cost_ValidatesEvenForPractice(int b, int l, int enemy, double discount)
    {
        // Each bad argument, including enemy tier 2 against tier 1, must throw for practice too,
        // so a free price never skips the checks.
        foreach (var loot in new[] { true, false })
            Assert.Throws<ArgumentOutOfRangeException>(() => ArenaRules.Cost(b, l, loot, 1, enemy, (decimal)discount));
    }

    [Fact]
    public void ReserveBank_RefillCappedByFreeCapacity()
    {
        // Refill takes now, capacity in tokens and tokens per minute. 30000 ms at 2 per minute
        // earns one token; 2 ms more earns 2 × 2 × U / 60000 ≈ 66.7 units, truncated to 66.
        var b = new ReserveBank(0, 1000);
        b.Refill(31000, 10, 2m);
        Assert.Equal((U, 31000L), (b.Units, b.UpdatedAtMs));
        b.Refill(31002, 10, 2m);
        Assert.Equal(U + 66, b.Units);
        // Reserved tokens count against capacity: twenty earned tokens stop at 5 − 3 = 2, and
        // capacity 2 then trims held units to 0.
        var r = new ReserveBank(0, 0, 3);
        r.Refill(600000, 5, 2m);
        Assert.Equal(2 * U, r.Units);
        r.Refill(600000, 2, 2m);
        Assert.Equal(0, r.Units);
        Assert.Throws<ArgumentOutOfRangeException>(() => b.Refill(40000, -1, 1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => b.Refill(40000, 1, -1m));
    }

    [Fact]
    public void ReserveBank_BackwardsClockResetsTimestampWithoutGain()
    {
        // When the clock goes from 10000 back to 4000, nothing is earned. The stamp moves to 4000
        // and units are trimmed to 3 − 1 reserved. Measured from the new stamp, 34000 then earns
        // one token.
        var b = new ReserveBank(3 * U, 10000, 1);
        b.Refill(4000, 3, 2m);
        Assert.Equal((2 * U, 4000L), (b.Units, b.UpdatedAtMs));
        b.Refill(34000, 10, 2m);
        Assert.Equal(3 * U, b.Units);
    }

    [Fact]
    public void ReserveBank_ReserveOneAtATimeThenCommit()
    {
        // Only one reservation may be outstanding: TryReserve(1) fails with 2 tokens left until
        // Commit clears Reserved without returning units.
        var b = new ReserveBank(5 * U, 0);
        Assert.True(b.TryReserve(3));
        Assert.Equal((2 * U, 3), (b.Units, b.Reserved));
        Assert.False(b.TryReserve(1));
        b.Commit();
        Assert.Equal((2 * U, 0), (b.Units, b.Reserved));
        Assert.False(b.TryReserve(3));
        Assert.True(b.TryReserve(2));
        Assert.Equal(0, b.Units);
        Assert.Throws<ArgumentOutOfRangeException>(() => new ReserveBank(U, 0).TryReserve(-1));
    }

    [Fact]
    public void ReserveBank_RefundIsClampedToCapacity()
    {
        // Refund's argument is a capacity. The 1 left plus 3 returned fits under 10; the next
        // refund onto 1 stops at 2; and a negative capacity leaves zero units.
        var b = new ReserveBank(4 * U, 0);
        b.TryReserve(3);
        b.Refund(10);
        Assert.Equal((4 * U, 0), (b.Units, b.Reserved));
        b.TryReserve(3);
        b.Refund(2);
        Assert.Equal((2 * U, 0), (b.Units, b.Reserved));
        b.TryReserve(1);
        b.Refund(-1);
        Assert.Equal(0, b.Units);
    }

    [Fact]
    public void Encounter_TryBeginOnlyFromReadyWithFunds()
    {
        // TryBegin(cost, now, seconds) sets the deadline to 1000 + 10 × 1000 = 11000. Refusals
        // leave every field unchanged, and a negative countdown counts as zero.
        var s = State(5 * U);
        Assert.True(s.TryBegin(2, 1000, 10));
        Assert.Equal((Countdown, 11000L, 3 * U, 2), Snap(s));
        foreach (var phase in new[] { Countdown, Active })
        {
            var busy = State(5 * U, 0, phase, 5000);
            Assert.False(busy.TryBegin(1, 0, 10));
            Assert.Equal((phase, 5000L, 5 * U, 0), Snap(busy));
        }
        var poor = State(U);
        Assert.False(poor.TryBegin(2, 1000, 10));
        Assert.Equal((Ready, 0L, U, 0), Snap(poor));
        var instant = State();
        Assert.True(instant.TryBegin(0, 7000, -3));
        Assert.Equal(7000, instant.DeadlineMs);
    }

    [Fact]
    public void Encounter_CanSpawnAfterDeadline()
    {
        var s = State(0, 0, Countdown, 11000);
        Assert.False(s.CanSpawn(10999));
        Assert.True(s.CanSpawn(11000));
        Assert.False(State(0, 0, Active).CanSpawn(1));
    }

    [Fact]
    public void Encounter_SpawnSucceededCommitsOnlyFromCountdown()
    {
        var s = State(5 * U);
        s.TryBegin(2, 1000, 10);
        s.SpawnSucceeded();
        Assert.Equal((Active, 0L, 3 * U, 0), Snap(s));
        Assert.Throws<InvalidOperationException>(() => s.SpawnSucceeded());
        Assert.Throws<InvalidOperationException>(() => State(0, 1).SpawnSucceeded());
    }

    [Fact]
    public void Encounter_CancelRefundsOnlyInCountdown()
    {
        // Cancel returns the 2 reserved tokens only during a countdown (3 + 2 = 5, under capacity
        // 10). In Ready, a leftover reservation stays.
        var s = State(5 * U);
        s.TryBegin(2, 1000, 10);
        s.Cancel(10);
        Assert.Equal((Ready, 0L, 5 * U, 0), Snap(s));
        s.TryBegin(2, 1000, 10);
        s.SpawnSucceeded();
        s.Cancel(1);
        Assert.Equal((Active, 0L, 3 * U, 0), Snap(s));
        var ready = State(0, 2);
        ready.Cancel(10);
        Assert.Equal((Ready, 0L, 0L, 2), Snap(ready));
    }

    [Fact]
    public void Encounter_FinishOnlyFromActive()
    {
        var active = State(0, 0, Active);
        active.Finish();
        Assert.Equal(Ready, active.Phase);
        var countdown = State(0, 0, Countdown, 5000);
        countdown.Finish();
        Assert.Equal(Countdown, countdown.Phase);
    }

    [Fact]
    public void PresenceGrace_ExpiresAfterGraceAndResets()
    {
        // Absence is timed from the first absent Check, and expiry is inclusive at start + 5000. A
        // present Check resets the clock to 0. A start in the future is replaced by now, so the
        // clock restarts at 2000 and 7000 is exactly five seconds later.
        var g = new PresenceGrace();
        Assert.False(g.Check(false, 1000, 5));
        Assert.Equal(1000, g.AbsentSinceMs);
        Assert.False(g.Check(false, 5999, 5));
        Assert.True(g.Check(false, 6000, 5));
        Assert.False(g.Check(true, 7000, 5));
        Assert.Equal(0, g.AbsentSinceMs);
        Assert.False(g.Check(false, 8000, 5));
        var future = new PresenceGrace(10000);
        Assert.False(future.Check(false, 2000, 5));
        Assert.True(future.Check(false, 7000, 5));
    }

    [Fact]
    public void CoinAllowance_RefillCarriesRemainder()
    {
        // Refill adds elapsed ms × coins per hour × U to Remainder and moves whole units out per
        // HourMs. 1 ms at 2 per hour adds 2,000,000; the next makes 4,000,000, which moves one
        // unit out and carries 400,000.
        var a = new CoinAllowance(0, 0);
        a.Refill(1, 10, 2m);
        Assert.Equal((0L, 2 * U), (a.Units, a.Remainder));
        a.Refill(2, 10, 2m);
        Assert.Equal((1L, 400000L), (a.Units, a.Remainder));
        Assert.Throws<ArgumentOutOfRangeException>(() => a.Refill(3, -1, 1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => a.Refill(3, 1, -1m));
    }

    [Fact]
    public void CoinAllowance_CapAndBackwardsClockClearRemainder()
    {
        // Reaching the cap clears the carry: 3 * U + 2 * U yields the unit that fills capacity 1,
        // so Remainder becomes 0, not 1,400,000. A backwards clock also drops the carry.
        var c = new CoinAllowance(U - 1, 0, 3 * U);
        c.Refill(1, 1, 2m);
        Assert.Equal((U, 0L), (c.Units, c.Remainder));
        var b = new CoinAllowance(5 * U, 10000, 3 * U);
        b.Refill(5000, 2, 2m);
        Assert.Equal((2 * U, 5000L, 0L), (b.Units, b.UpdatedAtMs, b.Remainder));
        b.Refill(5001, 10, 2m);
        Assert.Equal((2 * U, 2 * U), (b.Units, b.Remainder));
    }

    [Fact]
    public void CoinAllowance_ClaimChargesAvailableOncePerSource()
    {
        // Claim refills first, then charges the smaller of wanted and available: one hour makes 2
        // coins, so 2 of 5 are granted. The same source then gets 0 and keeps its receipt, though
        // the refill to 4 * U still runs.
        var a = new CoinAllowance(0, 0);
        Assert.Equal(2, a.Claim("a", 5, Hour, 10, 2m));
        Assert.Equal((0L, 2, Hour), (a.Units, a.Claims["a"].Charged, a.Claims["a"].AtMs));
        Assert.Equal(0, a.Claim("a", 1, 3 * Hour, 10, 2m));
        Assert.Equal((4 * U, Hour), (a.Units, a.Claims["a"].AtMs));
        Assert.Equal(3, a.Claim("b", 3, 3 * Hour, 10, 2m));
        Assert.Equal(U, a.Units);
        Assert.ThrowsAny<ArgumentException>(() => a.Claim(null, 1, 0, 10, 0m));
        Assert.ThrowsAny<ArgumentException>(() => a.Claim("", 1, 0, 10, 0m));
        Assert.ThrowsAny<ArgumentException>(() => a.Claim("c", -1, 0, 10, 0m));
    }

    [Fact]
    public void CoinAllowance_DisabledClaimChargesNothing()
    {
        // With claiming disabled, the full amount is granted, nothing is charged and the receipt
        // records 0. Undo therefore refunds nothing and only drops the receipt.
        var d = new CoinAllowance(U, 0);
        Assert.Equal(5, d.Claim("d", 5, 0, 10, 0m, false));
        Assert.Equal((U, 0), (d.Units, d.Claims["d"].Charged));
        d.Undo("d", 10);
        Assert.Equal(U, d.Units);
        Assert.Empty(d.Claims);
    }

    [Fact]
    public void CoinAllowance_UndoRefundsWithinCapacity()
    {
        // Undo refunds the charge up to the given capacity and deletes the receipt, so the source
        // can claim again. 2 + 3 fits under 10, but capacity 4 stops the second refund.
        var u = new CoinAllowance(5 * U, 0);
        u.Claim("a", 3, 0, 10, 0m);
        u.Undo("a", 10);
        Assert.Equal(5 * U, u.Units);
        Assert.Empty(u.Claims);
        Assert.Equal(3, u.Claim("a", 3, 0, 10, 0m));
        u.Undo("a", 4);
        Assert.Equal(4 * U, u.Units);
    }

    [Fact]
    public void CoinAllowance_PruneDropsStaleInvalidReceipts()
    {
        // Pruning at one window after zero, kept survives by being valid, aged (exactly one window
        // old) goes, recent stays, and the future-dated receipt goes. The result reports removal,
        // so a second pass is false.
        var saved = new Dictionary<string, CoinClaim>
        {
            ["kept"] = new CoinClaim(1, 0), ["aged"] = new CoinClaim(1, 0),
            ["recent"] = new CoinClaim(1, 1), ["future"] = new CoinClaim(1, 200000),
        };
        var p = new CoinAllowance(0, 0, 0, saved);
        var valid = new HashSet<string> { "kept" };
        Assert.True(p.Prune(CoinAllowance.ReceiptWindowMs, valid));
        Assert.Equal(new[] { "kept", "recent" }, p.Claims.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.False(p.Prune(CoinAllowance.ReceiptWindowMs, valid));
    }

    [Fact]
    public void DeathPresence_ReportHidesForFiveSeconds()
    {
        // A report hides the key until report + 5000, inclusive. An expired report is forgotten,
        // so 2000 is alive. After the call with alive false, the report no longer hides the key. A
        // report dated after now is discarded, so 5000 is alive.
        var t = new DeathPresenceTracker<string>();
        Assert.True(t.IsAlive("p", true, 0));
        t.Report("p", 1000);
        Assert.False(t.IsAlive("p", true, 5999));
        Assert.True(t.IsAlive("p", true, 6000));
        Assert.True(t.IsAlive("p", true, 2000));
        t.Report("p", 1000);
        Assert.False(t.IsAlive("p", false, 1500));
        Assert.True(t.IsAlive("p", true, 1600));
        t.Report("p", 5000);
        Assert.True(t.IsAlive("p", true, 4000));
        Assert.True(t.IsAlive("p", true, 5000));
    }

    [Fact]
    public void DeathPresence_PruneDropsExpiredAndFutureReports()
    {
        // Prune(5000) drops a, which expires at 5000, and the future-dated c, but keeps b. Clear
        // then frees b inside its window.
        var t = new DeathPresenceTracker<string>();
        t.Report("a", 0);
        t.Report("b", 3000);
        t.Report("c", 10000);
        t.Prune(5000);
        Assert.True(t.IsAlive("a", true, 4000));
        Assert.False(t.IsAlive("b", true, 5000));
        Assert.True(t.IsAlive("c", true, 12000));
        t.Clear();
        Assert.True(t.IsAlive("b", true, 5001));
    }

    [Fact]
    public void Difficulty_BoundsStrengthAndLoot()
    {
        // Strengths are tenths from 10 to 30. Loot percent fits 50 + 10 × (tenths − 10), so 10
        // gives 50 and 30 gives 250.
        Assert.Equal(new[] { false, true, true, false }, new[] { 9, 10, 30, 31 }.Select(DifficultyRules.IsValid));
        Assert.Equal(2.5m, DifficultyRules.Strength(25));
        Assert.Equal((50, 250), (DifficultyRules.LootPercent(10), DifficultyRules.LootPercent(30)));
        foreach (var bad in new[] { 9, 31 })
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => DifficultyRules.Strength(bad));
            Assert.Throws<ArgumentOutOfRangeException>(() => DifficultyRules.LootPercent(bad));
        }
    }

    [Fact]
    public void Difficulty_ScaleCountUsesFractionAsChance()
    {
        // Keeps the whole part of count × percent and adds one when the roll is below the
        // fraction. 1.5 gives 2 at 0.49 but 1 at 0.5. A whole result ignores the roll, and a roll
        // of exactly 1.0 is accepted.
        Assert.Equal(2, DifficultyRules.ScaleCount(3, 50, 0.49));
        Assert.Equal(1, DifficultyRules.ScaleCount(3, 50, 0.5));
        Assert.Equal(2, DifficultyRules.ScaleCount(4, 50, 0.0));
        Assert.Equal(7, DifficultyRules.ScaleCount(7, 100, 1.0));
        foreach (var (c, p, x) in new[] { (-1, 50, 0.5), (3, -1, 0.5), (3, 101, 0.5), (3, 50, double.NaN), (3, 50, -0.01), (3, 50, 1.01) })
            Assert.Throws<ArgumentOutOfRangeException>(() => DifficultyRules.ScaleCount(c, p, x));
    }

    [Fact]
    public void Roster_DvergrTierAndMiniboss()
    {
        // Lower-case 'dverger' gets no tier, and the Dyrnwyn and Hildir pairs show miniboss names
        // match case-sensitively.
        int Tier(string prefab) => RosterRules.TryDvergrTier(prefab, out var tier) ? tier : -1;
        Assert.Equal(new[] { 5, 6, 7, -1 }, new[] { "DvergerMageIce", "DvergerAshlands", "DvergerDeepNorth", "dverger" }.Select(Tier));
        Assert.Equal(new[] { true, false, true, false, true, false },
            new[] { "Charred_Melee_Dyrnwyn", "charred_melee_dyrnwyn", "Skeleton_hildir", "Hildir", "goblinbrutebros_x", "XGoblinBruteBros" }.Select(RosterRules.IsMiniboss));
    }

    [Fact]
    public void Roster_BaseNameAndDvergrName()
    {
        Assert.Equal("Troll", RosterRules.BaseName(" Troll (Frost) (x)"));
        Assert.Equal("Greydwarf", RosterRules.BaseName("Greydwarf"));
        var prefabs = new[] { "Dverger", "DvergerAshlands", "DvergerDeepNorth", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "DvergerMage" };
        Assert.Equal(new[] { "D — Mistlands", "D — Ashlands", "D — Deep North", "D — Fire", "D — Frost", "D — Support", "D" },
            prefabs.Select(p => RosterRules.DvergrName(p, "D")));
    }

    [Fact]
    public void Roster_RepresentativesPickOnePerBaseName()
    {
        // Entries are (prefab, display name, tier). The Troll and Greyling pairs collapse despite
        // a suffix or a case difference, the lower tier winning, and the expected list runs from
        // tier 6 down to tier 1.
        var entries = new[]
        {
            new RosterEntry("Troll", "Troll", 2), new RosterEntry("Troll_Frost", "Troll (Frost)", 1),
            new RosterEntry("Morgen", "Morgen", 6), new RosterEntry("Morgen_NonSleeping", "Morgen", 6),
            new RosterEntry("A_Seeker", "Seeker", 5), new RosterEntry("Seeker", "Seeker", 5),
            new RosterEntry("Neck2", "Neck", 1), new RosterEntry("Neck1", "Neck", 1),
            new RosterEntry("Greyling", "Greyling", 2), new RosterEntry("GreylingX", "greyling", 1),
            new RosterEntry("Boar", "boar", 5),
        };
        Assert.Equal(new[] { "Morgen_NonSleeping", "Seeker", "Boar", "Neck1", "Troll_Frost", "GreylingX" },
            RosterRules.Representatives(entries).Select(e => e.Prefab));
    }
}
