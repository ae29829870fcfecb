/*
 * Builds four tinted overlay materials the first time any colour property is read, by cloning the
 * dark wood material from the live ZNetScene. Until a scene exists, every property returns null
 * and the next read tries again.
 */
using UnityEngine;
using Villagers.Visuals;

namespace Villagers;

/// <summary>
/// Flat-coloured materials for the hover overlays, copied from the dark wood material
/// with a plain white texture and no bump map.
/// </summary>
internal static class OverlayMaterials
{
    private static Material s_green, s_yellow, s_red, s_blue;

    internal static Material Green => Ensure() ? s_green : null;
    internal static Material Yellow => Ensure() ? s_yellow : null;
    internal static Material Red => Ensure() ? s_red : null;
    internal static Material Blue => Ensure() ? s_blue : null;

    private static bool Ensure()
    {
        // s_green stands for all four: Ensure assigns them together, so a non-null s_green means
        // the whole set exists.
        if (s_green != null) return true;
        Material template = ZNetScene.instance != null ? ModelKit.DarkWood(ZNetScene.instance) : null;
        // Nothing is cached on failure, so a later read made after ZNetScene is up builds the set.
        if (template == null) return false;
        s_green = Painted(template, "villagers_overlay_green", new Color(0.10f, 0.90f, 0.20f));
        s_yellow = Painted(template, "villagers_overlay_yellow", new Color(1.00f, 0.80f, 0.10f));
        s_red = Painted(template, "villagers_overlay_red", new Color(0.95f, 0.10f, 0.10f));
        s_blue = Painted(template, "villagers_overlay_blue", new Color(0.20f, 0.45f, 1.00f));
        return true;
    }

    /// <summary>
    /// Returns a new copy each time, so the shared template material is never changed.
    /// </summary>
    private static Material Painted(Material template, string name, Color color)
    {
        Material m = new Material(template);
        m.name = name;
        // Each property is set only if the shader has it, so a shader missing one of them still
        // gives a usable material.
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            // Emission is the colour at 60%: green (0.10, 0.90, 0.20) glows at (0.06, 0.54, 0.12).
            m.SetColor("_EmissionColor", color * 0.6f);
        }
        return m;
    }
}
