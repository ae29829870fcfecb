// Stand-in for the game's ground circle marker.
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
}
