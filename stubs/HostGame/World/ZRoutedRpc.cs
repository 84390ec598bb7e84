// Stand-in for the host game: ZRoutedRpc, named messages between sessions (here all in one process).
using System;
using System.Collections.Generic;
using System.Linq;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new();
    // Messages meant for other peers: (target, method, a copy of the package argument).
    public readonly List<(long target, string method, ZPackage package)> m_sentToPeers = new();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, RpcArgs.Get<T>(a, 0));

    // To the server: this session when it is the server, else the peer flagged m_server (none known: dropped).
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        var net = ZNet.instance;
        long server = !net || net.IsServer() ? ZDOMan.GetSessionID()
            : net.GetPeers().Where(p => p.m_server).Select(p => p.m_uid).FirstOrDefault();
        if (server != 0) InvokeRoutedRPC(server, methodName, parameters);
    }

    // Every routed message here carries one package.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZDOMan.GetSessionID()) Deliver(targetPeerID, methodName, parameters);
        else m_sentToPeers.Add((targetPeerID, methodName, new ZPackage(((ZPackage)parameters[0]).GetArray())));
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
    internal static T Get<T>(object[] args, int index) => index < args.Length && args[index] is T value ? value : default;

    // Packages are handed on as fresh copies read from the start.
    internal static object[] Copy(object[] args) => args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
}
