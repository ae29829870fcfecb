// Stand-in for the game's fallen log: health, drops and the smaller logs it splits into.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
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

    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public int m_minToolTier;
    private int MinTier => m_minToolTier;
    private GameObject Next => m_subLogPrefab;
}
