// Stand-in for the game's build menu grouping: the tabs (usage tags) and their display names.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ByUsagePieceList
{
    private readonly string m_name;
    private Piece.UsageTagFlags[] m_usageTags = { Piece.UsageTagFlags.Misc, Piece.UsageTagFlags.Crafting, Piece.UsageTagFlags.BuildingWorkbench, Piece.UsageTagFlags.BuildingStonecutter, Piece.UsageTagFlags.Furniture, Piece.UsageTagFlags.Heat, Piece.UsageTagFlags.Cultivation };
    private string[] m_usageTagDisplayNames = { "$hud_misc", "$hud_crafting", "$hud_building", "$hud_stone", "$hud_furniture", "$hud_heat", "$hud_cultivation" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ByUsagePieceList(string name) { m_name = name; }

    /// <summary>The tab names, in tab order.</summary>
    public IReadOnlyList<string> GetTabNames() => m_usageTagDisplayNames;

    /// <summary>The pieces of the table under the tab: those whose usage has the tab's tag.</summary>
    public List<GameObject> GetPieces(PieceTable table, int tab)
    {
        var list = new List<GameObject>();
        foreach (var go in table.m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (piece.m_usage & m_usageTags[tab]) != 0) list.Add(go);
        }
        return list;
    }
}
