/*
 * Turns a cloned player object into a villager body, gives it random looks, and picks or hands out
 * items for its job. Build removes player-only components, copies the Player's Humanoid-level
 * fields into a new Humanoid, then adds a MonsterAI and makes the network view persistent.
 * RollLooks writes "vv_" keys into a ZDO, and ApplyLooks reads them back, using defaults for any
 * key that is missing. Chest access goes through Writable, which checks HandedOut; the three
 * Harmony postfixes at the end fill HandedOut whenever a player's open, stack or take-all request
 * is handled. PeekBest and TakeBest rank items by Score, and only TakeBest removes one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Villagers {

/// <summary>
/// Shared human-body construction and item-judgement helpers.
/// </summary>
public static class HumanBody {
  /// <summary>
  /// Components are matched by type name. DestroyImmediate is used so they are gone before the
  /// Humanoid and MonsterAI are added to the same object.
  /// </summary>
  public static GameObject Build(GameObject clone) {
    var tmpl = clone.GetComponent<Player>();
    // The component list is copied first because components are destroyed inside the loop.
    foreach (var c in clone.GetComponents<Component>().ToArray()) {
      var n = c.GetType().Name;
      if (n == "PlayerController" || n == "Talker" || n == "Guiding" || n == "PlayerCustomizaton")
         UnityEngine.Object.DestroyImmediate(c);
    }
    var h = clone.AddComponent<Humanoid>();
    // Walks from Humanoid up to, but not including, MonoBehaviour. It copies every instance field
    // declared at each level from the Player template, so the new Humanoid keeps the template's
    // setup.
    for (var t = typeof(Humanoid); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
      foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
          | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)) {
         // Any field that cannot be read or written is skipped by the empty catch, and copying
         // goes on.
         try { f.SetValue(h, f.GetValue(tmpl)); } catch { }
      }
    // The template is removed only now, because it was the source for the field copy above.
    UnityEngine.Object.DestroyImmediate(tmpl);
    var skills = clone.GetComponent<Skills>();
    if (skills) UnityEngine.Object.DestroyImmediate(skills);
    h.m_name = "Villager";
    h.m_faction = Character.Faction.Players; // sides with the players
    h.m_health = 60f;
    h.m_walkSpeed = 1.6f; h.m_runSpeed = 5f; h.m_speed = 2f;
    // Empty arrays mean the villager spawns with no default or random gear.
    h.m_defaultItems = new GameObject[0];
    h.m_randomWeapon = new GameObject[0]; h.m_randomArmor = new GameObject[0]; h.m_randomShield = new GameObject[0];
    // Player hunting, attacks on player structures and random wandering are all switched off,
    // while fire is still avoided.
    var ai = clone.AddComponent<MonsterAI>();
    ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
    ai.m_viewRange = 30f; ai.m_hearRange = 20f;
    ai.m_enableHuntPlayer = false; ai.m_randomMoveRange = 0f;
    ai.m_attackPlayerObjects = false; ai.m_avoidFire = true; ai.m_afraidOfFire = false;
    ai.m_idleSound = new EffectList(); ai.m_alertedEffects = new EffectList(); ai.m_wakeupEffects = new EffectList();
    var nv = clone.GetComponent<ZNetView>();
    nv.m_persistent = true;
    nv.m_type = ZDO.ObjectType.Default;
    // Diagnostic log of the remaining components and of any child transforms whose names contain
    // the two substrings below.
    var seen = string.Join(",", clone.GetComponents<Component>().Select(c => c.GetType().Name));
    var leftovers = clone.GetComponentsInChildren<Transform>(true)
       .Where(t => t.name.ToLower().Contains("dverg") || t.name.ToLower().Contains("crossbow"))
       .Select(t => t.name).ToArray();
    ZLog.Log("[Villagers] villager prefab components: " + seen
       + "; dverger/crossbow children: " + (leftovers.Length == 0 ? "none" : string.Join(",", leftovers)));
    return clone;
  }

  public static void RollLooks(ZDO z, bool? forceFemale = null) {
    // Model 1 is the female body. A non-null forceFemale overrides the coin flip; for example,
    // with no override, a random value of 0.3 gives model 1.
    int model = (forceFemale ?? UnityEngine.Random.value < 0.5f) ? 1 : 0;
    z.Set("vv_female", model);
    // Range is exclusive at the top and starts at 1, so "HairNone" at index 0 is never rolled.
    z.Set("vv_hair", Hair[UnityEngine.Random.Range(1, Hair.Length)]);
    // Female bodies always get "BeardNone". Male bodies can still roll it, because here index 0 is
    // included.
    z.Set("vv_beard", model == 1 ? "BeardNone" : Beard[UnityEngine.Random.Range(0, Beard.Length)]);
    var hc = HairCol[UnityEngine.Random.Range(0, HairCol.Length)];
    z.Set("vv_haircol", new Vector3(hc.r, hc.g, hc.b));
    // One brightness in [0.55, 1] is tinted per channel. For example, 0.8 gives (0.8, 0.736,
    // 0.68).
    var skin = UnityEngine.Random.Range(0.55f, 1f);
    z.Set("vv_skin", new Vector3(skin, skin * 0.92f, skin * 0.85f));
  }

  /// <summary>
  /// Does nothing when there is no VisEquipment or ZDO. Hair and beard are passed as stable hashes
  /// of their item names.
  /// </summary>
  public static void ApplyLooks(Humanoid h, ZDO z) {
    var ve = h.GetComponent<VisEquipment>();
    if (!ve || z == null) return;
    ve.SetModel(z.GetInt("vv_female", 0));
    ve.SetHairItem(z.GetString("vv_hair", "Hair1").GetStableHashCode());
    ve.SetBeardItem(z.GetString("vv_beard", "BeardNone").GetStableHashCode());
    ve.SetHairColor(z.GetVec3("vv_haircol", new Vector3(0.5f, 0.35f, 0.2f)));
    ve.SetSkinColor(z.GetVec3("vv_skin", Vector3.one * 0.8f));
  }

  /// <summary>
  /// A woodcutter needs an axe that actually deals chop damage. A guard takes any weapon that is
  /// not a pickaxe, an axe or one of the named implements. Any other job matches nothing.
  /// </summary>
  public static bool IsTool(ItemDrop.ItemData i, Job j) {
    var s = i.m_shared;
    switch (j) {
      case Job.Woodcutter: return s.m_skillType == Skills.SkillType.Axes && s.m_damages.m_chop > 0f;
      case Job.Miner: return s.m_skillType == Skills.SkillType.Pickaxes;
      case Job.Builder: return s.m_name == "$item_hammer";
      case Job.Guard:
        return i.IsWeapon() && s.m_skillType != Skills.SkillType.Pickaxes && s.m_skillType != Skills.SkillType.Axes
          && s.m_name != "$item_hammer" && s.m_name != "$item_hoe" && s.m_name != "$item_cultivator" && s.m_name != "$item_torch";
      default: return false;
    }
  }

  /// <summary>
  /// Tool tier weighs heavily. For example, damage 20, tier 2, armor 0 and block 10 give 20 + 100 +
  /// 0 + 10 = 130.
  /// </summary>
  public static float Score(ItemDrop.ItemData i) {
    return i.m_shared.m_damages.GetTotalDamage() + i.m_shared.m_toolTier * 50 + i.m_shared.m_armor * 3f + i.m_shared.m_blockPower;
  }

  /// <summary>
  /// True when this peer owns the chest and no player has it open (or just had it handed out).
  /// </summary>
  public static bool Writable(Container c) {
    if (!c) return false;
    var nv = c.GetComponent<ZNetView>();
    if (!nv || !nv.IsValid() || c.IsInUse()) return false;
    var z = nv.GetZDO();
    bool lidOpen = z.GetInt(ZDOVars.s_inUse, 0) == 1;
    // An owner can always write. On a dedicated server, an open-lid flag on a chest it owns is
    // treated as stale and cleared.
    if (nv.IsOwner()) {
      if (lidOpen && ZNet.instance && ZNet.instance.IsDedicated()) {
        z.Set(ZDOVars.s_inUse, 0, false);
        ZLog.Log(string.Format("[Villagers][chest] cleared stale open-lid flag on {0} @{1:F0}", Utils.GetPrefabName(c.gameObject), c.transform.position));
      }
      return true;
    }
    // A non-owner backs off if the lid is open, or if a player request was handled within the last
    // OpenGrace seconds.
    if (lidOpen) return false;
    if (HandedOut.TryGetValue(c.GetInstanceID(), out float at) && Time.time - at < OpenGrace) return false;
    // Returns whether the ownership claim took effect right away; if not, the caller can retry on
    // a later call.
    nv.ClaimOwnership();
    return nv.IsOwner();
  }

  /// <summary>
  /// Same search as TakeBest but removes nothing. Because the comparison is strict, the first item
  /// found wins a tie.
  /// </summary>
  public static ItemDrop.ItemData PeekBest(VillageStone s, Func<ItemDrop.ItemData, bool> pick) {
    if (!s) return null;
    ItemDrop.ItemData best = null;
    foreach (var c in s.WritableChests())
      foreach (var it in c.GetInventory().GetAllItems())
        if (pick(it) && (best == null || Score(it) > Score(best))) best = it;
    return best;
  }

  /// <summary>
  /// Guard and any other job fall back to a club. The result is null if the prefab is not in
  /// ObjectDB.
  /// </summary>
  public static ItemDrop.ItemData Starter(Job j) {
    string id;
    switch (j) {
      case Job.Miner: id = "PickaxeAntler"; break;
      case Job.Builder: id = "Hammer"; break;
      case Job.Woodcutter: id = "AxeStone"; break;
      default: id = "Club"; break;
    }
    return Make(id);
  }

  public static ItemDrop.ItemData TakeBest(VillageStone s, Func<ItemDrop.ItemData, bool> pick, string who = "?") {
    if (!s) return null;
    ItemDrop.ItemData best = null;
    Inventory from = null;
    Container chest = null;
    foreach (var c in s.WritableChests())
      foreach (var it in c.GetInventory().GetAllItems())
        if (pick(it) && (best == null || Score(it) > Score(best))) { best = it; from = c.GetInventory(); chest = c; }
    // Only one unit leaves the chest, even if the best entry is a larger stack; the returned clone
    // has stack 1.
    if (best == null) return null;
    var one = best.Clone();
    one.m_stack = 1;
    from.RemoveItem(best, 1);
    ItemLog.Took(who, one, 1, chest);
    return one;
  }

  /// <summary>
  /// Returns null when ObjectDB has no such prefab. The item data is cloned so the prefab's own
  /// data is not changed, and the item is given full durability.
  /// </summary>
  public static ItemDrop.ItemData Make(string id) {
    var prefab = ObjectDB.instance.GetItemPrefab(id);
    if (!prefab) return null;
    var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    it.m_dropPrefab = prefab;
    it.m_stack = 1;
    it.m_durability = it.GetMaxDurability();
    return it;
  }

  static readonly string[] Hair = { "HairNone", "Hair1", "Hair2", "Hair3", "Hair4", "Hair5", "Hair6", "Hair7", "Hair8", "Hair9", "Hair10", "Hair11", "Hair12", "Hair13", "Hair14", "Hair15" };
  static readonly string[] Beard = { "BeardNone", "Beard1", "Beard2", "Beard3", "Beard4", "Beard5", "Beard6", "Beard7", "Beard8", "Beard9", "Beard10" };
  static readonly Color[] HairCol = {
    new Color(0.85f, 0.7f, 0.4f), new Color(0.45f, 0.3f, 0.15f), new Color(0.15f, 0.1f, 0.05f),
    new Color(0.65f, 0.25f, 0.1f), new Color(0.8f, 0.8f, 0.78f)
  };

  // Chest instance id -> time a player was last handed its contents.
  public static readonly Dictionary<int, float> HandedOut = new Dictionary<int, float>();
  /// <summary>
  /// Seconds after a handed-out request during which non-owners leave the chest alone.
  /// </summary>
  public static float OpenGrace = 5f;
}

/// <summary>
/// Each postfix stamps the current time under the chest's instance id, so Writable can hold off.
/// Later stamps overwrite earlier ones.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
static class ChestOpenMark {
  static void Postfix(Container __instance) { HumanBody.HandedOut[__instance.GetInstanceID()] = Time.time; }
}

[HarmonyLib.HarmonyPatch(typeof(Container), "RPC_RequestStack")]
static class ChestStackMark {
  static void Postfix(Container __instance) { HumanBody.HandedOut[__instance.GetInstanceID()] = Time.time; }
}

[HarmonyLib.HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
static class ChestTakeAllMark {
  static void Postfix(Container __instance) { HumanBody.HandedOut[__instance.GetInstanceID()] = Time.time; }
}
}
