// Stand-in for the host game: ZDOMan, the table of every networked object record of the world.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionId)
    {
        m_sessionID = sessionId;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwnerInternal(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        zdo.Invalidate();
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Every valid persistent record: id, then ZDO.Serialize.
    public void Save(ZPackage pkg)
    {
        var saved = m_objectsByID.Values.Where(z => z.IsValid() && z.Persistent).ToList();
        pkg.Write(saved.Count);
        foreach (var zdo in saved)
        {
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
        }
    }

    // Loaded records are owned by this session; new ids continue past any loaded id of this session.
    public void Load(ZPackage pkg)
    {
        for (int i = 0, count = pkg.ReadInt(); i < count; i++)
        {
            var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
            zdo.SetOwnerInternal(m_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
            zdo.Deserialize(pkg);
            if (zdo.m_uid.UserID == m_sessionID && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
        }
    }
}
