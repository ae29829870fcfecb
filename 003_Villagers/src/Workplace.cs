/*
 * Turns one building script into the workplace of five jobs, chosen by its JobKind, and keeps the
 * building's settings in its ZDO as strings and floats stored under hashed keys. The product
 * choice and progress, the farm's crop priorities, the stoker's ignored machines and the
 * remembered work targets are read back and parsed on each access, and ClaimForChange is called
 * before each ZDO write. Tool choice filters the building's inventory by job, then ranks by tier
 * and power, and that choice feeds DescribeWork, the farm lines and the hover text. GetHoverLines
 * branches by job into FarmLines, StokerLines, CaretakerLines or the tool-and-product lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// The building a villager works in, as a job: a Woodcutter's Lodge, a Stonecutter's Quarry,
    /// a Village Farm, a Stoker's Shed or a Caretaker's Workshop.
    /// It keeps the chosen product and its progress, the farm's crop priorities, the machines
    /// a stoker leaves alone and the remembered work targets, and picks the best tool it holds.
    /// The instance doubles as the building's VillageStorage.
    /// </summary>
    public class Workplace : VillageStorage
    {
        /// <summary>
        /// the job this building serves; the title properties, the tool rules and the hover
        /// branches all read it, and the switches below treat any kind other than Stonecutter,
        /// Farmer, Stoker or Caretaker as the woodcutter's case.
        /// </summary>
        public JobKind m_kind;

        internal JobKind Kind
        {
            get { return m_kind; }
        }

        internal string WorkerTitle
        {
            get { return WorkerTitleOf(Kind); }
        }

        internal string ToolName
        {
            get { return ToolNameOf(Kind); }
        }

        internal string Title
        {
            get { return TitleOf(Kind); }
        }

        /// <summary>
        /// values are stored under the stable hashes of these strings, so changing a string leaves
        /// the values saved under the old hash unread.
        /// </summary>
        private static readonly int ZdoProduct = "velsavik_workplace_product".GetStableHashCode();
        private static readonly int ZdoProgress = "velsavik_workplace_progress".GetStableHashCode();
        /// <summary>
        /// holds the remembered targets of any job, not only a lodge's trees; RememberTargets
        /// writes it and RememberedPrefabs reads it.
        /// </summary>
        private static readonly int ForestKey = "velsavik_lodge_forest".GetStableHashCode();
        /// <summary>
        /// holds "name:priority" pairs joined by ';', written by SetCropPriority and parsed by
        /// CropPriorities.
        /// </summary>
        private static readonly int ZdoCropPriorities = "velsavik_farm_priorities".GetStableHashCode();

        /// <summary>
        /// The name of the child that marks where the work is done.
        /// </summary>
        internal const string WorkSpotName = "villagers_work_spot";

        /// <summary>
        /// the cached marker child; it stays null when no child matches, so the search runs again
        /// on each read of WorkSpot.
        /// </summary>
        private Transform _workSpot;

        internal WorkProducts.Product SelectedProduct
        {
            // the stored choice, or the first product of the job
            get
            {
                ZDO zdo = VillageWorld.GetZdo(this);
                string name = zdo != null ? zdo.GetString(ZdoProduct, "") : "";
                // when Find gives null for the stored name, the job's first product is used, and
                // the result is null only if the job lists no products.
                return WorkProducts.Find(Kind, name) ?? WorkProducts.All(Kind).FirstOrDefault();
            }
        }

        internal float Progress // the progress toward the next product
        {
            get
            {
                ZDO zdo = VillageWorld.GetZdo(this);
                return zdo == null ? 0f : zdo.GetFloat(ZdoProgress, 0f);
            }
            set
            {
                ZDO zdo = VillageWorld.GetZdo(this);
                // nothing is written without a ZDO, while IsInUse reports true, or when the change
                // is 0.01 or less; a stored 0.500 with a new 0.508 keeps 0.500, while 0.520 is
                // written.
                if (zdo != null && !IsInUse() && Mathf.Abs(zdo.GetFloat(ZdoProgress, 0f) - value) > 0.01f) // only when the stored value changes
                {
                    ClaimForChange();
                    zdo.Set(ZdoProgress, value);
                }
            }
        }

        // where the work spot is: the child named "villagers_work_spot", or just above the building
        internal Vector3 WorkSpot
        {
            get
            {
                if (_workSpot == null)
                {
                    // the true argument makes the search include inactive children, and the first
                    // child with the marker name is taken.
                    _workSpot = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == WorkSpotName);
                }

                // with no marker child the spot is 0.6 units above the building's origin, in world
                // space.
                return _workSpot != null ? _workSpot.position : transform.position + Vector3.up * 0.6f;
            }
        }

        internal bool IsSelected(WorkProducts.Product product)
        {
            // compares against the effective selection, so the fallback first product counts as
            // selected when nothing is stored.
            return SelectedProduct == product;
        }

        internal void Select(WorkProducts.Product product)
        {
            // a null or already selected product leaves the ZDO untouched, so selecting the same
            // product again does not reset progress.
            if (product != null && !IsSelected(product))
            {
                ClaimForChange();
                ZDO zdo = VillageWorld.GetZdo(this);
                if (zdo != null) zdo.Set(ZdoProduct, product.Name);
                // switching products discards the progress made toward the previous one.
                if (zdo != null) zdo.Set(ZdoProgress, 0f); // starts on the new product
            }
        }

        // the per-crop farm priority (1 lowest .. 5; default 3)

        internal const int MinCropPriority = 1;
        internal const int MaxCropPriority = 5;
        internal const int DefaultCropPriority = 3;

        /// <summary>
        /// builds the map anew from the stored string on each call: "a:2;b:9;c;d:x" gives a=2 and
        /// b=5 after clamping, while "c" (no colon) and "d:x" (not a number) are dropped.
        /// </summary>
        private Dictionary<string, int> CropPriorities()
        {
            Dictionary<string, int> map = new Dictionary<string, int>();
            ZDO zdo = VillageWorld.GetZdo(this);
            string stored = zdo != null ? zdo.GetString(ZdoCropPriorities, "") : "";
            foreach (string pair in stored.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], out int value))
                {
                    // a name that appears twice keeps its last value, because the indexer
                    // overwrites.
                    map[parts[0]] = Mathf.Clamp(value, MinCropPriority, MaxCropPriority);
                }
            }

            return map;
        }

        internal int CropPriority(FarmCrops.Crop crop)
        {
            // entries are keyed by the crop's sapling prefab name; a null crop or a name with no
            // entry gives the default 3.
            return crop != null && CropPriorities().TryGetValue(crop.Sapling.name, out int value)
                ? value : DefaultCropPriority;
        }

        internal void SetCropPriority(FarmCrops.Crop crop, int priority)
        {
            ZDO zdo = VillageWorld.GetZdo(this);
            if (crop == null || zdo == null)
            {
                return;
            }

            // requests outside the range are clamped first, so 0 becomes 1 and 8 becomes 5.
            priority = Mathf.Clamp(priority, MinCropPriority, MaxCropPriority);
            Dictionary<string, int> map = CropPriorities();
            // previous is read through CropPriority, which parses the ZDO string a second time.
            int previous = CropPriority(crop);
            if (previous != priority)
            {
                map[crop.Sapling.name] = priority;
                ClaimForChange();
                // entries at the default are left out and the rest are sorted by name, so setting
                // b to 3 in {a:4, b:2} stores just "a:4", and a farm with every crop at the
                // default stores an empty string.
                zdo.Set(ZdoCropPriorities, string.Join(";", map.Where(p => p.Value != DefaultCropPriority)
                    .OrderBy(p => p.Key).Select(p => string.Format("{0}:{1}", p.Key, p.Value))));
            }

            // the log line runs whether or not the value changed, and it shows the string as it is
            // stored afterwards.
            VillagersPlugin.Log.LogInfo(string.Format("Farm priority of {0}: {1} -> {2}, stored '{3}'.",
                crop.Sapling.name, previous, priority, zdo.GetString(ZdoCropPriorities, "")));
        }

        // the Stoker's Shed's ZDO-synced list of machines it does not tend,
        // keyed by the machine's owner and id

        private static readonly int ZdoIgnoredStations = "velsavik_stoker_ignored".GetStableHashCode();

        /// <summary>
        /// splits the stored ';'-joined keys into a set; with no ZDO or an empty string the set is
        /// empty, so every machine counts as tended.
        /// </summary>
        private HashSet<string> IgnoredStations()
        {
            ZDO zdo = VillageWorld.GetZdo(this);
            return new HashSet<string>((zdo != null ? zdo.GetString(ZdoIgnoredStations, "") : "")
                .Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        private static string StationKey(Smelter station)
        {
            // the key comes from the ZDOID of the ZNetView on the station or one of its parents,
            // as "UserID:ID", for example "12:345".
            ZDOID id = VillageWorld.GetId(station.GetComponentInParent<ZNetView>());
            return string.Format("{0}:{1}", id.UserID, id.ID);
        }

        internal bool IsTended(Smelter station)
        {
            // tended is the default: only stations whose key is in the ignored set are left out.
            return !IgnoredStations().Contains(StationKey(station));
        }

        internal void SetTended(Smelter station, bool tended)
        {
            ZDO zdo = VillageWorld.GetZdo(this);
            HashSet<string> ignored = IgnoredStations();
            // Remove and Add report whether the set changed, so a station already in the wanted
            // state skips the write and the log; with no ZDO the set is not touched at all.
            if (zdo != null && (tended ? ignored.Remove(StationKey(station)) : ignored.Add(StationKey(station))))
            {
                ClaimForChange();
                // the set is joined in its enumeration order, not sorted as the crop and target
                // strings are.
                zdo.Set(ZdoIgnoredStations, string.Join(";", ignored));
                VillagersPlugin.Log.LogInfo(string.Format("Stoker's shed at {0:F0}: {1} at {2:F0} is now {3}.",
                    transform.position, StokerStations.DisplayName(station), station.transform.position,
                    tended ? "tended" : "ignored"));
            }
        }

        // stokers and caretakers work without a tool

        internal static bool NeedsNoTool(JobKind kind)
        {
            // IsUsableTool checks this first, so for these two jobs GetBestTool never finds a
            // tool.
            return kind == JobKind.Stoker || kind == JobKind.Caretaker;
        }

        // how many of a prefab the building holds
        internal int CountItem(string prefabName)
        {
            Inventory inventory = Inventory;
            // sums the stack sizes of every slot whose drop prefab has this name, so stacks of 20
            // and 15 give 35; items without a drop prefab are not counted.
            return inventory == null ? 0 : inventory.GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).Sum(i => i.m_stack);
        }

        // room for one more piece of the product
        internal bool HasRoomFor(WorkProducts.Product product)
        {
            // FreeSpaceFor comes from the storage base class; room for one unit of the product's
            // item is enough.
            return FreeSpaceFor(product.Data) >= 1;
        }

        // the selected product, unless the tool's tier is too low for it or there is no room for it
        internal WorkProducts.Product CurrentProduct(int toolTier)
        {
            WorkProducts.Product product = SelectedProduct;
            // null tells the caller not to produce: the job has no product, the product's tier is
            // above toolTier, or there is no room; a tier 2 product with a tier 1 tool gives null.
            return product == null || product.Tier > toolTier || !HasRoomFor(product) ? null : product;
        }

        // the panel's job line: the product, the speed and the progress,
        // or the reason it is stopped
        internal string DescribeWork(ItemDrop.ItemData tool)
        {
            WorkProducts.Product product = SelectedProduct;
            if (product == null)
            {
                return "<color=#FFB060>Nothing it can make: check the config</color>";
            }

            string line = string.Format("Makes {0} (one every {1:0} s)", product.Label, product.Seconds);
            // with no tool the line stops after the product and its speed.
            if (tool == null)
            {
                return line;
            }

            // a tier shortfall is reported before a lack of room, and the progress line is shown
            // only when both checks pass.
            if (product.Tier > tool.m_shared.m_toolTier)
            {
                return string.Format("{0}\n<color=#FFB060>Needs a better {1} (tier {2})</color>",
                    line, ToolName, product.Tier);
            }

            if (!HasRoomFor(product))
            {
                return line + "\n<color=#FFB060>No room inside</color>";
            }

            // Progress is a fraction, so a stored 0.42 shows as "42%".
            return string.Format("{0}\nNext piece: {1:0}%", line, Progress * 100f);
        }

        // adds the child named "villagers_work_spot" that marks where the work is done
        internal static void AddWorkSpot(Transform parent, Vector3 localPosition)
        {
            GameObject spot = new GameObject(WorkSpotName);
            // worldPositionStays is false, and the local position set next is taken relative to
            // the parent; WorkSpot later finds this object by its name.
            spot.transform.SetParent(parent, false);
            spot.transform.localPosition = localPosition;
        }

        // every job building shares this script: the worker's title, the tool and the building's name by job

        internal static string WorkerTitleOf(JobKind kind)
        {
            // each of these three switches sends Woodcutter and any unlisted kind to its default
            // branch.
            switch (kind)
            {
                                case JobKind.Stonecutter: return "Stonecutter";
                case JobKind.Farmer: return "Farmer";
                case JobKind.Stoker: return "Stoker";
                case JobKind.Caretaker: return "Caretaker";
                                default: return "Woodcutter";
            }
        }

        internal static string ToolNameOf(JobKind kind)
        {
            switch (kind)
            {
                                case JobKind.Stonecutter: return "pickaxe";
                case JobKind.Farmer: return "cultivator";
                case JobKind.Stoker:
                // the two jobs that work by hand share the label "nothing".
                case JobKind.Caretaker: return "nothing";
                                default: return "axe";
            }
        }

        internal static string TitleOf(JobKind kind)
        {
            switch (kind)
            {
                                case JobKind.Stonecutter: return "Stonecutter's Quarry";
                case JobKind.Farmer: return "Village Farm";
                case JobKind.Stoker: return "Stoker's Shed";
                case JobKind.Caretaker: return "Caretaker's Workshop";
                                default: return "Woodcutter's Lodge";
            }
        }

        // the best tool the building holds: highest tier, then most power
        internal ItemDrop.ItemData GetBestTool()
        {
            Inventory inventory = Inventory;
            if (inventory == null) return null;

            // tools failing IsUsableTool are dropped, and the rest are ranked by tier with
            // ToolPower breaking ties, so a tier 2 axe with 30 chop beats a tier 1 axe with 60;
            // the result is null when nothing qualifies.
            return inventory.GetAllItems()
                .Where(i => IsUsableTool(i, Kind))
                .OrderByDescending(i => i.m_shared.m_toolTier)
                .ThenByDescending(i => ToolPower(i, Kind))
                .FirstOrDefault();
        }

        internal ItemDrop.ItemData GetBestAxe()
        {
            // gives the same result as GetBestTool for every job, not only for woodcutters.
            return GetBestTool();
        }

        // how hard a tool of this job hits: its pickaxe damage, 1 for a cultivator, or its chop damage
        internal static float ToolPower(ItemDrop.ItemData item, JobKind kind)
        {
            if (kind == JobKind.Stonecutter) return item.GetDamage().m_pickaxe;
            // a cultivator's power is 1 or 0, so two cultivators of one tier tie, and the stable
            // ordering keeps the one earlier in the inventory.
            if (kind == JobKind.Farmer) return IsCultivator(item) ? 1f : 0f;
            return item.GetDamage().m_chop;
        }

        // a cultivator is told apart by the plant pieces of its build menu
        internal static bool IsCultivator(ItemDrop.ItemData item)
        {
            PieceTable table = item.m_shared.m_buildPieces;
            // any non-null piece in the item's build table that carries a Plant component marks it
            // as a cultivator; an item with no build table is not one.
            return table != null && table.m_pieces.Any(p => p != null && p.GetComponent<Plant>() != null);
        }

        // a tool of the job's kind that is not broken
        internal static bool IsUsableTool(ItemDrop.ItemData item, JobKind kind)
        {
            // items that do not use durability always count as intact; the others need durability
            // above zero.
            bool intact = !item.m_shared.m_useDurability || item.m_durability > 0f;

            if (NeedsNoTool(kind)) return false; // the stoker and the caretaker work with their hands

            if (kind == JobKind.Farmer)
            {
                return IsCultivator(item) & intact;
            }

            Skills.SkillType skill = kind == JobKind.Stonecutter ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
            // the item's skill must match the job and its damage of the job's type must be
            // positive, so an item with the Axes skill but zero chop damage is refused; the &
            // operator evaluates both sides.
            return (item.m_shared.m_skillType == skill && ToolPower(item, kind) > 0f) & intact;
        }

        // an axe, a pickaxe or a cultivator
        internal static bool IsTool(ItemDrop.ItemData item)
        {
            // unlike IsUsableTool, this ignores the job and the durability.
            return item.m_shared.m_skillType == Skills.SkillType.Axes
                || item.m_shared.m_skillType == Skills.SkillType.Pickaxes
                || IsCultivator(item);
        }

        // the targets around the building are remembered as prefab names and counts

        internal void RememberTargets(IEnumerable<Component> targets)
        {
            ZDO zdo = VillageWorld.GetZdo(this);
            // nothing is recorded without a ZDO or while IsInUse reports true.
            if (zdo != null && !IsInUse())
            {
                // targets are grouped by prefab name and sorted, so three trees of prefab A and
                // one of B give "A:3;B:1"; the same set in any order gives the same string, and
                // the check below then skips the write.
                string value = string.Join(";", targets.GroupBy(t => Utils.GetPrefabName(t.gameObject))
                    .OrderBy(g => g.Key).Select(g => string.Format("{0}:{1}", g.Key, g.Count())));
                if (zdo.GetString(ForestKey, "") != value)
                {
                    ClaimForChange();
                    zdo.Set(ForestKey, value);
                }
            }
        }

        internal void RememberForest(IEnumerable<TreeBase> trees)
        {
            // the trees are passed on as components, and because the key is shared, a later
            // RememberTargets call replaces them.
            RememberTargets(trees.Cast<Component>());
        }

        // one prefab per remembered target

        internal List<GameObject> RememberedPrefabs()
        {
            List<GameObject> prefabs = new List<GameObject>();
            ZDO zdo = VillageWorld.GetZdo(this);
            // with no ZDO or no ZNetScene instance the list is empty.
            if (zdo == null || ZNetScene.instance == null)
            {
                return prefabs;
            }

            foreach (string pair in zdo.GetString(ForestKey, "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                // a pair that does not split into exactly two parts, or that names a prefab
                // ZNetScene does not know, is skipped before its count is parsed; "A:3;B:1"
                // expands to A, A, A, B.
                GameObject prefab = parts.Length == 2 ? ZNetScene.instance.GetPrefab(parts[0]) : null;
                if (prefab != null && int.TryParse(parts[1], out int count))
                {
                    prefabs.AddRange(Enumerable.Repeat(prefab, count));
                }
            }

            return prefabs;
        }

        internal List<TreeBase> RememberedForest()
        {
            // remembered prefabs without a TreeBase component are dropped, so targets remembered
            // by another job may yield fewer trees or none.
            return RememberedPrefabs().Select(p => p.GetComponent<TreeBase>()).Where(t => t != null).ToList();
        }

        // the hover text: who tends the building, then the per-job lines

        internal override string GetHoverLines()
        {
            string worker = VillageWorld.WorkClaim.GetHolderName(this);
            // an empty holder name marks the building as unstaffed and turns the first line into a
            // prompt to assign the job.
            string staffed = worker.Length > 0 ? WorkerTitle + ": " + worker
                : "<color=#FFB060>No " + WorkerTitle.ToLowerInvariant()
                + ": give a villager this job (its panel or the Village Hall)</color>";
            // the zone count is looked up by this building's ZDOID and is used only in the farm
            // branch.
            int zones = WoodcuttingZone.KnownZoneCount(VillageWorld.GetId(this));
            // farm, stoker and caretaker each return early with their own lines; every other kind
            // shows the tool, the product and the panel hint.
            if (Kind == JobKind.Farmer)
            {
                return "<size=80%><color=#C8C8C8>" + staffed + "\n" + FarmLines(zones) + "</color></size>";
            }

            if (Kind == JobKind.Stoker)
            {
                return "<size=80%><color=#C8C8C8>" + staffed + "\n" + StokerLines()
                    + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Work panel")
                    + "</color></size>";
            }

            if (Kind == JobKind.Caretaker)
            {
                return "<size=80%><color=#C8C8C8>" + staffed + "\n" + CaretakerLines() + "</color></size>";
            }

            ItemDrop.ItemData tool = GetBestTool();
            string job = DescribeWork(tool)
                + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Work panel");
            // the tool name is capitalised ("pickaxe" becomes "Pickaxe"); Max(1, …) keeps the
            // divisor at least 1, and CeilToInt rounds up, so 37.2 durability of 100 shows 38%.
            string toolLine = tool == null
                ? "<color=#FFB060>Needs a " + ToolName + ": put one inside</color>"
                : string.Format("{0}{1}: {2} (tier {3}{4})", char.ToUpperInvariant(ToolName[0]), ToolName.Substring(1),
                    Localization.instance.Localize(tool.m_shared.m_name), tool.m_shared.m_toolTier,
                    tool.m_shared.m_useDurability ? string.Format(", {0}%", Mathf.CeilToInt(tool.m_durability / Mathf.Max(1f, tool.GetMaxDurability()) * 100f)) : "");
            return "<size=80%><color=#C8C8C8>" + staffed + "\n" + toolLine + "\n" + job + "</color></size>";
        }

        // the machines in reach, the ones that are ignored, and what the shed
        // holds to feed them
        internal string StokerLines()
        {
            // StokerStations.Around supplies the machines near the shed, and IsTended removes
            // those in the ignored set.
            List<Smelter> stations = StokerStations.Around(transform.position);
            List<Smelter> tended = stations.Where(IsTended).ToList();
            // three cases: no machines in range, all of them ignored, or the tended ones grouped
            // by display name, where a name seen once appears alone and a name seen twice as "2
            // name", plus the ignored count when there are any.
            string where = stations.Count == 0
                ? string.Format("<color=#FFB060>No smelter, blast furnace, charcoal kiln or eitr refinery within {0:0} m</color>",
                    ModConfig.StokerRadius.Value)
                : tended.Count == 0
                    ? string.Format("<color=#FFB060>All {0} machine(s) around are ignored</color>", stations.Count)
                    : string.Format("Tends {0} machine(s): ", tended.Count) + string.Join(", ",
                        tended.GroupBy(StokerStations.DisplayName).Select(g =>
                            g.Count() <= 1 ? g.Key : string.Format("{0} {1}", g.Count(), g.Key)))
                      + (stations.Count > tended.Count ? string.Format(" ({0} ignored)", stations.Count - tended.Count) : "");
            // items whose drop prefab StokerStations.IsInput accepts are grouped by shared name
            // with their stacks summed; with no inventory the list is empty and the prompt to add
            // fuel is shown.
            List<string> feed = (Inventory != null ? Inventory.GetAllItems() : new List<ItemDrop.ItemData>())
                .Where(i => i.m_dropPrefab != null && StokerStations.IsInput(i.m_dropPrefab.name))
                .GroupBy(i => i.m_shared.m_name)
                .Select(g => string.Format("{0} {1}", Localization.instance.Localize(g.Key), g.Sum(i => i.m_stack)))
                .ToList();
            string supplies = feed.Count > 0 ? "To feed them: " + string.Join(", ", feed)
                : "<color=#FFB060>Put ore, coal, wood... inside to feed them</color>";
            return where + "\n" + supplies;
        }

        /// <summary>
        /// time of the last recount; the starting -100 and the null cached text both make the first
        /// call recount.
        /// </summary>
        private float _careLinesTime = -100f;
        private string _careLines;

        // the fires and torches around, how many are low and which fuel is missing,
        // the damaged pieces, the worn tools and the gear inside to repair,
        // and the drawers the storehouse is sorted into;
        // recounted at most every two seconds
        internal string CaretakerLines()
        {
            // a recount at 10.0 s serves every call until 12.0 s, when the text is built again.
            if (_careLines != null && Time.time - _careLinesTime < 2f)
            {
                return _careLines;
            }

            _careLinesTime = Time.time;

            Vector3 center = transform.position;
            List<Fireplace> fires = CaretakerTasks.Fires(center);
            int wantFuel = fires.Count(CaretakerTasks.WantsFuel);
            // each fire's fuel prefab name is listed once, and only names the building holds none
            // of are kept.
            List<string> missing = fires.Select(CaretakerTasks.FuelName).Distinct().Where(n => CountItem(n) == 0).ToList();
            string lines = fires.Count == 0 ? string.Format("No fires or torches within {0:0} m", CaretakerTasks.Radius)
                : string.Format("Tends {0} fire(s) and torch(es){1}", fires.Count, wantFuel > 0 ? string.Format(", {0} low", wantFuel) : "");
            if (missing.Count > 0)
            {
                lines += "\n<color=#FFB060>Put inside to feed them: "
                    + string.Join(", ", missing.Select(n =>
                        {
                            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n) : null;
                            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                            // the prefab name is mapped to the item's shared name for
                            // localisation; if ObjectDB, the prefab or its ItemDrop is missing,
                            // the raw prefab name is used.
                            return (drop != null ? drop.m_itemData.m_shared.m_name : null) ?? n;
                        })
                        .Select(n => Localization.instance.Localize(n))) + "</color>";
            }

            int damaged = CaretakerTasks.Damaged(center).Count;
            // worn tools are counted across every source that CaretakerTasks.ToolSources finds
            // near the workshop, while repairing counts gear inside this building.
            int worn = CaretakerTasks.ToolSources(center).Sum(s => CaretakerTasks.WornIn(s).Count);
            int repairing = CaretakerTasks.WornInWorkshop(this).Count;
            lines += "\n" + string.Format("Damaged pieces: {0} · Worn tools: {1}", damaged, worn)
                + (repairing > 0 ? string.Format(" · Gear inside to repair: {0}", repairing) : "");
            // the cache is set before the drawer line, and that line is then appended to the cache
            // itself, so both parts are returned and reused.
            _careLines = lines;
            // the drawer line appears only when the SortIntoDrawers setting is on and DrawerBridge
            // reports itself available.
            if (ModConfig.SortIntoDrawers.Value && DrawerBridge.Available)
            {
                // the nearest storehouse within the job search radius is chosen, by straight-line
                // distance from this building.
                Storehouse store = VillageWorld.FindPieces<Storehouse>(center, ModConfig.JobSearchRadius.Value)
                    .OrderBy(s => Vector3.Distance(s.transform.position, center)).FirstOrDefault();
                // drawers are counted around the storehouse, not around the workshop.
                int reached = store != null ? DrawerBridge.DrawersAround(store.transform.position, ModConfig.DrawerRadius.Value).Count : 0;
                _careLines += store == null
                    ? "\n<color=#FFB060>No storehouse to sort into the drawers</color>"
                    : reached == 0
                        ? string.Format("\n<color=#FFB060>No drawers within {0:0} m of the storehouse</color>", ModConfig.DrawerRadius.Value)
                        : string.Format("\nIn the evening: storehouse into {0} drawer(s)", reached);
            }

            return _careLines;
        }

        // the cultivator, the seeds to sow with their priorities, and the fields tended
        private string FarmLines(int zones)
        {
            ItemDrop.ItemData tool = GetBestTool();
            // a missing cultivator does not stop the farm: the text says it still harvests and
            // only sowing needs the tool.
            string toolLine = tool != null
                ? "Cultivator: " + Localization.instance.Localize(tool.m_shared.m_name)
                  + (tool.m_shared.m_useDurability ? string.Format(" ({0}%)", Mathf.CeilToInt(tool.m_durability / Mathf.Max(1f, tool.GetMaxDurability()) * 100f)) : "")
                : "<color=#FFB060>No cultivator: it only harvests. Put one inside to sow</color>";
            // seeds are grouped by shared name, and each group's crop is looked up from its first
            // item; the priority suffix is added only when a crop is found, as in "name 12
            // (priority 3)".
            List<string> seeds = (Inventory != null ? Inventory.GetAllItems() : new List<ItemDrop.ItemData>())
                .Where(FarmCrops.IsSeed)
                .GroupBy(i => i.m_shared.m_name)
                .Select(g => new {
                    g,
                    crop = FarmCrops.SownFrom(FarmCrops.NameOf(g.First())).FirstOrDefault() })
                .Select(a => string.Format("{0} {1}", Localization.instance.Localize(a.g.Key), a.g.Sum(i => i.m_stack))
                    + (a.crop != null ? string.Format(" <color=#FFC85C>(priority {0})</color>", CropPriority(a.crop)) : ""))
                .ToList();
            string supplies = seeds.Count > 0 ? "Sows: " + string.Join(", ", seeds)
                : "<color=#FFB060>No seeds: put inside what to sow</color>";
            // with no known zones the farm works the tilled ground within FieldRadius instead.
            string how = zones > 0 ? string.Format("Tends {0} field(s)", zones)
                : string.Format("Tends the tilled ground within {0:0} m (no scarecrow)", ModConfig.FieldRadius.Value);
            return toolLine + "\n" + supplies + "\n" + how
                + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Crop priorities");
        }
    }
}
