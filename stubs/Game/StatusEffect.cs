// Stand-in for the game's status effects.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
}
