// Stand-in for the host game: ZNet (session, peers, admins, world time, world save), ZNetPeer and the World record.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World = new();

    /// <summary>
    /// True by default, so a session is the server until this is cleared; in the host game it
    /// follows whether the session hosts the world.
    /// </summary>
    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new();
    public List<string> m_adminList = new();
    private double m_netTime;

    public ZDOID LocalPlayerCharacterID { get; set; }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Every session counts its own time here; in the host game clients take the world time from
    /// the server.
    /// </summary>
    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    // The local player's character record, then each ready peer's one that exists.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var result = new List<ZDO>();
        var man = ZDOMan.instance;
        if (man == null) return result;
        var local = man.GetZDO(LocalPlayerCharacterID);
        if (local != null) result.Add(local);
        foreach (var peer in m_peers.Where(p => p.IsReady()))
        {
            var zdo = man.GetZDO(peer.m_characterID);
            if (zdo != null && !result.Contains(zdo)) result.Add(zdo);
        }
        return result;
    }

    // File layout: version, world time, global keys, then ZDOMan.Save.
    public void SaveWorld(string path)
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_netTime);
        var keys = ZoneSystem.instance ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
        pkg.Write(keys.Count);
        foreach (var key in keys) pkg.Write(key);
        if (ZDOMan.instance != null) ZDOMan.instance.Save(pkg); else pkg.Write(0);
        File.WriteAllBytes(path, pkg.GetArray());
    }

    // Loads into the current ZDOMan; false when there is no file.
    public bool LoadWorld(string path)
    {
        if (!File.Exists(path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        if (pkg.ReadInt() != 1) throw new InvalidDataException("Unsupported world file " + path);
        m_netTime = pkg.ReadDouble();
        for (int i = 0, count = pkg.ReadInt(); i < count; i++)
        {
            string key = pkg.ReadString();
            if (ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(key);
        }
        ZDOMan.instance.Load(pkg);
        return true;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID;
    public bool m_server;
    public bool m_ready = true;
    public PeerSocket m_socket;

    public ZNetPeer(long uid, string hostName)
    {
        m_uid = uid;
        m_socket = new PeerSocket(hostName);
    }

    public bool IsReady() => m_ready;
}

public class PeerSocket
{
    private readonly string m_hostName;
    public PeerSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

// The world's record of the players who have been in it; a piece's s_creatorIndex points into it.
public class World
{
    public List<PlayerHistoryEntry> m_playerHistory = new();
}

public class PlayerHistoryEntry
{
    public PlayerHostId m_id;
}

public readonly struct PlayerHostId
{
    private readonly string m_hostName;
    public PlayerHostId(string hostName) => m_hostName = hostName;
    public bool IsValid => !string.IsNullOrEmpty(m_hostName);
    public override string ToString() => m_hostName ?? "";
}
