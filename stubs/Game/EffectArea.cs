// Stand-in for the game's effect areas (heat, fire, ...): a sphere of the collider's reach around the area.
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var a in s_allAreas)
            if ((a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius) return a;
        return null;
    }
}
