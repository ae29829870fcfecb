// Stand-in for the game's large mineable rock.
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public float m_health = 2f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new DropTable();
}
