// Stand-in for the game's terrain heightmap: one flat meadow; cultivated patches are kept as a list of discs.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 10000f;
    public Biome m_biome = Biome.Meadows;
    private readonly List<(Vector3 center, float radius)> m_cultivated = new List<(Vector3, float)>();

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps)
            if (Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f) return h;
        return null;
    }

    public Biome GetBiome(Vector3 point) => m_biome;
    public void Cultivate(Vector3 center, float radius) => m_cultivated.Add((center, radius));

    /// <summary>The ground height under the point (terrain colliders, else the map's own level).</summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : transform.position.y;
        return true;
    }

    /// <summary>Green where the ground is cultivated, plain ground otherwise.</summary>
    public Color GetPaintMask(Vector3 point) => IsCultivated(point) ? new Color(0f, 1f, 0f, 0f) : new Color(0f, 0f, 0f, 0f);
    public bool IsCultivated(Vector3 point)
    {
        foreach (var c in m_cultivated) if (Utils.DistanceXZ(c.center, point) <= c.radius) return true;
        return false;
    }
}
