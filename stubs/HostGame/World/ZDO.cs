// Stand-in for the host game: ZDO (a networked object's record of typed values), its connection kinds and the well-known keys.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public enum ObjectType { Default, Solid }

    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_valid = true;
    private ZDOExtraData.ConnectionType m_connectionType;
    private ZDOID m_connection;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool Persistent { get; set; }
    public ObjectType Type { get; set; }
    public bool Distant { get; set; }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    /// <summary>
    /// Only the id is stored here; in the host game a change of owner also raises the record's
    /// owner revision.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) => SetOwnerInternal(uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) => m_owner = uid;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_connectionType = type;
        m_connection = target;
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connectionType == type ? m_connection : ZDOID.None;

    // Values live in one table by key hash; a read of another type than the one stored gives the default.
    private T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

    /// <summary>
    /// All types share one table here, so writing a float to a key that holds an int replaces it;
    /// the host game keeps a table per value type, where both would stay. No write here counts a
    /// data revision either, while in the host game each changed value raises it so that peers
    /// receive the change.
    /// </summary>
    public void Set(int key, int value) => m_values[key] = value;
    public void Set(int key, int value, bool okForNotOwner) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public void Set(int key, float value) => m_values[key] = value;
    public void Set(int key, bool value) => m_values[key] = value ? 1 : 0;
    public void Set(int key, string value) => m_values[key] = value ?? "";
    public void Set(int key, byte[] value) => m_values[key] = value;
    public void Set(int key, ZDOID value) => m_values[key] = value;

    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, byte[] value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, ZDOID value) => Set(key.GetStableHashCode(), value);

    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0) => Get(key, defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue ? 1 : 0) != 0;
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Get(key, defaultValue);
    public ZDOID GetZDOID(int key) => Get(key, ZDOID.None);

    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public long GetLong(string key, long defaultValue = 0) => GetLong(key.GetStableHashCode(), defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => GetFloat(key.GetStableHashCode(), defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => GetBool(key.GetStableHashCode(), defaultValue);
    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string key, byte[] defaultValue = null) => GetByteArray(key.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string key) => GetZDOID(key.GetStableHashCode());

    // The prefab, place, persistence, connection and values (not the id and the owner: those belong to the session);
    // each value carries a type tag.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(Persistent);
        pkg.Write((int)m_connectionType); pkg.Write(m_connection);
        pkg.Write(m_values.Count);
        foreach (var pair in m_values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case int v: pkg.Write(0); pkg.Write(v); break;
                case long v: pkg.Write(1); pkg.Write(v); break;
                case float v: pkg.Write(2); pkg.Write(v); break;
                case string v: pkg.Write(3); pkg.Write(v); break;
                case byte[] v: pkg.Write(4); pkg.Write(v); break;
                case ZDOID v: pkg.Write(5); pkg.Write(v); break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); Persistent = pkg.ReadBool();
        m_connectionType = (ZDOExtraData.ConnectionType)pkg.ReadInt(); m_connection = pkg.ReadZDOID();
        m_values.Clear();
        for (int i = 0, count = pkg.ReadInt(); i < count; i++)
        {
            int key = pkg.ReadInt();
            m_values[key] = pkg.ReadInt() switch
            {
                0 => pkg.ReadInt(), 1 => pkg.ReadLong(), 2 => pkg.ReadSingle(), 3 => pkg.ReadString(), 4 => pkg.ReadByteArray(),
                _ => pkg.ReadZDOID()
            };
        }
    }
}

public static class ZDOExtraData
{
    /// <summary>
    /// Only two kinds are named here; the host game's enum has more, such as Portal.
    /// </summary>
    public enum ConnectionType { None, Spawned }
}

// Well-known ZDO keys, each the stable hash of its name; the creatures part may add more in its own file.
public static partial class ZDOVars
{
    /// <summary>
    /// These numbers come from the stub's FNV-1a hash, so they differ from what the host game's own
    /// stable hash gives for the same names.
    /// </summary>
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_huntPlayer = "huntplayer".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_despawnInDay = "despawnInDay".GetStableHashCode();
    public static readonly int s_eventCreature = "eventCreature".GetStableHashCode();
}
