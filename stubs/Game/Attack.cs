// Stand-in for the game's weapon attack settings.
using UnityEngine;

[System.Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
}
