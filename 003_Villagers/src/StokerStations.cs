using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Villagers;

namespace Villagers;

// The machines a stoker is sent to, resolved from the StokerStations config list against ZNetScene.
// IsStation answers for the machine itself, or for a part of it whose ZNetView sits further up;
// the item sets answer the job search.
internal static class StokerStations
{
    private static HashSet<string> s_names = new();
    private static HashSet<string> s_inputs = new();
    private static HashSet<string> s_outputs = new();
    private static string s_parsed;
    private static ZNetScene s_scannedFor;

    private static void Refresh()
    {
        // The list is reparsed only when the config string changes or a different ZNetScene is
        // live. Otherwise every query reuses the sets.
        if (s_parsed == ModConfig.StokerStations.Value && ReferenceEquals(s_scannedFor, ZNetScene.instance)) return;

        s_parsed = ModConfig.StokerStations.Value;
        s_scannedFor = ZNetScene.instance;
        // Station names are trimmed and matched ignoring case. The item sets below compare
        // case-sensitively.
        s_names = new HashSet<string>(
            (s_parsed ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        s_inputs = [];
        s_outputs = [];
        // Without a scene only the names are known, so IsInput and IsFinished answer false until
        // the next refresh finds one.
        if (ZNetScene.instance == null) return;

        foreach (var name in s_names)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            // The smelter may sit on an inactive child of the prefab, so inactive children are
            // searched too.
            var smelter = prefab != null ? prefab.GetComponentInChildren<Smelter>(true) : null;
            if (smelter == null)
            {
                VillagersPlugin.Log.LogWarning($"Stoker station '{name}' not found (or not a smelter-like machine).");
                continue;
            }
            // Fuel counts as an input alongside the ores.
            if (smelter.m_fuelItem != null) s_inputs.Add(smelter.m_fuelItem.gameObject.name);
            foreach (var conversion in smelter.m_conversion)
            {
                if (conversion.m_from != null) s_inputs.Add(conversion.m_from.gameObject.name);
                if (conversion.m_to != null) s_outputs.Add(conversion.m_to.gameObject.name);
            }
        }
    }

    internal static bool IsStation(Smelter smelter)
    {
        Refresh();
        // The prefab name comes from the ZNetView's object, so a smelter on a child part still
        // matches the machine's name.
        var view = smelter.GetComponentInParent<ZNetView>();
        return view != null && s_names.Contains(Utils.GetPrefabName(view.gameObject));
    }

    // what goes into a station (fuel or ore) / what comes out finished. An item in both sets
    // doesn't count as finished.
    internal static bool IsInput(string prefabName)
    {
        Refresh();
        return s_inputs.Contains(prefabName);
    }

    internal static bool IsFinished(string prefabName)
    {
        Refresh();
        // Something one station makes and another takes stays an input, so it is never treated as
        // finished.
        return s_outputs.Contains(prefabName) && !s_inputs.Contains(prefabName);
    }

    // whether some conversion of this smelter makes the item
    internal static bool IsOutputOf(Smelter smelter, string prefabName)
        => smelter.m_conversion.Any(c => c.m_to != null && c.m_to.gameObject.name == prefabName);

    // whether some conversion of this smelter takes the item
    internal static bool Accepts(Smelter smelter, string prefabName)
        => smelter.m_conversion.Any(c => c.m_from != null && c.m_from.gameObject.name == prefabName);

    internal static ZDO ZdoOf(Smelter smelter)
    {
        var view = smelter.GetComponentInParent<ZNetView>();
        // A view without a valid ZDO gives null, so the readers below return 0.
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    // the smelter's queued ore, fuel and finished units waiting to drop, read from its ZDO - 0
    // where there is none
    internal static int Queued(Smelter smelter) { var zdo = ZdoOf(smelter); return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_queued, 0); }
    internal static float Fuel(Smelter smelter) { var zdo = ZdoOf(smelter); return zdo == null ? 0f : zdo.GetFloat(ZDOVars.s_fuel, 0f); }
    internal static int Ready(Smelter smelter) { var zdo = ZdoOf(smelter); return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_spawnAmount, 0); }

    // the station's own localized name
    internal static string DisplayName(Smelter smelter)
        => Localization.instance.Localize(smelter.m_name);

    // the stations within the stoker radius of a point
    internal static List<Smelter> Around(Vector3 center)
        => VillageWorld.FindComponents<Smelter>(center, ModConfig.StokerRadius.Value, VillageWorld.PieceMask)
                       .Where(s => s != null && ZdoOf(s) != null && IsStation(s)).ToList();
}
