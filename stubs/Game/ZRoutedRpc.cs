// Stand-in for the game's routed RPCs: a call to everybody or to the server reaches the handlers in this process.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    /// <summary>The server's peer id: this process is the server.</summary>
    public long GetServerPeerID() => ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);

    public void InvokeRoutedRPC(string name, params object[] parameters) => InvokeRoutedRPC(ZNet.instance != null ? ZNet.instance.GetServerPeerID() : ZDOMan.GetSessionID(), name, parameters);
    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        // The one process is the server and the only peer: every target is here.
        if (m_functions.TryGetValue(name.GetStableHashCode(), out var f)) f(ZDOMan.GetSessionID(), parameters);
    }
}
