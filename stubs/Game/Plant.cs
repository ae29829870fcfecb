// Stand-in for the game's growing plant (a sapling): where it grows and what it grows into.
using UnityEngine;

public class Plant : MonoBehaviour
{
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 1f;
    public float m_attachDistance;
    public bool m_needCultivatedGround = true;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
}
