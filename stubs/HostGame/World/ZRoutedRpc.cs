// Stand-in for the host game: ZRoutedRpc, named messages between sessions (here all in one process).
using System;
using System.Collections.Generic;
using System.Linq;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new();
    // Messages meant for other peers: (target, method, the package argument, or all arguments packed).
    public readonly List<(long target, string method, ZPackage package)> m_sentToPeers = new();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, RpcArgs.Get<T>(a, 0));
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, RpcArgs.Get<T1>(a, 0), RpcArgs.Get<T2>(a, 1));

    // To the server: this session when it is the server, else the peer flagged m_server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        var net = ZNet.instance;
        long server = !net || net.IsServer() ? ZDOMan.GetSessionID()
            : net.GetPeers().Where(p => p.m_server).Select(p => p.m_uid).FirstOrDefault();
        if (server != Everybody || !net || net.IsServer()) InvokeRoutedRPC(server, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self)
        {
            var targets = targetPeerID != Everybody ? new List<long> { targetPeerID }
                : ZNet.instance ? ZNet.instance.GetPeers().Select(p => p.m_uid).ToList() : new List<long>();
            foreach (long target in targets) m_sentToPeers.Add((target, methodName, RpcArgs.Pack(parameters)));
        }
        if (targetPeerID == self || targetPeerID == Everybody) Deliver(self, methodName, parameters);
    }

    // For the host and tests: a message with one package argument arriving from another peer.
    public void DeliverFrom(long sender, string method, ZPackage package) => Deliver(sender, method, new object[] { package });

    private void Deliver(long sender, string method, object[] args)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, RpcArgs.Copy(args));
    }
}

internal static class RpcArgs
{
    internal static T Get<T>(object[] args, int index)
    {
        if (args == null || index >= args.Length || args[index] == null) return default;
        return args[index] is T value ? value : (T)Convert.ChangeType(args[index], typeof(T));
    }

    // Packages are handed on as fresh copies read from the start.
    internal static object[] Copy(object[] args) =>
        (args ?? Array.Empty<object>()).Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();

    internal static ZPackage Pack(object[] args)
    {
        if (args is { Length: 1 } && args[0] is ZPackage single) return new ZPackage(single.GetArray());
        var pkg = new ZPackage();
        foreach (var arg in args ?? Array.Empty<object>()) pkg.WriteObject(arg);
        pkg.SetPos(0);
        return pkg;
    }
}
