/*
 * Defines the catalogue row and the status snapshot exchanged for the arena menu, plus their
 * binary form. Pack writes a version marker of 5 and then every field in a fixed order, followed
 * by each row with its six costs. Unpack must read the same types in the same order: changing
 * either side alone misreads every later field. Unpack rejects other versions and out-of-range row
 * counts with InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArenaCombat.Core;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ArenaCombat;

/// <summary>Request query types read by ArenaServer.Request: a status poll with the piece, a summon, a settings-only query.</summary>
internal enum MenuAction { Open = 0, Summon = 1, Settings = 2 }

internal sealed class MenuRow
{
    internal string Prefab = "", Name = ""; internal int Tier; internal bool Aquatic;
    /// <summary>Zero/one/two stars, each with practice and current-loot prices.</summary>
    internal int[] Costs = new int[6];
    /// <summary>
    /// Slot index is stars times two, plus one for loot. Two stars with loot gives 2*2+1 = 5, the
    /// last slot. Stars outside 0..2 throw IndexOutOfRangeException.
    /// </summary>
    internal int Cost(int stars, bool loot) => Costs[stars * 2 + (loot ? 1 : 0)];
}

internal sealed class MenuSnapshot
{
    internal ZDOID Piece; internal int Request, LatestTier, Phase, Remaining, Capacity, Count, Maximum;
    internal long Units; internal float Regeneration, Radius, InteractionDistance, DiscountPerTier; internal int Grace;
    internal bool AdminBuildOnly, Invulnerable, CoinLimitEnabled,
        BuilderIsAdmin, PreventEnvironmentalDamage;
    internal int CoinAvailable, CoinCapacity; internal float CoinsPerHour;
    internal string CurrentEnemy = "", Message = ""; internal List<MenuRow> Rows = new();

    internal ZPackage Pack()
    {
        var p = new ZPackage();
        // The leading 5 is the format version that Unpack checks. DiscountPerTier is written
        // before Radius, unlike the declaration order, and Unpack mirrors that.
        p.Write(5); p.Write(Piece); p.Write(Request); p.Write(LatestTier); p.Write(Phase); p.Write(Remaining);
        p.Write(Capacity); p.Write(Count); p.Write(Maximum); p.Write(Units); p.Write(Regeneration);
        p.Write(DiscountPerTier); p.Write(Radius); p.Write(InteractionDistance); p.Write(Grace); p.Write(AdminBuildOnly);
        p.Write(Invulnerable); p.Write(BuilderIsAdmin); p.Write(PreventEnvironmentalDamage);
        p.Write(CoinLimitEnabled);
        p.Write(CoinAvailable); p.Write(CoinCapacity); p.Write(CoinsPerHour);
        p.Write(CurrentEnemy); p.Write(Message); p.Write(Rows.Count);
        foreach (var row in Rows)
        {
            p.Write(row.Prefab); p.Write(row.Name); p.Write(row.Tier); p.Write(row.Aquatic);
            // Writes every element of Costs, so the array must stay at six entries to match
            // Unpack's fixed loop.
            foreach (var cost in row.Costs) p.Write(cost);
        }
        return p;
    }

    internal static MenuSnapshot Unpack(ZPackage p)
    {
        // Any other version stops decoding immediately rather than misreading the fields.
        if (p.ReadInt() != 5) throw new InvalidOperationException("Unsupported arena protocol version.");
        var snapshot = new MenuSnapshot { Piece = p.ReadZDOID(), Request = p.ReadInt(), LatestTier = p.ReadInt(),
            Phase = p.ReadInt(), Remaining = p.ReadInt(), Capacity = p.ReadInt(), Count = p.ReadInt(), Maximum = p.ReadInt(),
            Units = p.ReadLong(), Regeneration = p.ReadSingle(), DiscountPerTier = p.ReadSingle(), Radius = p.ReadSingle(),
            InteractionDistance = p.ReadSingle(), Grace = p.ReadInt(), AdminBuildOnly = p.ReadBool(), Invulnerable = p.ReadBool(),
            BuilderIsAdmin = p.ReadBool(), PreventEnvironmentalDamage = p.ReadBool(), CoinLimitEnabled = p.ReadBool(),
            CoinAvailable = p.ReadInt(), CoinCapacity = p.ReadInt(), CoinsPerHour = p.ReadSingle(), CurrentEnemy = p.ReadString(), Message = p.ReadString() };
        int rows = p.ReadInt();
        // Caps the count at 0..4096 before looping, so a corrupt count cannot drive an unbounded
        // read.
        if (rows < 0 || rows > 4096) throw new InvalidOperationException("Invalid arena catalogue size.");
        for (int i = 0; i < rows; i++)
        {
            var row = new MenuRow { Prefab = p.ReadString(), Name = p.ReadString(), Tier = p.ReadInt(), Aquatic = p.ReadBool() };
            // Despite its name, the loop variable covers all six cost slots, in the order Pack
            // wrote them.
            for (int stars = 0; stars < 6; stars++) row.Costs[stars] = p.ReadInt();
            snapshot.Rows.Add(row);
        }
        return snapshot;
    }
}
