// Stand-in for the game's zone system: ground height from the live colliders, over flat land at height 0 by the water line.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -30f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private static int TerrainMask => LayerMask.GetMask("terrain");
    private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 6000f, p.z), Vector3.down, out RaycastHit hit, 10000f, TerrainMask) ? hit.point.y : 0f;

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = Physics.Raycast(new Vector3(p.x, p.y + heightMargin, p.z), Vector3.down, out RaycastHit hit, heightMargin * 2f, SolidMask) ? hit.point.y : GetGroundHeight(p);
        return true;
    }
}
