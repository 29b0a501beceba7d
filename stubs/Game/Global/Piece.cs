// Stand-in for the game's Piece: a built object, its cost, category, comfort and the player who built it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Misc = 1,
        UsageTag1 = 1,
        PlacementTool = 2,
        UsageTag = 4
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_notOnWood;
    public bool m_notOnFloor;
    public bool m_canBeRemoved = true;
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    public float m_returnResourceHeightOffset = 1f;
    public bool m_isUpgrade;

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
        }
    }

    public static List<Piece> GetAllPieces() => s_allPieces;

    public long GetCreator() => m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();

    public bool IsPlacedByPlayer() => m_creator != 0L;

    /// <summary>
    /// Only the flag here; the game's asks a container or ship on the piece whether it may be
    /// removed.
    /// </summary>
    public bool CanBeRemoved() => m_canBeRemoved;

    /// <summary>The global key that makes this piece free to build (the no-build-cost key).</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    /// <summary>Drops the resources marked to be recovered, as item drops above the piece.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover) continue;
            int amount = req.m_amount;
            while (amount > 0)
            {
                ItemDrop drop = UnityEngine.Object.Instantiate(req.m_resItem.gameObject,
                    transform.position + Vector3.up * m_returnResourceHeightOffset, Quaternion.identity).GetComponent<ItemDrop>();
                int stack = Math.Min(amount, Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                drop.SetStack(stack);
                amount -= stack;
            }
        }
    }
}
