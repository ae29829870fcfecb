/*
 * A building whose village is worked out on demand and never stored. Villagers filters the global
 * villager list by the configured hall radius. Workplaces finds workplace pieces within the same
 * radius. Using the hall opens the village panel for the local player, and the hover text recounts
 * villagers and idle ones on each call.
 */
using System.Collections.Generic;
using System.Linq;
using Villagers.UI;
using UnityEngine;

namespace Villagers;

// The village, in one building. The hall names its village, and the village is every villager
// near it.
public class VillageHall : MonoBehaviour, Hoverable, Interactable
{
    internal const string PrefabName = "VillageHall_Velsavik";

    ZNetView _nview;

    /// <summary>
    /// Guards against a missing or invalid network view before the hall is used.
    /// </summary>
    bool IsValid => _nview != null && _nview.IsValid();

    void Awake() => _nview = GetComponent<ZNetView>();

    // Home or current position within reach counts.
    internal List<Villager> Villagers()
    {
        float   radius = ModConfig.HallRadius.Value;
        Vector3 center = transform.position;
        // Dead villagers and wanderers are excluded; a villager counts if either its home or its
        // current position lies within the radius, with the boundary included.
        return Villager.All.Where(v => v != null && !v.IsDead() && !v.IsWanderer
            && (Vector3.Distance(v.GetHome(), center) <= radius
                || Vector3.Distance(v.transform.position, center) <= radius)).ToList();
    }

    internal List<Workplace> Workplaces() =>
        VillageWorld.FindPieces<Workplace>(transform.position, ModConfig.HallRadius.Value).ToList();

    #region Interaction

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses, an invalid hall and players other than the local one are refused.
        if (hold || !IsValid || user != Player.m_localPlayer) return false;
        VillageHallPanel.Open(this);
        return true;
    }

    /// <summary>
    /// Using an item on the hall does nothing.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    #endregion

    #region Hovering

    public string GetHoverName() => "Village Hall";
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        if (!IsValid) return GetHoverName();
        // Recomputed on every hover call.
        var villagers = Villagers();
        int idle      = villagers.Count(v => !v.HasJob());
        // Example: 5 villagers, 2 without a job, give "5 villager(s) · 2 without a job" in orange.
        string line   = villagers.Count == 0 ? "No villagers around yet"
            : $"{villagers.Count} villager(s)" + (idle > 0 ? $" · <color=#FFB060>{idle} without a job</color>" : " · all at work");
        return GetHoverName()
            + "\n<size=80%><color=#C8C8C8>" + line + "</color></size>"
            + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Run the village");
    }

    #endregion
}
