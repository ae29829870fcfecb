using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

/// <summary>
/// Shows every loaded villager on the world map. Once a second the pass
/// reconciles pins with the villager instances loaded in ZDOMan.
/// </summary>
internal class VillagerMapPins : MonoBehaviour
{
    private static readonly FieldInfo ObjectsByIdField =
        typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Refreshing once a second keeps the scan of every loaded ZDO out of the per-frame cost.
    /// </summary>
    private const float RefreshInterval = 1f;

    private readonly Dictionary<ZDOID, Minimap.PinData> _pins = new();
    private readonly HashSet<ZDOID> _seen = new();
    private readonly List<ZDOID> _gone = new();
    private int _prefabHash;
    private float _timer;

    private void Update()
    {
        _timer -= Time.deltaTime;
        // _timer starts at 0, so the first refresh happens on the first frame.
        if (_timer > 0f) return;
        _timer = RefreshInterval;

        if (Minimap.instance == null || ZDOMan.instance == null) return;

        if (!ModConfig.ShowOnMap.Value)
        {
            ClearAll();
            return;
        }

        // Cached lazily; the hash is non-zero in practice, so 0 means not yet computed. The string
        // must match VillagerFactory.PrefabName.
        if (_prefabHash == 0) _prefabHash = "Villager_Velsavik".GetStableHashCode();

        // Loaded instances only: far-away villagers pin again once their area is
        // streamed back in.
        if (ObjectsByIdField?.GetValue(ZDOMan.instance) is not Dictionary<ZDOID, ZDO> objectsByID) return;

        _seen.Clear();
        foreach (var z in objectsByID.Values)
        {
            if (z.GetPrefab() != _prefabHash) continue;
            _seen.Add(z.m_uid);

            var name = z.GetString(ZDOVars.s_overrideHoverName);
            if (_pins.TryGetValue(z.m_uid, out var pin))
            {
                // Existing pins are moved and renamed in place rather than recreated, so the map
                // does not flicker.
                pin.m_pos = z.GetPosition();
                pin.m_name = name;
            }
            else
            {
                _pins[z.m_uid] = Minimap.instance.AddPin(z.GetPosition(), Minimap.PinType.Icon3, name, false, false);
            }
        }

        // Pins whose villager is no longer loaded here leave the map.
        _gone.Clear();
        // Removals are collected in _gone first, because _pins cannot be changed while it is being
        // enumerated.
        foreach (var uid in _pins.Keys)
            if (!_seen.Contains(uid)) _gone.Add(uid);
        foreach (var uid in _gone)
        {
            Minimap.instance.RemovePin(_pins[uid]);
            _pins.Remove(uid);
        }
    }

    private void ClearAll()
    {
        foreach (var pin in _pins.Values) Minimap.instance.RemovePin(pin);
        _pins.Clear();
    }

    private void OnDestroy()
    {
        // RemovePin needs the minimap, and on shutdown it may already be destroyed.
        if (Minimap.instance != null) ClearAll();
    }
}
