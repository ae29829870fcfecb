// Stand-in for the game's item drops and item data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}
