// Stand-in for the game's drops of a destroyed object.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}
