// Stand-in for the game's Piece, Piece.Requirement and PieceTable (Valheim, not served by any
// registry). A Piece is a buildable world object: name, icon, category, station and material costs;
// its creator is kept in its ZDO (ZDOVars.s_creator). A Requirement costs m_amount at quality 1 and
// m_amountPerLevel per level above that; m_upgraderResource marks a cost paid only at an upgrader
// station (CraftingStation.m_upgrader). A PieceTable lists the piece prefabs one build tool (the
// hammer, see ItemDrop.ItemData.SharedData.m_buildPieces) can place.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_noInWater;
    public bool m_noClipping;
    public EffectList m_placeEffect = new EffectList();
    long m_creator;

    ZDO Data
    {
        get
        {
            var view = GetComponent<ZNetView>();
            return view && view.IsValid() ? view.GetZDO() : null;
        }
    }

    public long GetCreator() => Data?.GetLong(ZDOVars.s_creator, 0L) ?? m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        Data?.Set(ZDOVars.s_creator, uid);
    }

    /// <summary>Whether the hammer may take this piece down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>Units needed to reach qualityLevel: m_amount for 1 (or 0), m_amountPerLevel per level above.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
