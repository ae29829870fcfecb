// Stand-in for the game's mineable rock.
using UnityEngine;

public class MineRock : MonoBehaviour
{
    public float m_health = 2f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new DropTable();
    public GameObject m_areaRoot;
}
