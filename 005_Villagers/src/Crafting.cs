/*
 * Builds a per-village crafting queue and carries out crafts paid from the village's containers.
 * Queue lists one tool order each for Woodcutter and Miner when no usable tool of that kind is in
 * the chests or on the stone's villagers, then orders for Job Board targets. For each prefab,
 * Evaluate picks a recipe and records why it is blocked. NextReady hands out the first ready order
 * that is not claimed, and Claim and Release mark an order as in progress in the shared _claimed
 * set. Craft checks the materials again, chooses where the product goes before removing anything,
 * pays from writable chests and then storage boxes, and stores or drops the result.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    // Villagers craft missing tools and what the Job Board asks for, paying the recipe out of
    // the village's chests and storage boxes. Off by default.
    public static class Crafting
    {
        public static bool Enabled = false;

        /// <summary>
        /// A null blocker means the order is ready; otherwise blocker is the reason shown after
        /// "blocked:" in the status line.
        /// </summary>
        public class Order { public string prefab, why, blocker; public Recipe recipe; public CraftingStation station; public bool Ready => blocker == null; }

        // An order is claimed per village stone and prefab.
        static string Key(VillageStone s, string prefab) => s.GetInstanceID() + "|" + prefab;
        /// <summary>
        /// Returns false when this stone already holds a claim on this prefab, because HashSet.Add
        /// rejects a duplicate key.
        /// </summary>
        public static bool Claim(VillageStone s, Order o) => _claimed.Add(Key(s, o.prefab));
        public static void Release(VillageStone s, string prefab) => _claimed.Remove(Key(s, prefab));
        public static bool Claimed(VillageStone s, string prefab) => _claimed.Contains(Key(s, prefab));
        /// <summary>
        /// Shared by all stones and held only in memory; keys use Unity instance IDs.
        /// </summary>
        static readonly HashSet<string> _claimed = new HashSet<string>();

        /// <summary>
        /// Matches on the product's prefab name and skips null or disabled recipes.
        /// </summary>
        static IEnumerable<Recipe> RecipesFor(string prefab) =>
            ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item && r.m_item.name == prefab);

        /// <summary>
        /// Have reads the stone from this field instead of taking a parameter, so Missing sets it
        /// first; when it is null, only chests are counted.
        /// </summary>
        static VillageStone _cs;
        /// <summary>
        /// Counts by the shared item name across all given chests plus the stone's storage boxes.
        /// For example, 6 Wood in a chest and 4 in a box gives 10.
        /// </summary>
        static int Have(List<Container> ch, ItemDrop it) =>
            ch.Sum(c => c.GetInventory().CountItems(it.m_itemData.m_shared.m_name)) +
            (_cs ? StorageBox.Count(_cs, it.m_itemData.m_shared.m_name) : 0);

        /// <summary>
        /// Returns null for recipes with no station. Otherwise it returns the first collider within
        /// the stone's radius whose parent station has the same name and a level of at least max(1,
        /// m_minStationLevel), so a minimum level of 0 still needs level 1.
        /// </summary>
        public static CraftingStation Station(VillageStone s, Recipe r)
        {
            if (!r.m_craftingStation) return null;
            return Physics.OverlapSphere(s.transform.position, s.Radius)
                .Select(c => c.GetComponentInParent<CraftingStation>())
                .FirstOrDefault(cs => cs && cs.m_name == r.m_craftingStation.m_name &&
                    !(cs.GetLevel() < Mathf.Max(1, r.m_minStationLevel)));
        }

        // Is every resource present somewhere (vanilla chests or the mod boxes' ledgers)?
        // Null means craftable now; a string is the shortfall for the status line.
        static string Missing(VillageStone s, Recipe r)
        {
            _cs = s; var ch = s.Chests().ToList();
            // Resources with no item or an amount of 0 or less are ignored. Have is run again in
            // the Select to build the shortfall text.
            var miss = r.m_resources.Where(q => q.m_resItem && q.m_amount > 0 && Have(ch, q.m_resItem) < q.m_amount)
                .Select(q => $"{q.m_resItem.name} {Have(ch, q.m_resItem)}/{q.m_amount}").ToList();
            // For example, 3 of 10 Wood and 0 of 2 Stone give "needs Wood 3/10, Stone 0/2".
            return miss.Count == 0 ? null : "needs " + string.Join(", ", miss.ToArray());
        }

        // A prefab can have several recipes: the first ready one wins, otherwise the first one.
        static Order Evaluate(VillageStone s, string prefab, string why)
        {
            // Stays null when no enabled recipe makes the prefab, and callers drop null orders.
            Order best = null;
            foreach (var r in RecipesFor(prefab))
            {
                var o = new Order { prefab = prefab, why = why, recipe = r };
                if (r.m_craftingStation)
                {
                    o.station = Station(s, r);
                    if (!o.station)
                        o.blocker = $"no {Localization.instance.Localize(r.m_craftingStation.m_name)} lvl {Mathf.Max(1, r.m_minStationLevel)} in village";
                }
                // Materials are checked only when a needed station was found, so a missing station
                // is the blocker that gets reported.
                if (o.blocker == null) o.blocker = Missing(s, r);
                // A ready recipe replaces a blocked best. Among equals the earlier recipe stays.
                if (best == null || (o.Ready && !best.Ready)) best = o;
            }
            return best;
        }

        // Orders for this village's villagers, in preference order. Tools outrank Job Board targets.
        static bool Usable(ItemDrop.ItemData i, Job j) => HumanBody.IsTool(i, j) && (!i.m_shared.m_useDurability || i.m_durability > 0f);
        public static List<Order> Queue(VillageStone s)
        {
            var out_ = new List<Order>();
            var chests = s.Chests().ToList();
            // A villager belongs to this stone when this stone is the nearest one to its position.
            var mine = VillagersApi.AllVillagers().Where(v => VillageStone.Nearest(v.transform.position) == s).ToList();
            foreach (Job j in new[] { Job.Woodcutter, Job.Miner })
            {
                // Any usable tool of this kind in the chests or on a villager means no order for
                // this job.
                bool have = chests.Any(c => c.GetInventory().GetAllItems().Any(i => Usable(i, j)))
                         || mine.Any(v => v.Body.GetInventory().GetAllItems().Any(i => Usable(i, j)));
                if (have) continue;
                // Only changes the reason text: "tool broken" when some villager carries a tool of
                // this kind, otherwise "no tool".
                bool broken = mine.Any(v => v.Body.GetInventory().GetAllItems().Any(i => HumanBody.IsTool(i, j)));
                // Each tool prefab is evaluated once, even if several recipes make it.
                var cands = ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item && HumanBody.IsTool(r.m_item.m_itemData, j))
                    .Select(r => r.m_item.name).Distinct().Select(p => Evaluate(s, p, broken ? $"{j} tool broken" : $"no {j} tool"))
                    .Where(o => o != null).ToList();
                // a craftable piece first, best score first; otherwise the best blocked one, so
                // the shortfall still shows in the queue.
                var pick = cands.OrderByDescending(o => o.Ready).ThenByDescending(o => HumanBody.Score(o.recipe.m_item.m_itemData)).ToList();
                // At most one tool order per job, taken from the top of this sort.
                if (pick.Count > 0) out_.Add(pick[0]);
            }
            // then whatever the Job Board is short of
            var board = JobBoard.For(s);
            // Targets are visited by need, highest first. A need of 0 or a max of 0 or less gives
            // no order.
            if (board)
                foreach (var kv in board.Targets().OrderByDescending(k => JobBoard.Need(s, k.Key)))
                {
                    int need = JobBoard.Need(s, kv.Key);
                    if (need == 0 || kv.Value.max <= 0) continue;
                    // The reason shows the minimum when need is 2 and the maximum otherwise, e.g.
                    // stock 3 with min 5 gives "Job Board 3/5 min".
                    var o = Evaluate(s, kv.Key, $"Job Board {JobBoard.StockOf(s, kv.Key)}/{(need == 2 ? kv.Value.min + " min" : kv.Value.max + " max")}");
                    // A prefab already queued as a tool is not added again.
                    if (o != null && !out_.Any(x => x.prefab == o.prefab)) out_.Add(o);
                }
            return out_;
        }

        /// <summary>
        /// Rebuilds the whole queue on every call.
        /// </summary>
        public static Order NextReady(VillageStone s) => Queue(s).FirstOrDefault(o => o.Ready && !Claimed(s, o.prefab));

        // Pay the recipe out of the village's chests, put the product in one of them.
        public static bool Craft(VillageStone s, Order o, string who)
        {
            // Materials may have been used since the order was queued, so they are checked again
            // before anything is removed.
            if (Missing(s, o.recipe) != null) { ZLog.Log($"[Villagers] {who}: craft {o.prefab} cancelled, materials gone"); return false; }
            // This copy only asks ChestFor whether some chest has room for the full stack.
            var made = o.recipe.m_item.m_itemData.Clone(); made.m_stack = Mathf.Max(1, o.recipe.m_amount);
            // A mod box that accepts the product first; a vanilla chest with room otherwise.
            string boxWhy;
            var mbox = StorageBox.Accepting(s, o.recipe.m_item.gameObject.name, s.transform.position, null, out boxWhy);
            var toChest = mbox ? null : s.ChestFor(made);
            // no mod box and no chest with room for the whole stack => skip the order rather
            // than consume the mats and drop the result.
            if (!mbox && !toChest)
            {
                ZLog.Log($"[Villagers] {who}: craft {o.prefab} skipped - nowhere to store the output ({boxWhy}, no vanilla chest with space)");
                return false;
            }

            // Each resource is paid from writable chests in order, taking as much as each holds
            // until the amount is covered.
            foreach (var q in o.recipe.m_resources)
            {
                if (!q.m_resItem || q.m_amount <= 0) continue;
                int left = q.m_amount;
                string nm = q.m_resItem.m_itemData.m_shared.m_name;
                foreach (var c in s.WritableChests())
                {
                    var inv = c.GetInventory();
                    int t = Mathf.Min(left, inv.CountItems(nm));
                    if (t > 0) { inv.RemoveItem(nm, t); left -= t; ItemLog.TookName(who, nm, t, c); }
                    if (left <= 0) break;
                }
                // Whatever the chests could not cover is taken from the storage boxes, minus what
                // Take reports.
                if (left > 0) left -= StorageBox.Take(s, nm, left, who + " (craft)");
            }

            // A fresh copy at quality 1 and full durability, with the crafter's name, is what gets
            // stored.
            var item = o.recipe.m_item.m_itemData.Clone();
            item.m_dropPrefab = o.recipe.m_item.gameObject;
            item.m_stack = Mathf.Max(1, o.recipe.m_amount); item.m_quality = 1; item.m_durability = item.GetMaxDurability();
            item.m_crafterName = who;
            string stationName = o.station ? Localization.instance.Localize(o.station.m_name) : "by hand";
            Container cc = null; int added = 0;
            // ServerAdd's return value is how many went into the box; any remainder falls through
            // to a chest.
            if (mbox)
                added = mbox.ServerAdd(o.recipe.m_item.gameObject.name, item.m_stack, 1, who + " (craft)");
            // For example, 3 made with 2 accepted by the box leaves 1 for a chest, or it is
            // dropped above the station or the stone.
            if (added < item.m_stack)
            {
                item.m_stack -= added;
                cc = s.ChestFor(item);
                if (cc) { cc.GetInventory().AddItem(item); ItemLog.Put(who, item, item.m_stack, cc); }
                else ItemDrop.DropItem(item, item.m_stack, (o.station ? o.station.transform.position : s.transform.position) + Vector3.up, Quaternion.identity);
            }
            // The craft effect plays only when a station was used.
            o.station?.m_craftItemDoneEffects?.Create(o.station.transform.position, Quaternion.identity);
            ZLog.Log($"[Villagers] {who} crafted {item.m_stack}x {o.prefab} at {stationName} ({o.why}) -> {(added > 0 ? "mod box #" + mbox.Id + " (" + boxWhy + ")" + (cc ? " + chest" : "") : cc ? "chest" : "dropped, nowhere to store")}");
            return true;
        }

        public static string StatusLine(VillageStone s)
        {
            var q = Queue(s);
            // Otherwise each order gets its own line, marked CRAFTING when claimed, ready, or with
            // its blocker.
            if (q.Count == 0) return "\nCraft queue: empty";
            return "\nCraft queue:" + string.Join("", q.Select(o => "\n  " + o.prefab + " [" + o.why + "] " + (Claimed(s, o.prefab) ? "CRAFTING" : o.Ready ? "ready" : "blocked: " + o.blocker)).ToArray());
        }
    }
}
