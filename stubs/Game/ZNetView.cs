// Stand-in for the game's ZNetView: gives an instance its ZDO and routes its RPCs to the handlers in this process.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
    }

    private void LateUpdate()
    {
        if (m_zdo != null && IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>To the owner: this process owns every object, so the local handler runs.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : ZDOMan.GetSessionID(), method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(ZDOMan.GetSessionID(), parameters);
    }
}
