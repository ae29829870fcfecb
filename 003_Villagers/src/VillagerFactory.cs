using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Villagers;

/// <summary>
/// Builds a villager prefab at runtime: a copy of ZNetScene's "Player" prefab,
/// carrying our Villager/VillagerAI pipeline instead of the player-control components.
/// </summary>
internal static class VillagerFactory
{
    internal const string PrefabName = "Villager_Velsavik";
    private const string BasePrefabName = "Player";

    /// <summary>Player-only behaviours that must not survive on a follower.</summary>
    private static readonly string[] PlayerOnlyComponents =
    {
        "PlayerController", "Talker", "Skills", "Player",
    };

    /// <summary>Animator parameters mirrored to all clients.</summary>
    private static readonly string[] SyncedBools = { "attach_bed", "attach_chair", "attach_throne", "emote_sit" };

    /// <summary>
    /// m_namedPrefabs is non-public, so it is reached by reflection; null here makes
    /// RegisterInScene log an error instead of registering.
    /// </summary>
    private static readonly FieldInfo NamedPrefabsField =
        typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>The registered prefab, or null if the build failed.</summary>
    internal static GameObject Prefab { get; private set; }

    private static GameObject _holder;

    /// <summary>
    /// Runs on each scene build. It replaces any earlier holder and prefab, so calling it again is
    /// harmless.
    /// </summary>
    internal static void Rebuild(ZNetScene scene)
    {
        var basePrefab = scene.GetPrefab(BasePrefabName);
        // Requires a Player component because its serialized fields are copied onto the villager
        // below.
        if (basePrefab == null || basePrefab.GetComponent<Player>() == null)
        {
            VillagersPlugin.Log.LogError($"Base prefab '{BasePrefabName}' not found: villagers will not be available.");
            return;
        }

        if (_holder != null) Object.Destroy(_holder);  // from a previous scene build
        _holder = new GameObject("VillagersPrefabHolder");
        // The inactive holder keeps the cloned prefab from waking up, so no Awake or Update runs
        // on the template itself.
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);

        var go = Object.Instantiate(basePrefab, _holder.transform, false);
        go.name = PrefabName;

        // Move the player's serialized configuration onto the villager: the fields
        // declared on Character and Humanoid are copied.
        var player = go.GetComponent<Player>();
        // The Villager is added while Player still exists, so Player's values can be copied before
        // it is destroyed.
        var villager = go.AddComponent<Villager>();
        CopySerializedFields(player, villager, typeof(Character), typeof(Humanoid));

        SetupVillager(villager);

        // Remove player-control behaviours, then give the villager its AI.
        foreach (var componentName in PlayerOnlyComponents)
        {
            var component = go.GetComponent(componentName);
            // DestroyImmediate, not Destroy, so the components are gone before registration and
            // the component list logged below.
            if (component != null) Object.DestroyImmediate(component);
        }

        var ai = go.AddComponent<VillagerAI>();
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_viewRange = 30f;
        ai.m_hearRange = 15f;
        ai.m_avoidWater = true;
        ai.m_avoidFire = true;
        ai.m_aggravatable = false;
        // Persistent so placed villagers are saved with the world instead of vanishing when their
        // area unloads.
        go.GetComponent<ZNetView>().m_persistent = true;

        // Mirror the attach and sit animator parameters to all clients.
        var sync = go.GetComponent<ZSyncAnimation>();
        foreach (var param in SyncedBools)
        {
            // The check avoids duplicate entries, because the base prefab may already sync some of
            // these.
            if (!sync.m_syncBools.Contains(param)) sync.m_syncBools.Add(param);
        }

        RegisterInScene(scene, go);

        Prefab = go;
        var componentList = string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name));
        VillagersPlugin.Log.LogInfo(
            $"Prefab '{PrefabName}' created from '{BasePrefabName}' ({componentList}). " +
            $"Synced animator bools: {string.Join(", ", sync.m_syncBools)}.");
    }

    private static void SetupVillager(Villager villager)
    {
        villager.m_name = "Villager";
        villager.m_faction = Character.Faction.Players;
        villager.m_group = "";
        villager.m_boss = false;
        villager.m_health = ModConfig.Health.Value;

        // No default gear.
        villager.m_defaultItems = Array.Empty<GameObject>();
        villager.m_randomWeapon = Array.Empty<GameObject>();
        villager.m_randomArmor = Array.Empty<GameObject>();
        villager.m_randomShield = Array.Empty<GameObject>();
        villager.m_randomSets = Array.Empty<Humanoid.ItemSet>();
        villager.m_randomItems = Array.Empty<Humanoid.RandomItem>();
    }

    /// <summary>
    /// Copies every serialized (public or [SerializeField]) instance field declared
    /// directly on the given types.
    /// </summary>
    private static void CopySerializedFields(Component from, Component to, params Type[] declaringTypes)
    {
        var copied = 0;
        foreach (var type in declaringTypes)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Readonly, const and [NonSerialized] fields are skipped; Unity would not
                // serialize them either.
                if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) continue;
                if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;

                field.SetValue(to, field.GetValue(from));
                copied++;
            }
        }

        VillagersPlugin.Log.LogDebug($"Copied {copied} fields from {from.GetType().Name} to {to.GetType().Name}.");
    }

    private static void RegisterInScene(ZNetScene scene, GameObject prefab)
    {
        // Idempotent across rebuilds and scene reloads: drop destroyed entries and any
        // previous copy of this prefab, then add the fresh one.
        scene.m_prefabs.RemoveAll(p => p == null || (p != prefab && p.name == prefab.name));
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);

        if (NamedPrefabsField?.GetValue(scene) is Dictionary<int, GameObject> namedPrefabs)
        {
            // The key is the stable name hash, which spawning code uses to find the prefab.
            namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        else
        {
            VillagersPlugin.Log.LogError("Cannot access ZNetScene.m_namedPrefabs: '" + prefab.name + "' will not be spawnable.");
        }
    }
}
