// Stand-in for the game's rested status effect: the comfort level of a spot.
using UnityEngine;

public class SE_Rested : StatusEffect
{
    /// <summary>1, plus one for a roof, plus the best comfort of each comfort group of the pieces within 10 m.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        var best = new System.Collections.Generic.Dictionary<Piece.ComfortGroup, int>();
        foreach (var p in Piece.s_allPieces)
        {
            if (p.m_comfort <= 0 || Vector3.Distance(p.transform.position, position) > 10f) continue;
            if (p.m_comfortGroup == Piece.ComfortGroup.None) comfort += p.m_comfort;
            else if (!best.TryGetValue(p.m_comfortGroup, out int b) || b < p.m_comfort) best[p.m_comfortGroup] = p.m_comfort;
        }
        foreach (var v in best.Values) comfort += v;
        return comfort;
    }
}
