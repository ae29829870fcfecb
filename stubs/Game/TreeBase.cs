// Stand-in for the game's standing tree: health, tool tier, the log it falls into and its drops.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    private float m_left = -1f;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    /// <summary>Chop damage from a tool of the tier wears it down; at zero it drops its table and falls into its log.</summary>
    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < MinTier) return;
        if (m_left < 0f) m_left = m_health;
        m_left -= hit.m_damage.m_chop + hit.m_damage.m_damage;
        if (m_left > 0f) return;
        foreach (var item in m_dropWhenDestroyed.GetDropListItems()) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        if (Next != null) Instantiate(Next, transform.position, transform.rotation);
        Destroy(gameObject);
    }

    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    private int MinTier => m_minToolTier;
    private GameObject Next => m_logPrefab;
}
