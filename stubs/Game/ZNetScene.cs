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

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    /// <summary>Destroys a networked object (and with it its ZDO).</summary>
    public void Destroy(GameObject go) => Object.Destroy(go);

    /// <summary>The live object whose ZNetView holds the ZDO with this id.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        foreach (var view in FindObjectsOfType<ZNetView>())
            if (view.IsValid() && view.GetZDO().m_uid == id) return view.gameObject;
        return null;
    }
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
