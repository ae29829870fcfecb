using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

/// <summary>
/// Finds the sowable crops from the game's item database and answers planting questions about them.
/// </summary>
internal static class FarmCrops
{
    internal sealed class Crop
    {
        internal GameObject Sapling = null!;
        internal Plant Plant = null!;
        internal Piece Piece = null!;
        /// <summary>
        /// Name of the seed prefab, which is the first build resource of the sapling piece.
        /// </summary>
        internal string SeedName = null!; // the item it is sown from; its produce and its self-sown seed may differ
        internal int SeedAmount;
        internal string DisplayName => Localization.instance.Localize(Piece.m_name);
        internal string SeedDisplayName
        {
            get
            {
                var db = ObjectDB.instance;
                var prefab = db != null ? db.GetItemPrefab(SeedName) : null;
                var name = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
                return Localization.instance.Localize(name ?? SeedName);
            }
        }
        /// <summary>
        /// Prefab names of the grown plants this sapling can turn into.
        /// </summary>
        internal HashSet<string> Grown = new();
    }

    internal static Crop? Find(string? saplingName)
        => !string.IsNullOrEmpty(saplingName) ? All.FirstOrDefault(c => c.Sapling.name == saplingName) : null;

    internal static IReadOnlyList<Crop> All { get { Refresh(); return s_crops; } }

    /// <summary>
    /// Rebuilds all tables whenever the item database is replaced, such as when a new world loads.
    /// It waits while the database has no items yet.
    /// </summary>
    static void Refresh()
    {
        var db = ObjectDB.instance;
        if (db == null || ReferenceEquals(db, s_builtFor) || db.m_items.Count == 0) return;
        s_builtFor = db;
        s_crops.Clear(); s_byGrown.Clear(); s_seedNames.Clear(); s_produceNames.Clear(); s_selfSown.Clear();
        var sapling = new HashSet<string>();
        foreach (var item in db.m_items)
        {
            var pieces = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (pieces == null) continue;
            foreach (var pieceObj in pieces.m_pieces)
            {
                var plant = pieceObj != null ? pieceObj.GetComponent<Plant>() : null;
                var piece = pieceObj != null ? pieceObj.GetComponent<Piece>() : null;
                // A crop must need cultivated ground and must not attach to other objects. A
                // sapling name seen before is skipped, so a crop listed under two tools is counted
                // once.
                if (plant == null || piece == null || !plant.m_needCultivatedGround || plant.m_attachDistance > 0f ||
                    piece.m_resources == null || piece.m_resources.Length == 0 || !sapling.Add(pieceObj!.name)) continue;
                var seed = piece.m_resources[0];
                if (seed.m_resItem == null) continue;
                var crop = new Crop { Sapling = pieceObj, Plant = plant, Piece = piece, SeedName = seed.m_resItem.gameObject.name, SeedAmount = Mathf.Max(1, seed.m_amount) };
                foreach (var grown in plant.m_grownPrefabs.Where(g => g != null))
                {
                    crop.Grown.Add(grown.name); s_byGrown[grown.name] = crop;
                    var pickable = grown.GetComponent<Pickable>();
                    if (pickable != null && pickable.m_itemPrefab != null)
                    {
                        var drop = pickable.m_itemPrefab;
                        s_produceNames.Add(drop.name);
                        // Crops whose harvest is their own seed are marked as self-sown, so they
                        // are not treated as pure seeds.
                        if (drop.name == crop.SeedName) s_selfSown.Add(crop.SeedName);
                    }
                }
                // A sapling with no grown prefab cannot be tracked at harvest, so it is not listed
                // as a crop.
                if (crop.Grown.Count == 0) continue;
                s_crops.Add(crop); s_seedNames.Add(crop.SeedName); s_produceNames.Add(crop.SeedName);
            }
        }
        // The largest grow radius of all crops, used by HasRoom so any neighbour's reach is
        // respected. It is 0.5 when no crops are known.
        s_widest = s_crops.Count > 0 ? s_crops.Max(c => c.Plant.m_growRadius) : 0.5f;
        VillagersPlugin.Log.LogInfo("Farm crops known: " + string.Join(", ", s_crops.Select(c => $"{c.Sapling.name} ({c.SeedName}, every {StepOf(c):0.00} m)")));
    }

    /// <summary>How far apart a crop's saplings are: snug against the crop's own reach, no farther, so the whole field comes up.</summary>
    internal static float StepOf(Crop crop) => Mathf.Clamp(crop.Plant.m_growRadius * 2f + 0.05f, 0.5f, 3f);

    internal static Crop? CropOf(Pickable pickable)
    {
        Refresh();
        return pickable != null && s_byGrown.TryGetValue(Utils.GetPrefabName(pickable.gameObject), out var crop) ? crop : null;
    }

    internal static Crop? CropOf(Plant plant)
    {
        Refresh();
        if (plant == null) return null;
        var name = Utils.GetPrefabName(plant.gameObject);
        // A growing sapling carries its sapling prefab's name, so it is matched by sapling name
        // and not by grown name.
        return s_crops.FirstOrDefault(c => c.Sapling.name == name);
    }

    internal static IEnumerable<Crop> SownFrom(string seedName) => All.Where(c => c.SeedName == seedName);
    internal static string? NameOf(ItemDrop.ItemData? item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;

    internal static bool IsSeed(ItemDrop.ItemData? item) { Refresh(); var n = NameOf(item); return n != null && s_seedNames.Contains(n); }

    internal static bool IsPureSeed(ItemDrop.ItemData? item)
    {
        Refresh(); var n = NameOf(item);
        // A pure seed is sown and nothing else: it is not its own harvest and it is not food.
        return n != null && s_seedNames.Contains(n) && !s_selfSown.Contains(n) && !Pantry.IsFood(item);
    }

    internal static bool IsProduce(ItemDrop.ItemData? item) { Refresh(); var n = NameOf(item); return n != null && s_produceNames.Contains(n); }

    /// <summary>Ground it will grow on here: cultivated and suited to the climate, under the game's own rules.</summary>
    internal static bool CanGrowAt(Crop crop, Vector3 position)
    {
        var heightmap = Heightmap.FindHeightmap(position);
        if (heightmap == null || !heightmap.IsCultivated(position)) return false;
        var biome = heightmap.GetBiome(position);
        if ((biome & crop.Plant.m_biome) == 0) return false;
        var shielded = ShieldGenerator.IsInsideShield(position);
        // Heat and cold limits apply only outside a shield generator's dome.
        if (!crop.Plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded) return false;
        if (!crop.Plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !shielded) return false;
        return !HasRoof(position);
    }

    /// <summary>A roof overhead: a crop kept there wilts instead of growing, so it is no farm.</summary>
    private static bool HasRoof(Vector3 position)
    {
        // Layer masks are looked up on first use, because an unset mask is 0.
        if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        return Physics.Raycast(position, Vector3.up, 100f, s_roofMask);
    }

    /// <summary>Room for a crop here: its own footprint must overlap nothing, and no other crop's reach may come
    /// closer either, since one crop inside another crop's growth circle keeps both from growing up to full.</summary>
    internal static bool HasRoom(Crop crop, Vector3 position)
    {
        if (s_spaceMask == 0)
            s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        // Searches as far as the widest known crop plus 0.2 m, so a wide neighbour's reach is seen
        // even when this crop is small.
        float reach = Mathf.Max(crop.Plant.m_growRadius, s_widest) + 0.2f;
        // The buffer holds 64 hits, and colliders beyond that are not checked.
        int hits = Physics.OverlapSphereNonAlloc(position, reach, s_hits, s_spaceMask);
        for (int i = 0; i < hits; i++)
        {
            var collider = s_hits[i];
            // A convex collider has the true surface; a concave mesh one gives its bounds.
            var surface = collider is MeshCollider { convex: false }
                ? collider.bounds.ClosestPoint(position)
                : collider.ClosestPoint(position);
            if (Vector3.Distance(surface, position) < crop.Plant.m_growRadius) return false;
            // Another crop's saplings: its footprint sits on its own planting point, not on one of its grown parts.
            var other = collider.GetComponentInParent<Plant>();
            // Measured flat on the ground from the other plant's own position against its reach,
            // with 0.15 m of margin.
            if (other != null && Utils.DistanceXZ(other.transform.position, position) < other.m_growRadius + 0.15f) return false;
        }
        return true;
    }

    /// <summary>True if nothing at all, post or fence or any prefab, overlaps a small footprint at this point.</summary>
    internal static bool IsFree(Vector3 position, float radius)
    {
        if (s_spaceMask == 0)
            s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        // Raised 0.15 m so the ground under the point does not count as an overlap.
        return !Physics.CheckSphere(position + Vector3.up * 0.15f, radius, s_spaceMask);
    }

    static readonly List<Crop> s_crops = new();
    static readonly Dictionary<string, Crop> s_byGrown = new();
    static readonly HashSet<string> s_seedNames = new();
    static readonly HashSet<string> s_produceNames = new();
    static readonly HashSet<string> s_selfSown = new();
    static ObjectDB? s_builtFor;
    static int s_roofMask;
    static int s_spaceMask;
    static float s_widest = 0.5f;
    static readonly Collider[] s_hits = new Collider[64];
}
