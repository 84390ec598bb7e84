/*
 * Captures one ZDO's arena fields, its owner and its position as an immutable snapshot stamped
 * with Data.Now. Missing strings read as empty, and later changes to the ZDO are not reflected in
 * the snapshot.
 */
using UnityEngine;

namespace ArenaCombat;

internal sealed class CoinSource
{
    internal readonly string Home;
    internal readonly string Encounter;
    internal readonly long Owner;
    internal readonly Vector3 Position;
    internal readonly bool Loot;
    internal readonly bool Suppressed;
    internal readonly bool Cheated;
    internal readonly long SeenAt;

    internal CoinSource(ZDO zdo)
    {
        Home = zdo.GetString("arena.home", "");
        Encounter = zdo.GetString("arena.encounter", "");
        Owner = zdo.GetOwner();
        Position = zdo.GetPosition();
        Loot = zdo.GetBool("arena.loot");
        Suppressed = zdo.GetBool("arena.suppress");
        Cheated = zdo.GetBool(ZDOVars.s_cheated);
        SeenAt = Data.Now;
    }
}
