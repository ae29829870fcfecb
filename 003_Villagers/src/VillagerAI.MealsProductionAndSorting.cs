/*
 * Runs the villager's day-to-day routines: a clamped morale target, walking to a pantry to eat,
 * producing goods at a workplace, catching up on production after time away, a wanderer's wait at
 * the horn and its departure, night sorting of items into drawers, and the stoker's errands
 * between the shed and its smelters. Most routines are per-frame state machines that keep their
 * progress in instance fields such as _phase, _sortStep, _step and _errand. Each routine advances
 * by the frame's dt and is called again on the next frame. Eating and sorting return true while
 * they are driving the villager, and false to let other behaviour run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

public partial class VillagerAI : BaseAI
{
    /// <summary>
    /// Builds the target from 50 plus TraitMorale and adds bonuses or penalties for food, warmth,
    /// bed, comfort, recent rest and recent deaths near home. For example, food 60 (+15), warmth 40
    /// (0), a bed (+5), comfort 10 (min(15, 20) = +15), trait 0 and a recent rest (+5) give 90. The
    /// result is clamped to 0..100.
    /// </summary>
    private float MoraleTarget(float day)
    {
        float food = _villager.GetFood();
        float warmth = _villager.GetWarmth();
        float target = 50 + _villager.TraitMorale;
        target += food >= 50 ? 15 : food < 20 ? -20 : 0;
        target += warmth >= 60 ? 10 : warmth < 30 ? -15 : 0;
        target += _villager.HasBed() ? 5 : -10;
        target += Mathf.Min(_villager.GetComfort() * 1.5f, 20);
        if (ZNet.instance != null)
        {
            // World-time ticks are divided by 10,000,000 to get seconds, so GetLastRest must be
            // stored in the same tick units.
            double secondsSinceRest = (ZNet.instance.GetTime().Ticks - _villager.GetLastRest()) / 10000000.0;
            // A last-rest value of 0 means no rest has been recorded, and that case gets no bonus.
            if (_villager.GetLastRest() > 0 && secondsSinceRest < day) target += 5;
        }
        Vector3 home = _villager.GetHome();
        // Only deaths newer than the day window count. The break applies the -15 once, however
        // many deaths happened within 60 m of home.
        foreach ((Vector3 point, float time) in VillagersNetwork.RecentDeaths)
        {
            if (Time.time - time >= day) continue;
            if (Utils.DistanceXZ(point, home) < 60f) { target -= 15; break; }
        }

        return Mathf.Clamp(target, 0, 100);
    }

    /// <summary>
    /// When needs are off, any meal in progress is dropped. Otherwise a meal must already be
    /// running or StartMeal must open one before the pantry is used.
    /// </summary>
    private bool UpdateEating(float dt)
    {
        if (!ModConfig.NeedsEnabled.Value) { _eating = false; return false; }
        if (!_eating && !StartMeal()) return false;
        if (_pantry == null || !IsAlive(_pantry)) { EndMeal(); return false; }

        // _mealTime covers the walk and the waiting as well as the eating. After 90 s the meal is
        // abandoned, and the next attempt is blocked for 120 s.
        _mealTime += dt;
        if (_mealTime > 90f)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' cannot get to the pantry to eat.");
            _eatRetry = Time.time + 120f;
            EndMeal();
            return false;
        }

        m_character.SetWalk(true);
        // Once the villager has arrived, staying within 2.5 m of the pantry's footprint keeps it
        // there without calling ApproachPiece again.
        bool close = _atPantry && FootprintDistance(SolidBounds(_pantry), transform.position) <= 2.5f;
        _atPantry = close || ApproachPiece(dt, _pantry);
        _villager.SetState(_atPantry ? VillagerState.Eating : VillagerState.GoingToEat);
        if (!_atPantry) return true;

        LookAt(_pantry.transform.position);
        // _eatTimer starts at 0, so the first bite comes right on arrival. Each bite resets it to
        // 3 s.
        _eatTimer -= dt;
        if (_eatTimer > 0) return true;

        // A meal stops at 85 food or after 4 bites, whichever comes first.
        if (_villager.GetFood() >= 85 || _bites >= 4) { EndMeal(); return false; }

        // While someone else is using the pantry the villager waits, but the 90 s meal limit keeps
        // running.
        if (_pantry.IsInUse()) return true;
        ItemDrop.ItemData? meal = _pantry.PickFood();
        if (meal is null)
        {
            // NoFood is raised only when the pantry ran out before a single bite was eaten.
            _villager.NoFood = _bites == 0;
            _eatRetry = Time.time + 60f;
            EndMeal();
            return false;
        }

        float gain = Pantry.FoodValue(meal);
        // The first bite is always eaten, even if it pushes food past 100. Later bites are skipped
        // when they would overshoot; for example, food 80 plus a gain of 30 ends the meal.
        if (_bites > 0 && _villager.GetFood() + gain > 100f) { EndMeal(); return false; }

        // The pantry is claimed before its inventory is changed.
        _pantry.ClaimForChange();
        string eaten = Localization.instance.Localize(meal.m_shared.m_name);
        _pantry.Inventory.RemoveItem(meal, 1);
        _villager.SetFood(_villager.GetFood() + gain);
        _villager.NoFood = false;
        _bites++;
        _eatTimer = 3f;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' eats {eaten} (+{gain:0}, food {_villager.GetFood():0}%).");
        return true;
    }

    /// <summary>
    /// A villager with a job only stops for food while looking for a tree or delivering, unless
    /// food is under 15. For example, food 30 in the Produce phase waits, but food 10 eats.
    /// </summary>
    private bool StartMeal()
    {
        float food = _villager.GetFood();
        if (food >= ModConfig.EatBelow.Value || Time.time < _eatRetry) return false;
        if (_villager.HasJob() && _phase != WorkPhase.FindTree && _phase != WorkPhase.Deliver && food >= 15) return false;

        _pantry = FindPantry(out bool anyPantry);
        if (_pantry == null)
        {
            _villager.NoFood = true;
            _eatRetry = Time.time + 60f;
            if (!anyPantry) _eatRetry = Time.time + 180f;
            return false;
        }

        _eating = true;
        _bites = 0;
        _mealTime = 0;
        _eatTimer = 0;
        // Work is stopped and the tool put away before the walk to the pantry begins.
        StopWork();
        _villager.PutAwayTool();
        return true;
    }

    /// <summary>
    /// Does not touch _eatRetry, so callers that want a delay set it before calling this.
    /// </summary>
    private void EndMeal()
    {
        _eating = false;
        _pantry = null;
        _atPantry = false;
    }

    // Nearest pantry with food around the home
    private Pantry? FindPantry(out bool anyPantry)
    {
        // The search is centred on home, but the nearest pantry is measured from where the
        // villager stands. Empty pantries still set anyPantry.
        Pantry? best = null;
        float bestDist = float.MaxValue;
        anyPantry = false;
        foreach (Pantry pantry in VillageWorld.FindPieces<Pantry>(_villager.GetHome(), ModConfig.JobSearchRadius.Value))
        {
            anyPantry = true;
            if (pantry.FoodCount() <= 0) continue;
            float dist = Vector3.Distance(pantry.transform.position, transform.position);
            if (dist < bestDist) { best = pantry; bestDist = dist; }
        }
        return best;
    }

    private void ProduceWork(float dt, Workplace workplace)
    {
        bool stone = workplace.Kind == JobKind.Stonecutter;
        ItemDrop.ItemData? tool = workplace.GetBestTool();
        // Without a usable tool the villager idles, showing that it needs a pickaxe at a
        // stonecutter or an axe elsewhere.
        if (tool is null) { StopWork(); IdleWithoutWork(dt, stone ? VillagerState.NeedsPickaxe : VillagerState.NeedsAxe); return; }

        // Carried wood is delivered before anything else
        if (_villager.GetCarriedItems().Any(IsWood))
        {
            _phase = WorkPhase.Deliver;
            DeliverPhase(dt, workplace);
            return;
        }

        // The tool's tier limits which products CurrentProduct may return.
        int tier = tool.m_shared.m_toolTier;
        WorkProducts.Product chosen = workplace.SelectedProduct;
        WorkProducts.Product? product = workplace.CurrentProduct(tier);

        if (product is null)
        {
            _phase = WorkPhase.FindTree;
            // No selected product gives NothingToWork. A selected product within the tool tier
            // that still yields nothing gives LodgeFull. A product above the tool tier gives
            // NoRocks or NoTrees.
            var state = chosen is null ? VillagerState.NothingToWork : chosen.Tier <= tier ? VillagerState.LodgeFull : stone ? VillagerState.NoRocks : VillagerState.NoTrees;
            IdleWithoutWork(dt, state);
            return;
        }

        // Switching to a different product throws away the partial progress.
        if (product.Name != _workingOn) { _workingOn = product.Name; _produced = 0; }
        _phase = WorkPhase.Produce;
        _villager.HoldTool(tool);
        m_character.SetWalk(true);

        Vector3 target = workplace.WorkSpot;
        Vector3 stand = StandingSpotFor(workplace, target); // free, reachable place to stand at
        // The villager walks only while far from both the standing spot and the target. It starts
        // working once GoTo reaches the spot and the target is within 2.2 m.
        if (Utils.DistanceXZ(stand, transform.position) >= StandAtWork && Utils.DistanceXZ(target, transform.position) >= 1.5f)
        {
            _villager.SetState(VillagerState.GoingToWork);
            if (!GoTo(dt, stand, 0.3f) || Utils.DistanceXZ(target, transform.position) > 2.2f) return;
        }

        StopMoving();
        _villager.SetState(stone ? VillagerState.Mining : VillagerState.Chopping);
        // The aim is lifted to at least 1 m above the feet so the swing points at a target
        // placed low, such as a stump.
        Vector3 aim = new(target.x, Mathf.Max(target.y, transform.position.y + 1f), target.z);
        LookAt(aim);
        // Nothing is swung until the villager faces the aim point within 35 degrees.
        if (!IsLookingAt(aim, 35f)) return;

        // Pace is floored at 0.3, so even a weak villager makes progress. Pace also divides the
        // swing interval; for example, pace 0.5 doubles the time between swings.
        float pace = Mathf.Max(0.3f, _villager.Efficiency() * _villager.JobSpeed);
        SwingOnly(dt, tool, pace, stone);

        // Progress counts scaled seconds. For example, pace 1 and TraitWorkPower 1.2 finish a 60 s
        // product in 50 real seconds.
        _produced += dt * pace * _villager.TraitWorkPower;
        float seconds = product.Seconds;
        // The shown Progress is refreshed only once per second.
        _progressTimer -= dt;
        if (_progressTimer <= 0)
        {
            _progressTimer = 1f;
            workplace.Progress = Mathf.Clamp01(_produced / seconds);
        }
        // While the workplace is in use, the finished item waits and _produced keeps growing past
        // the product time.
        if (_produced < seconds || workplace.IsInUse()) return;

        // Progress is reset whether or not MakeOne manages to add the item.
        _produced = 0;
        MakeOne(workplace, product);
        workplace.Progress = 0;

    }

    // Adds one product to the workplace and wears the tool. Returns false when the store is full.
    private bool MakeOne(Workplace workplace, WorkProducts.Product product)
    {
        workplace.ClaimForChange();
        if (AddToWorkplace(workplace, product.Prefab, 1) == 0) return false; // Store is full
        // Wear per item builds up in _swingsSinceDelivery, and DrainAxe receives the running
        // total.
        _swingsSinceDelivery += ModConfig.ToolWearPerItem.Value;
        DrainAxe(workplace, _swingsSinceDelivery);
        return true;
    }

    /// <summary>
    /// Uses two timers. _swingTimer spaces the animation triggers, and _soundTimer plays the hit
    /// sound 0.45 s after each swing.
    /// </summary>
    private void SwingOnly(float dt, ItemDrop.ItemData tool, float pace, bool stone)
    {
        if (_soundTimer > 0)
        {
            _soundTimer -= dt;
            if (_soundTimer <= 0) _villager.PlayWorkSound(stone ? "sfx_pickaxe_hit" : "sfx_axe_hit");
        }

        _swingTimer -= dt;
        if (_swingTimer > 0) return;
        _swingTimer = ModConfig.SwingInterval.Value / pace;
        _soundTimer = 0.45f; // the hit sound plays with a delay
        string trigger = SwingAnimation(tool.m_shared.m_attack);
        // The animation trigger is set only when SwingAnimation returns a non-empty name.
        if (!string.IsNullOrEmpty(trigger)) m_character.GetZAnim().SetTrigger(trigger);
    }

    // Ground next to the work spot with no obstacles up to head height; the result is kept per workplace.
    private Vector3 StandingSpotFor(Workplace workplace, Vector3 target)
    {
        // Vector3.zero means no spot has been cached yet, so the search reruns until a non-zero
        // spot is stored for this workplace.
        if (_standFor == workplace && _standSpot != Vector3.zero) return _standSpot;

        _standFor = workplace;
        _standSpot = Vector3.zero;
        int mask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
        List<Vector3> candidates = [];
        // Three rings times twelve 30-degree steps give up to 36 candidate points around the
        // target.
        float[] rings = [1.0f, 1.3f, 1.7f];
        foreach (float ring in rings)
            for (float angle = 0; angle < 360; angle += 30)
            {
                Vector3 around = target + Quaternion.Euler(0, angle, 0) * Vector3.forward * ring;
                // Each ray starts 1.5 m above the candidate and goes 4 m down, so ground from 1.5
                // m above to 2.5 m below is accepted.
                if (!Physics.Raycast(around + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore)) continue;
                Vector3 spot = hit.point;
                if (Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.5f, 0.3f, mask, QueryTriggerInteraction.Ignore)) continue; // inside a wall or a stump
                candidates.Add(spot);
            }

        // Only the nearest 8 candidates are checked for reachability, and the first reachable one
        // wins.
        foreach (Vector3 spot in candidates.OrderBy(c => Vector3.Distance(c, transform.position)).Take(8))
            if (Reachable(transform.position, spot))
            {
                _standSpot = spot;
                return _standSpot;
            }

        // If none is reachable, the nearest candidate is used, or the target itself when no
        // candidate passed.
        _standSpot = candidates.Count > 0 ? candidates.OrderBy(c => Vector3.Distance(c, transform.position)).First() : target;
        return _standSpot;
    }

    // Work done while nobody was around, limited by the elapsed world time and by the tool's durability.
    private bool CatchUpProduction(Workplace workplace, float elapsedSeconds, ItemDrop.ItemData tool)
    {
        // Day length falls back to 1800 s when no environment manager exists.
        long day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800;
        // Time away is capped at OfflineMaxDays days. WorkDayShare then scales it; with a share of
        // 0.5, pace 1 and an hour away, that gives 1800 s of work, or 30 items of a 60 s product.
        float seconds = Mathf.Min(elapsedSeconds, ModConfig.OfflineMaxDays.Value * day);
        float pace = _villager.Efficiency() * _villager.JobSpeed * _villager.TraitWorkPower;
        float worked = seconds * WorkDayShare * pace;

        // The tool's durability limits the item count. For example, durability 100, a drain of 1
        // and a wear of 5 per item allow 20 items.
        int maxStrokes = Mathf.Max(0, ModConfig.ToolWearPerItem.Value);
        int strokes = int.MaxValue;
        if (tool.m_shared.m_useDurability && tool.m_shared.m_useDurabilityDrain > 0f && maxStrokes > 0)
            strokes = Mathf.FloorToInt(tool.m_durability / (tool.m_shared.m_useDurabilityDrain * maxStrokes));

        WorkProducts.Product? product = workplace.CurrentProduct(tool.m_shared.m_toolTier);
        int made = 0;
        // At most 1000 items are made, and the loop also stops as soon as the store is full.
        while (product is not null && made < strokes && made < 1000 && worked >= product.Seconds)
        {
            worked -= product.Seconds;
            if (!MakeOne(workplace, product)) break; // store is full
            made++;
        }
        // The method returns true both when nothing was made and when something was; the outcome
        // only decides whether a message is logged.
        if (made == 0) return true;

        string fact = $"{_villager.GetHoverName()} worked while nobody was around: {made} {product!.Label}.";
        VillagersPlugin.LogActivity($"{fact} (away {seconds / 3600f:0.0} h of world time)");
        // The message appears on screen only for a local player within 64 m.
        if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 64f)
        {
            var hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.TopLeft, fact, 0, null, false, true);
        }
        return true;
    }

    // A wanderer waits at the horn until hired, then walks there and joins the village
    private bool UpdateWanderer(float dt)
    {
        // Returns false only for villagers who are not wanderers. Every wanderer path claims the
        // frame.
        if (!_villager.IsWanderer) return false;
        Vector3 horn = _villager.HornPosition;

        if (_villager.IsHired)
        {
            // A hired wanderer joins on reaching 6 m of the horn, or after 240 wandering seconds
            // even if it never arrived.
            if (Utils.DistanceXZ(horn, transform.position) <= 6f || _villager.WanderingSeconds > 240f)
            {
                _villager.JoinVillage();
                StopMoving();
                return true;
            }
            _villager.SetState(VillagerState.WalkingToHorn);
            m_character.SetWalk(true);
            GoTo(dt, horn, 3f);
            return true;
        }

        long day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800;
        // An unhired wanderer gives up after WandererWaitDays day-lengths. Once leaving, it keeps
        // leaving on every later call.
        if (!_villager.IsLeaving && _villager.WanderingSeconds > ModConfig.WandererWaitDays.Value * day)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' waited at the horn long enough and leaves.");
            _villager.StartLeaving();
        }

        if (_villager.IsLeaving) { Leave(dt, horn); return true; }

        // While farther than 6 m from the horn it walks back. Otherwise it wanders within 3 m of
        // the horn.
        if (Utils.DistanceXZ(horn, transform.position) > 6f)
        {
            _villager.SetState(VillagerState.WalkingToHorn);
            m_character.SetWalk(true);
            GoTo(dt, horn, 3f);
            return true;
        }
        m_randomMoveRange = 3f;
        Wander(dt, horn, VillagerState.WaitingAtHorn);
        return true;
    }

    // Straight away from the horn; far enough away the villager is removed (no death, no loot)
    private void Leave(float dt, Vector3 horn)
    {
        _villager.SetState(VillagerState.LeavingVillage);
        // The leave target is chosen once, while _leaveTime is still 0, in the horizontal
        // direction from the horn to the villager.
        if (_leaveTime <= 0)
        {
            Vector3 away = transform.position - horn;
            away.y = 0;
            // Within 1 m of the horn the direction is too short to use, so a random horizontal one
            // is taken instead.
            if (away.sqrMagnitude < 1f) away = UnityEngine.Random.insideUnitSphere;
            away.y = 0;
            // The target lies 10 m beyond LeaveDistance, so walking toward it crosses the removal
            // threshold.
            _leaveTarget = horn + away.normalized * (LeaveDistance + 10f);
        }
        _leaveTime += dt;
        m_character.SetWalk(true);
        GoTo(dt, _leaveTarget, 3f);

        // Removal happens past LeaveDistance or after 120 s of leaving. Only the owning client
        // destroys the object.
        if (Utils.DistanceXZ(horn, transform.position) > LeaveDistance || _leaveTime > 120f)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' is gone.");
            if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.Destroy();
        }
    }

    // Night sorting: the villager takes everything that belongs in a drawer - carried
    // or stored in the village storehouse - and fills same-material/same-group drawers. Only an item
    // that already has a drawer with room waiting for it is moved.
    private bool UpdateSorting(float dt)
    {
        // The hauled-night mark limits sorting to once per night. Any path that ends sorting sets
        // it.
        long night = CurrentNight();
        if (_villager.GetHauledNight() == night) return false;

        Storehouse? storehouse = FindStorehouse();
        // When sorting is off, the drawer bridge is missing or there is no storehouse, the night
        // is marked done straight away.
        if (!ModConfig.SortIntoDrawers.Value || !DrawerBridge.Available || storehouse == null)
        {
            _villager.SetHauledNight(night);
            return false;
        }

        // The first call on a new night resets every sorting field, including the skipped drawers.
        if (_sortNight != night)
        {
            _sortNight = night; _sortStep = SortStep.Wait; _sortTime = 0; _sortWait = 0; _sortDrawer = null; _sortedCount = 0; _sortSkipped.Clear();
        }
        _sortTime += dt;
        // The drawer list is rebuilt on every call, leaving out drawers skipped tonight.
        List<Component> drawers = [.. DrawerBridge.DrawersAround(storehouse.transform.position, ModConfig.DrawerRadius.Value).Where(d => !_sortSkipped.Contains(d)).ToList()];
        if (drawers.Count == 0 || _sortTime > SortTimeout)
        {
            if (_sortTime > SortTimeout) VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' stops sorting for tonight (taking too long).");
            FinishSorting(night);
            return false;
        }

        _villager.PutAwayTool();
        m_character.SetWalk(true);
        switch (_sortStep)
        {
            case SortStep.Wait:
                _sortWait += dt;
                // Waits up to 150 s near the storehouse while other workers from the area are
                // still hauling for tonight.
                if (_sortWait < 150f && OthersStillHauling(night, storehouse))
                {
                    _villager.SetState(VillagerState.CareWaitingForHaul);
                    if (ApproachPiece(dt, storehouse)) LookAt(storehouse.transform.position);
                    return true;
                }
                _sortStep = SortStep.Take;
                return true;
            case SortStep.Take:
                SortTake(dt, storehouse, drawers, night);
                return true;
            case SortStep.Store:
                SortStore(dt, drawers);
                return true;
            default:
                // Covers the put-back step. Leftovers that belong in drawers but found no room are
                // delivered back to the storehouse, and sorting ends once DeliverTo reports true.
                _villager.SetState(VillagerState.CareSorting);
                if (DeliverTo(dt, storehouse, i => !CaretakerTasks.IsTaggedForRepair(i) && DrawerBridge.CanStore(i, out _), showCarrying: false)) FinishSorting(night);
                return true;
        }
    }

    // Another colonist is not done carrying yet - worth waiting for
    private bool OthersStillHauling(long night, Storehouse storehouse)
    {
        // Counts living, non-wanderer villagers with a non-caretaker job whose home lies within
        // the job radius of the storehouse and who are not yet marked for tonight.
        return Villager.All.Any(v => v != null && v != _villager && !v.IsDead() && !v.IsWanderer && v.HasJob()
            && v.GetJobKind() != JobKind.Caretaker && v.GetHauledNight() != night
            && Vector3.Distance(v.GetHome(), storehouse.transform.position) <= ModConfig.JobSearchRadius.Value);
    }

    // What the villager is carrying that a nearby drawer wants and that still has room waiting
    private List<(ItemDrop.ItemData item, string prefab, string group)> CarriedForDrawers(List<Component> drawers)
    {
        // An item is kept only when the drawers together still report room for its prefab and
        // group.
        List<(ItemDrop.ItemData, string, string)> result = [];
        foreach (ItemDrop.ItemData item in _villager.GetCarriedItems())
        {
            if (CaretakerTasks.IsTaggedForRepair(item)) continue; // tagged items are not sorted into a drawer
            if (!DrawerBridge.CanStore(item, out string group)) continue;
            string prefab = item.m_dropPrefab.name;
            if (DrawerBridge.RoomIn(drawers, prefab, group) > 0) result.Add((item, prefab, group));
        }
        return result;
    }

    private void SortTake(float dt, Storehouse storehouse, List<Component> drawers, long night)
    {
        _villager.SetState(VillagerState.CareSorting);
        // Already carrying sortable items: go place them
        if (CarriedForDrawers(drawers).Count > 0) { _sortStep = SortStep.Store; return; }

        if (!ApproachPiece(dt, storehouse)) return;
        LookAt(storehouse.transform.position);
        // Waits while the storehouse is in use or has no inventory, then claims it before taking
        // items.
        if (storehouse.IsInUse() || storehouse.Inventory is null) return;
        storehouse.ClaimForChange();

        Inventory carried = _villager.GetInventory();
        Dictionary<string, int> added = [];
        int taken = 0;
        foreach (ItemDrop.ItemData item in storehouse.Inventory.GetAllItems().ToList())
        {
            // Taking stops once only one empty slot is left in the villager's inventory.
            if (carried.GetEmptySlots() <= 1) break;
            if (!DrawerBridge.CanStore(item, out string group)) continue;
            string prefab = item.m_dropPrefab.name;
            // The tally stops room from being counted twice across several stacks of the same
            // item. For example, with room 30, a stack of 20 is taken whole and a later stack of
            // 25 gives min(25, 30 - 20) = 10.
            string key = prefab + "\n" + group;
            added.TryGetValue(key, out int alreadyAdded);
            int room = Mathf.Min(item.m_stack, DrawerBridge.RoomIn(drawers, prefab, group) - alreadyAdded);
            if (room <= 0) continue;
            // A clone sized to the room is added first. The storehouse loses the items only after
            // AddItem succeeds.
            ItemDrop.ItemData piece = item.Clone();
            piece.m_stack = room;
            if (!carried.AddItem(piece)) break;
            storehouse.Inventory.RemoveItem(item, room);
            added[key] = alreadyAdded + room;
            taken += room;
        }
        if (taken == 0) { FinishSorting(night); return; } // nothing in the storehouse fits any drawer

        m_character.GetZAnim().SetTrigger("interact");
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' takes {taken} item(s) from the storehouse for the drawers.");
        _sortStep = SortStep.Store;
        // Clearing the drawer makes the store step pick the nearest suitable drawer afresh.
        _sortDrawer = null;
    }

    private void SortStore(float dt, List<Component> drawers)
    {
        _villager.SetState(VillagerState.CareSorting);
        List<(ItemDrop.ItemData item, string prefab, string group)> carried = CarriedForDrawers(drawers);
        // Leftovers that could be stored but have no room go to the put-back step. Otherwise the
        // villager goes back to take more.
        if (carried.Count == 0) { _sortDrawer = null; _sortStep = _villager.GetCarriedItems().Any(i => !CaretakerTasks.IsTaggedForRepair(i) && DrawerBridge.CanStore(i, out _)) ? SortStep.PutBack : SortStep.Take; return; } // leftovers without room go back to the storehouse

        // Nearest drawer with room for something being carried
        if (_sortDrawer == null || CaretakerTasks.ZdoOf(_sortDrawer) is null || !carried.Any(c => DrawerBridge.RoomIn(_sortDrawer, c.prefab, c.group) > 0))
        {
            // Unreachable drawers are skipped for the rest of the night, which also drops them
            // from later drawer lists.
            _sortDrawer = null;
            foreach (Component drawer in drawers.Where(d => carried.Any(c => DrawerBridge.RoomIn(d, c.prefab, c.group) > 0)).OrderBy(d => Vector3.Distance(d.transform.position, transform.position)))
            {
                if (CanReach(drawer.transform.position)) { _sortDrawer = drawer; break; }
                _sortSkipped.Add(drawer);
            }
            _sortDrawerTime = 0;
            if (_sortDrawer == null) { _sortStep = SortStep.PutBack; return; }
        }

        _sortDrawerTime += dt;
        // A drawer not reached within 40 s is skipped tonight, and the next call picks another.
        if (_sortDrawerTime > 40f)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' cannot get to a drawer at {_sortDrawer.transform.position:F0}: skipped tonight.");
            _sortSkipped.Add(_sortDrawer);
            _sortDrawer = null;
            return;
        }

        if (!ApproachPiece(dt, _sortDrawer)) return;
        LookAt(_sortDrawer.transform.position);

        Inventory inventory = _villager.GetInventory();
        // Every drawer close to this one can also take what it wants - one stop, all the room there is
        List<Component> around = [.. drawers.Where(d => Vector3.Distance(d.transform.position, _sortDrawer.transform.position) <= 2.5f)];
        int stored = 0;
        // Each carried stack is offered to every nearby drawer in turn. It stops when the stack is
        // used up or is no longer in the inventory.
        foreach ((ItemDrop.ItemData item, string prefab, string group) in carried)
        {
            foreach (Component drawer in around)
            {
                if (item.m_stack <= 0) break;
                if (!inventory.ContainsItem(item)) break;
                int moved = DrawerBridge.AddTo(drawer, prefab, group, item.m_stack);
                if (moved > 0) { inventory.RemoveItem(item, moved); stored += moved; }
            }
        }

        m_character.GetZAnim().SetTrigger("interact");

        _sortedCount += stored;
        // The step stays at Store, and the drawer is chosen again on the next call until nothing
        // carried fits.
        _sortDrawer = null;
    }

    /// <summary>
    /// Setting the hauled night makes UpdateSorting return false at its top for the rest of this
    /// night.
    /// </summary>
    private void FinishSorting(long night)
    {
        if (_sortedCount > 0) VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' sorted {_sortedCount} item(s) into the drawers tonight.");
        _villager.SetHauledNight(night);
        _sortStep = SortStep.None;
        _sortDrawer = null;
    }

    // Stoker cycle: pick an errand -> fetch at the shed -> carry to the smelter -> feed it or collect
    // from it -> back to the shed.
    private void StokerWork(float dt, Workplace shed)
    {
        // With no errand, carried items are first returned to the shed. After that, a failed
        // search waits 3 s before trying again.
        if (_errand == StokerErrand.None)
        {
            if (_villager.GetCarriedItems().Count > 0) { _phase = WorkPhase.Produce; ReturnToShed(dt, shed); return; }
            _stokerTimer -= dt;
            if (_stokerTimer > 0 || !PickErrand(shed))
            {
                if (_stokerTimer <= 0) _stokerTimer = 3;
                _phase = WorkPhase.FindTree;
                IdleWithoutWork(dt, VillagerState.MachinesFed);
                return;
            }
        }

        _phase = WorkPhase.Produce;
        _villager.PutAwayTool();
        m_character.SetWalk(true);
        _errandTime += dt;
        // An errand ends when its station is gone or after 120 s, and EndErrand is told whether
        // the time ran out.
        if (!StationAlive() || _errandTime > 120f) { EndErrand(_errandTime > 120f); return; }

        switch (_step)
        {
            case StokerStep.Fetch:
                FetchForErrand(dt, shed);
                break;
            case StokerStep.Carry:
                _villager.SetState(_errand == StokerErrand.Collect ? VillagerState.StokerCollecting : VillagerState.StokerCarrying);
                // On reaching the station, a collect errand goes to Pickup and the others go to
                // Work. The step timer restarts from 0.
                if (ApproachPiece(dt, _station.GetComponentInParent<ZNetView>()))
                {
                    _step = _errand == StokerErrand.Collect ? StokerStep.Pickup : StokerStep.Work;
                    _stokerTimer = 0;
                }
                break;
            case StokerStep.Work:
                FeedStation(dt);
                break;
            case StokerStep.Pickup:
                CollectFromStation(dt);
                break;
            default:
                // Covers the return step. The errand ends once the villager is back at the shed.
                if (ReturnToShed(dt, shed)) EndErrand(false);
                break;
        }
    }

    // Nearest tended stations that are neither busy nor skipped: collecting first, then fuel, then loading
    private bool PickErrand(Workplace shed)
    {
        float now = Time.time;
        List<Smelter> stations = StokerStations.Around(shed.transform.position)
            .Where(s =>
            {
                ZDOID id = VillageWorld.GetId(s.GetComponentInParent<ZNetView>());
                // Stations already busy, or skipped until a time still in the future, are left
                // out, along with any the shed does not tend.
                return !s_busyStations.Contains(id)
                    && !(s_skippedStations.TryGetValue(id, out float until) && until > now)
                    && shed.IsTended(s);
            })
            .OrderBy(s => Vector3.Distance(s.transform.position, transform.position))
            .ToList();

        // Every station is tried for collecting before any is tried for fuel, and then for
        // loading. Fuel is tried with true in this pass and again with false in the pass below.
        foreach (StokerErrand errand in new[] { StokerErrand.Collect, StokerErrand.Fuel, StokerErrand.Load })
            foreach (Smelter station in stations)
                if (TryErrand(shed, station, errand, errand == StokerErrand.Fuel)) return true;

        foreach (Smelter station in stations)
            if (TryErrand(shed, station, StokerErrand.Fuel, false)) return true;

        return false;
    }
}
