// Stand-in for the game's ZNetView: ties a GameObject to its ZDO and routes its RPCs inside the one process.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    // A new instance gets a new ZDO at its position, owned by this peer, and joins ZNetScene.
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Type = m_type;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.Forget(gameObject);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { if (m_zdo != null) ZDOMan.instance.DestroyZDO(m_zdo); UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);

    // The one process holds every peer's copy, so a call to the owner, to everybody or to anyone reaches this handler.
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        var copy = new object[args.Length];
        for (int i = 0; i < args.Length; i++) copy[i] = args[i] is ZPackage p ? new ZPackage(p.GetArray()) : args[i];
        f(ZDOMan.GetSessionID(), copy);
    }
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, args);
}
