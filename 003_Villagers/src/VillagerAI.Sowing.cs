using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// The planting routine: harvest crops, deliver the harvest to the farm, carry seed back and sow
/// it on free cultivated plots. Nothing is sown without a cultivator in hand.
/// </summary>
public partial class VillagerAI : BaseAI
{
    /// <summary>
    /// Breaks the cropped plant the villager is facing, puts the harvest in its hands, and shows a
    /// small effect. Nothing is grown in its place: the farm is stocked with seed and a villager
    /// brings it later, as a separate errand.
    /// </summary>
    private bool Harvest(Pickable pickable)
    {
        ZNetView view = pickable.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || pickable.m_itemPrefab == null || Game.instance == null)
        {
            return false;
        }

        // Scaled drops never fall below the pickable's own minimum, while m_dontScale bypasses
        // scaling altogether.
        int amount = pickable.m_dontScale
            ? pickable.m_amount
            : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));

        var drops = new List<(GameObject Prefab, int Amount)> { (pickable.m_itemPrefab, amount) };
        if (!pickable.m_extraDrops.IsEmpty())
        {
            drops.AddRange(pickable.m_extraDrops.GetDropListItems()
                .Where(i => i.m_dropPrefab != null)
                .Select(i => (i.m_dropPrefab, i.m_stack)));
        }

        Vector3 position = pickable.transform.position;
        var names = new List<string>();
        foreach ((GameObject prefab, int count) in drops)
        {
            GiveToVillager(prefab, count, position);
            names.Add($"{count} {prefab.name}");
        }

        pickable.m_pickEffector.Create(position, Quaternion.identity);
        // Ownership is claimed before the picked state is broadcast, so this client's change is
        // the one kept.
        view.ClaimOwnership();
        view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);

        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' harvests {string.Join(", ", names)} at {position:F1}.");
        return true;
    }

    /// <summary>
    /// Put items in the villager's own belongings, spilling whatever does not fit next to it.
    /// </summary>
    private void GiveToVillager(GameObject prefab, int amount, Vector3 position)
    {
        var component = prefab.GetComponent<ItemDrop>();
        if (component == null)
        {
            return;
        }

        Inventory inventory = _villager.GetInventory();
        while (amount > 0)
        {
            ItemDrop.ItemData item = component.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_worldLevel = Game.m_worldLevel;
            // A stack size of at least 1 keeps the loop finite when the item declares no stack
            // size. Example: 25 items with a stack size of 10 go in as 10, 10 and 5.
            int stack = item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));

            // Whatever does not fit is dropped half a metre up beside the villager rather than
            // lost.
            if (!inventory.AddItem(item))
            {
                ItemDrop.DropItem(item, stack, position + Vector3.up * 0.5f, Quaternion.identity);
            }
            amount -= stack;
        }
    }

    /// <summary>
    /// Choose and claim a free cultivated plot and the crop to sow there: replacements for
    /// harvested plots first, then new plantings. The plot has to be reachable, or the errand
    /// would fail on the way.
    /// </summary>
    private bool PickPlot(List<(Vector3 center, float radius)> areas, Workplace farm, ItemDrop.ItemData? cultivator, out VillagerState idle)
    {
        idle = VillagerState.NothingToFarm;
        float now = Time.time;
        _replant.RemoveAll(r => now - r.HarvestedAt > ReplantWindow);

        Dictionary<string, int> stock = SeedStock(farm, replant: false);
        Dictionary<string, int> available = SeedStock(farm, replant: true);

        // Replacements for plots this villager just harvested go first, wherever their seed is in
        // stock and the gap is still free.
        var ground = new FarmGround(farm);
        var planted = PlantedCrops(areas, ground);

        var candidates = new List<(Vector3 Position, FarmCrops.Crop Crop)>();
        // Oldest harvests are offered first. Entries older than ReplantWindow were already dropped
        // above.
        foreach (var (position, crop, _) in _replant.OrderBy(r => r.HarvestedAt))
        {
            if (!Has(available, crop) || !MaySow(farm, ground, planted, available, crop, position))
            {
                continue;
            }
            // 0.2 m is the same free-spot test SowAt uses for a replacement, so a plot that passes
            // here is not refused for room there.
            if (!FarmCrops.IsFree(position, 0.2f) || !FarmCrops.CanGrowAt(crop, position))
            {
                continue;
            }
            candidates.Add((position, crop));
        }

        // New plantings are shared out against the closed side only. The later fallback loop ranks
        // kinds by the open counts instead.
        var closedPlanted = PlantedCrops(areas, ground, open: false);

        // Then new plantings, the most needed kinds first, each kept to its share.
        foreach (var crop in FarmCrops.All.Where(c => Has(stock, c))
                     .OrderByDescending(c => CropNeed(farm, closedPlanted, c))
                     .ThenByDescending(c => farm.CropPriority(c)))
        {
            // At most 8 candidates are gathered, because only the first 8 are tried below.
            if (candidates.Count >= 8)
            {
                break;
            }
            candidates.AddRange(SowCandidates(areas, crop, p => HasAny(farm, stock, p) && WithinShare(farm, closedPlanted, stock, crop), now));
        }

        // Then any kind the seed allows, until there are enough plots to choose from.
        foreach (var crop in FarmCrops.All.Where(c => Has(stock, c))
                     .OrderByDescending(c => CropNeed(farm, planted, c))
                     .ThenByDescending(c => farm.CropPriority(c)))
        {
            if (candidates.Count >= 8)
            {
                break;
            }
            candidates.AddRange(SowCandidates(areas, crop, p => HasAny(farm, stock, p), now));
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // The cultivator is checked only after candidates are found, so a villager without one
        // reports NeedsCultivator only when there is something to sow.
        if (cultivator == null)
        {
            idle = VillagerState.NeedsCultivator;
            return false;
        }

        foreach ((Vector3 position, FarmCrops.Crop crop) in candidates.Take(8))
        {
            Vector3Int key = PlotKey(position);
            if (s_reservedPlots.Contains(key))
            {
                continue;
            }
            if (s_skippedPlots.TryGetValue(key, out float skippedUntil) && skippedUntil > now)
            {
                continue;
            }
            // An unreachable plot is skipped for 300 seconds by every villager, since the skip
            // table is shared.
            if (!CanReach(StandingSpot(position, 1f)))
            {
                // This mark is what keeps the next search from offering the same unreachable plot
                // at once.
                s_skippedPlots[key] = now + 300f;
                continue;
            }
            ReservePlot(position, crop);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The crop growing nearest to <paramref name="position"/> within a few metres, from pickables
    /// and growing plants alike; null when there is none.
    /// </summary>
    private static FarmCrops.Crop? NeighbourCrop(Vector3 position)
    {
        return VillageWorld.FindComponents<Pickable>(position, 2.5f, CropMask)
            .Select(p => (Crop: FarmCrops.CropOf(p), Dist: Utils.DistanceXZ(p.transform.position, position)))
            .Concat(VillageWorld.FindComponents<Plant>(position, 2.5f, CropMask)
                .Select(p => (Crop: FarmCrops.CropOf(p), Dist: Utils.DistanceXZ(p.transform.position, position))))
            .Where(n => n.Crop != null)
            .OrderBy(n => n.Dist)
            .Select(n => n.Crop!)
            .FirstOrDefault();
    }

    private static bool Has(Dictionary<string, int> stock, FarmCrops.Crop crop)
    {
        // Having some seed is not enough: the stock must cover one full sowing of this kind.
        return stock.TryGetValue(crop.SeedName, out int amount) && amount >= crop.SeedAmount;
    }

    private List<(Vector3, FarmCrops.Crop)> SowCandidates(List<(Vector3 center, float radius)> areas,
        FarmCrops.Crop crop, System.Func<Vector3, bool> allowed, float now)
    {
        // The skip and claim tables are keyed by PlotKey, so nearby points that round to the same
        // key count as the same plot.
        return FreePlots(areas, crop)
            .Where(p => allowed(p) && !s_reservedPlots.Contains(PlotKey(p))
                        && !(s_skippedPlots.TryGetValue(PlotKey(p), out float u) && u > now))
            .OrderBy(p => Vector3.Distance(p, base.transform.position))
            .Take(10)
            .Where(p => FarmCrops.CanGrowAt(crop, p))
            .Select(p =>
            {
                FarmCrops.Crop? neighbour = NeighbourCrop(p);
                // A plot next to a different kind costs 4 m more, so kinds tend to grow in patches
                // of their own. An empty neighbourhood costs nothing.
                float cost = Vector3.Distance(p, base.transform.position)
                             + (neighbour == null || neighbour == crop ? 0f : 4f);
                return (p, cost);
            })
            .OrderBy(o => o.cost)
            .Select(o => (o.p, crop))
            .ToList();
    }

    /// <summary>
    /// Whether <paramref name="crop"/> may be planted in <paramref name="position"/>, given what
    /// the piece already grows there and the seed in stock.
    /// </summary>
    private bool MayReplant(Workplace farm, FarmCrops.Crop crop, Vector3 position)
    {
        var ground = new FarmGround(farm);
        return MaySow(farm, ground, PlantedCrops(WorkAreas(farm, out _), ground), SeedStock(farm, replant: true), crop, position);
    }

    private static bool MaySow(Workplace farm, FarmGround ground, Dictionary<FarmCrops.Crop, int> planted,
        Dictionary<string, int> stock, FarmCrops.Crop crop, Vector3 position)
    {
        // A point off the farm's ground is never sown.
        if (!ground.At(position, out List<FarmCrops.Crop>? present))
        {
            return false;
        }

        // A gap among existing crops takes only a kind already growing there, whatever its share.
        if (present.Count > 0)
        {
            // Filling a gap takes what is already growing here.
            return present.Contains(crop);
        }

        return WithinShare(farm, planted, stock, crop);
    }

    /// <summary>
    /// Crops already sown, by kind, counting mature ones and pickables too. Only living crops on
    /// the farm's own ground count.
    /// </summary>
    /// <param name="open">
    /// Either the open rows, or the rest. The two are counted apart, so filling one does not make
    /// the other look under-sown.
    /// </param>
    private static Dictionary<FarmCrops.Crop, int> PlantedCrops(
        List<(Vector3 center, float radius)> areas, FarmGround ground, bool open = true)
    {
        var counts = new Dictionary<FarmCrops.Crop, int>();
        // Overlapping areas can return the same component twice. Distinct keeps it from being
        // counted twice.
        var seen = areas.SelectMany(a => VillageWorld.FindComponents<Plant>(a.center, a.radius, CropMask).Cast<Component>()
                .Concat(VillageWorld.FindComponents<Pickable>(a.center, a.radius, CropMask))
                .Where(c => Utils.DistanceXZ(c.transform.position, a.center) <= a.radius))
            .Distinct();
        foreach (var component in seen)
        {
            var plant = component as Plant;
            FarmCrops.Crop? crop = plant != null ? FarmCrops.CropOf(plant) : FarmCrops.CropOf(component as Pickable);
            // Only crops on the farm's own ground count, and only on the side asked for.
            if (crop == null || !IsAlive(component) || !ground.Inside(component.transform.position)
                || ground.IsOpen(component.transform.position) != open)
            {
                continue;
            }
            counts.TryGetValue(crop, out int n);
            counts[crop] = n + 1;
        }
        return counts;
    }

    /// <summary>
    /// How urgently a crop needs planting: its priority on the farm, over how many of its kind
    /// already stand.
    /// </summary>
    private static float CropNeed(Workplace farm, Dictionary<FarmCrops.Crop, int> planted, FarmCrops.Crop crop)
    {
        planted.TryGetValue(crop, out int have);
        // The +1 keeps a kind with nothing planted from dividing by zero. Example: priority 4 with
        // 3 already standing gives 1, and with none standing it gives 4.
        return (float)farm.CropPriority(crop) / (have + 1);
    }

    /// <summary>
    /// Whether sowing another of this crop keeps it to its share of the farm: its priority over
    /// the total, of what is there and this one. The total counts only crops that can be had -
    /// nothing else is sown, whatever its priority - so with only peas and onions in the stock a
    /// plot does not wait around for a share that can never be filled, while either kind alone
    /// still fills the whole farm even if its priority sits below the default.
    /// </summary>
    private static bool WithinShare(Workplace farm, Dictionary<FarmCrops.Crop, int> planted,
        Dictionary<string, int> stock, FarmCrops.Crop crop)
    {
        // The crop being asked about is always included, even without seed in stock, so its own
        // priority is always part of the sum.
        var usable = FarmCrops.All
            .Where(c => c == crop || Has(stock, c))
            .ToList();
        // The total counts only the usable kinds, so stands of a kind with no seed do not dilute
        // the shares of the kinds that can be sown.
        int total = usable.Sum(c => planted.TryGetValue(c, out int n) ? n : 0);
        float share = farm.CropPriority(crop) / (float)usable.Sum(c => farm.CropPriority(c));
        planted.TryGetValue(crop, out int have);
        // The small subtraction keeps float error from lifting an exact bound to the next integer.
        // Example: two usable kinds of equal priority give a share of 0.5. With 3 planted in all,
        // 4 counting this one, the cap is ceil(1.999) = 2, so a kind that already has 2 is
        // refused.
        return have + 1 <= Mathf.Ceil(share * (total + 1) - 0.001f);
    }

    /// <summary>
    /// Grid points over the given areas, on cultivated ground, where the crop has room to grow.
    /// </summary>
    private static List<Vector3> FreePlots(List<(Vector3 center, float radius)> areas, FarmCrops.Crop crop)
    {
        float step = FarmCrops.StepOf(crop);
        var seen = new HashSet<Vector2Int>();
        var found = new List<Vector3>();

        Vector3 position = default;
        foreach ((Vector3 center, float radius) in areas)
        {
            // The grid is anchored at multiples of step in world space, so overlapping areas
            // produce the same points and the seen set removes repeats.
            int minX = Mathf.FloorToInt((center.x - radius) / step);
            int maxX = Mathf.CeilToInt((center.x + radius) / step);
            int minZ = Mathf.FloorToInt((center.z - radius) / step);
            int maxZ = Mathf.CeilToInt((center.z + radius) / step);

            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    // The area centre's height serves only for the lookup. The real ground height
                    // is set once the point is known to be cultivated.
                    position = new Vector3(x * step, center.y, z * step);
                    if (Utils.DistanceXZ(position, center) > radius || !seen.Add(new Vector2Int(x, z)))
                    {
                        continue;
                    }

                    Heightmap heightmap = Heightmap.FindHeightmap(position);
                    if (heightmap == null || !heightmap.IsCultivated(position))
                    {
                        continue;
                    }

                    position.y = ZoneSystem.instance.GetGroundHeight(position);
                    if (!FarmCrops.HasRoom(crop, position))
                    {
                        continue;
                    }
                    found.Add(position);
                }
            }
        }

        return found;
    }

    /// <summary>Fetch the seed for the claimed plot from the farm, and give the plot up if the
    /// farm no longer has enough of it.</summary>
    private void FetchSeedsPhase(float dt, Workplace farm)
    {
        _villager.SetState(VillagerState.FetchingSeeds);
        if (_plotCrop == null)
        {
            SetPhase(WorkPhase.FindTree);
            return;
        }

        if (!ApproachPiece(dt, farm))
        {
            // The claim is dropped with the errand, or the plot stays taken for everyone else.
            if (_phaseTime > _walkTimeout + 60f)
            {
                ReleaseTree();
                SetPhase(WorkPhase.FindTree);
            }
            return;
        }
        LookAt(farm.transform.position);

        // The farm is claimed before items move, so two villagers do not change its contents at
        // once.
        if (!farm.IsInUse())
        {
            farm.ClaimForChange();

            // At least one full sowing is taken, even when SeedsPerTrip is smaller.
            int moved = MoveByName(farm.Inventory, _villager.GetInventory(), _plotCrop.SeedName,
                Mathf.Max(SeedsPerTrip, _plotCrop.SeedAmount));
            // Fewer seeds than one sowing means the plot cannot be sown, so the claim is given up
            // here.
            if (moved < _plotCrop.SeedAmount)
            {
                ReleaseTree();
                SetPhase(WorkPhase.FindTree);
                return;
            }

            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' takes {moved} {_plotCrop.SeedName} from the farm to sow.");

            SetPhase(WorkPhase.GoToPlot);
            // The walk limit allows 60 seconds plus the distance at 1.2 m/s. Example: a plot 24 m
            // away gives 80 seconds.
            _walkTimeout = 60f + Utils.DistanceXZ(_plot, base.transform.position) / 1.2f;
        }
    }

    /// <summary>Walk to the claimed plot, and sow once there or stopped close to it.</summary>
    private void GoToPlotPhase(float dt)
    {
        _villager.SetState(VillagerState.GoingToPlot);
        if (_plotCrop == null)
        {
            SetPhase(WorkPhase.FindTree);
            return;
        }

        if (Utils.DistanceXZ(_plot, base.transform.position) < SowReach)
        {
            StopMoving();
            SetPhase(WorkPhase.Sow);
            return;
        }

        bool pushed = GoTo(dt, StandingSpot(_plot, 1f), 0.3f, false);
        // The stuck time grows only while movement is being pushed and resets otherwise.
        _stuckTime = pushed ? _stuckTime + dt : 0f;
        // Stopping short of the exact point is fine here.
        if (_stuckTime > 1.5f && Utils.DistanceXZ(_plot, base.transform.position) < StoppedReach)
        {
            StopMoving();
            SetPhase(WorkPhase.Sow);
            return;
        }

        // Being stuck longer than 4 seconds, or running out of walk time, abandons the plot and
        // marks it skipped.
        if (_stuckTime > 4f || _phaseTime > _walkTimeout)
        {
            AbandonPlot(_stuckTime > 4f ? "stopped short of it" : "could not reach it");
        }
    }

    /// <summary>Plant the sapling once the tool's swing has played, falling back to the interact
    /// animation when the tool names no attack.</summary>
    private void SowPhase(ItemDrop.ItemData? cultivator)
    {
        if (_plotCrop == null || cultivator == null)
        {
            ReleaseTree();
            SetPhase(WorkPhase.FindTree);
            return;
        }

        _villager.SetState(VillagerState.Sowing);
        StopMoving();
        LookAt(_plot);

        if (!_acted)
        {
            _acted = true;
            string? animation = cultivator.m_shared.m_attack != null ? cultivator.m_shared.m_attack.m_attackAnimation : null;
            m_character.GetZAnim().SetTrigger(string.IsNullOrEmpty(animation) ? "interact" : animation);
        }

        // The planting waits for the swing to play out, and higher job speed shortens the wait.
        if (_phaseTime < 0.8f / _villager.JobSpeed)
        {
            return;
        }

        // Crop and plot are held in locals so they stay at hand after the claim is released.
        FarmCrops.Crop crop = _plotCrop;
        Vector3 position = _plot;
        // Only a plot within 0.3 m of a recorded harvest, or a forced replant, gets the looser
        // room test.
        bool replant = _replant.Any(r => Utils.DistanceXZ(r.Position, position) < 0.3f) || _replantNow;
        ReleaseTree();
        string? refused = SowAt(crop, position, replant);
        if (refused == null)
        {
            _replant.RemoveAll(r => Utils.DistanceXZ(r.Position, position) < 0.3f);
        }
        else
        {
            // A place that refuses a plant (a roof, a barrel, a rock) is still a plot in the
            // player's farm, and without a mark it is offered again on the next round.
            s_skippedPlots[PlotKey(position)] = Time.time + 300f;
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' cannot sow {crop.Sapling.name} at {position:F1}: {refused}.");
        }
        _replantNow = false;
        SetPhase(WorkPhase.FindTree);
    }

    /// <summary>
    /// Plant a sapling at <paramref name="position"/> from the seed the villager carries; the seed
    /// leaves the pack only once the plant goes in.
    /// </summary>
    /// <returns>Why nothing was planted, or null when something was.</returns>
    private string? SowAt(FarmCrops.Crop crop, Vector3 position, bool replant)
    {
        Inventory pack = _villager.GetInventory();
        if (CountByName(pack, crop.SeedName) < crop.SeedAmount)
        {
            return $"no {crop.SeedName} in hand";
        }
        if (!FarmCrops.CanGrowAt(crop, position))
        {
            return "the ground is not tilled, has a roof, or is the wrong biome";
        }
        // A replacement only needs the spot itself to be free, since the plant it replaces had
        // room there; a new plant needs the crop's full spacing.
        if (replant ? !FarmCrops.IsFree(position, 0.2f) : !FarmCrops.HasRoom(crop, position))
        {
            return "no room to grow";
        }

        // Seed is removed only after every check has passed, so a refused sowing keeps it in the
        // pack.
        RemoveByName(pack, crop.SeedName, crop.SeedAmount);
        // Each sapling gets a random facing around the vertical axis.
        Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        var instance = Object.Instantiate(crop.Sapling, position, rotation);
        crop.Piece.m_placeEffect.Create(position, rotation, instance.transform);
        _swingsSinceDelivery++;
        _sownCount++;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' sows {crop.Sapling.name} at {position:F1} ({_sownCount} sown since loaded).");
        return null;
    }

    /// <summary>Mark a plot as claimed by this villager so others skip it in their search.</summary>
    private void ReservePlot(Vector3 position, FarmCrops.Crop crop)
    {
        _plot = position;
        _plotCrop = crop;
        _plotReserved = true;
        s_reservedPlots.Add(PlotKey(position));
    }

    /// <summary>Release the claim on the current plot so another villager may take it.</summary>
    private void ReleasePlot()
    {
        // Only a plot this villager actually claimed is removed, so another villager's claim on
        // the same key is not freed.
        if (_plotReserved)
        {
            s_reservedPlots.Remove(PlotKey(_plot));
        }
        _plotReserved = false;
        _plotCrop = null;
    }

    /// <summary>Give up on the current plot without sowing it, forgetting it for a while.</summary>
    private void AbandonPlot(string reason)
    {
        // Skipped for a while, or the very next search walks straight back and fails the same way.
        s_skippedPlots[PlotKey(_plot)] = Time.time + 300f;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' gives up sowing at {_plot:F1} ({reason}).");
        ReleaseTree();
        SetPhase(WorkPhase.FindTree);
    }

    /// <summary>Quantize a sowing point to a quarter-metre grid, for the claimed and skipped
    /// plot tables.</summary>
    private static Vector3Int PlotKey(Vector3 position)
    {
        // Example: x = 1.13 becomes round(4.52) = 5. Height is ignored, so points stacked
        // vertically share a key.
        return new Vector3Int(Mathf.RoundToInt(position.x * 4f), 0, Mathf.RoundToInt(position.z * 4f));
    }

    /// <summary>Carry the harvest back to the farm and stow it before sowing again.</summary>
    private void FarmDeliverPhase(float dt, Workplace farm)
    {
        if (_villager.GetCarriedItems().Count == 0)
        {
            // Nothing carried: return the axe and go on.
            DrainAxe(farm, _swingsSinceDelivery);
            SetPhase(WorkPhase.FindTree);
            return;
        }
        _villager.SetState(VillagerState.Delivering);

        if (!ApproachPiece(dt, farm))
        {
            return;
        }
        LookAt(farm.transform.position);

        _workTimer -= dt;
        if (_workTimer <= 0f && !farm.IsInUse())
        {
            // Storing is retried every 2 seconds while the farm is in use.
            _workTimer = 2f;
            farm.ClaimForChange();

            StoreInto(farm, _villager.GetCarriedItems());
            DrainAxe(farm, _swingsSinceDelivery);

            if (_villager.GetCarriedItems().Count > 0)
            {
                // The storage is full: wait with the load before trying again.
                _villager.SetState(VillagerState.LodgeFull);
                // A full storage waits 10 seconds before the next try, keeping the load.
                _workTimer = 10f;
                return;
            }
            SetPhase(WorkPhase.FindTree);
        }
    }

    /// <summary>
    /// Move as much as possible of <paramref name="items"/> into <paramref name="storage"/>, keeping
    /// what does not fit. Returns how much was stored.
    /// </summary>
    private int StoreInto(VillageStorage storage, IEnumerable<ItemDrop.ItemData> items)
    {
        Inventory pack = _villager.GetInventory();
        int moved = 0;
        // The list is copied first because items are removed from the pack while looping.
        foreach (ItemDrop.ItemData item in items.ToList())
        {
            // Only the part that fits is cloned and stored, and the rest stays in the pack.
            int room = Mathf.Min(storage.FreeSpaceFor(item), item.m_stack);
            if (room <= 0)
            {
                continue;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = room;
            if (storage.Inventory.AddItem(part))
            {
                // The pack loses items only after the storage has accepted them, so nothing
                // vanishes on a failed add.
                pack.RemoveItem(item, room);
                moved += room;
            }
        }
        return moved;
    }
}
