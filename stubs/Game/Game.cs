// Stand-in for the game's session object (Game): world level and drop scaling.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>Drops scale with the world level: one more per level, for items that stack.</summary>
    public int ScaleDrops(GameObject drop, int amount)
    {
        var item = drop != null ? drop.GetComponent<ItemDrop>() : null;
        if (item == null || item.m_itemData.m_shared.m_maxStackSize <= 1) return amount;
        return amount + amount * m_worldLevel;
    }
}
