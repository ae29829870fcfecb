// Stand-in for the game's prefab registry (ZNetScene) and the interaction interfaces.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // Registers a prefab under its name (what the modding library does with custom prefabs).
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));

    // An instance whose ZDO is gone is removed from the world; a destroyed instance lets go of its ZDO.
    public void Forget(GameObject go)
    {
        var nv = go ? go.GetComponent<ZNetView>() : null;
        var zdo = nv != null ? nv.GetZDO() : null;
        if (zdo == null || !m_instances.Remove(zdo)) return;
        if (zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
        if (go) Destroy(go);
    }
    public void Destroy(GameObject go)
    {
        var nv = go ? go.GetComponent<ZNetView>() : null;
        if (nv != null && nv.GetZDO() != null) { m_instances.Remove(nv.GetZDO()); if (nv.GetZDO().IsValid()) ZDOMan.instance.DestroyZDO(nv.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class StringExtensionMethods
{
    // The game's stable string hash (the same on every machine and run).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
