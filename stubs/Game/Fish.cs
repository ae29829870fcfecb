// Stand-in for the game's fish (marks an item drop as a fish).
using UnityEngine;

public class Fish : MonoBehaviour
{
}
