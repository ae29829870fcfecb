using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Farming: ripe cultivated crops inside a settlement's radius are picked by
    /// its farmers and put back in the ground, the seed coming from the pack or
    /// the settlement storage (or for free, when FreeSeed is on).
    ///
    /// Crops that form a crop/seed pair are replanted as the seed plant while
    /// the settlement's seed stock is below its threshold (the board's target,
    /// else SeedStock), and as the food plant once it is reached.
    ///
    /// Crop -> plant comes from the plant's Plant.m_grownPrefabs and the seed
    /// from the plant's Piece.m_resources, scanned once from ZNetScene so
    /// modded crops need no table.
    /// </summary>
    public static class Farming
    {
        public static bool Enabled = true;

        // grown crop (pickable) prefab name -> planting spot (cultivated Plant)
        static Dictionary<string, GameObject> _plantFor;
        static int _mask;
        static readonly Dictionary<int, float> _claim = new Dictionary<int, float>();
                    // Seed stock below which paired crops are replanted as
                    // seed plants, unless the board sets a target.
                    public static int SeedStock = 10;
                    // Replants take no seed; SpareSeeds seed items go to the
                    // pack instead.
                    public static bool FreeSeed = true;
                    // Seed items handed out per free replant.
                    public static int SpareSeeds = 1;

        // A crop's planting spot, recorded for replanting.
        public class Spot { public Vector3 pos; public Quaternion rot; public GameObject plant; public string crop; }

        /// <summary>
        /// Builds the crop map once and caches it. An empty result is not cached, so a call made
        /// before ZNetScene has prefabs is retried later.
        /// </summary>
        static Dictionary<string, GameObject> Map()
        {
            // The Count check keeps an empty map from counting as built; a game with no crops
            // rescans on every call.
            if (_plantFor != null && _plantFor.Count > 0) return _plantFor;
            var m = new Dictionary<string, GameObject>();
            if (!ZNetScene.instance) return m;
            // placed, non-attached plants -> the pickables they grow into.
            foreach (GameObject pf in ZNetScene.instance.m_prefabs)
            {
                if (!pf) continue;
                var plant = pf.GetComponent<Plant>();
                // Plants with m_attachDistance above zero are skipped, as are plants with no grown
                // prefabs.
                if (!plant || plant.m_grownPrefabs == null || plant.m_attachDistance > 0f) continue;
                // Only prefabs with a Piece can be placed, and Seed reads the replant cost from
                // that Piece.
                if (!pf.GetComponent<Piece>()) continue;
                foreach (GameObject g in plant.m_grownPrefabs)
                {
                    if (!g) continue;
                    var pk = g.GetComponent<Pickable>();
                    // Only pickables that yield an item and never respawn count as crops. The
                    // first plant found for a crop name keeps it; later ones are ignored.
                    if (pk && pk.m_respawnTimeMinutes <= 0f && pk.m_itemPrefab
                        && !m.ContainsKey(g.name))
                        m[g.name] = pf;
                }
            }
            _plantFor = m;
            ZLog.Log("[Villagers][farm] crop map: " + string.Join(", ",
                m.Select(kv => kv.Key + "<-" + kv.Value.name).ToArray()));
            // diagnostics: what each crop drops, and what it is planted from
            foreach (var kv in m)
            {
                // Looked up by name again so the log shows what the scene prefab really drops.
                var pk = ZNetScene.instance.GetPrefab(kv.Key)?.GetComponent<Pickable>();
                var seed = Seed(kv.Value);
                if (!pk) continue;
                ZLog.Log(string.Format("[Villagers][farm] drops {0}: {1}x {2} (+extra table {3}), planted from {4}",
                    kv.Key, pk.m_amount, pk.m_itemPrefab.name,
                    pk.m_extraDrops != null && pk.m_extraDrops.m_drops != null ? pk.m_extraDrops.m_drops.Count : 0,
                    seed != null ? seed.m_amount + "x " + seed.m_resItem.name : "?"));
            }
            return m;
        }

        /// <summary>The plant prefab this pickable grows from; null when not a crop.</summary>
        public static GameObject PlantOf(Pickable pk)
        {
            // A pickable that respawns is never a crop, even when some plant grows into it.
            if (!pk || pk.m_respawnTimeMinutes > 0f) return null; // bushes regrow on their own
            Map().TryGetValue(Utils.GetPrefabName(pk.gameObject), out var pf);
            return pf;
        }
        public static bool IsCrop(Pickable pk) { return PlantOf(pk) != null; }

        /// <summary>Seed cost to replant: the first recipe requirement with an item and a positive amount.</summary>
        public static Piece.Requirement Seed(GameObject plantPf)
        {
            var piece = plantPf ? plantPf.GetComponent<Piece>() : null;
            if (!piece || piece.m_resources == null) return null;
            // Null when the plant has no usable requirement. Callers treat that as "can't
            // replant".
            return piece.m_resources.FirstOrDefault(r => r != null && r.m_resItem && r.m_amount > 0);
        }

        // Not yet picked, per the pickable's networked state.
        static bool Ripe(Pickable pk)
        {
            var nv = pk.GetComponent<ZNetView>();
            // An invalid or unreplicated view counts as not ripe, so such crops are never chosen.
            return nv && nv.IsValid() && !nv.GetZDO().GetBool(ZDOVars.s_picked);
        }

        /// <summary>Nearest ripe crop in the settlement's radius that nobody has claimed;
        /// banned ones and crops off cultivated ground that need it are skipped.</summary>
        public static Pickable FindWork(VillageStone s, Vector3 from, Func<GameObject, bool> banned)
        {
            if (!Enabled) return null;
            float now = Time.time;
            Pickable best = null;
            float bestD = float.MaxValue;
            // One crop can have several colliders, so Distinct keeps each pickable to a single
            // check.
            foreach (Pickable pk in Physics.OverlapSphere(s.transform.position, s.Radius)
                .Select(c => c.GetComponentInParent<Pickable>()).Where(p => p).Distinct())
            {
                if (!PlantOf(pk) || !Ripe(pk) || banned(pk.gameObject)) continue;
                // A claim holds until its expiry time. Expired entries stay in the table and are
                // simply ignored.
                if (_claim.TryGetValue(pk.GetInstanceID(), out var c) && c > now) continue; // someone is on it
                var plant = PlantOf(pk).GetComponent<Plant>();
                // Crops that need tilled ground are skipped once the soil is gone, since they
                // could not be put back.
                if (plant.m_needCultivatedGround)
                {
                    var hm = Heightmap.FindHeightmap(pk.transform.position);
                    if (!hm || !hm.IsCultivated(pk.transform.position)) continue;
                }
                float d = Vector3.Distance(from, pk.transform.position);
                if (d < bestD) { bestD = d; best = pk; }
            }
            return best;
        }
        public static void Claim(Pickable pk, float secs) { if (pk) _claim[pk.GetInstanceID()] = Time.time + secs; }
        public static void Release(Pickable pk) { if (pk) _claim.Remove(pk.GetInstanceID()); }

        /// <summary>Describe a crop's planting spot before the pickable is picked.</summary>
        public static Spot Record(Pickable pk)
        {
            GameObject pf = PlantOf(pk);
            if (!pf) return null;
            // Only the yaw is kept, so the new plant stands upright even if the crop was tilted.
            Vector3 f = pk.transform.rotation.eulerAngles;
            return new Spot
            {
                pos = pk.transform.position,
                rot = Quaternion.Euler(0f, f.y, 0f),
                plant = pf,
                crop = Utils.GetPrefabName(pk.gameObject)
            };
        }

        /// <summary>Why a spot can't be used again, or null when it's free.</summary>
        public static string SpotBlocked(Spot sp)
        {
            var plant = sp.plant.GetComponent<Plant>();
            if (plant.m_needCultivatedGround)
            {
                var hm = Heightmap.FindHeightmap(sp.pos);
                if (!hm || !hm.IsCultivated(sp.pos)) return "ground no longer cultivated";
            }
            // The layer mask is built on first use, once the layer names exist.
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            // Anything in the plant's grow radius can block the spot, including the crop just
            // picked unless its ZDO already shows it as picked.
            foreach (Collider c in Physics.OverlapSphere(sp.pos, plant.m_growRadius, _mask))
            {
                if (!c) continue;
                var pg = c.GetComponentInParent<Plant>();
                var pk = c.GetComponentInParent<Pickable>();
                if (pk != null && pk.GetComponent<ZNetView>() != null
                    && pk.GetComponent<ZNetView>().IsValid()
                    && pk.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked)) continue; // gone/picked
                // A healthy plant or any non-plant collider blocks the spot. Plants with another
                // status, such as not healthy, do not.
                if (!pg || pg.GetStatus() == Plant.Status.Healthy) return "no grow space (" + Utils.GetPrefabName(c.transform.root.gameObject) + ")";
            }
            return null;
        }

        // A plant prefab's crop item: its Pickable drop.
        static ItemDrop Drop(GameObject plantPf)
        {
            var plant = plantPf ? plantPf.GetComponent<Plant>() : null;
            if (plant == null || plant.m_grownPrefabs == null) return null;
            foreach (GameObject g in plant.m_grownPrefabs)
            {
                var pk = g ? g.GetComponent<Pickable>() : null;
                if (pk && pk.m_itemPrefab) return pk.m_itemPrefab.GetComponent<ItemDrop>();
            }
            return null;
        }

        /// <summary>Crop <-> seed pairs, derived like the map: a pair only counts
        /// when it is a cycle (A's fruit is B's seed, B's fruit is A's seed).</summary>
        public class Pair
        {
            public GameObject food;
            public GameObject seed;
            public ItemDrop seedItem, vegItem;
        }
        static Dictionary<string, Pair> _pairs;

        /// <summary>
        /// Cached like Map. With no pairs, the search runs again on each call.
        /// </summary>
        static Dictionary<string, Pair> Pairs()
        {
            if (_pairs != null && _pairs.Count > 0) return _pairs;
            var m = new Dictionary<string, Pair>();
            var cands = Map().Values.Distinct().ToList();
            foreach (var a in cands)
            {
                var aSeed = Seed(a);
                var aVeg = Drop(a);
                if (aSeed == null || !aVeg || aVeg.m_itemData.m_shared.m_food <= 0f) continue;
                // a crop that drops its own seed is no pair
                if (aSeed.m_resItem.gameObject.name == aVeg.gameObject.name) continue;
                foreach (var b in cands)
                {
                    if (ReferenceEquals(a, b)) continue;
                    var bSeed = Seed(b);
                    var bVeg = Drop(b);
                    if (bSeed == null || !bVeg) continue;
                    // B must be planted from A's crop, and B's crop must be A's seed. For example,
                    // food A is planted from X and drops Y, so seed plant B must be planted from Y
                    // and drop X.
                    if (bSeed.m_resItem.gameObject.name != aVeg.gameObject.name) continue;
                    if (bVeg.gameObject.name != aSeed.m_resItem.gameObject.name) continue;
                    // keyed by both prefabs, so either direction finds its pair
                    var pp = new Pair { food = a, seed = b, seedItem = aSeed.m_resItem, vegItem = aVeg };
                    // The break stops at the first match. Only a plant whose crop is food opens a
                    // pair, so the seed plant never keys it the other way round.
                    m[a.name] = pp; m[b.name] = pp; break;
                }
            }
            _pairs = m;
            ZLog.Log("[Villagers][farm] seed pairs: " + string.Join(", ",
                m.Values.Distinct().Select(x => x.food.name + "/" + x.seed.name).ToArray()));
            return m;
        }

        public static Pair PairOf(GameObject plantPf)
        {
            if (!plantPf) return null;
            Pairs().TryGetValue(plantPf.name, out var pp);
            return pp;
        }

        /// <summary>Stock a settlement shoots for in a given seed: the board's target
        /// minimum when set, else SeedStock.</summary>
        public static int Threshold(VillageStone s, string seedPrefab)
        {
            Target t;
            // A board target counts only when its minimum is positive; a zero minimum falls back
            // to SeedStock.
            if (JobBoard.TargetOf(s, seedPrefab, out t) && t.min > 0) return t.min;
            return SeedStock;
        }

        /// <summary>Put a crop back where it was. With free replant no seed is taken
        /// and spare seeds go to the pack. Otherwise a paired crop is replanted as
        /// the seed plant while the seed stock (pack plus storage) is below the
        /// threshold, and as the food plant once it is reached.</summary>
        public static string Replant(VillageStone s, Spot sp, Inventory inv, string who)
        {
            // Free replant skips the pair logic, so the same plant always goes back.
            if (FreeSeed) return PlantAt(s, sp, inv, who, free: true);
            // crop -> seed and seed -> crop swap below each other's threshold
            var pair = PairOf(sp.plant);
            string note = "";
            if (pair != null)
            {
                string sn = pair.seedItem.m_itemData.m_shared.m_name;
                // Stock is counted by display name in the pack and by prefab name in storage. For
                // example, 3 in the pack plus 4 stored is 7; against a threshold of 10, seed
                // plants are grown.
                int seeds = inv.CountItems(sn) + JobBoard.StockOf(s, pair.seedItem.gameObject.name);
                int th = Threshold(s, pair.seedItem.gameObject.name);
                bool growSeeds = seeds < th;
                var grow = growSeeds ? pair.seed : pair.food;
                note = string.Format(" [seeds {0}/{1}{2}]", seeds, th, growSeeds ? ", growing seeds" : "");
                // A fresh Spot is made so the caller's Spot keeps its original plant.
                if (!ReferenceEquals(grow, sp.plant))
                    sp = new Spot { pos = sp.pos, rot = sp.rot, plant = grow, crop = sp.crop };
            }
            string res = PlantAt(s, sp, inv, who);
            // This matches the prefix of the message PlantAt returns when it runs short of seeds.
            if (pair != null && ReferenceEquals(sp.plant, pair.seed) && res.StartsWith("not replanted: no "))
                res += " (seed stock below threshold, keeping seeds for seed plants)";
            return res + note;
        }

        static string PlantAt(VillageStone s, Spot sp, Inventory inv, string who, bool free = false)
        {
            var cost = Seed(sp.plant);
            if (cost == null) return "no seed recipe";
            // The spot is checked before any seed is taken, so a blocked spot costs nothing.
            string blocked = SpotBlocked(sp);
            if (blocked != null) return "not replanted: " + blocked;
            string item = cost.m_resItem.m_itemData.m_shared.m_name;
            int need = cost.m_amount;
            if (free)
            {
                // no seed taken: the plant is placed directly
                var go = UnityEngine.Object.Instantiate(sp.plant, sp.pos, sp.rot);
                var p = go.GetComponent<Piece>();
                if (p) p.m_placeEffect.Create(sp.pos, sp.rot, go.transform, 1f);
                int spare = SpareSeeds;
                if (spare > 0)
                {
                    var give = cost.m_resItem.m_itemData.Clone();
                    give.m_dropPrefab = cost.m_resItem.gameObject;
                    give.m_stack = spare;
                    // Spare seeds that don't fit in the pack are dropped at the spot, not lost.
                    if (!inv.AddItem(give)) ItemDrop.DropItem(give, spare, sp.pos + Vector3.up, Quaternion.identity);
                }
                return string.Format("replanted {0} (free replant item: {1} {2}, +{3} spare to pack)",
                    sp.plant.name, need, cost.m_resItem.gameObject.name, spare);
            }
            // The pack covers at most the needed amount. Storage is asked only for the rest.
            int have = Mathf.Min(need, inv.CountItems(item)); int fromStorage = 0;
            if (have < need)
            {
                fromStorage = Smelting.TakeFromStorage(s, cost.m_resItem, need - have, who);
                if (have + fromStorage < need)
                {
                    // The replant fails, but seeds already taken from storage go into the pack (or
                    // onto the ground) so none vanish.
                    if (fromStorage > 0)
                    {
                        var give = cost.m_resItem.m_itemData.Clone();
                        give.m_dropPrefab = cost.m_resItem.gameObject;
                        give.m_stack = fromStorage;
                        if (!inv.AddItem(give)) ItemDrop.DropItem(give, fromStorage, sp.pos + Vector3.up, Quaternion.identity);
                    }
                    return "not replanted: no " + cost.m_resItem.gameObject.name + " in pack or storage";
                }
            }
            // Pack seeds are removed only after enough seed is certain to exist.
            if (have > 0) inv.RemoveItem(item, have);
            var plantGo = UnityEngine.Object.Instantiate(sp.plant, sp.pos, sp.rot);
            var plantPiece = plantGo.GetComponent<Piece>();
            if (plantPiece) plantPiece.m_placeEffect.Create(sp.pos, sp.rot, plantGo.transform, 1f);
            return string.Format("replanted {0} ({1} {2} from {3})", sp.plant.name, need,
                cost.m_resItem.gameObject.name, fromStorage > 0 ? "storage" : "pack");
        }
    }
}
