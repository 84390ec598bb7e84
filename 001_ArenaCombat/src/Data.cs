/*
 * Tracks reserve controller objects and holds the shared ZDO key names and helpers for arena
 * state. ReserveView instances register in a static list, and Find scans it for the controller
 * whose Spawned connection equals a piece id. Data supplies two clocks: world time for hiding and
 * UTC wall time for the bank timestamp. It also offers clamped readers, prefab-hash checks, and a
 * matching Read/Write pair that moves an EncounterState in and out of five controller keys.
 */
using System;
using ArenaCombat.Core;
using UnityEngine;

namespace ArenaCombat;

public sealed class ReserveView : MonoBehaviour
{
    internal static readonly System.Collections.Generic.List<ReserveView> Instances = new();

    private ZNetView view;

    private void Awake() { view = GetComponent<ZNetView>(); Instances.Add(this); }
    private void OnDestroy() => Instances.Remove(this);
    /// <summary>
    /// There is no IsValid check here; Find skips records that come back null.
    /// </summary>
    internal ZDO Record => view ? view.GetZDO() : null;

    internal static ZDO Find(ZDOID piece)
    {
        // Linear scan over the registry; the first controller whose Spawned connection equals the
        // piece wins.
        foreach (var view in Instances)
        {
            var record = view.Record;
            if (record != null && Data.PieceId(record) == piece) return record;
        }
        return null;
    }
}

internal static class Data
{
    internal static readonly int CoinPrefabHash = "Coins".GetStableHashCode();

    internal const string Key = "arena.key";
    internal const string Home = "arena.home";
    internal const string Encounter = "arena.encounter";
    internal const string Loot = "arena.loot";
    internal const string Phase = "arena.phase";
    internal const string Units = "arena.units";
    internal const string Updated = "arena.updated";
    internal const string Held = "arena.held";
    internal const string Deadline = "arena.deadline";
    internal const string Pending = "arena.pending";
    internal const string Stars = "arena.stars";
    internal const string Absent = "arena.absent";
    internal const string Remaining = "arena.remaining";
    internal const string Suppress = "arena.suppress";
    internal const string EmptySince = "arena.empty";
    internal const string HiddenUntil = "arena.hiddenUntil";
    internal const string CoinClaims = "arena.coinClaims";
    internal const string CoinRemainder = "arena.coinRemainder";
    internal const string StrengthTenths = "arena.strengthTenths";
    internal const string LootPercent = "arena.lootPercent";
    internal const string NoEnvironment = "arena.noEnvironment";
    internal const string SafeEffect = "arena.safeEffect";
    /// <summary>
    /// Five seconds, in the same millisecond units as WorldNow.
    /// </summary>
    internal const long ActivatorHideMilliseconds = 5000;

    /// <summary>
    /// Game world time in milliseconds, or 0 before ZNet exists. Now is wall-clock UTC, unaffected
    /// by world time.
    /// </summary>
    internal static long WorldNow => ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0;
    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// A creature counts as an arena enemy exactly when its home string is non-empty.
    /// </summary>
    internal static bool IsEnemy(ZDO zdo) => zdo != null && zdo.GetString(Home) != "";
    /// <summary>
    /// Clamped to 10..30 with a default of 10. A stored 45 reads as 30, and a stored 3 reads as 10.
    /// </summary>
    internal static int Strength(ZDO zdo) => Math.Max(10, Math.Min(30, zdo.GetInt(StrengthTenths, 10)));
    /// <summary>
    /// Clamped to 0..250 with a default of 100. A stored -5 reads as 0.
    /// </summary>
    internal static int LootRate(ZDO zdo) => Math.Max(0, Math.Min(250, zdo.GetInt(LootPercent, 100)));
    internal static bool IsArenaCreature(Component component)
    {
        if (!component) return false;
        var view = component.GetComponent<ZNetView>();
        return view && view.IsValid() && IsEnemy(view.GetZDO());
    }
    internal static bool IsController(ZDO zdo) => zdo.GetPrefab() == "ArenaCombat_Reserve".GetStableHashCode();
    internal static bool IsCoinBank(ZDO zdo) => zdo.GetPrefab() == "ArenaCombat_CoinAllowance".GetStableHashCode();
    internal static bool IsActivator(ZDO zdo) => zdo.GetPrefab() == "ArenaCombat_Activator".GetStableHashCode();
    internal static ZDOID PieceId(ZDO controller) => controller.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);

    internal static EncounterState Read(ZDO controller)
    {
        return new(
            new ReserveBank(controller.GetLong(Units), controller.GetLong(Updated, Now),
                controller.GetInt(Held)), (EncounterPhase)controller.GetInt(Phase),
            controller.GetLong(Deadline));
    }

    internal static void Write(ZDO controller, EncounterState state)
    {
        // Writes exactly the five fields Read consumes, under the same keys, so the two
        // round-trip.
        controller.Set(Units, state.Bank.Units);
        controller.Set(Updated, state.Bank.UpdatedAtMs);
        controller.Set(Held, state.Bank.Reserved);
        controller.Set(Phase, (int)state.Phase);
        controller.Set(Deadline, state.DeadlineMs);
    }
}
