// Stand-in for the game's destructible object: health, damage modifiers, what it spawns when destroyed.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    private float m_left = -1f;

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        if (m_left < 0f) m_left = m_health;
        m_left -= hit.GetTotalDamage();
        if (m_left > 0f) return;
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}
