using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

// The caretaker's round, from its workshop: fuel the fires and torches, repair damaged pieces,
// bring worn tools and gear to the workshop, mend them there and take them back, and pick up what
// lies around. Each errand reserves its target so two caretakers never take the same one.
public partial class VillagerAI : BaseAI
{
    private const float CareErrandTimeout = 150f;   // an errand that takes longer is given up
    private const float CareSkipTime = 60f;         // a target that failed is left alone this long
    private const float CareActTime = 1.5f;         // seconds per fuel unit, repair or mended item
    private const int CollectPerTrip = 8;           // loose drops picked up before storing them

    private CareErrand _care;
    private CareStep _careStep;
    private Component _careTarget;
    private string _careItem;
    private float _careTime;
    private float _careTimer;

    private void CaretakerWork(float dt, Workplace workshop)
    {
        if (_care == CareErrand.None)
        {
            _careTimer -= dt;
            if (_careTimer > 0f || !PickCareErrand(workshop))
            {
                // After a search that found nothing the caretaker waits 3 s before the next one.
                if (_careTimer <= 0f) _careTimer = 3f;
                _phase = WorkPhase.FindTree;
                IdleWithoutWork(dt, VillagerState.BaseTended);
                return;
            }
        }

        _phase = WorkPhase.Produce;
        _villager.PutAwayTool();
        m_character.SetWalk(true);
        _careTime += dt;
        if (_careTime > CareErrandTimeout)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' gives up its {_care} errand (taking too long).");
            EndCare(true);
            return;
        }

        switch (_care)
        {
            case CareErrand.Fuel: FuelErrand(dt, workshop); break;
            case CareErrand.Repair: RepairErrand(dt); break;
            case CareErrand.Tools: ToolsErrand(dt, workshop); break;
            case CareErrand.Bench: BenchErrand(dt, workshop); break;
            case CareErrand.Collect: CollectErrand(dt, workshop); break;
            default: UnloadErrand(dt, workshop); break;
        }
    }

    // Errands by urgency: first what it carries, then fires, damaged pieces, worn tools out in the
    // village, worn items in the workshop and last the loose drops.
    private bool PickCareErrand(Workplace workshop)
    {
        Vector3 center = workshop.transform.position;
        float now = Time.time;
        bool Free(Component c)
        {
            ZDOID id = CaretakerTasks.IdOf(c);
            return !id.IsNone() && !s_careBusy.Contains(id) && !(s_careSkip.TryGetValue(id, out float until) && until > now);
        }
        Component Nearest(IEnumerable<Component> found) =>
            found.Where(Free).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();

        // Tools still tagged from an interrupted round go back first, then other carried things.
        if (_villager.GetInventory().GetAllItems().Any(CaretakerTasks.IsTaggedForRepair))
            return StartCare(CareErrand.Tools, null, CareStep.Back);
        if (_villager.GetCarriedItems().Count > 0)
            return StartCare(CareErrand.Unload, null, CareStep.Deliver);

        Fireplace fire = (Fireplace)Nearest(CaretakerTasks.Fires(center).Where(f => CaretakerTasks.WantsFuel(f)
            && CountByName(workshop.Inventory, CaretakerTasks.FuelName(f)) > 0).Cast<Component>());
        if (fire != null)
        {
            _careItem = CaretakerTasks.FuelName(fire);
            return StartCare(CareErrand.Fuel, fire, CareStep.Fetch);
        }

        Component piece = Nearest(CaretakerTasks.Damaged(center).Cast<Component>());
        if (piece != null)
            return StartCare(CareErrand.Repair, piece, CareStep.Go);

        Component source = Nearest(CaretakerTasks.ToolSources(center).Where(s => CaretakerTasks.WornIn(s).Count > 0).Cast<Component>());
        if (source != null)
            return StartCare(CareErrand.Tools, source, CareStep.Go);

        if (CaretakerTasks.WornInWorkshop(workshop).Count > 0 && Free(workshop))
            return StartCare(CareErrand.Bench, workshop, CareStep.Workshop);

        _looseQueue.Clear();
        _looseQueue.AddRange(CaretakerTasks.Loose(center, ItemMask).Where(Free)
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).Take(CollectPerTrip));
        if (_looseQueue.Count > 0)
            return StartCare(CareErrand.Collect, null, CareStep.Go);

        if (Time.time - _careReportTime > 60f)
        {
            _careReportTime = Time.time;
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' finds nothing to tend around the workshop.");
        }
        return false;
    }

    private bool StartCare(CareErrand errand, Component target, CareStep step)
    {
        _care = errand;
        _careStep = step;
        _careTarget = target;
        _careTargetId = target != null ? CaretakerTasks.IdOf(target) : ZDOID.None;
        _careTime = 0f;
        _careTimer = 0f;
        if (!_careTargetId.IsNone())
            s_careBusy.Add(_careTargetId);
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' starts a {errand.ToString().ToLowerInvariant()} errand" +
            (target != null ? $" at {Utils.GetPrefabName(target.gameObject)}." : "."));
        return true;
    }

    private void EndCare(bool skip)
    {
        if (!_careTargetId.IsNone())
        {
            s_careBusy.Remove(_careTargetId);
            if (skip) s_careSkip[_careTargetId] = Time.time + CareSkipTime;
        }
        _care = CareErrand.None;
        _careTarget = null;
        _careTargetId = ZDOID.None;
        _careItem = null;
        _looseQueue.Clear();
        // A beat before looking for the next errand.
        _careTimer = 0.5f;
    }

    // Fetch fuel at the workshop, carry it to the fire, feed it one unit at a time, bring back
    // what is left.
    private void FuelErrand(float dt, Workplace workshop)
    {
        var fire = _careTarget as Fireplace;
        Inventory pack = _villager.GetInventory();
        if (_careStep != CareStep.Back && !IsAlive(fire)) { _careStep = CareStep.Back; return; }
        switch (_careStep)
        {
            case CareStep.Fetch:
                _villager.SetState(VillagerState.CareFetchingFuel);
                if (!ApproachPiece(dt, workshop) || workshop.IsInUse()) return;
                workshop.ClaimForChange();
                int moved = MoveByName(workshop.Inventory, pack, _careItem, CaretakerTasks.Room(fire));
                if (moved <= 0) { EndCare(true); return; }
                _careStep = CareStep.Go;
                break;
            case CareStep.Go:
                _villager.SetState(VillagerState.CareCarryingFuel);
                if (ApproachPiece(dt, fire)) { _careStep = CareStep.Act; _careTimer = 0f; }
                break;
            case CareStep.Act:
                _villager.SetState(VillagerState.CareFueling);
                LookAt(fire.transform.position);
                _careTimer -= dt;
                if (_careTimer > 0f) return;
                _careTimer = CareActTime;
                if (CountByName(pack, _careItem) <= 0 || CaretakerTasks.Room(fire) <= 0) { _careStep = CareStep.Back; return; }
                // One unit leaves the pack for each unit the fire is asked to take.
                RemoveByName(pack, _careItem, 1);
                fire.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
                m_character.GetZAnim().SetTrigger("interact");
                break;
            default:
                if (ReturnToShed(dt, workshop)) EndCare(false);
                break;
        }
    }

    // Walk to the damaged piece and mend it.
    private void RepairErrand(float dt)
    {
        var piece = _careTarget as WearNTear;
        if (!IsAlive(piece) || !CaretakerTasks.IsDamaged(piece)) { EndCare(false); return; }
        if (_careStep == CareStep.Go)
        {
            _villager.SetState(VillagerState.CareGoingToRepair);
            if (ApproachPiece(dt, piece)) { _careStep = CareStep.Act; _careTimer = CareActTime; }
            return;
        }
        _villager.SetState(VillagerState.CareRepairing);
        LookAt(piece.transform.position);
        _careTimer -= dt;
        if (_careTimer > 0f) return;
        bool mended = piece.Repair();
        m_character.GetZAnim().SetTrigger("interact");
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' repairs {Utils.GetPrefabName(piece.gameObject)}" + (mended ? "." : " (it would not take it)."));
        EndCare(!mended);
    }

    // Take the worn tools out of a workplace or armory (tagged with where they came from), mend
    // them at the workshop and put each back where it came from.
    private void ToolsErrand(float dt, Workplace workshop)
    {
        Inventory pack = _villager.GetInventory();
        switch (_careStep)
        {
            case CareStep.Go:
                var source = _careTarget as VillageStorage;
                _villager.SetState(VillagerState.CareFetchingTool);
                if (!IsAlive(source)) { EndCare(false); return; }
                if (!ApproachPiece(dt, source) || source.IsInUse()) return;
                source.ClaimForChange();
                ZDOID sourceId = CaretakerTasks.IdOf(source);
                int taken = 0;
                foreach (ItemDrop.ItemData worn in CaretakerTasks.WornIn(source))
                {
                    ItemDrop.ItemData carried = worn.Clone();
                    CaretakerTasks.Tag(carried, sourceId);
                    if (!pack.CanAddItem(carried, -1) || !pack.AddItem(carried)) continue;
                    source.Inventory.RemoveItem(worn);
                    taken++;
                }
                if (taken == 0) { EndCare(true); return; }
                _careStep = CareStep.Workshop;
                break;
            case CareStep.Workshop:
                _villager.SetState(VillagerState.CareFetchingTool);
                if (ApproachPiece(dt, workshop)) { _careStep = CareStep.Act; _careTimer = CareActTime; }
                break;
            case CareStep.Act:
                _villager.SetState(VillagerState.CareFixingTool);
                LookAt(workshop.transform.position);
                _careTimer -= dt;
                if (_careTimer > 0f) return;
                _careTimer = CareActTime;
                ItemDrop.ItemData next = pack.GetAllItems().FirstOrDefault(i => CaretakerTasks.IsTaggedForRepair(i) && CaretakerTasks.IsWorn(i, 1f));
                if (next == null) { _careStep = CareStep.Back; return; }
                next.m_durability = next.GetMaxDurability();
                m_character.GetZAnim().SetTrigger("interact");
                break;
            default:
                _villager.SetState(VillagerState.CareReturningTool);
                ItemDrop.ItemData tagged = pack.GetAllItems().FirstOrDefault(CaretakerTasks.IsTaggedForRepair);
                if (tagged == null) { EndCare(false); return; }
                // Back to the storage it came from; to the workshop when that one is gone.
                VillageStorage home = VillageWorld.GetPiece<VillageStorage>(CaretakerTasks.SourceOf(tagged));
                if (home == null || !IsAlive(home)) home = workshop;
                if (!ApproachPiece(dt, home) || home.IsInUse()) return;
                home.ClaimForChange();
                ZDOID from = CaretakerTasks.SourceOf(tagged);
                foreach (ItemDrop.ItemData item in pack.GetAllItems().Where(i => CaretakerTasks.IsTaggedForRepair(i)
                             && (home == workshop || CaretakerTasks.SourceOf(i) == from)).ToList())
                {
                    ItemDrop.ItemData stored = item.Clone();
                    CaretakerTasks.Untag(stored);
                    if (home.FreeSpaceFor(stored) < stored.m_stack || !home.Inventory.AddItem(stored)) continue;
                    pack.RemoveItem(item);
                }
                // What found no room stays tagged and is tried again at the workshop.
                if (home != workshop)
                    foreach (ItemDrop.ItemData item in pack.GetAllItems().Where(i => CaretakerTasks.IsTaggedForRepair(i) && CaretakerTasks.SourceOf(i) == from))
                        CaretakerTasks.Tag(item, CaretakerTasks.IdOf(workshop));
                if (home == workshop && pack.GetAllItems().Any(CaretakerTasks.IsTaggedForRepair))
                {
                    foreach (ItemDrop.ItemData item in pack.GetAllItems().Where(CaretakerTasks.IsTaggedForRepair).ToList())
                    {
                        CaretakerTasks.Untag(item);
                        ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                        pack.RemoveItem(item);
                    }
                }
                break;
        }
    }

    // Mend the worn items kept in the workshop itself, one at a time, at the bench.
    private void BenchErrand(float dt, Workplace workshop)
    {
        _villager.SetState(VillagerState.CareFixingTool);
        if (!ApproachPiece(dt, workshop)) return;
        LookAt(workshop.transform.position);
        _careTimer -= dt;
        if (_careTimer > 0f || workshop.IsInUse()) return;
        _careTimer = CareActTime;
        ItemDrop.ItemData worn = CaretakerTasks.WornInWorkshop(workshop).FirstOrDefault();
        if (worn == null) { EndCare(false); return; }
        workshop.ClaimForChange();
        worn.m_durability = worn.GetMaxDurability();
        // Changed is called through reflection, so the workshop's inventory saves the new durability.
        InventoryChanged.Invoke(workshop.Inventory,
            InventoryChanged.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray());
        m_character.GetZAnim().SetTrigger("interact");
    }

    // Pick up the queued drops one after another, then store them.
    private void CollectErrand(float dt, Workplace workshop)
    {
        if (_careStep == CareStep.Go)
        {
            _looseQueue.RemoveAll(d => !IsAlive(d));
            if (_looseQueue.Count == 0) { _careStep = CareStep.Deliver; return; }
            _villager.SetState(VillagerState.CareCollecting);
            ItemDrop drop = _looseQueue[0];
            if (Utils.DistanceXZ(drop.transform.position, transform.position) > 1.2f)
            {
                GoTo(dt, drop.transform.position, 0.5f);
                return;
            }
            StopMoving();
            PickUp(drop);
            _looseQueue.RemoveAt(0);
            return;
        }
        UnloadErrand(dt, workshop);
    }

    // Carried things (not the tools being mended) go to the storehouse, or to the workshop when
    // there is none.
    private void UnloadErrand(float dt, Workplace workshop)
    {
        _villager.SetState(VillagerState.CareStoring);
        if (_villager.GetCarriedItems().All(CaretakerTasks.IsTaggedForRepair))
        {
            EndCare(false);
            return;
        }
        VillageStorage into = (VillageStorage)FindStorehouse() ?? workshop;
        if (DeliverTo(dt, into, i => !CaretakerTasks.IsTaggedForRepair(i), showCarrying: false))
            EndCare(false);
    }

    // End of shift: the reservation is given up; what is carried stays with the caretaker.
    private void StopCaretaker()
    {
        if (_care != CareErrand.None) EndCare(false);
    }

    private string DescribeCaretaker(Workplace workshop)
    {
        Vector3 center = workshop.transform.position;
        return $", caretaker, errand {_care} ({_careStep}, {_careTime:0} s)" +
               (_careTarget != null ? $" at {Utils.GetPrefabName(_careTarget.gameObject)}" : "") +
               $", fires wanting fuel {CaretakerTasks.Fires(center).Count(CaretakerTasks.WantsFuel)}" +
               $", damaged pieces {CaretakerTasks.Damaged(center).Count}" +
               $", worn in workshop {CaretakerTasks.WornInWorkshop(workshop).Count}" +
               $", carrying {_villager.GetCarriedItems().Sum(i => i.m_stack)}";
    }
}
