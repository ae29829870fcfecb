/*
 * Runs one step of a villager's job state machine against its village stone, with Act dispatching
 * on St and each case checking its target, acting once within a reach threshold and then switching
 * St. The cases share Target, Goal and the _actT counter, plus the _blacklist of unreachable
 * objects and per-job timestamps such as _noTreeUntil that hold a job off for a set number of
 * seconds. Hauling picks a destination through BoxForCargo, then falls back to the nearest vanilla
 * chest that CanTake accepts. Several cases reserve an object through Crafting, Smelting, Farming
 * or Firekeeping and release it on each of their shown exits.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace Villagers
{
    public partial class VillagerBrain : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Each call advances at most one state. When out of range a case leaves Target or Goal set
        /// and returns, so the next call checks the distance again.
        /// </summary>
        void Act(VillageStone s)
        {
            switch (St)
            {
                case State.Idle: break;
            case State.GoTree:
            {
                // Tier is 0 when EquipFor finds no axe, which limits FindChoppable to tier-0
                // trees.
                int tier = EquipFor(Job.Woodcutter, s)?.m_shared.m_toolTier ?? 0;
                if (!Target)
                {
                    // Loose wood within 25 m is picked up before any new tree is searched for.
                    Target = FindGroundPick(s, "Wood", 25f);
                    if (Target) Dbg("picking up ground branch " + Utils.GetPrefabName(Target) + " first");
                }
                if (!Target) Target = FindChoppable(s.transform.position, 60f, tier, false, true);
                // Failure returns to Idle and sets _noTreeUntil 30 s ahead.
                if (!Target) { Dbg($"no tree my axe (tier {tier}) can cut within 60 m"); _noTreeUntil = Time.time + 30f; St = State.Idle; }
                else if (Reach(Target) < 2.2f) { St = State.Chop; _actT = 0; NavI.Clear(); }
                break;
            }
            case State.Chop:
            {
                // A missing target, such as a felled tree, moves on to collecting what it dropped.
                if (!Target) { St = State.Collect; break; }
                Pickable pk = Target.GetComponent<Pickable>();
                // Pickable targets, like the ground branches found above, are picked in one step
                // rather than swung at.
                if (pk)
                {
                    if (Reach(Target) < 1.8f)
                    {
                        Face(Target.transform.position);
                        _zanim(Body)?.SetTrigger("interact");
                        PickServerSide(pk);
                        Target = null; St = State.GoTree;
                    }
                    else St = State.GoTree;
                    break;
                }
                // Chop is entered below 2.2 m but only left beyond 3.5 m, so small drift while
                // swinging does not bounce the villager back to GoTree.
                if (Reach(Target) > 3.5f) { St = State.GoTree; break; }
                _actT += 0.5f;
                // _actT grows by 0.5 per call, so a swing lands on every third call: 0.5, 1.0,
                // then 1.5 reaches the threshold.
                if (_actT >= 1.5f) { _actT = 0; Swing(Target); }
                break;
            }
            case State.Collect:
            {
                // The current target is kept only if it is an ItemDrop that is not blacklisted.
                ItemDrop drop = Target ? Target.GetComponent<ItemDrop>() : null;
                if (drop && _blacklist.Contains(drop.gameObject.GetInstanceID())) drop = null;
                // Otherwise the nearest loose item within 15 m of the villager is used, then one
                // anywhere in the village radius.
                ItemDrop near = drop ?? ReachLoose(transform.position, 15f)
                                     ?? ReachLoose(s.transform.position, s.Radius);
                if (near)
                {
                    Target = near.gameObject;
                    // Out of 2.6 m the item stays as Target and is collected on a later call.
                    if (Near(Target, 2.6f)) Pickup(near);
                }
                else
                {
                    // With nothing to collect, a choppable within 15 m is looked for, using the
                    // tier of the tool already held rather than re-equipping.
                    GameObject tree = FindChoppable(transform.position, 15f, Held?.m_shared.m_toolTier ?? 0, true);
                    if (tree) { Target = tree; St = State.Chop; }
                    else St = CarriedWood > 0 ? State.Haul : State.Idle;
                }
                // The carry limit is checked after every branch above, so a full load always ends
                // in Haul.
                if (CarriedWood >= CarryMax) St = State.Haul;
                break;
            }
            case State.Haul:
            {
                // A Haul target must be a Container or StorageBox; anything else is replaced by a
                // mod box that accepts carried cargo.
                if (!Target || (!Target.GetComponent<Container>() && !Target.GetComponent<StorageBox>())) // lost target: pick from what we actually carry
                {
                    StorageBox need = BoxForCargo(s);
                    if (need) Target = need.gameObject;
                }
                if (!Target || (!Target.GetComponent<Container>() && !Target.GetComponent<StorageBox>()))
                {
                    // Fallback is the nearest vanilla chest with room for at least one carried
                    // cargo item.
                    Container c = s.Chests().Where(CanTake).OrderBy(d => Vector3.Distance(transform.position, d.transform.position)).FirstOrDefault();
                    if (!c)
                    {
                        // The log is throttled to once per 10 s through _boxLogT, which
                        // BoxForCargo also uses.
                        if (Time.time > _boxLogT) { _boxLogT = Time.time + 10f;
                            ZLog.Log($"[Villagers][deposit] {Npc}: nowhere to deposit {CarriedWood} item(s) - no mod box accepts them and no vanilla chest with space; keeping them"); }
                        // With nowhere to deposit, the villager keeps its items, wanders, and
                        // pushes _decideT 20 s ahead.
                        St = State.Wander; _decideT = Time.time + 20f;
                    }
                    else Target = c.gameObject;
                    break;
                }
                // Vanilla chests need 2.2 m; a StorageBox may also be served from up to
                // DepositReach.
                if (Reach(Target) < 2.2f || (Target.GetComponent<StorageBox>() && Reach(Target) <= DepositReach)) { Deposit(s); Target = null; }
                break;
            }
            case State.Build:
            {
                BuildStep step = s.NextBuildStep();
                // Building stops when no step remains or the stone reports it cannot afford the
                // next one.
                if (step == null || !s.CanAffordStep()) { St = State.Idle; break; }
                EquipFor(Job.Builder, s);
                Target = null;
                Goal = step.worldPos;
                // After a placed step _decideT is zeroed, the opposite of the 20 s push in Haul,
                // so the decision time is already past.
                if (Vector3.Distance(transform.position, step.worldPos) < 3.5f && s.PlaceStep()) { PlaySwing(Held); Wear(Held, -1f); _decideT = 0; }
                break;
            }
            case State.GoRock:
            {
                ItemDrop.ItemData pick = EquipFor(Job.Miner, s);
                // Mining without a pickaxe backs off 60 s; finding no rock for the pickaxe backs
                // off 30 s.
                if (pick == null) { Dbg("no pickaxe in chests"); _noRockUntil = Time.time + 60f; St = State.Idle; break; }
                int pickTier = pick.m_shared.m_toolTier;
                if (!Target) Target = FindRock(s, pickTier, false);
                if (!Target) { Dbg($"no minable rock/ore for my pickaxe (tier {pickTier}) in village range"); _noRockUntil = Time.time + 30f; St = State.Idle; }
                else if (Reach(Target) < 2.2f || CloseToCollider(Target, 2.2f)) { _approach = null; St = State.Mine; _actT = 0; NavI.Clear(); }
                break;
            }
            case State.Mine:
            {
                if (!Target) { St = State.Collect; break; }
                _approach = null;
                // Same 2.2 m in / 3.5 m out gap as chopping.
                if (Reach(Target) > 3.5f && !CloseToCollider(Target, 3.5f)) { St = State.GoRock; break; }
                _actT += 0.5f;
                // The 1.6 threshold makes mining slower than chopping: 0.5, 1.0 and 1.5 fall
                // short, so the swing lands on the fourth call at 2.0.
                if (_actT >= 1.6f) { _actT = 0; SwingPick(Target); }
                break;
            }
            case State.Stump:
            {
                int lvl = EquipFor(Job.Woodcutter, s)?.m_shared.m_toolTier ?? 0;
                if (!Target) Target = FindStump(s, lvl, true);
                // No stump for the axe tier backs stump work off 60 s.
                if (!Target) { _noStumpUntil = Time.time + 60f; St = State.Idle; break; }
                if (Reach(Target) < 2.5f)
                {
                    _actT += 0.5f;
                    // The prefab name is read before the swing so the log still has it if the
                    // stump is removed.
                    if (_actT >= 1.5f) { _actT = 0; string nm = Utils.GetPrefabName(Target); Swing(Target);
                        var zd = Target ? Target.GetComponent<ZNetView>()?.GetZDO() : null;
                        // Health defaults to -1 when the ZDO has none, and to 0 when there is no
                        // ZDO at all.
                        float hp = zd?.GetFloat(ZDOVars.s_health, -1f) ?? 0f;
                        // With no ZDO and a falsy Target the log says cleared; -1 says hp unknown;
                        // otherwise the remaining health is shown.
                        ZLog.Log($"[Villagers] {Npc}: chopped stump {nm} (axe tier {lvl}) -> {(hp <= 0 && !Target ? "cleared" : hp < 0 ? "hp unknown" : "hp " + hp.ToString("0"))}"); }
                }
                else Dbg($"walking to stump {Utils.GetPrefabName(Target)} {Reach(Target):0.0} m");
                break;
            }
            case State.Dodge:
                // Dodging ends on arrival within 1 m, with no goal, or once _dodgeUntil passes,
                // and resumes collecting.
                if ((Goal == null || Vector3.Distance(transform.position, Goal.Value) < 1.0f) || Time.time > _dodgeUntil) { Goal = null; St = State.Collect; }
                break;
            case State.Repair:
            {
                if (!NeedsRepair(s, out var worn, out var station))
                {
                    // A worn item with no suitable station backs repair off 120 s.
                    if (worn != null) { Dbg(worn.m_shared.m_name + " needs repair but no suitable station in village"); _noRepairUntil = Time.time + 120f; }
                    St = State.Idle; break;
                }
                // A station banned as unreachable also backs repair off 120 s.
                if (_blacklist.Contains(station.gameObject.GetInstanceID()))
                { Dbg("repair station " + Utils.GetPrefabName(station.gameObject) + " unreachable (banned), skipping repair"); _noRepairUntil = Time.time + 120f; St = State.Idle; break; }
                Target = station.gameObject;
                if (Reach(Target) < 2.4f)
                {
                    // Repair is instant: every item passing NeedsRepairCandidate is set to full
                    // durability.
                    foreach (var it in Body.GetInventory().GetAllItems().Where(NeedsRepairCandidate))
                        it.m_durability = it.GetMaxDurability();
                    station.m_repairItemDoneEffects?.Create(station.transform.position, Quaternion.identity);
                    ZLog.Log($"[Villagers] {Npc} repaired gear at {Localization.instance.Localize(station.m_name)}");
                    St = State.Idle; Target = null;
                }
                break;
            }
            case State.Craft:
            {
                if (_order == null) { St = State.Idle; break; }
                // An order without a station is crafted at the village stone itself.
                Target = _order.station ? _order.station.gameObject : s.gameObject;
                // Every exit releases the order's prefab through Crafting.Release, so the
                // reservation is never left behind.
                if (_blacklist.Contains(Target.GetInstanceID()))
                { ZLog.Log($"[Villagers] {Npc}: craft {_order.prefab} dropped, station unreachable"); Crafting.Release(s, _order.prefab); _order = null; _noCraftUntil = Time.time + 120f; St = State.Idle; Target = null; break; }
                if (!Target) { Crafting.Release(s, _order.prefab); _order = null; St = State.Idle; break; }
                if (Reach(Target) < 2.4f) { Crafting.Craft(s, _order, Npc); Crafting.Release(s, _order.prefab); _order = null; St = State.Idle; Target = null; _decideT = 0; }
                break;
            }
            case State.Loot:
            {
                Container c = Target ? Target.GetComponent<Container>() : null;
                // An emptied or missing crate ends looting, hauling anything already carried.
                if (!c || c.GetInventory() == null || c.GetInventory().NrOfItems() == 0)
                { St = CarriedWood > 0 ? State.Haul : State.Idle; Target = null; break; }
                if (_blacklist.Contains(Target.GetInstanceID()))
                { ZLog.Log($"[Villagers][deathloot] {Npc}: crate unreachable, skipping"); St = State.Idle; Target = null; break; }
                if (Near(Target, 2.6f)
                     || CloseToCollider(Target, 2.6f))   // crate at/near the grave without walkable floor under it
                {
                    // A crate that is not writable is banned for 30 s, so it is tried again later.
                    if (!HumanBody.Writable(c))
                    {
                        _blacklist.Add(Target.GetInstanceID(), 30f);
                        ZLog.Log($"[Villagers][deathloot] {Npc}: crate busy (open/owned by a player), retry later");
                        St = State.Idle; Target = null; break;
                    }
                    Inventory src = c.GetInventory();
                    Inventory dst = Body.GetInventory();
                    List<string> grabbed = new List<string>();
                    bool left = false;
                    // The items are iterated over a copy because RemoveItem changes the source
                    // list during the loop.
                    foreach (var it in src.GetAllItems().ToList())
                    {
                        // Each item is taken as an unequipped clone marked as haul cargo.
                        ItemDrop.ItemData cl = it.Clone();
                        cl.m_equipped = false;
                        MarkHaul(cl);
                        // The prefab is looked up by the shared name without "$item_", then by
                        // scanning ObjectDB for an item with the same shared name.
                        if (!cl.m_dropPrefab)     // Clone drops the resolved ref; AddItem needs a prefab
                            cl.m_dropPrefab = ObjectDB.instance.GetItemPrefab(it.m_shared.m_name.Replace("$item_", ""))
                                ?? ObjectDB.instance.m_items.FirstOrDefault(g => g && g.GetComponent<ItemDrop>() && g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == it.m_shared.m_name);
                        // The amount shrinks until it fits. For a stack of 50 with room for 20, it
                        // counts down 50, 49, … 20 and takes 20.
                        int qty = cl.m_stack; while (qty > 0 && !dst.CanAddItem(cl, qty)) qty--;   // room-limited partial take
                        if (qty <= 0) { left = true; continue; }
                        cl.m_stack = qty;
                        if (!dst.AddItem(cl)) { left = true; continue; }
                        // Items leave the crate only after AddItem succeeds, so a failed add loses
                        // nothing.
                        src.RemoveItem(it, qty);
                        grabbed.Add($"{qty}x {it.m_shared.m_name.Replace("$item_", "")}");
                        // A partial take marks the crate as still holding items.
                        if (qty < it.m_stack) left = true;
                    }
                    MarkInvDirty();
                    Face(Target.transform.position);
                    _zanim(Body)?.SetTrigger("interact");
                    ZLog.Log($"[Villagers][deathloot] {Npc} took from {CrateOwner(c)}'s crate: {(grabbed.Count > 0 ? string.Join(", ", grabbed.ToArray()) : "nothing (inventory full)")}{(left ? " - more left, will come back" : " - crate empty")}");
                    // Looting always continues into Haul; a visit that took nothing also holds
                    // looting off 60 s.
                    Target = null; St = State.Haul; _decideT = 0;
                    if (grabbed.Count == 0) _noLootUntil = Time.time + 60f;
                }
                break;
            }
            case State.Smelt:
            {
                // The claimed smelter is released both when skipped as unreachable and after
                // feeding.
                if (!_smelter) { St = State.Idle; break; }
                Target = _smelter.gameObject;
                if (_blacklist.Contains(Target.GetInstanceID()))
                { ZLog.Log($"[Villagers] {Npc}: {Utils.GetPrefabName(Target)} unreachable, skipping smelting"); Smelting.Release(_smelter); _smelter = null; _noSmeltUntil = Time.time + 120f; St = State.Idle; Target = null; break; }
                if (Reach(Target) < 2.6f || CloseToCollider(Target, 2.6f)) { Face(Target.transform.position); _zanim(Body)?.SetTrigger("interact"); ZLog.Log($"[Villagers] {Npc} at {Utils.GetPrefabName(Target)}: {Smelting.Feed(s, _smelter, Npc)}"); Smelting.Release(_smelter); _smelter = null; St = State.Idle; Target = null; _decideT = 0; }
                break;
            }
            case State.Refuel:
            {
                if (!_fire) { St = State.Idle; break; }
                Target = _fire.gameObject;
                // An unreachable fire is passed to Firekeeping.Claim with 300 and refuelling backs
                // off 60 s; a successful refuel makes no Claim or Release call.
                if (_blacklist.Contains(Target.GetInstanceID()))
                { ZLog.Log($"[Villagers] {Npc}: {Utils.GetPrefabName(Target)} unreachable, skipping refuel"); Firekeeping.Claim(_fire, 300f); _fire = null; _noFireUntil = Time.time + 60f; St = State.Idle; Target = null; break; }
                if (Reach(Target) < 2.6f || CloseToCollider(Target, 2.6f)) { Face(Target.transform.position); _zanim(Body)?.SetTrigger("interact"); ZLog.Log($"[Villagers] {Npc} at {Utils.GetPrefabName(Target)}: {Firekeeping.Refuel(s, _fire, Npc)}"); _fire = null; St = State.Idle; Target = null; _decideT = 0; }
                break;
            }
            case State.Farm:
            {
                // A non-null _farmSpot means a crop was harvested and its seed still has to be
                // replanted.
                if (_farmSpot != null)                          // replanting the seed
                {
                    if (Vector3.Distance(transform.position, _farmSpot.pos) > 2.5f) { Goal = _farmSpot.pos; break; }
                    Goal = null;
                    // Replanting waits until _replantAt, first set 1.5 s after the harvest.
                    if (Time.time < _replantAt) break;
                    string result = Farming.Replant(s, _farmSpot, Body.GetInventory(), Npc);
                    // "no grow space" is retried every 2 s. The pre-increment lets tries 1 to 3
                    // retry, and the fourth result is logged, so four attempts in all.
                    if (result.Contains("no grow space") && ++_replantTries < 4) { _replantAt = Time.time + 2f; break; }
                    ZLog.Log($"[Villagers][farm] {Npc} @{_farmSpot.pos:F1} ({_farmSpot.crop}): {result}");
                    MarkInvDirty();
                    _farmSpot = null; Target = null; _decideT = 0;
                    // After replanting, the villager hauls only when at the carry limit.
                    St = CarriedWood >= CarryMax ? State.Haul : State.Idle;
                    break;
                }
                // A crop without a valid ZNetView is dropped and the job ends.
                if (!_crop || !_crop.GetComponent<ZNetView>() || !_crop.GetComponent<ZNetView>().IsValid())
                { _crop = null; St = CarriedWood > 0 ? State.Haul : State.Idle; break; }
                Target = _crop.gameObject;
                if (_blacklist.Contains(Target.GetInstanceID()))
                { ZLog.Log($"[Villagers][farm] {Npc}: {Utils.GetPrefabName(Target)} unreachable, skipping"); Farming.Release(_crop); _crop = null; Target = null; St = State.Idle; break; }
                if (Reach(Target) < 1.8f)
                {
                    // The spot is recorded before picking, so position, rotation and plant survive
                    // the crop's removal.
                    var sp = Farming.Record(_crop);
                    // A crop already marked picked, or one Farming cannot record, is released
                    // without harvesting.
                    if (sp == null || _crop.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked)) { Farming.Release(_crop); _crop = null; Target = null; St = State.Idle; break; }
                    Face(Target.transform.position); _zanim(Body)?.SetTrigger("interact");
                    PickServerSide(_crop); MarkInvDirty();
                    Farming.Release(_crop); _crop = null; Target = null;
                    // Storing the spot switches the next calls into the replanting branch above.
                    _farmSpot = sp; _replantAt = Time.time + 1.5f; _replantTries = 0;
                    ZLog.Log($"[Villagers][farm] {Npc} harvested {sp.crop} @{sp.pos:F1} rot {sp.rot.eulerAngles.y:F0}, will replant {sp.plant.name}");
                }
                break;
            }
            case State.Forage:
            {
                if (CarriedWood >= CarryMax) { St = State.Haul; break; }
                if (!Target) Target = FindForage(s);
                // Finding nothing to forage backs foraging off 60 s.
                if (!Target) { _noForageUntil = Time.time + 60f; St = CarriedWood > 0 ? State.Haul : State.Idle; break; }
                var pk = Target.GetComponent<Pickable>();
                // A target without a Pickable is cleared so the next call searches again.
                if (!pk) { Target = null; break; }
                if (Reach(Target) < 1.8f) { Face(Target.transform.position); _zanim(Body)?.SetTrigger("interact"); PickServerSide(pk); Target = null; }
                break;
            }
                case State.Wander:
                    // At most once per second, a wandering villager that is not sitting looks for
                    // an idle, goal-less villager within 0.8 m.
                    if (!_sitting && Time.time > _sideT)
                    {
                        _sideT = Time.time + 1f;
                        VillagerBrain other = VillagersApi.AllVillagers().FirstOrDefault(
                            b => b != this && b.St == State.Idle && b.Goal == null
                                 && Vector3.Distance(transform.position, b.transform.position) < 0.8f);
                        // Comparing instance IDs makes only one of an overlapping pair move.
                        if (other && GetInstanceID() > other.GetInstanceID())   // only the higher id backs off
                        {
                            Vector3 away = transform.position - other.transform.position;
                            away.y = 0f;
                            // Exactly overlapping villagers have no away direction, so the
                            // villager's right is used.
                            if (away.sqrMagnitude < 0.01f) away = transform.right;
                            // The step is 1.5 m sideways plus 0.5 m away. With away = (1,0,0),
                            // Cross(up, away) is (0,0,-1), so q = position + (0.5, 0, -1.5).
                            Vector3 q = transform.position + Vector3.Cross(Vector3.up, away.normalized) * 1.5f + away.normalized * 0.5f;
                            // The point is used only if a valid nav spot is found within 1 m;
                            // otherwise the villager stays put.
                            if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var sp, q, 1.0f, Nav.Agent))
                            {
                                Goal = sp; NavI.Clear();
                                ZLog.Log($"[Villagers][idle] {Npc}: sidestepping {other.Npc}");
                            }
                        }
                    }
                    if (_sitting)
                    {
                        // Sitting ends when the time is up, the seat is gone, or health drops more
                        // than 0.5 below _sitHp.
                        if (Time.time > _sitUntil || !_seat || (Body && Body.GetHealth() < _sitHp - 0.5f))
                            StopSit(!_seat ? "seat gone" : Time.time > _sitUntil ? "rested" : "hurt");
                    }
                    else if (_seat && Goal != null && Vector3.Distance(transform.position, Goal.Value) < 1.2f)
                        StartSit();
                    else if (Goal == null || Vector3.Distance(transform.position, Goal.Value) < 1.5f)
                    {
                        // At the goal with _actT spent, there is a 45% chance to pick idle
                        // furniture and stay 15–40, else a roam point is chosen with a 4–10 wait.
                        // Each call lowers _actT by 0.5, the counter chopping and mining also use.
                        if (_actT <= 0f && IdleFurniture && UnityEngine.Random.value < 0.45f && IdleSpot(s))
                            _actT = UnityEngine.Random.Range(15f, 40f);
                        else if (_actT <= 0f)
                        {
                            ReleaseSeat();
                            Goal = IdleRoamPoint(s);
                            _actT = UnityEngine.Random.Range(4f, 10f);
                        }
                        else { Goal = null; _actT -= 0.5f; }
                    }
                    break;
            }
        }
        /// <summary>
        /// The first carried cargo item with a known home that a mod box accepts decides the box;
        /// items NoHomeNow rejects are skipped.
        /// </summary>
        StorageBox BoxForCargo(VillageStone s)
        {
            foreach (ItemDrop.ItemData it in Body.GetInventory().GetAllItems().Where(IsCargo).Where(x => !NoHomeNow(x)))
            {
                // Items without a drop prefab are skipped, since boxes are matched by prefab name.
                if (!it.m_dropPrefab) continue;
                StorageBox b = StorageBox.Accepting(s, it.m_dropPrefab.name, transform.position,
                    x => _blacklist.Contains(x.gameObject.GetInstanceID()), out string why);   // nav-banned boxes are skipped
                // This shares the 10 s _boxLogT throttle with Haul, so at most one deposit line is
                // logged per window.
                if (Time.time > _boxLogT) { _boxLogT = Time.time + 10f;
                    ZLog.Log($"[Villagers][deposit] {Npc}: {it.m_stack}x {it.m_dropPrefab.name} -> {(b ? $"mod box #{b.Id} @{b.transform.position:F0} ({why})" : $"no mod box ({why}), trying vanilla chests")}"); }
                if (b) return b;
            }
            return null;
        }

        /// <summary>A writable vanilla chest with room for at least one of the carried cargo items.</summary>
        private bool CanTake(Container c)
            => HumanBody.Writable(c) && Body.GetInventory().GetAllItems().Where(IsCargo).Any(i => c.GetInventory().CanAddItem(i, 1));
    }
}
