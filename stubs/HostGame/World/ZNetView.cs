// Stand-in for the host game: ZNetView, the component that ties a scene object to its ZDO and carries its RPCs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    // Set by ZNetScene while it instantiates the object of an existing ZDO.
    internal static ZDO s_nextZDO;
    // Kept outside the component so that copying a view (Instantiate) never shares its handlers.
    private static readonly ConditionalWeakTable<ZNetView, Dictionary<int, Action<long, object[]>>> s_functions = new();
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        var zdo = s_nextZDO;
        s_nextZDO = null;
        if (zdo == null && ZDOMan.instance != null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(gameObject.name).GetStableHashCode());
            zdo.SetRotation(transform.rotation);
            zdo.Persistent = m_persistent; zdo.Type = m_type; zdo.Distant = m_distant;
        }
        Bind(zdo);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(this);
    }

    internal void Bind(ZDO zdo)
    {
        m_zdo = zdo;
        if (zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(zdo, this);
    }

    internal static string PrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    private Dictionary<int, Action<long, object[]>> Functions => s_functions.GetOrCreateValue(this);

    public void Register(string name, Action<long> f) => Functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) =>
        Functions[name.GetStableHashCode()] = (s, a) => f(s, RpcArgs.Get<T>(a, 0));

    // Every copy of the object lives in this process, so any target reaches this view's handler.
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (Functions.TryGetValue(method.GetStableHashCode(), out var f)) f(ZDOMan.GetSessionID(), RpcArgs.Copy(args));
    }
}
