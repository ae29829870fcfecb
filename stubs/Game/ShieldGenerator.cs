// Stand-in for the game's shield generator: a dome of a radius around it.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_instances = new List<ShieldGenerator>();
    public float m_radius = 10f;

    private void Awake() { s_instances.Add(this); }
    private void OnDestroy() { s_instances.Remove(this); }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (var s in s_instances) if (Vector3.Distance(s.transform.position, point) <= s.m_radius) return true;
        return false;
    }
}
