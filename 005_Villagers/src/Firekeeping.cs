using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Fire keeping: refillable fireplaces built in the settlement are topped up
    /// with their fuel item from the settlement storage when their fuel drops
    /// below a fraction of the maximum. Eternal fires are never fuelled.
    /// </summary>
    public static class Firekeeping
    {
        public static bool Enabled = true;
        // below this fraction of max fuel the farmer keeps feeding, up to max
        public static float Threshold = 0.5f;
        /// <summary>
        /// A fire missing less than one whole unit needs no trip.
        /// </summary>
        public static int MinFuelNeeded = 1;   // a half-wood top-up is not a trip

        private static readonly Dictionary<int, float> _claim = new Dictionary<int, float>();

        private static ZNetView NV(Fireplace f) { return f.GetComponent<ZNetView>(); }

        /// <summary>
        /// Reads the networked fuel value; 0 when it has never been set.
        /// </summary>
        public static float Fuel(Fireplace f) { return NV(f).GetZDO().GetFloat(ZDOVars.s_fuel, 0f); }

        /// <summary>Settlement fire the farmers keep fed. Eternal fires, fires that can't
        /// be refilled, and ones turned off with fuel left are left alone.</summary>
        private static bool Eligible(Fireplace f)
        {
            // A max fuel of zero or less is excluded, which also keeps Want and FindWork from
            // dividing by zero.
            if (!f || f.m_infiniteFuel || !f.m_canRefill || !f.m_fuelItem || f.m_maxFuel <= 0f) return false;
            var nv = NV(f);
            if (!nv || !nv.IsValid()) return false; // instance data not replicated yet
            // only built pieces
            if (f.GetComponentInParent<Piece>() == null) return false;
            // A fire that was turned off while it still had fuel is left off, not refilled.
            if (f.m_canTurnOff && Fuel(f) > 0f && !f.IsBurning()) return false;
            return true;
        }

        public static IEnumerable<Fireplace> Fires(VillageStone s)
        {
            return Physics.OverlapSphere(s.transform.position, s.Radius)
                .Select(c => c.GetComponentInParent<Fireplace>()).Distinct().Where(Eligible);
        }

        /// <summary>How much fuel to carry for a fire: the missing fuel in whole units,
        /// capped by the settlement's stock of the fire's fuel item. 0 when it does not
        /// need a trip.</summary>
        public static int Want(VillageStone s, Fireplace f)
        {
            float fuel = Fuel(f);
            if (fuel >= f.m_maxFuel * Threshold) return 0;
            // Rounded down: 6 max with 2.5 left gives 3 units.
            int hole = Mathf.FloorToInt(f.m_maxFuel - fuel);
            int stock = JobBoard.StockOf(s, f.m_fuelItem.gameObject.name);
            // The trip is capped by what storage holds; with no stock the result is 0 and there is
            // no work.
            int amt = Mathf.Min(hole, stock);
            return amt < MinFuelNeeded ? 0 : amt;
        }

        public static bool BoardAllows(VillageStone s)
        {
            JobBoard b = JobBoard.For(s);
            // A settlement with no board refuels by default.
            return b == null || b.RefuelFires;
        }

        /// <summary>The unclaimed settlement fire needing fuel, preferring near and empty ones.</summary>
        public static Fireplace FindWork(VillageStone s, Vector3 from)
        {
            if (!Enabled || !BoardAllows(s)) return null;
            float now = Time.time;
            Fireplace best = null;
            float bestScore = float.MaxValue;
            foreach (Fireplace f in Fires(s))
            {
                if (_claim.TryGetValue(f.GetInstanceID(), out var c) && c > now) continue;
                if (Want(s, f) <= 0) continue;
                float dist = Vector3.Distance(from, f.transform.position);
                float emptiness = Fuel(f) / f.m_maxFuel; // 0..1, lower scores better
                // Emptiness adds up to 40 distance units, so a nearly empty fire can win over a
                // full one up to 40 units closer.
                float score = dist + emptiness * 40f;
                if (score < bestScore) { bestScore = score; best = f; }
            }
            return best;
        }

        public static void Claim(Fireplace f, float secs) { if (f) _claim[f.GetInstanceID()] = Time.time + secs; }
        public static void Release(Fireplace f) { if (f) _claim.Remove(f.GetInstanceID()); }

        /// <summary>Take fuel from storage and feed it to the fire, one RPC_AddFuel call per unit.</summary>
        public static string Refuel(VillageStone s, Fireplace f, string who)
        {
            int want = Want(s, f);
            if (want <= 0) return "nothing to do";
            // Fuel is added only for the units actually taken, which may be fewer than wanted.
            int taken = Smelting.TakeFromStorage(s, f.m_fuelItem, want, who);
            var nv = NV(f);
            for (int i = 0; i < taken; i++) nv.InvokeRPC("RPC_AddFuel");
            // The claim is set even when nothing was taken, which keeps workers from retrying
            // right away.
            Claim(f, 120f); // give the fire time to burn the fuel
            return string.Format("added {0} {1} ({2:0.#}/{3:0} before)", taken,
                f.m_fuelItem.gameObject.name, Fuel(f), f.m_maxFuel);
        }

        /// <summary>Status fragment for the settlement's fires;
        /// "" when the settlement has no fire to keep.</summary>
        public static string Status(VillageStone s)
        {
            var fs = Fires(s).ToList();
            if (fs.Count == 0) return "";
            return string.Format(", fires {0}/{1} fuelled{2}",
                fs.Count(f => Fuel(f) >= f.m_maxFuel * Threshold), fs.Count,
                BoardAllows(s) ? "" : " (refuel off on board)");
        }
    }
}
