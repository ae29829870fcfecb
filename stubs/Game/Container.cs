// Stand-in for the game's container: an inventory of width by height.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory(m_name, null, m_width, m_height); }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
        return m_inventory;
    }
}
