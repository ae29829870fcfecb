// Stand-in for the game's buildable piece: name, icon, recipe, build-menu tag and creator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Flags]
    public enum UsageTagFlags { None = 0, Misc = 1, Crafting = 2, BuildingWorkbench = 4, BuildingStonecutter = 8, Furniture = 16, Heat = 32, Cultivation = 64 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public UsageTagFlags m_usage = UsageTagFlags.Misc;
    public bool m_cultivatedGroundOnly;
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    private void Awake() { s_allPieces.Add(this); }
    private void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) { m_creator = uid; }
    public long GetCreator() => m_creator;
    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => m_creator != 0L;
}
