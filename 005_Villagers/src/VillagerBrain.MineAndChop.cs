/*
 * Villagers here find and work gathering targets around a village stone: wild pickables, rocks,
 * stumps, trees and logs. They also decide whether mining is worth starting, keep a navmesh path
 * to the current target, and strike that target with the held tool. Every finder scans a physics
 * overlap sphere, skips blacklisted instance IDs and targets other villagers already have, and
 * ranks by distance with a bias: rocks count 5 m closer, logs 20 m closer. When a path check is
 * wanted, every candidate goes to PickReachable instead of the nearest one winning. Swing and
 * SwingPick build HitData, face and animate, damage the target and wear the tool, and a felling
 * blow switches the villager into Dodge.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

public partial class VillagerBrain
{
    /// <summary>Nearest wild pickable of `item` within r that the village still needs and no other villager is heading for.</summary>
    private GameObject? FindGroundPick(VillageStone s, string item, float r)
    {
        // An item the village does not need (NeedOf at or below zero) ends the search before any
        // physics scan.
        if (NeedOf(s, item) <= 0) return null;
        Pickable? best = null;
        // Starting at r also rejects pickables whose root lies beyond r even though one of their
        // colliders reached into the sphere.
        float bestD = r;
        // One pickable can own several colliders; mapping each to its parent Pickable and applying
        // Distinct checks it once, and the Where drops colliders with no Pickable above them.
        foreach (var pk in Physics.OverlapSphere(transform.position, r).Select(c => c.GetComponentInParent<Pickable>()).Where(p => p).Distinct())
        {
            if (!pk.m_itemPrefab || pk.m_itemPrefab!.name != item || _blacklist.Contains(pk.gameObject.GetInstanceID()) || !Wild(pk, out _)) continue;
            var nv = pk.GetComponent<ZNetView>();
            var zdo = nv ? nv.GetZDO() : null;
            // A missing ZDO or a set picked flag means there is nothing left to harvest here.
            if (zdo == null || zdo.GetBool(ZDOVars.s_picked)) continue;
            // Skipping targets another villager already holds keeps two villagers from walking to
            // the same pickable.
            if (VillagersApi.AllVillagers().Any(v => v != this && v.Target == pk.gameObject)) continue;
            float d = Vector3.Distance(transform.position, pk.transform.position);
            // The comparison is strict, so on equal distance the first pickable found is kept.
            if (d < bestD) { bestD = d; best = pk; }
        }
        if (!best) return null;
        return best!.gameObject;
    }

    /// <summary>Whether mining is worth choosing now: something minable is needed, a pickaxe is at hand,
    /// no other villager of this stone mines already (unless the village is big enough) and a rock is in range.
    /// The reason is kept in MineWhy.</summary>
    private bool WantMine(VillageStone s)
    {
        string? reason = null;

        // The stock count feeds only the log and reason texts.
        int stock = JobBoard.StockOf(s, "Stone");
        int urgency = MineUrgency(s);
        // A pickaxe counts only if it has no durability or some is left; the villager's own
        // inventory is searched first, then PeekBest over the village.
        ItemDrop.ItemData? pick = Body.GetInventory().GetAllItems()
            .FirstOrDefault(i => HumanBody.IsTool(i, Job.Miner) && (!i.m_shared.m_useDurability || i.m_durability > 0f))
            ?? HumanBody.PeekBest(s, i => HumanBody.IsTool(i, Job.Miner) && (!i.m_shared.m_useDurability || i.m_durability > 0f));
        // Another villager counts as mining when it is in Mine or GoRock and its nearest stone is
        // this one.
        bool otherMines = VillagersApi.AllVillagers().Any(v =>
            v != this && (v.St == State.Mine || v.St == State.GoRock) && VillageStone.Nearest(v.transform.position) == s);
        // Checks run in order and the first failure sets the reason. A second miner is allowed
        // once three or more villagers belong to this stone. The FindRock probe runs last, so its
        // scan is avoided when a cheaper check already fails.
        if (urgency == 0) reason = $"no target (Stone {stock} and all ores at/over max)";
        else if (pick == null) reason = "no pickaxe seen in my inventory or village chests; " + ChestDiag(s);
        else if (_noRockUntil > Time.time) reason = "no rock in range recently (retry later)";
        else if (otherMines && VillagersApi.AllVillagers().Count(v => VillageStone.Nearest(v.transform.position) == s) < 3)
            reason = "another villager is already mining";
        else if (!FindRock(s, pick.m_shared.m_toolTier, probe: true))
        {
            // The radius repeats FindRock's scan radius; a stone radius of 40 gives 52 m.
            reason = $"no minable rock within {s.Radius * 1.5f - 8f:0} m for tier {pick.m_shared.m_toolTier} {pick.m_shared.m_name.Replace("$item_", "")}";
            // This 60 s cooldown makes the earlier check skip the rock scan until it expires.
            _noRockUntil = Time.time + 60f;
        }
        // MineWhy and its timestamp are refreshed on every call, so they always describe the
        // latest decision.
        MineWhy = reason ?? "chosen";
        MineWhyT = Time.time;
        if (reason != null)
        {
            // Skipped and chosen messages share _mineLogT, so at most one mining log line appears
            // per 60 s.
            if (Time.time > _mineLogT) { _mineLogT = Time.time + 60f; ZLog.Log($"[Villagers] {Npc}: mining skipped - {reason}"); }
            return false;
        }
        if (Time.time > _mineLogT)
        {
            _mineLogT = Time.time + 60f;
            // Urgency 2 is reported as below min; any other nonzero urgency is reported as below
            // max.
            ZLog.Log($"[Villagers] {Npc}: mining chosen ({(urgency == 2 ? "below min" : "below max")}) - " +
                $"Stone {stock}, pickaxe {pick.m_shared.m_name.Replace("$item_", "")} (tier {pick.m_shared.m_toolTier})");
        }
        return true;
    }

    /// <summary>Mined items the village still needs.</summary>
    private List<string> MineNeeds(VillageStone s) => MineItems.Where(i => NeedOf(s, i) > 0).ToList();

    /// <summary>
    /// Entries without an item are dropped, and a null table or null drop list yields an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<string> Drops(DropTable? t) =>
        t?.m_drops?.Where(d => d.m_item).Select(d => d.m_item!.name) ?? Enumerable.Empty<string>();

    /// <summary>Minable rock in the village with a tier the pick can crack, dropping something the village needs.</summary>
    private GameObject? FindRock(VillageStone s, int tier, bool probe = false)
    {
        // The needed items are computed once per scan, not once per collider.
        var need = MineNeeds(s);
        GameObject? best = null;
        float bestD = float.MaxValue;
        var cands = new List<GameObject>();
        var dists = new List<float>();
        var seen = new HashSet<int>();
        // The sphere is centred on the stone, but distances below are measured from the villager.
        foreach (var col in Physics.OverlapSphere(s.transform.position, s.Radius * 1.5f - 8f))
        {
            var c = col.GetComponentInParent<MineRock5>();
            GameObject? go = null;
            // Colliders of no known kind keep go null and are skipped, so this default of 99 is
            // never compared.
            int minTier = 99;
            IEnumerable<string>? drops = null;
            int delta = 1; // rocks count 5 m closer than loose pickables
            // Kinds are tried in the order MineRock5, MineRock, Pickable, Destructible, and each
            // is looked up only when the earlier ones are absent, so a collider yields at most one
            // kind.
            var m = c ? default(MineRock) : col.GetComponentInParent<MineRock>();
            var pk = c || m ? default(Pickable) : col.GetComponentInParent<Pickable>();
            // Plain destructibles count too, when they are no tree, a pickaxe can hurt them and they drop something.
            var dr = c || m || pk ? default(Destructible) : col.GetComponentInParent<Destructible>();
            if (c) { go = c.gameObject; minTier = c.m_minToolTier; drops = Drops(c.m_dropItems); }
            else if (m) { go = m.gameObject; minTier = m.m_minToolTier; drops = Drops(m.m_dropItems); }
            else if (pk && pk.m_itemPrefab && MineItems.Contains(pk.m_itemPrefab.name))
                { go = pk.gameObject; minTier = 0; drops = new[] { pk.m_itemPrefab.name }; delta = 0; }
            else if (dr && dr.m_destructibleType != DestructibleType.Tree && dr.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                && dr.GetComponent<DropOnDestroyed>() is { } d)
                { go = dr.gameObject; minTier = dr.m_minToolTier; drops = Drops(d.m_dropWhenDestroyed); }
            // A rock the pickaxe tier cannot crack, or a blacklisted one, is skipped.
            if (!go || minTier > tier || _blacklist.Contains(go.GetInstanceID())) continue;
            // drops is set whenever go is, so the null-forgiving operator holds; the rock must
            // drop at least one needed item.
            if (!drops!.Any(d => need.Contains(d))) continue;
            // A rock 12 m away scores 7 and a loose pickable 8 m away scores 8, so the rock wins.
            float dist = Vector3.Distance(transform.position, go.transform.position) - delta * 5f;
            // In probe mode only the nearest is kept, with no reach check, which keeps WantMine
            // cheap; otherwise each object is collected once for PickReachable.
            if (!probe) { if (seen.Add(go.GetInstanceID())) { cands.Add(go); dists.Add(dist); } }
            else if (dist < bestD) { bestD = dist; best = go; }
        }
        if (!probe) return PickReachable(cands, dists, "rock");
        return best;
    }

    /// <summary>Aim at the nearest point of the hit collider; from inside it, at its bounds at chest height.</summary>
    private Vector3 AimPoint(Collider? col, GameObject t)
    {
        // Without a collider the target's pivot is used.
        if (!col) return t.transform.position;
        var p = col.ClosestPoint(transform.position);
        // ClosestPoint returns the query point itself when that point is inside the collider, so a
        // distance under 0.3 m means the villager is inside or touching it.
        if (Vector3.Distance(p, transform.position) < 0.3f)
        {
            var b = col.bounds;
            p = b.ClosestPoint(transform.position);
            if (Vector3.Distance(p, transform.position) < 0.3f) p = b.center;
            // The height is chest level clamped into the bounds: a villager at y 10 with bounds
            // from 9 to 10.5 aims at 10.5.
            p.y = Mathf.Clamp(transform.position.y + 1f, b.min.y, b.max.y);
        }
        return p;
    }

    /// <summary>Nearest enabled non-trigger collider on the target.</summary>
    private Collider? NearestCollider(GameObject t) =>
        t.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger)
            .OrderBy(c => Vector3.Distance(c.ClosestPoint(transform.position), transform.position)).FirstOrDefault();

    /// <summary>Chopping, mining, or holding a sleep or rest pose.</summary>
    private bool Working => St is State.Chop or State.Mine || (St == State.Sleep && _posed) || (St == State.Rest && _posed);

    /// <summary>Keep the navmesh path to the target or goal up to date; a target without a path is banned
    /// for a while and dropped.</summary>
    private void NavTick()
    {
        // Navigation pauses during a detour or while working; with neither target nor goal, the
        // stale path is also cleared.
        if (_detour.HasValue || Working || (!Target && !Goal.HasValue)) { if (!Target && !Goal.HasValue) NavI.Clear(); return; }
        // At the surface: let the normal swing/direct approach take it from here.
        if (Target && Reach(Target) < 1.8f) return;
        // A false return from NavI.Update is treated as no path to the target.
        if (!NavI.Update(Target, Goal ?? transform.position, transform.position))
        {
            var g = Target;
            if (g)
            {
                // Beds are banned for only 45 s so they can be tried again soon; other targets are
                // banned for 300 s.
                _blacklist.Add(g.GetInstanceID(), g.GetComponent<Bed>() ? 45f : 300f); // sleeping on it remains an option
                BedFail(g, "no navmesh path");
            }
            ZLog.Log($"[Villagers] {Npc}: marking {(g ? Utils.GetPrefabName(g) : "spot")} unreachable for 5 min, choosing another target");
            NavI.Clear();
            Target = null;
            Goal = null;
            // Sleeping or resting: head for another bed instead.
            if (St is State.Sleep or State.Rest) { Target = Bed(VillageStone.Home(transform.position)); return; }
            St = State.Idle;
            // _decideT is zeroed together with the switch to Idle.
            _decideT = 0;
            return;
        }
        // Progress is logged only in verbose mode and at most every 20 s.
        if (NavI.Active && Time.time > _navLogT && Verbose)
        {
            _navLogT = Time.time + 20f;
            Dbg($"nav to {(Target ? Utils.GetPrefabName(Target) : "spot")}: waypoint {NavI.Index + 1}/{NavI.Waypoints}, {Reach(Target ? Target : null):0.0} m to surface");
        }
    }

    private void Face(Vector3 p)
    {
        // Only the horizontal part is used so the body does not tilt; directions shorter than 0.1
        // m are ignored, which avoids LookRotation on a zero vector.
        var d = Vector3.ProjectOnPlane(p - transform.position, Vector3.up);
        if (d.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(d);
            Body.SetLookDir(d.normalized);
        }
    }

    /// <summary>Play the tool's attack animation, or the pickaxe swing when it has none.</summary>
    private void PlaySwing(ItemDrop.ItemData? tool)
    {
        var zanim = _zanim(Body);
        if (!zanim) return;
        // A null tool or an empty animation name falls back to the pickaxe swing.
        var trigger = tool?.m_shared.m_attack?.m_attackAnimation;
        zanim.SetTrigger(string.IsNullOrEmpty(trigger) ? "swing_pickaxe" : trigger);
    }

    /// <summary>Which m_areas entry owns this collider (-3 if the lookup fails).</summary>
    private static int AreaIndex(MineRock5 m, Collider c)
    {
        // The lookup goes through reflection, and any exception yields -3, which differs from the
        // -2 SwingPick uses for targets that are not a MineRock5.
        try { return (int)_areaIdx.Invoke(m, new object[] { c }); } catch { return -3; }
    }

    private static float AreaHealth(MineRock5 m, int i)
    {
        try
        {
            // The m_areas list and the m_health field of entry i are read by reflection; a bad
            // index or type gives -1.
            var h = _areas.GetValue(m);
            var area = ((System.Collections.IList)h!)[i]!;
            return (float)AccessTools.Field(area.GetType(), "m_health").GetValue(area)!;
        }
        catch { return -1f; }
    }

    /// <summary>
    /// Unlike NearestCollider, trigger colliders count here as well.
    /// </summary>
    private bool CloseToCollider(GameObject g, float r) =>
        g.GetComponentsInChildren<Collider>().Any(c => c.enabled && Vector3.Distance(c.ClosestPoint(transform.position), transform.position) < r);

    private void PickServerSide(Pickable pk)
    {
        var nv = pk.GetComponent<ZNetView>();
        var zdo = nv ? nv.GetZDO() : null;
        var name = Utils.GetPrefabName(pk.gameObject);
        // A missing ZDO, a picked flag or a missing prefab means someone else got there first, so
        // the call only logs and returns.
        if (zdo == null || zdo.GetBool(ZDOVars.s_picked) || !pk.m_itemPrefab) { Dbg($"{name} already picked"); return; }
        var prefab = pk.m_itemPrefab!.GetComponent<ItemDrop>()!;
        // At least one item is granted even when m_amount is zero or negative.
        int amount = Mathf.Max(1, pk.m_amount);
        var item = prefab.m_itemData.Clone();
        item.m_dropPrefab = pk.m_itemPrefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        // When the inventory cannot take the item, it is dropped half a metre above the pickable.
        if (!Body.GetInventory().AddItem(item))
            ItemDrop.DropItem(item, amount, pk.transform.position + Vector3.up * 0.5f, Quaternion.identity);
        // Only the owner writes the picked flag to the ZDO, while the RPC tells every peer.
        if (nv.IsOwner()) zdo.Set(ZDOVars.s_picked, true);
        nv.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        // A pickable with no respawn time is destroyed, again only by its owner.
        if (pk.m_respawnTimeMinutes <= 0f && nv.IsOwner()) nv.Destroy();
        ZLog.Log($"[Villagers][items] {Npc} picked {amount}x {pk.m_itemPrefab!.name} from {name} @{pk.transform.position:F0}");
    }

    private void SwingPick(GameObject t)
    {
        var pk = t.GetComponent<Pickable>();
        // Pickables are harvested instead of hit; the target is cleared and the state moves to
        // Collect.
        if (pk) { PickServerSide(pk); Target = null; St = State.Collect; return; }
        var tool = Held;
        float dmg = tool?.GetDamage().m_pickaxe ?? 0f;
        // Without pickaxe damage, a base of 10 is used before the work multiplier.
        if (dmg <= 0) dmg = 10f;
        dmg *= WorkMult;
        var col = NearestCollider(t);
        var aim = AimPoint(col, t);
        // m_hitCollider carries the struck part, which MineRock5 needs to know which area takes
        // the damage.
        var hit = new HitData { m_point = aim, m_dir = (aim - transform.position).normalized, m_toolTier = (short)(tool?.m_shared.m_toolTier ?? 0), m_hitCollider = col! };
        hit.m_damage.m_pickaxe = dmg;
        hit.SetAttacker(Body);
        Face(aim);
        PlaySwing(tool);
        var minerock = t.GetComponent<MineRock5>();
        // The area is -2 for a non-MineRock5 target or no collider, -3 for a failed lookup, and
        // otherwise the index of the struck area.
        int area = minerock && col ? AreaIndex(minerock, col) : -2; // -2: not a MineRock5
        // Health before and after the hit is read only for the debug line.
        float hb = area >= 0 ? AreaHealth(minerock, area) : -1f;
        t.GetComponent<IDestructible>()?.Damage(hit);
        float ha = area >= 0 ? AreaHealth(minerock, area) : -1f;
        Dbg($"mined {Utils.GetPrefabName(t)} part {(col ? col.name : "none")} aim {aim:F1} @{Vector3.Distance(transform.position, aim):0.0}m facing {Vector3.Angle(transform.forward, Vector3.ProjectOnPlane(aim - transform.position, Vector3.up)):0}deg off for {dmg:0} pickaxe (tier {hit.m_toolTier})"
            + (minerock ? (area < 0 ? " - MISS: collider is not a hit area" : $" area {area} hp {hb:0}->{ha:0}") : ""));
        Wear(tool, -1f);
    }

    /// <summary>Nearest stump the axe tier can break within the village reach (at least 60 m). The scan
    /// is logged now and then.</summary>
    private GameObject? FindStump(VillageStone s, int tier, bool log = true)
    {
        GameObject? best = null;
        float bestD = float.MaxValue;
        int seen = 0, tooHard = 0;
        string? hardInfo = null;
        // Small villages are still scanned out to 60 m.
        float r = Mathf.Max(s.Radius, 60f);
        foreach (var d in Physics.OverlapSphere(s.transform.position, r)
                     .Select(c => c.GetComponentInParent<Destructible>()).Where(d => d).Distinct())
        {
            if (_blacklist.Contains(d.gameObject.GetInstanceID())) continue;
            // Objects with a TreeBase are living trees and never count as stumps.
            if (d.GetComponent<TreeBase>()) continue; // living trees are not stumps
            var n = d.name.ToLower();
            // Stumps are recognised by "stub" or "stump" in the lower-cased name, and objects with
            // a TreeLog are excluded.
            if (!(n.Contains("stub") || n.Contains("stump")) || d.GetComponent<TreeLog>()) continue;
            seen++;
            // Stumps that are too hard are counted, and the last one found is named in the log.
            if (d.m_minToolTier > tier) { tooHard++; hardInfo = $"{Utils.GetPrefabName(d.gameObject)} needs tier {d.m_minToolTier}"; continue; }
            float dist = Vector3.Distance(transform.position, d.transform.position);
            if (dist < bestD) { bestD = dist; best = d.gameObject; }
        }
        if (log && Time.time > _stumpLogT)
        {
            // The stump scan is logged at most every 30 s.
            _stumpLogT = Time.time + 30f;
            ZLog.Log($"[Villagers] {Npc}: stump scan r={r:0} m axe tier {tier}: {seen} stump(s), {tooHard} too hard{(hardInfo != null ? " (" + hardInfo + ")" : "")}" +
                (best ? $", target {Utils.GetPrefabName(best)} at {bestD:0.0} m" : ", no target"));
        }
        return best;
    }

    /// <summary>Nearest tree or log around `at` within r that the axe tier can cut and no one else has claimed.
    /// Logs count 20 m closer so felled wood is taken first.</summary>
    private GameObject? FindChoppable(Vector3 at, float r, int tier, bool logsOnly = false, bool pathCheck = false)
    {
        GameObject? best = null;
        float bestD = float.MaxValue;
        var cands = new List<GameObject>();
        var dists = new List<float>();
        var seen = new HashSet<int>();
        foreach (var col in Physics.OverlapSphere(at, r))
        {
            var log = col.GetComponentInParent<TreeLog>();
            // With logsOnly set, standing trees are never looked up.
            var tree = !logsOnly ? col.GetComponentInParent<TreeBase>() : null;
            GameObject? go = log ? log.gameObject : tree ? tree.gameObject : null;
            if (!go || _blacklist.Contains(go.GetInstanceID())) continue;
            // go is set only when log or tree exists, so the tree is non-null whenever log is
            // absent.
            if ((log ? log.m_minToolTier : tree!.m_minToolTier) > tier) continue;
            if (TreeSafety.Claimed(go, this)) continue; // someone is already taking this one
            // A log at 30 m scores 10 and a tree at 15 m scores 15, so the felled log is taken
            // first.
            float d = Vector3.Distance(transform.position, go.transform.position) - (log ? 20f : 0f);
            // With pathCheck, each object is collected once for PickReachable; otherwise the
            // nearest simply wins.
            if (pathCheck) { if (seen.Add(go.GetInstanceID())) { cands.Add(go); dists.Add(d); } }
            else if (d < bestD) { bestD = d; best = go; }
        }
        if (!pathCheck) return best;
        return PickReachable(cands, dists, "tree");
    }

    private void Swing(GameObject t)
    {
        var tool = Held;
        float dmg = tool?.GetDamage().m_chop ?? 0f;
        // Without chop damage, a base of 15 is used; trait 3 adds the KeenChop factor on top of
        // the work multiplier.
        if (dmg <= 0) dmg = 15f;
        dmg *= WorkMult * (Trait == 3 ? KeenChop : 1f);
        var hit = new HitData { m_point = t.transform.position + Vector3.up, m_dir = (t.transform.position - transform.position).normalized,
            m_toolTier = (short)(tool?.m_shared.m_toolTier ?? 0) };
        hit.m_damage.m_chop = dmg;
        hit.SetAttacker(Body);
        Face(hit.m_point);
        PlaySwing(tool);
        var nv = t.GetComponent<ZNetView>();
        // Health is read before the blow; with no ZDO or no stored health it stays at
        // float.MaxValue, which turns off the felling check below.
        float hb = nv && nv.GetZDO() != null ? nv.GetZDO().GetFloat(ZDOVars.s_health, float.MaxValue) : float.MaxValue;
        // The target is claimed before it is damaged, so FindChoppable on other villagers skips it
        // from this swing on.
        TreeSafety.Claim(t, this);
        t.GetComponent<IDestructible>()?.Damage(hit);
        Dbg($"hit {Utils.GetPrefabName(t)} for {dmg:0} chop (tool tier {hit.m_toolTier})");
        Wear(tool, -1f);
        // The blow fells it: step back and to the side, out of the fall line.
        if ((t.GetComponent<TreeBase>() || t.GetComponent<TreeLog>()) && hb != float.MaxValue && hb - dmg <= 0.5f)
        {
            // TreeSafety gets the fall position and the direction of the blow.
            TreeSafety.Felling(t.transform.position, hit.m_dir);
            // Left or right is chosen at random, with even odds.
            var side = Vector3.Cross(Vector3.up, hit.m_dir).normalized * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            // The goal is 3 m back and 4 m to the side, about 5 m from where the villager stood.
            Goal = transform.position - hit.m_dir * 3f + side * 4f;
            Target = null;
            St = State.Dodge;
            // The dodge lasts 5 s, and Run makes the villager move at a run.
            _dodgeUntil = Time.time + 5f;
            Run = true;
            ZLog.Log($"[Villagers] {Npc}: felling blow on {Utils.GetPrefabName(t)}, stepping clear");
        }
    }
}
