// Stand-in for the game's Utils helpers.
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }

    // A clone's name is its prefab's name followed by "(Clone)".
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}
