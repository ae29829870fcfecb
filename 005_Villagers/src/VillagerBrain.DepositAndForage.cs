/*
 * Moves a villager's carried cargo into village storage and decides what the villager should
 * gather next. Deposit works in two passes. It first puts cargo into the mod boxes chosen by
 * StorageBox.Accepting and keeps any item whose box is out of reach, then spreads the remaining
 * cargo over the village's writable chests, and nothing that fails to fit is dropped. Pickup and
 * Collectable turn ground drops into haul cargo. The loose-item, death-crate and forage searches
 * scan physics overlaps around the villager or the village stone, skip blacklisted targets and
 * pick one target. NeedOf and Fill turn job-board targets and village stock into the urgency and
 * fill values that the mining and foraging choices compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers {
    public partial class VillagerBrain : MonoBehaviour, Hoverable {

    void Deposit(VillageStone s)
    {
        var pile = Body.GetInventory();
        // Maps each item's shared name to the units placed, summed over both passes, and feeds the
        // deposit event and the summary log at the end.
        var added = new Dictionary<string, int>();
        _explainedDrop = true;
        // Cargo bound for a mod box this villager cannot reach yet stays in the inventory.
        var keepForBox = new HashSet<ItemDrop.ItemData>();
        // The cargo list is copied with ToList because RemoveItem changes the inventory while the
        // loop runs.
        foreach (var it in pile.GetAllItems().Where(IsCargo).ToList()) {
            if (!it.m_dropPrefab) continue;
            var rn = it.m_dropPrefab.name;
            // Each pass asks again for an accepting box, so a stack that one box only partly takes
            // can continue into another. For example, 50 wood with 30 taken leaves 20 for the next
            // pass. At most four passes run per item.
            for (int pass = 0; pass < 4 && it.m_stack > 0; pass++) {
                string why;
                // A null box means nothing accepts this prefab, so the item goes on to the chest
                // pass.
                var box = StorageBox.Accepting(s, rn, transform.position, null, out why);
                if (!box) break;

                // A villager only deposits into a box within reach; otherwise the cargo stays put.
                var dist = Nav.Reach(transform.position, box.gameObject);
                if (dist > DepositReach) {
                    keepForBox.Add(it);
                    ZLog.Log($"[Villagers][deposit] {Npc}: {it.m_stack}x {rn} -> box #{box.Id} is {dist:0.0} m away (> {DepositReach:0} m) - keeping it to walk there ({why})");
                    break;
                }

                // ServerAdd returns how many units the box took. A result of zero or less keeps
                // the item in keepForBox, so the chest pass also leaves it alone.
                int put = box.ServerAdd(rn, it.m_stack, it.m_quality, Npc);
                if (put <= 0) { keepForBox.Add(it); break; }
                ZLog.Log($"[Villagers][deposit] {Npc}: put {put}x {rn} into box #{box.Id} at {dist:0.0} m ({why})");
                added[it.m_shared.m_name] = added.TryGetValue(it.m_shared.m_name, out var c) ? c + put : put;
                // This is evaluated before RemoveItem, so it compares against the stack size
                // before removal.
                var fully = put >= it.m_stack;
                pile.RemoveItem(it, put);
                if (fully) break;
            }
        }

        // Remaining cargo goes to the village's writable chests, nearest first.
        var chests = s.WritableChests().Where(c
            => StorageBox.StationOf(c.gameObject) != WorkBench.StoreChest)
            .OrderBy(c => Vector3.Distance(transform.position, c.transform.position)).ToList();
        // Candidate chests exclude StoreChest stations and are sorted nearest first. Items held
        // back for an unreachable or refusing box are skipped here.
        foreach (var it in pile.GetAllItems().Where(IsCargo).Where(i => !keepForBox.Contains(i)).ToList()) {
            string nm = it.m_shared.m_name;
            int left = it.m_stack;

            // A stackable resource waits for a mod box of its own in the village while one of them
            // has room, instead of going to a vanilla chest.
            if (it.m_dropPrefab && it.m_shared.m_maxStackSize > 1) {
                var prefab = it.m_dropPrefab.name;
                var mine = StorageBox.InRange(s.transform.position, s.Radius)
                    .Where(b => b.Prefab == prefab).ToList();
                // While any same-prefab box in the village circle can take the whole stack, the
                // item skips the chests. _stillLogT limits the log to once every 10 s and is
                // shared with the still-carrying log below.
                if (mine.Any(b => b.CanStore(prefab, it.m_stack))) {
                    if (Time.time > _stillLogT) {
                        _stillLogT = Time.time + 10f;
                        ZLog.Log($"[Villagers][deposit] {Npc}: keeping {it.m_stack}x {prefab} for its mod box (box not in reach/writable now), NOT using a vanilla chest");
                    }
                    continue;
                }
                // This is reached only when same-prefab boxes exist but none can store the stack,
                // so the item falls through to the chests.
                if (mine.Count > 0)
                    ZLog.Log($"[Villagers][deposit] {Npc}: every mod box holding {prefab} is full - falling back to a vanilla chest");
            }

            // Chests that already hold this item come first, then chests that are empty or hold
            // only this item. Because LINQ ordering is stable, each group keeps its nearest-first
            // order.
            foreach (var c in chests.OrderByDescending(x => ChestDemand.Wants(x, nm)).ThenByDescending(x => CanStoreWithoutMixing(x, it))) {
                if (left <= 0) break;
                var cinv = c.GetInventory();
                int amt = left;
                while (amt > 0 && !cinv.CanAddItem(it, amt)) amt--;
                if (amt <= 0) continue;

                // The chest receives a clone sized to amt with the haul tag removed. The original
                // stays in the villager's inventory until the single removal after the loop.
                var moveBack = it.Clone();
                moveBack.m_stack = amt;
                moveBack.m_customData?.Remove(HaulKey);
                // If AddItem fails even after CanAddItem, the units stay counted in left and the
                // next chest is tried.
                if (!cinv.AddItem(moveBack)) {
                    ZLog.LogWarning($"[Villagers][items] {Npc}: AddItem refused {amt}x {nm} into {ItemLog.Cn(c)} after CanAddItem; keeping it");
                    continue;
                }
                ItemLog.Put(Npc, it, amt, c);
                left -= amt;
                added[nm] = added.TryGetValue(nm, out var c0) ? c0 + amt : amt;
            }
            // The removal happens once, for the total placed across all chests.
            int amountMoved = it.m_stack - left;
            if (amountMoved > 0) pile.RemoveItem(it, amountMoved);
            // When some units remain and no box in the village holds this prefab, the leftover is
            // only logged, at most once every 60 s.
            if (left > 0 && it.m_dropPrefab && !HasHome(s, it.m_dropPrefab.name)) {
                // No chest takes it - keep it rather than dropping it.
                if (Time.time > _noHomeLogT) {
                    _noHomeLogT = Time.time + 60f;
                    ZLog.Log($"[Villagers][deposit] {Npc}: no box holds {it.m_dropPrefab.name}, waiting for player (keeping {left}x, not dropped)");
                }
            } else if (left > 0 && Time.time > _stillLogT) {
                _stillLogT = Time.time + 10f;
                string why;
                // Re-asks Accepting to tell two cases apart: a box accepts the item but is out of
                // reach, or Accepting's own reason for refusing.
                var msg = it.m_dropPrefab
                    ? (StorageBox.Accepting(s, it.m_dropPrefab.name, transform.position, null, out why) ? $"a mod box accepts it but none within {DepositReach:0} m - will walk there" : why)
                    : "no drop prefab";
                ZLog.Log($"[Villagers][deposit] {Npc}: still carrying {left}x {nm.Replace("$item_","")} - {msg}; vanilla chests: {(chests.Count == 0 ? "none" : "full")} (kept in inventory, not dropped)");
            }
        }

        // The deposit event receives the total number of units placed across all item kinds.
        if (added.Count > 0) {
            VillagersApi.RaiseDeposit(this, added.Values.Sum());
            ZLog.Log($"[Villagers] {Npc} deposited {string.Join(", ", added.Select(k => $"{k.Value}x {k.Key.Replace("$item_", "")}"))}; village Wood now {JobBoard.StockOf(s, "Wood")}");
        }

        // The villager returns to Idle even when cargo is still in its inventory.
        MarkInvDirty(); St = State.Idle;
    }

    // === Auto-pickup =================================================
    /// <summary>Turn a resource drop on the ground back into inventory weight.</summary>
    void Pickup(ItemDrop drop) {
        // Works on a clone with its drop prefab resolved from the ground object's name and marked
        // unequipped, so the inventory gets a clean haul item.
        var snapshot = drop.m_itemData.Clone();
        snapshot.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(drop.gameObject));
        snapshot.m_equipped = false;
        // Tagged as haul cargo before it enters the inventory.
        MarkHaul(snapshot);
        var amount = snapshot.m_stack;
        var accepted = amount;
        while (accepted > 0 && !Body.GetInventory().CanAddItem(snapshot, accepted)) accepted--;
        if (accepted <= 0) {
            // A full inventory cannot take even one unit of this resource; it stays on the ground.
            St = State.Haul;
            return;
        }
        if (accepted < amount) {
            // Partial fit: carry what fits, leave the rest as a drop.
            var carried = snapshot.Clone();
            carried.m_stack = accepted;
            Body.GetInventory().AddItem(carried);
            // The ground drop keeps the remainder. For example, 30 on the ground with room for 18
            // means 18 carried and 12 left.
            drop.SetStack(amount - accepted);
            ZLog.Log($"[Villagers][items] {Npc} picked up {accepted}/{amount} {snapshot.m_shared.m_name.Replace("$item_", "")} (rest left on ground; carrying {CarriedWood})");
            St = State.Haul;
            MarkInvDirty();
            return;
        }
        Body.GetInventory().AddItem(snapshot);
        MarkInvDirty();
        Dbg(String.Format("picked up {0} {1} (carrying {2})", snapshot.m_stack, snapshot.m_shared.m_name.Replace("$item_", ""), CarriedWood));
        // Only a full pickup removes the ground object, claiming its network object and then
        // destroying it.
        var znv = drop.GetComponent<ZNetView>();
        if (znv && znv.IsValid()) { znv.ClaimOwnership(); znv.Destroy(); }
        // Target is cleared only here. After a partial pickup or no pickup, the villager keeps its
        // target and switches to Haul.
        this.Target = null;
    }

    /// <summary>Whether a villager may pick up this drop: resources always, equipment once
    /// the player's pickup delay has passed.</summary>
    public static bool Collectable(ItemDrop d) {
        if (!d || d.m_itemData == null) return false;
        bool isResource = IsResource(d);
        bool equipable = d.m_itemData.IsEquipable();
        if (!isResource && !equipable) return false;
        // Dropped equipment waits out the pickup delay so the player can take it back first.
        var v = d.GetComponent<ZNetView>();
        var zdo = v && v.IsValid() ? v.GetZDO() : null;
        if (equipable && zdo != null && ZNet.instance) {
            long spawn = zdo.GetLong(ZDOVars.s_spawnTime, 0L);   // 0 = ZDO not synced yet
            // Converts the drop's age from ticks to seconds. If PickupDelay were 10, equipment
            // dropped 4 s ago would still be refused.
            if (spawn != 0L && (ZNet.instance.GetTime().Ticks - spawn) / (double)System.TimeSpan.TicksPerSecond < StorageBox.PickupDelay)
                return false;
        }
        // A stackable drop within reach of an auto-pickup box of its kind with room is left for that box.
        if (StorageBox.AutoPickup && d.m_itemData.m_shared.m_maxStackSize > 1) {
            var pn = Utils.GetPrefabName(d.gameObject);
            // Comparing squared distances with the squared radius avoids a square root per box.
            float r2 = StorageBox.PickupRadius * StorageBox.PickupRadius;
            // A box qualifies if it is of the same prefab, below MaxAmount and within
            // PickupRadius.
            if (StorageBox.All.Any(b => b && b.Prefab == pn && b.Amount < StorageBox.MaxAmount
                && (b.transform.position - d.transform.position).sqrMagnitude <= r2))
                return false;
        }
        return true;
    }
    // ------------------------------------------------------------------
    // Death Crate prioritization
    // ------------------------------------------------------------------
    /// <summary>Name stored on a villager's death crate, or "a villager" when there is none.</summary>
    static string CrateOwner(Container c) {
        // A missing view, a missing ZDO or an empty name all fall back to the default wording.
        return c.GetComponent<ZNetView>()?.GetZDO()?.GetString("vv_deathcrate", "") is string s && s.Length > 0
            ? s : "a villager";
    }

    /// <summary>Nearest non-empty death crate or village cargo crate that nobody else is looting.</summary>
    Container FindDeathCrate(VillageStone s) {
        Container best = null;
        float bestDist = float.MaxValue;
        // The search covers 1.5× the village radius for death crates. Distinct removes duplicates
        // when a container has several colliders.
        foreach (var c in Physics.OverlapSphere(s.transform.position, s.Radius * 1.5f)
            .Select(x => x.GetComponentInParent<Container>()).Where(x => x).Distinct()) {
            // Tombstones are skipped even though they are containers.
            if (c.GetComponent<TombStone>() || c.GetComponentInParent<TombStone>()) continue;
            var nv = c.GetComponent<ZNetView>();
            if (!nv || !nv.IsValid()) continue;
            var zdo = nv.GetZDO();
            bool deathCrate = zdo.GetString("vv_deathcrate", "").Length > 0;
            // Cargo crates count only inside the village radius itself, not the wider search area.
            bool cargo = Utils.GetPrefabName(c.gameObject) == "CargoCrate"
                && Vector3.Distance(c.transform.position, s.transform.position) <= s.Radius;
            if (!deathCrate && !cargo) continue;
            var inv = c.GetInventory();
            if (inv == null || inv.NrOfItems() == 0) continue;
            if (_blacklist.Contains(c.gameObject.GetInstanceID())) continue;
            if (Hazard(c.transform.position, 1f)) continue;
            // Crates flagged as in use are skipped.
            if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1) continue;
            // Crates that another villager is already looting are skipped.
            if (VillagersApi.AllVillagers().Any(v => v && v != this && v.St == State.Loot && v.Target == c.gameObject)) continue;
            float dist = Vector3.Distance(transform.position, c.transform.position);
            // "Nearest" is measured from the villager, not from the village stone.
            if (dist < bestDist) { bestDist = dist; best = c; }
        }
        return best;
    }

    /// <summary>
    /// Only Material, Consumable and Trophy drops count as resources.
    /// </summary>
    public static bool IsResource(ItemDrop d) {
        var type = d.m_itemData.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Material
            || type == ItemDrop.ItemData.ItemType.Consumable
            || type == ItemDrop.ItemData.ItemType.Trophy;
    }

    bool LooseItem(VillageStone s) {
        // Checks 20 m around the villager first, then the whole village circle. The result is
        // whether either search found a drop.
        return ReachLoose(transform.position, 20f) || ReachLoose(s.transform.position, s.Radius);
    }

    bool CloseLoose() {
        return ReachLoose(transform.position, 10f);
    }

    bool LooseHasHome(ItemDrop d) {
        var home = VillageStone.Home(transform.position);
        // Outside any village every drop passes. Inside a village the prefab needs a home there.
        return !home || HasHome(home, Utils.GetPrefabName(d.gameObject));
    }

    /// <summary>
    /// Lists collectable, non-blacklisted drops that have a home, then lets PickReachable choose
    /// among them using distances from the villager, not from at.
    /// </summary>
    ItemDrop ReachLoose(Vector3 at, float r) {
        var drops = Physics.OverlapSphere(at, r)
            .Select(c => c.GetComponentInParent<ItemDrop>())
            .Where(d => d && Collectable(d) && !_blacklist.Contains(d.gameObject.GetInstanceID()) && LooseHasHome(d))
            .Distinct().ToList();
        // No candidates gives null without calling PickReachable.
        if (drops.Count == 0) return null;
        var go = PickReachable(drops.Select(d => d.gameObject).ToList(),
            drops.Select(d => Vector3.Distance(transform.position, d.transform.position)).ToList(), "loose item");
        if (!go) return null;
        return go.GetComponent<ItemDrop>();
    }

    ItemDrop NearestLoose(Vector3 at, float r) {
        // Unlike ReachLoose, this returns the plain nearest drop to at, with no reachability
        // check.
        return Physics.OverlapSphere(at, r)
            .Select(c => c.GetComponentInParent<ItemDrop>())
            .Where(d => d && Collectable(d) && !_blacklist.Contains(d.gameObject.GetInstanceID()) && LooseHasHome(d))
            .OrderBy(d => Vector3.Distance(at, d.transform.position))
            .FirstOrDefault();
    }

    /// <summary>One log line describing every container within 60 m of the village stone.</summary>
    string ChestDiag(VillageStone s) {
        // Used for diagnostics. Every container within 60 m is listed with its distance and item
        // count, which is -1 when it has no inventory.
        var all = Physics.OverlapSphere(s.transform.position, 60f)
            .Select(c => c.GetComponentInParent<Container>()).Where(c => c).Distinct().ToList();
        var counted = s.Chests().ToList();
        return $"{counted.Count} village chest(s) counted of {all.Count} container(s) within 60 m: " + string.Join(", ", all.Select(c => {
            var inv = c.GetInventory();
            string picks = inv == null ? "" : string.Join("/", inv.GetAllItems()
                .Where(i => i.m_shared.m_skillType == Skills.SkillType.Pickaxes)
                .Select(i => $"{i.m_shared.m_name.Replace("$item_", "")}(dur {i.m_durability:0})").ToArray());
            // Containers missing from s.Chests are marked NOT-COUNTED and get their contents
            // dumped. Pickaxes in any container are listed with their durability.
            return $"{c.name.Replace("(Clone)", "")}@{Vector3.Distance(c.transform.position, s.transform.position):0}m{(counted.Contains(c) ? "" : " NOT-COUNTED")} items={(inv?.NrOfItems() ?? -1)}{(picks.Length > 0 ? " picks=" + picks : "")}{(!counted.Contains(c) ? " [" + ItemLog.Dump(inv) + "]" : "")}";
        }).ToArray());
    }

    /// <summary>How badly the village needs this item (0 = not at all).</summary>
    public static int NeedOf(VillageStone s, string item) {
        // Items with no home in the village are never needed.
        if (!HasHome(s, item)) return 0;
        var board = JobBoard.For(s);
        // A job-board target for the item takes priority over the Stone fallback.
        if (board && board.Targets().ContainsKey(item)) return JobBoard.Need(s, item);
        if (item == "Stone") {
            int stock = JobBoard.StockOf(s, item);
            if (stock >= DefaultStoneTarget) return 0;
            // If DefaultStoneTarget were 100, a stock of 100 or more gives 0, 50 to 99 gives 1,
            // and below 50 gives 2.
            return stock >= DefaultStoneTarget / 2 ? 1 : 2;
        }
        return JobBoard.Need(s, item);
    }

    /// <summary>Village stock of this item as a fraction of its target.</summary>
    static float Fill(VillageStone s, string item) {
        var board = JobBoard.For(s);
        // The cap comes from the board target, else DefaultStoneTarget for Stone, else 200. For
        // example, 50 wood against 200 gives 0.25.
        int max = board && board.Targets().TryGetValue(item, out var t) ? t.max : item == "Stone" ? DefaultStoneTarget : 200;
        if (max > 0) return (float)JobBoard.StockOf(s, item) / max;
        // A cap of zero or less counts as full.
        return 1f;
    }

    int MineUrgency(VillageStone s) {
        // The most urgent mining item decides. With no mine items the urgency is 0.
        return MineItems.Select(i => NeedOf(s, i)).DefaultIfEmpty(0).Max();
    }

    float MineFill(VillageStone s) {
        // Only needed items count. The emptiest one gives the value, and 1 means nothing is
        // needed.
        return MineItems.Where(i => NeedOf(s, i) > 0).Select(i => Fill(s, i)).DefaultIfEmpty(1f).Min();
    }

    int ForageUrgency(VillageStone s) {
        // Same rule as MineUrgency, applied to ForageItems.
        return ForageItems.Select(i => NeedOf(s, i)).DefaultIfEmpty(0).Max();
    }

    float ForageFill(VillageStone s) {
        // Same rule as MineFill, applied to ForageItems.
        return ForageItems.Where(i => NeedOf(s, i) > 0).Select(i => Fill(s, i)).DefaultIfEmpty(1f).Min();
    }

    /// <summary>Only wild pickables are foraged: no crops, player pieces or cultivated ground.</summary>
    static bool Wild(Pickable pk, out string why) {
        // Checks run in order: crop prefab, then player piece or plant, then cultivated ground.
        // why names the first check that fails.
        why = null;
        var name = Utils.GetPrefabName(pk.gameObject);
        if (CropPickables.Contains(name)) {
            why = "planted crop type";
            return false;
        }
        if (pk.GetComponentInParent<Piece>() || pk.GetComponentInParent<Plant>()) {
            why = "player piece/plant";
            return false;
        }
        var hm = Heightmap.FindHeightmap(pk.transform.position);
        if (hm && hm.IsCultivated(pk.transform.position)) {
            why = "on cultivated ground";
            return false;
        }
        return true;
    }

    GameObject FindForage(VillageStone s) {
        // If no forage item is needed, this returns null before any scan. Ground items join the
        // wanted set only after that.
        var wanted = new HashSet<string>(ForageItems.Where(i => NeedOf(s, i) > 0));
        if (wanted.Count == 0) return null;
        foreach (var g in GroundItems)
            if (NeedOf(s, g) > 0) wanted.Add(g);

        int unpicked = 0, planted = 0;
        var candidates = new List<GameObject>();
        var dists = new List<float>();
        foreach (var pk in Physics.OverlapSphere(s.transform.position, 60f)
            .Select(c => c.GetComponentInParent<Pickable>()).Where(p => p).Distinct()) {
            // Pickables whose item prefab isn't wanted, or that are blacklisted, are skipped.
            if (!pk.m_itemPrefab || !wanted.Contains(pk.m_itemPrefab.name) || _blacklist.Contains(pk.gameObject.GetInstanceID())) continue;
            var zdo = pk.GetComponent<ZNetView>()?.GetZDO();
            // Pickables with no ZDO, or already picked, are skipped.
            if (zdo == null || zdo.GetBool(ZDOVars.s_picked, false)) continue;
            unpicked++;
            // Non-wild pickables still count as unpicked and are tallied as planted for the log.
            if (!Wild(pk, out _)) { planted++; continue; }
            // Pickables that another villager already targets are skipped.
            if (VillagersApi.AllVillagers().Any(v => v != this && v.Target == pk.gameObject)) continue;
            candidates.Add(pk.gameObject);
            dists.Add(Vector3.Distance(transform.position, pk.transform.position));
        }

        // PickReachable receives distances measured from the villager.
        var pick = PickReachable(candidates, dists, "forage");
        var target = pick ? pick.GetComponent<Pickable>() : null;
        float dist = pick ? Vector3.Distance(transform.position, pick.transform.position) : 0f;
        // The scan summary is logged at most once every 60 s.
        if (Time.time > _forLogT) {
            _forLogT = Time.time + 60f;
            ZLog.Log($"[Villagers] {Npc}: forage scan 60 m for {string.Join("/", wanted.ToArray())}: {unpicked} unpicked, {planted} skipped as planted/cultivated"
                + (target ? $", target {Utils.GetPrefabName(target.gameObject)} at {dist:0} m" : ", no target"));
        }
        if (!target) return null;
        return target.gameObject;
    }

    /// <summary>The chest holds nothing, or only this same item, so storing it mixes no kinds.</summary>
    private static bool CanStoreWithoutMixing(Container c, ItemDrop.ItemData it)
        => c.GetInventory().GetAllItems().All(i => i.m_shared.m_name == it.m_shared.m_name);
}

/// <summary>Which chests want an item: those that already hold some of it.</summary>
public static class ChestDemand {
    /// <summary>
    /// True when the chest holds at least one unit with this shared name.
    /// </summary>
    public static bool Wants(Container c, string sharedName) => c.GetInventory().CountItems(sharedName) > 0;
}
}
