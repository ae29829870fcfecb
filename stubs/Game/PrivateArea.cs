// Stand-in for the game's ward (PrivateArea): no wards are placed, so every point is open.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled;

    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }

    /// <summary>False inside an enabled ward's radius that the local player is not permitted in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var a in s_allAreas)
            if (a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius) return false;
        return true;
    }
}
