/*
 * Harmony patches register each bed and door with VillageWorld as it wakes, put a villager's name
 * in front of the hover text of a bed a villager holds, and make chairs report themselves in use
 * while a villager sits there. CaretakerTasks gathers what a caretaker villager looks for within
 * its configured radius: player-built fires low on fuel, damaged player pieces, worn tools in
 * nearby workplaces and armories, and loose items worth picking up. An item chosen for repair
 * carries a custom-data tag holding the ZDOID of the storage it came from, and SourceOf reads that
 * back. Two caches, the fuel prefab names and the parsed ignore list, are rebuilt only when the
 * scene or the config string changes.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Villagers.ModConfig;

namespace Villagers
{
    [HarmonyPatch(typeof(Bed), "Awake")]
    internal static class Bed_Awake_Patch
    {
        static void Postfix(Bed __instance) => VillageWorld.Register(__instance);
    }

    [HarmonyPatch(typeof(Door), "Awake")]
    internal static class Door_Awake_Patch
    {
        static void Postfix(Door __instance) => VillageWorld.Register(__instance);
    }

    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    internal static class Bed_GetHoverText_Patch
    {
        static void Postfix(Bed __instance, ref string __result)
        {
            // A bed claimed by a player keeps the vanilla text untouched.
            if (VillageWorld.IsClaimedByPlayer(__instance)) return;

            string holder = VillageWorld.BedClaim.GetHolderName(__instance);
            // An empty holder name leaves the vanilla text as it is.
            if (holder.Length > 0)
            {
                __result = holder + "'s bed <color=#C8C8C8>(villager)</color>\n" + __result;
            }
        }
    }

    internal static class CaretakerTasks
    {
        // Custom data key marking an item for repair; it holds the id of the storage the item came from.
        internal const string RepairTag = "velsavik_repair";

        /// <summary>
        /// Read from config on every access, so a changed value applies to the next query.
        /// </summary>
        internal static float Radius => CaretakerRadius.Value;

        // Only refillable, player-built fires with limited fuel are tended.
        internal static bool IsTended(Fireplace fire)
        {
            if (fire == null || fire.m_fuelItem == null || fire.m_infiniteFuel ||
                !fire.m_canRefill || fire.m_maxFuel <= 0f)
            {
                return false;
            }
            Piece piece = fire.GetComponentInParent<Piece>();
            // ZdoOf searches parent objects, so a fire on a child of the networked object still
            // finds its ZDO.
            ZDO zdo = ZdoOf(fire);
            if (piece == null || !piece.IsPlacedByPlayer() || zdo == null) return false;

            // A fire that can be turned off is left alone in state 2.
            return !fire.m_canTurnOff || zdo.GetInt(ZDOVars.s_state, 1) != 2;
        }
        internal static float Fuel(Fireplace fire) => ZdoOf(fire)?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;
        /// <summary>
        /// Whole fuel units that still fit: with max 10 and fuel 3.2, the room is 10 - 4 = 6,
        /// because rounding the fuel up never overfills. Max(0) keeps an overfull fire at zero.
        /// </summary>
        internal static int Room(Fireplace fire) => Mathf.Max(0, Mathf.FloorToInt(fire.m_maxFuel) - Mathf.CeilToInt(Fuel(fire)));
        /// <summary>
        /// Max(1) avoids dividing by zero; fuel 3 of max 10 gives 0.3.
        /// </summary>
        internal static float FuelShare(Fireplace fire) => Fuel(fire) / Mathf.Max(1f, fire.m_maxFuel);

        internal static string FuelName(Fireplace fire) => fire.m_fuelItem.gameObject.name;
        internal static string DisplayName(Fireplace fire) => Localization.instance.Localize(fire.m_name);

        internal static List<Fireplace> Fires(Vector3 center) =>
            VillageWorld.FindPieces<Fireplace>(center, Radius).Where(IsTended).ToList();

        /// <summary>
        /// Needs room for at least one unit and a fill at or below FuelBelow percent: 3 of 10 is
        /// 30, so it is refuelled when FuelBelow is 30 or higher.
        /// </summary>
        internal static bool WantsFuel(Fireplace fire) => Room(fire) > 0 && FuelShare(fire) * 100f <= FuelBelow.Value;

        // Prefab names of the items the fireplaces burn - built once per scene, not scanned each pass.
        private static HashSet<string> s_fuelNames;
        private static ZNetScene s_fuelScene;

        internal static bool IsFuel(string prefabName)
        {
            // The set is rebuilt when the scene instance differs from the cached one. With no
            // scene, an empty set is cached and kept until a scene appears.
            if (s_fuelNames == null || s_fuelScene != ZNetScene.instance)
            {
                s_fuelScene = ZNetScene.instance;
                s_fuelNames = new HashSet<string>();
                if (ZNetScene.instance != null)
                {
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        Fireplace fire = prefab == null ? null : prefab.GetComponent<Fireplace>();
                        if (fire != null && fire.m_fuelItem != null)
                        {
                            s_fuelNames.Add(fire.m_fuelItem.gameObject.name);
                        }
                    }
                }
            }
            // A null name is never fuel.
            return prefabName != null && s_fuelNames.Contains(prefabName);
        }

        // ------------------------------------------------------------------
        // Repairs: damaged pieces and worn tools around the caretaker.
        // ------------------------------------------------------------------

        internal static float Health(WearNTear piece)
        {
            ZDO zdo = ZdoOf(piece);
            // Health as a share of the prefab's maximum. A piece with no valid ZDO counts as full
            // (1), a ZDO with no stored health falls back to m_health (also 1), and Max(1) guards
            // against a zero maximum.
            return zdo == null ? 1f : zdo.GetFloat(ZDOVars.s_health, piece.m_health) / Mathf.Max(1f, piece.m_health);
        }

        internal static bool IsDamaged(WearNTear piece)
        {
            // A piece whose maximum health is zero or less never counts as damaged.
            if (piece == null || ZdoOf(piece) == null || piece.m_health <= 0f) return false;
            Piece p = piece.GetComponent<Piece>();
            return p != null && p.IsPlacedByPlayer() && Health(piece) * 100f < RepairBelow.Value;
        }

        internal static List<WearNTear> Damaged(Vector3 center)
        {
            // Every WearNTear instance is scanned, and squared distances are compared to avoid a
            // square root per piece.
            float radiusSq = Radius * Radius;
            var found = new List<WearNTear>();
            foreach (WearNTear piece in WearNTear.GetAllInstances())
            {
                if (piece == null) continue;
                if ((piece.transform.position - center).sqrMagnitude > radiusSq) continue;
                if (IsDamaged(piece)) found.Add(piece);
            }
            return found;
        }

        internal static bool IsWorn(ItemDrop.ItemData item, float share)
        {
            if (item == null || !item.m_shared.m_useDurability) return false;
            float max = item.GetMaxDurability();
            // The 0.01 margin keeps float rounding from flagging items sitting right at the
            // threshold. With max 100 and share 0.5, an item is worn only below 49.99.
            return max > 0f && item.m_durability < max * share - 0.01f;
        }

        internal static List<ItemDrop.ItemData> WornIn(VillageStorage storage)
        {
            Inventory inventory = storage == null ? null : storage.Inventory;
            if (inventory == null) return new List<ItemDrop.ItemData>();
            float share = ToolRepairBelow.Value / 100f;
            bool armory = storage is Armory; // everything in there is a weapon or armor already
            return inventory.GetAllItems().Where(i => (armory || Workplace.IsTool(i)) && IsWorn(i, share)).ToList();
        }

        // Workplaces other than the caretaker's, then armories, within the larger of the two radii.
        internal static IEnumerable<VillageStorage> ToolSources(Vector3 center)
        {
            float radius = Mathf.Max(Radius, ToolRadius.Value);
            // The caretaker's own workplaces are left out. Workplaces come first in the sequence,
            // then armories.
            return VillageWorld.FindPieces<Workplace>(center, radius).Where(w => w.Kind != JobKind.Caretaker).Cast<VillageStorage>()
                .Concat(VillageWorld.FindPieces<Armory>(center, radius));
        }

        // Anything in the workshop's storage that isn't at full durability
        internal static List<ItemDrop.ItemData> WornInWorkshop(Workplace workshop) =>
            workshop.Inventory?.GetAllItems().Where(i => IsWorn(i, 1f)).ToList() ?? new List<ItemDrop.ItemData>();

        internal static bool IsTaggedForRepair(ItemDrop.ItemData item) =>
            item != null && item.m_customData.ContainsKey(RepairTag);

        internal static void Tag(ItemDrop.ItemData item, ZDOID source)
        {
            // Stored as "user:id", the form SourceOf splits and parses.
            item.m_customData[RepairTag] = source.UserID + ":" + source.ID;
        }

        internal static void Untag(ItemDrop.ItemData item)
        {
            // A null item is ignored.
            item?.m_customData.Remove(RepairTag);
        }

        internal static ZDOID SourceOf(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_customData.TryGetValue(RepairTag, out string value)) return ZDOID.None;
            string[] parts = value.Split(':');
            // A malformed tag yields ZDOID.None, the same as an untagged item.
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id))
            {
                return ZDOID.None;
            }
            return new ZDOID(user, id);
        }

        // ------------------------------------------------------------------
        // Collecting loose items lying on the ground around the caretaker.
        // ------------------------------------------------------------------

        private static HashSet<string> s_ignore = new HashSet<string>();
        private static string s_ignoreParsed;

        private static bool IsIgnored(string prefabName)
        {
            // The list is reparsed only when the config string changes. Entries are trimmed, empty
            // ones dropped, and names matched without regard to case.
            if (s_ignoreParsed != CollectIgnore.Value)
            {
                s_ignoreParsed = CollectIgnore.Value;
                s_ignore = new HashSet<string>((s_ignoreParsed ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()), System.StringComparer.OrdinalIgnoreCase);
            }
            return s_ignore.Contains(prefabName);
        }

        internal static List<ItemDrop> Loose(Vector3 center, int itemMask)
        {
            var result = new List<ItemDrop>();
            // Collecting switched off, or no network instance, gives an empty list.
            if (!CollectItems.Value || ZNet.instance == null) return result;

            List<ItemDrop> found = VillageWorld.FindComponents<ItemDrop>(center, Radius, itemMask).ToList();
            if (found.Count == 0) return result;

            System.DateTime now = ZNet.instance.GetTime();
            // Storehouses are searched 6 m beyond the radius, so one just outside still covers the
            // drops within 6 m (horizontally) of it.
            List<Storehouse> storages = VillageWorld.FindPieces<Storehouse>(center, Radius + 6f).ToList();
            // Each smelter around a stoker workplace contributes its output point, or its own
            // position when it has none.
            List<Vector3> stokerOutputs = StokerOutputs(center);
            // Tamed creatures nearby that eat items off the ground.
            List<(Vector3 pos, MonsterAI ai)> feeders = Character.GetAllCharacters()
                .Where(c => c != null && c.IsTamed() && Vector3.Distance(c.transform.position, center) < Radius + 15f)
                .Select(c => (c.transform.position, c.GetComponent<MonsterAI>()))
                .Where(t => t.Item2 != null && t.Item2.m_consumeItems != null && t.Item2.m_consumeItems.Count > 0)
                .ToList();
            // 30 is the fallback water level when there is no ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            foreach (ItemDrop drop in found)
            {
                ZNetView view = drop == null ? null : drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || drop.m_itemData == null) continue;
                ZDO zdo = view.GetZDO();
                string name = Utils.GetPrefabName(drop.gameObject);
                Vector3 pos = drop.transform.position;
                ItemDrop.ItemData item = drop.m_itemData;

                if (zdo.GetBool(ZDOVars.s_piece, false)) continue; // someone put it down
                if (drop.GetComponent<Fish>() != null) continue;   // fish are left alone
                // Underwater drops are unreachable
                if (pos.y < water + 0.2f) continue;
                if (IsIgnored(name)) continue;
                // Weapons, shields and armor stay where they are.
                if (Gear.IsMeleeWeapon(item) || Gear.IsShield(item) || Gear.IsArmor(item)) continue;
                // The spawn time is read as ticks. Zero skips the delay check; with CollectDelay
                // at 60, a drop spawned 20 s ago is skipped.
                long spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
                if (spawned != 0L && (now - new System.DateTime(spawned)).TotalSeconds < CollectDelay.Value) continue;
                if (storages.Any(s => Utils.DistanceXZ(s.transform.position, pos) < 6f)) continue; // stored already
                // Output next to a stoker's smelters is left for the stoker.
                if (stokerOutputs.Any(o => Vector3.Distance(o, pos) < 3.5f)) continue;
                // Food lying near a tamed creature that eats it is left for the creature.
                if (feeders.Any(t => Vector3.Distance(t.pos, pos) < 15f
                    && t.ai.m_consumeItems.Any(c => c != null && c.gameObject.name == name))) continue;
                result.Add(drop);
            }
            return result;
        }

        // Output points of the smelters around stoker workplaces
        private static List<Vector3> StokerOutputs(Vector3 center) =>
            VillageWorld.FindPieces<Workplace>(center, Radius + StokerRadius.Value)
                .Where(w => w.Kind == JobKind.Stoker)
                .SelectMany(w => StokerStations.Around(w.transform.position))
                .Select(f => f.m_outputPoint != null ? f.m_outputPoint.position : f.transform.position)
                .ToList();

        internal static ZDO ZdoOf(Component component)
        {
            // Null when there is no ZNetView in the parents or it is invalid, so callers treat the
            // component as having no network state.
            ZNetView view = component == null ? null : component.GetComponentInParent<ZNetView>();
            return (view != null && view.IsValid()) ? view.GetZDO() : null;
        }

        /// <summary>
        /// ZDOID.None when the component has no valid ZDO.
        /// </summary>
        internal static ZDOID IdOf(Component component) => ZdoOf(component)?.m_uid ?? ZDOID.None;
    }

    [HarmonyPatch(typeof(Chair), "IsInUse")]
    internal static class Chair_IsInUse_Patch
    {
        /// <summary>
        /// The vanilla result is kept and only widened: a seat is in use if vanilla says so or a
        /// villager holds its attach point.
        /// </summary>
        static void Postfix(Chair __instance, ref bool __result)
        {
            // Vanilla only knows about other Humanoids in the chair - not our villagers
            __result = __result || Villager.IsSeatTaken(__instance.m_attachPoint);
        }
    }
}
