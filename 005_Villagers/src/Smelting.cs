using System;
using UnityEngine;

namespace Villagers;

// Keeps the village's smelters and furnaces fuelled and fed: the villagers bring fuel
// and ore from storage when the village wants more of something smeltable.
public static class Smelting
{
    public static int MinBatch = 3;

    /// <summary>
    /// Every smelter within the village stone's radius.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Smelter> Stations(VillageStone s)
    {
        // A smelter with several colliders is hit more than once, so duplicates are removed.
        return System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(
            System.Linq.Enumerable.Select(Physics.OverlapSphere(s.transform.position, s.Radius), c => c.GetComponentInParent<Smelter>()),
            x => x && NV(x) && NV(x).IsValid()));
    }

    private static ZNetView NV(Smelter m) => m.GetComponent<ZNetView>();
    private static float Fuel(Smelter m) => NV(m).GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    private static int Queued(Smelter m) => NV(m).GetZDO().GetInt(ZDOVars.s_queued, 0);
    private static int Stacked(Smelter m) => NV(m).GetZDO().GetInt(ZDOVars.s_spawnAmount, 0);

    private static int Have(VillageStone s, ItemDrop it)
        => JobBoard.StockOf(s, it.name);

    private static ItemDrop OreFor(VillageStone s, Smelter m)
    {
        foreach (var cv in m.m_conversion)
        {
            if (cv == null || !cv.m_from || !cv.m_to) continue;
            if (JobBoard.Need(s, cv.m_to.name) == 0) continue;
            // Wood is not burnt for charcoal when the village marks Wood itself at need level 2.
            if (JobBoard.Need(s, cv.m_from.name) == 2 && cv.m_from.name == "Wood") continue;
            if (Have(s, cv.m_from) > 0) return cv.m_from;
        }
        return null;
    }

    /// <summary>What this smelter needs right now, or null when nothing does.</summary>
    public static string Why(VillageStone s, Smelter m, out int fuelN, out int oreN, out ItemDrop ore)
    {
        fuelN = 0; oreN = 0;
        ore = OreFor(s, m);
        // Fuel is capped by free space and stock; for example max 20 with 17.5 loaded and 10 in
        // stock gives 2.
        if (m.m_maxFuel > 0 && m.m_fuelItem) fuelN = Mathf.Min(Mathf.FloorToInt(m.m_maxFuel - Fuel(m)), Have(s, m.m_fuelItem));
        if (m.m_maxOre > 0 && ore) oreN = Mathf.Min(m.m_maxOre - Queued(m), Have(s, ore));
        if (fuelN < 0) fuelN = 0;
        if (oreN < 0) oreN = 0;
        // A trip is worth it when the smelter is empty or out of fuel, or when at least a
        // minimum batch can be added; an ore smelter with nothing queued and no ore waits.
        bool nothingQueued = Queued(m) == 0 || (m.m_maxFuel > 0 && Fuel(m) < 1f);
        bool ready = (oreN > 0 || fuelN > 0) &&
                     (nothingQueued || oreN >= MinBatch || fuelN >= MinBatch) &&
                     (m.m_maxOre == 0 || oreN > 0 || Queued(m) > 0);
        // Finished output is a reason to visit even when nothing can be added.
        if (Stacked(m) > 0) return "output waiting";
        if (!ready) return null;
        return $"fuel +{fuelN}, ore +{oreN}" + (ore ? " " + ore.name : "");
    }

    public static Smelter FindWork(VillageStone s, Vector3 from)
    {
        float now = Time.time;
        Smelter best = null;
        float bestD = float.MaxValue;
        foreach (var m in Stations(s))
        {
            // A smelter claimed by another villager is skipped until its claim time runs out.
            if (_claim.TryGetValue(m.GetInstanceID(), out float until) && until > now) continue;
            if (Why(s, m, out _, out _, out _) == null) continue;
            float d = Vector3.Distance(from, m.transform.position);
            if (d < bestD) { bestD = d; best = m; }
        }
        return best;
    }

    /// <summary>Reserve a smelter so two villagers do not walk to the same one.</summary>
    public static void Claim(Smelter m, float secs)
    {
        // Claims are kept by instance id; a later claim overwrites the end time.
        _claim[m.GetInstanceID()] = Time.time + secs;
    }

    public static void Release(Smelter m)
    {
        if (m) _claim.Remove(m.GetInstanceID());
    }
    private static readonly System.Collections.Generic.Dictionary<int, float> _claim = new();

    /// <summary>Take n of prefab it out of the village's open storage, logging it.</summary>
    public static int TakeFromStorage(VillageStone s, ItemDrop it, int n, string who)
    {
        string name = it.m_itemData.m_shared.m_name;
        int left = n;
        foreach (var c in s.WritableChests())
        {
            var inv = c.GetInventory();
            int got = Mathf.Min(left, inv.CountItems(name));
            if (got > 0)
            {
                inv.RemoveItem(name, got);
                left -= got;
                ItemLog.TookName(who, name, got, c);
            }
            if (left <= 0) break;
        }
        // whatever is still missing comes from the storage box
        if (left > 0) left -= StorageBox.Take(s, name, left, who + " (smelt)");
        // Returns how many were taken, which may be less than n, including 0.
        return n - left;
    }

    /// <summary>Fill one furnace. Returns a note of what was done.</summary>
    public static string Feed(VillageStone s, Smelter m, string who)
    {
        string why = Why(s, m, out int fuelN, out int oreN, out ItemDrop ore);
        var nv = NV(m);
        var done = new System.Text.StringBuilder();
        if (Stacked(m) > 0)
        {
            nv.InvokeRPC("RPC_EmptyProcessed");
            // Stacked is read again after the empty request; if the change has landed by then,
            // this reports 0.
            done.Append($"emptied {Stacked(m)} finished; ");
        }
        if (fuelN > 0)
        {
            int got = TakeFromStorage(s, m.m_fuelItem, fuelN, who);
            // Fuel and ore are added one RPC per item, and only as many as were actually taken
            // from storage.
            for (int i = 0; i < got; i++) nv.InvokeRPC("RPC_AddFuel");
            done.Append($"added {got} {m.m_fuelItem.name} fuel; ");
        }
        if (oreN > 0 && ore)
        {
            int got = TakeFromStorage(s, ore, oreN, who);
            for (int i = 0; i < got; i++) nv.InvokeRPC("RPC_AddOre", ore.name, false);
            done.Append($"added {got} {ore.name}; ");
        }
        return done.Length > 0 ? done.ToString().TrimEnd(' ', ';') : "nothing to do (" + (why ?? "no work") + ")";
    }
}
