// Stand-in for the game's roof test (Cover): rays upward and around against the live colliders.
using UnityEngine;

public static class Cover
{
    /// <summary>The share of rays (up and slanting out) that hit something, and whether the straight-up ray does.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        underRoof = Physics.Raycast(startPos, Vector3.up, 30f, mask);
        int hits = 0, rays = 0;
        for (int i = 0; i < 16; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * (Vector3.forward + Vector3.up).normalized;
            rays++;
            if (Physics.Raycast(startPos + dir * offset, dir, 30f, mask)) hits++;
        }
        coverPercentage = rays > 0 ? (float)hits / rays : 0f;
    }
}
