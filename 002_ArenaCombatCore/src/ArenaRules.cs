/*
 * Game-independent rules and small state holders for a summoning arena, driven entirely by times
 * in milliseconds that callers pass in. Cost pricing feeds ReserveBank, which stores tokens as
 * millionths and holds one reservation at a time. EncounterState drives that bank through Ready,
 * Countdown and Active: it reserves on begin, commits once a spawn succeeds and refunds on cancel.
 * CoinAllowance meters hourly coin payouts and pays each source at most once, and the remaining
 * classes cover absence grace, recent death reports, difficulty scaling and roster selection.
 */
namespace ArenaCombat.Core
{
    using System;
    using System.Linq;
    public static class ArenaRules
    {
        public static readonly string[] Biomes = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };
        public static readonly string[] UnlockKeys = { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>
        /// Returns the highest index whose key hasKey accepts, not a count, so gaps are ignored:
        /// keys at 1 and 3 give 3. Index 0 is never checked, and with no keys the result is 0.
        /// </summary>
        public static int LatestTier(Func<string, bool> hasKey)
        {
            var latest = 0;
            for (var i = 1; i < UnlockKeys.Length; i++) if (hasKey(UnlockKeys[i])) latest = i;
            return latest;
        }

        /// <summary>
        /// All inputs are validated even when loot is false, which then costs 0.
        /// </summary>
        public static int Cost(int baseCost, int lootCost, bool loot, int latestTier, int enemyTier, decimal discountPerTier = 0.20m)
        {
            if (baseCost < 0 || lootCost < 0) throw new ArgumentOutOfRangeException("baseCost");
            if (enemyTier < 0 || enemyTier > latestTier) throw new ArgumentOutOfRangeException("enemyTier");
            if (discountPerTier < 0m || discountPerTier > 1m) throw new ArgumentOutOfRangeException("discountPerTier");
            if (!loot) return 0;
            // Each tier the enemy sits below the latest unlocked tier removes discountPerTier,
            // clamped at zero: base 10, loot 5, latest 4, enemy 2 and 0.20 give 15 × 0.6 = 9,
            // while a gap of five tiers is free.
            var multiplier = Math.Max(0m, 1m - (latestTier - enemyTier) * discountPerTier);
            // Ceiling rounds fractional prices up, so 7 × 0.8 = 5.6 costs 6.
            return (int)Math.Ceiling(((decimal)baseCost + (decimal)lootCost) * multiplier);
        }
    }

    /// <summary>
    /// Units are millionths of a token, so partial refill progress is kept between calls. Reserved
    /// counts whole tokens already taken out of Units for a pending action.
    /// </summary>
    public sealed class ReserveBank
    {
        public const long UnitsPerToken = 1000000L;
        public long Units { get; private set; }
        public long UpdatedAtMs { get; private set; }
        public int Reserved { get; private set; }
        public decimal Tokens { get { return (decimal)Units / UnitsPerToken; } }

        public ReserveBank(long units, long updatedAtMs, int reserved = 0)
        {
            Units = Math.Max(0L, units); UpdatedAtMs = updatedAtMs; Reserved = Math.Max(0, reserved);
        }

        public void Refill(long nowMs, int capacity, decimal tokensPerMinute)
        {
            if (capacity < 0 || tokensPerMinute < 0m) throw new ArgumentOutOfRangeException("capacity");
            // Reserved tokens count against capacity, so a refill cannot let held plus free tokens
            // exceed it. Existing units are clamped first, even when the clock went backwards.
            var maxima = Math.Max(0L, capacity - Reserved) * UnitsPerToken;
            Units = Math.Min(Units, maxima);
            // A clock that moved backwards only resets the timestamp and grants nothing.
            if (nowMs < UpdatedAtMs) { UpdatedAtMs = nowMs; return; }
            // Example: 30000 ms at 2 tokens per minute gives 30000 × 2 × 1000000 / 60000 = 1000000
            // units, exactly one token.
            var gained = (decimal)(nowMs - UpdatedAtMs) * tokensPerMinute * UnitsPerToken / 60000m;
            Units = (long)Math.Min(maxima, Units + Math.Floor(gained));
            UpdatedAtMs = nowMs;
        }

        /// <summary>
        /// Fails while another reservation is held or when Units falls short; cost 3 needs 3000000
        /// units. A cost of 0 succeeds and leaves Reserved at 0.
        /// </summary>
        public bool TryReserve(int cost)
        {
            if (cost < 0) throw new ArgumentOutOfRangeException("cost");
            if (Reserved != 0 || Units < (long)cost * UnitsPerToken) return false;
            Units -= (long)cost * UnitsPerToken; Reserved = cost; return true;
        }

        /// <summary>
        /// Only drops the hold; the units were already deducted by TryReserve, so the spend becomes
        /// final.
        /// </summary>
        public void Commit() { Reserved = 0; }
        /// <summary>
        /// Returns the held tokens, capped at capacity, with a negative capacity treated as 0.
        /// </summary>
        public void Refund(int capacity)
        {
            Units = Math.Min((long)Math.Max(0, capacity) * UnitsPerToken, Units + (long)Reserved * UnitsPerToken);
            Reserved = 0;
        }
    }

    public enum EncounterPhase { Ready, Countdown, Active }
    /// <summary>
    /// TryBegin moves Ready to Countdown, SpawnSucceeded moves Countdown to Active, Cancel moves
    /// Countdown back to Ready, and Finish moves Active to Ready. DeadlineMs is meaningful only
    /// during Countdown.
    /// </summary>
    public sealed class EncounterState
    {
        public EncounterPhase Phase { get; private set; }
        public long DeadlineMs { get; private set; }
        public ReserveBank Bank { get; private set; }

        public EncounterState(ReserveBank bank, EncounterPhase phase = EncounterPhase.Ready, long deadlineMs = 0L)
        {
            Bank = bank; Phase = phase; DeadlineMs = deadlineMs;
        }

        public bool TryBegin(int cost, long nowMs, int countdownSeconds)
        {
            // The bank is touched only from Ready, so a second begin cannot stack a reservation.
            if (Phase != EncounterPhase.Ready || !Bank.TryReserve(cost)) return false;
            Phase = EncounterPhase.Countdown;
            // A negative countdown counts as zero, so spawning is allowed at once; 5 seconds from
            // 1000 ms gives a deadline of 6000 ms.
            DeadlineMs = checked(nowMs + Math.Max(0, countdownSeconds) * 1000L);
            return true;
        }

        /// <summary>
        /// The deadline is inclusive.
        /// </summary>
        public bool CanSpawn(long nowMs) { return Phase == EncounterPhase.Countdown && nowMs >= DeadlineMs; }

        public void SpawnSucceeded()
        {
            if (Phase != EncounterPhase.Countdown) throw new InvalidOperationException("No summon is pending.");
            Bank.Commit(); Phase = EncounterPhase.Active; DeadlineMs = 0L;
        }

        public void Cancel(int capacity)
        {
            // Outside Countdown nothing was reserved, so an Active encounter is never refunded.
            if (Phase != EncounterPhase.Countdown) return;
            Bank.Refund(capacity); Phase = EncounterPhase.Ready; DeadlineMs = 0L;
        }

        public void Finish() { if (Phase == EncounterPhase.Active) Phase = EncounterPhase.Ready; }
    }

    /// <summary>
    /// AbsentSinceMs of 0 marks the player as present or not yet timed.
    /// </summary>
    public sealed class PresenceGrace
    {
        public long AbsentSinceMs { get; private set; }
        public PresenceGrace(long absentSinceMs = 0L) { AbsentSinceMs = absentSinceMs; }

        /// <summary>
        /// Returns true once absence has lasted graceSeconds: absent since 5000 ms with a 10 second
        /// grace turns true at 15000 ms. A clock that moved backwards restarts the timer, and a
        /// grace of zero or less is met on the first absent call.
        /// </summary>
        public bool Check(bool playerNearby, long nowMs, int graceSeconds)
        {
            if (playerNearby) { AbsentSinceMs = 0L; return false; }
            if (AbsentSinceMs == 0L || nowMs < AbsentSinceMs) AbsentSinceMs = nowMs;
            return nowMs - AbsentSinceMs >= (long)Math.Max(0, graceSeconds) * 1000L;
        }
    }

    public readonly struct CoinClaim
    {
        public int Charged { get; }
        public long AtMs { get; }
        public CoinClaim(int charged, long atMs) { Charged = charged; AtMs = atMs; }
    }

    /// <summary>
    /// Units are millionths of a coin. Remainder carries leftover progress as a numerator over
    /// HourMs, so slow rates still accrue across many short refills.
    /// </summary>
    public sealed class CoinAllowance
    {
        public const long UnitsPerCoin = 1000000L;
        public const long HourMs = 3600000L;
        public const long ReceiptWindowMs = 120000L;
        private readonly System.Collections.Generic.Dictionary<string, CoinClaim> claims;
        public long Units { get; private set; }
        public long UpdatedAtMs { get; private set; }
        public long Remainder { get; private set; }
        public int Available { get { return (int)(Units / UnitsPerCoin); } }
        public System.Collections.Generic.IReadOnlyDictionary<string, CoinClaim> Claims { get { return claims; } }

        public CoinAllowance(long units, long updatedAtMs, long remainder = 0L, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, CoinClaim>> savedClaims = null)
        {
            Units = Math.Max(0L, units); UpdatedAtMs = updatedAtMs;
            // Clamped so the remainder always stays below a whole unit's worth of hour.
            Remainder = Math.Max(0L, Math.Min(HourMs - 1L, remainder));
            claims = savedClaims == null ? new System.Collections.Generic.Dictionary<string, CoinClaim>(System.StringComparer.Ordinal) : savedClaims.ToDictionary(c => c.Key, c => c.Value, System.StringComparer.Ordinal);
        }

        public void Refill(long nowMs, int capacity, decimal perHour)
        {
            if (capacity < 0 || perHour < 0m) throw new System.ArgumentOutOfRangeException("capacity");
            var max = (long)capacity * UnitsPerCoin;
            Units = Math.Min(Units, max);
            if (nowMs < UpdatedAtMs) { UpdatedAtMs = nowMs; Remainder = 0L; return; }
            // Rate is units per hour; perHour 2 gives 2000000.
            var rate = (long)Math.Round(perHour * UnitsPerCoin, MidpointRounding.AwayFromZero);
            // Example: 1800000 ms at rate 2000000 gives 3.6e12, divided by HourMs that is 1000000
            // units, one coin, with remainder 0.
            var extra = (decimal)(nowMs - UpdatedAtMs) * rate + Remainder;
            var whole = Math.Floor(extra / HourMs);
            // Reaching capacity discards the remainder, so a full allowance carries no hidden
            // progress.
            if (whole >= max - Units) { Units = max; Remainder = 0L; }
            else { Units += (long)whole; Remainder = (long)(extra % HourMs); }
            UpdatedAtMs = nowMs;
        }

        /// <summary>
        /// Refill runs first, so Available reflects the current time. Available truncates, so
        /// partial coins cannot be paid.
        /// </summary>
        public int Claim(string source, int requested, long nowMs, int capacity, decimal perHour, bool enabled = true)
        {
            if (string.IsNullOrEmpty(source) || requested < 0) throw new System.ArgumentException("Invalid coin payout.");
            Refill(nowMs, capacity, perHour);
            // A source already recorded is paid nothing, so repeated calls with one source charge
            // once.
            if (claims.ContainsKey(source)) return 0;
            // When enabled, the payout is capped at the coins available. When disabled, the
            // requested amount is returned but 0 is recorded as paid, so a later Undo refunds
            // nothing.
            var charged = enabled ? Math.Min(requested, Available) : requested;
            var paid = enabled ? charged : 0;
            Units -= (long)paid * UnitsPerCoin;
            claims[source] = new CoinClaim(paid, nowMs);
            return charged;
        }

        /// <summary>
        /// Refunds what the source paid, capped at capacity, and removes the record so that source
        /// can claim again. An unknown source does nothing.
        /// </summary>
        public void Undo(string source, int capacity)
        {
            CoinClaim claim;
            if (!claims.TryGetValue(source, out claim)) return;
            Units = Math.Min((long)capacity * UnitsPerCoin, Units + (long)claim.Charged * UnitsPerCoin);
            claims.Remove(source);
        }

        /// <summary>
        /// Drops claims whose source is not in validSources and whose time is at least two minutes
        /// old or lies in the future. Claims for valid sources are kept whatever their age. Keys
        /// are collected before removal because changing a dictionary during enumeration throws.
        /// </summary>
        public bool Prune(long nowMs, System.Collections.Generic.ISet<string> validSources)
        {
            var obsolete = claims
                .Where(c => !validSources.Contains(c.Key) && (nowMs < c.Value.AtMs || nowMs - c.Value.AtMs >= ReceiptWindowMs))
                .Select(c => c.Key)
                .ToArray();
            foreach (var source in obsolete) claims.Remove(source);
            return obsolete.Length != 0;
        }
    }

    /// <summary>
    /// Keeps a player counted as dead for five seconds after a local death report, even while
    /// replicated state still says alive.
    /// </summary>
    public sealed class DeathPresenceTracker<T>
    {
        private const long ReplicationWindowMs = 5000L;
        private readonly System.Collections.Generic.Dictionary<T, long> pending = new System.Collections.Generic.Dictionary<T, long>();

        public void Report(T player, long nowMs) { pending[player] = nowMs; }
        public void Clear() { pending.Clear(); }
        /// <summary>
        /// A replicated death clears the report. A report inside the window overrides a replicated
        /// alive state. An expired or future-dated report is dropped, and replicated alive is
        /// trusted.
        /// </summary>
        public bool IsAlive(T player, bool replicatedAlive, long nowMs)
        {
            if (!replicatedAlive) { pending.Remove(player); return false; }
            long reportedAt;
            if (!pending.TryGetValue(player, out reportedAt)) return true;
            if (nowMs >= reportedAt && nowMs - reportedAt < ReplicationWindowMs) return false;
            pending.Remove(player);
            return true;
        }

        /// <summary>
        /// Uses the same expiry test as IsAlive and collects keys first for the same enumeration
        /// reason.
        /// </summary>
        public void Prune(long nowMs)
        {
            var obsolete = new System.Collections.Generic.List<T>();
            foreach (var entry in pending)
                if (nowMs < entry.Value || nowMs - entry.Value >= ReplicationWindowMs)
                    obsolete.Add(entry.Key);
            foreach (var player in obsolete) pending.Remove(player);
        }
    }

    /// <summary>
    /// Difficulty is given in tenths, 10 to 30, meaning 1.0 to 3.0.
    /// </summary>
    public static class DifficultyRules
    {
        public const int Minimum = 10;
        public const int Maximum = 30;

        public static bool IsValid(int tenths) { return tenths >= Minimum && tenths <= Maximum; }

        public static decimal Strength(int tenths)
        {
            if (!IsValid(tenths)) throw new ArgumentOutOfRangeException("tenths");
            // Example: 25 tenths gives 2.5.
            return (decimal)tenths / Minimum;
        }

        public static int LootPercent(int tenths)
        {
            if (!IsValid(tenths)) throw new ArgumentOutOfRangeException("tenths");
            // Maps 10 tenths to 50 percent and 30 tenths to 250 percent, rising 10 percent per
            // tenth.
            return tenths * Minimum - 50;
        }

        /// <summary>
        /// Keeps the whole part and adds one more with a probability equal to the fraction left
        /// over. With count 3 at 50 percent, scaled is 150, giving 1, plus 1 when sample is below
        /// 0.5, so a uniform sample preserves 1.5 on average.
        /// </summary>
        public static int ScaleCount(int count, int percent, double sample)
        {
            if (count < 0 || percent < 0 || percent > 100 || double.IsNaN(sample) || sample < 0.0 || sample > 1.0)
                throw new ArgumentOutOfRangeException("count");
            var scaled = (long)count * percent;
            return checked((int)(scaled / 100L + (sample < scaled % 100L / 100.0 ? 1 : 0)));
        }
    }

    public sealed class RosterEntry
    {
        public string Prefab { get; private set; }
        public string Name { get; private set; }
        public int Tier { get; private set; }
        public RosterEntry(string prefab, string name, int tier) { Prefab = prefab; Name = name; Tier = tier; }
    }

    /// <summary>
    /// Lookups are ordinal and case-sensitive; prefabs not listed give TryDvergrTier false.
    /// </summary>
    public static class RosterRules
    {
        private static readonly System.Collections.Generic.Dictionary<string, int> DvergrTiers =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal)
            {
                { "Dverger", 5 }, { "DvergerMage", 5 }, { "DvergerMageFire", 5 }, { "DvergerMageIce", 5 }, { "DvergerMageSupport", 5 },
                { "DvergerAshlands", 6 }, { "DvergerDeepNorth", 7 }
            };

        public static System.Collections.Generic.IEnumerable<string> DvergrPrefabs { get { return DvergrTiers.Keys; } }
        public static bool TryDvergrTier(string prefab, out int tier) { return DvergrTiers.TryGetValue(prefab, out tier); }

        public static bool IsMiniboss(string prefab)
        {
            return prefab == "Charred_Melee_Dyrnwyn" || prefab.IndexOf("_Hildir", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                prefab.StartsWith("GoblinBruteBros", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Text before the first parenthesis, trimmed: "Troll (Elite)" becomes "Troll"; without a
        /// parenthesis the whole name is trimmed.
        /// </summary>
        public static string BaseName(string name)
        {
            var cut = name.IndexOf('(');
            return (cut < 0 ? name : name.Substring(0, cut)).Trim();
        }

        /// <summary>
        /// Prefabs without a case, such as DvergerMage, keep the native name unchanged.
        /// </summary>
        public static string DvergrName(string prefab, string nativeName)
        {
            switch (prefab)
            {
                case "Dverger": return nativeName + " — Mistlands";
                case "DvergerAshlands": return nativeName + " — Ashlands";
                case "DvergerDeepNorth": return nativeName + " — Deep North";
                case "DvergerMageFire": return nativeName + " — Fire";
                case "DvergerMageIce": return nativeName + " — Frost";
                case "DvergerMageSupport": return nativeName + " — Support";
                default: return nativeName;
            }
        }

        /// <summary>
        /// Groups entries by base name, ignoring case, and keeps one per group: lowest tier first,
        /// then Morgen_NonSleeping, then prefabs without an underscore, then underscored ones, then
        /// ordinal prefab order. Results run from highest tier down, then by name and prefab.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<RosterEntry> Representatives(System.Collections.Generic.IEnumerable<RosterEntry> entries)
        {
            return entries.GroupBy(entry => BaseName(entry.Name), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(entry => entry.Tier)
                    .ThenBy(entry => entry.Prefab == "Morgen_NonSleeping" ? 0 : entry.Prefab.Contains("_") ? 2 : 1)
                    .ThenBy(entry => entry.Prefab, StringComparer.Ordinal).First())
                .OrderByDescending(entry => entry.Tier).ThenBy(entry => entry.Name, StringComparer.Ordinal)
                .ThenBy(entry => entry.Prefab, StringComparer.Ordinal).ToList();
        }
    }
}
