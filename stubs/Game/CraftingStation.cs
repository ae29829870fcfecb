// Stand-in for the game's crafting station (a workbench).
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}
