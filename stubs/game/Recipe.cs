// Stand-in for the game's Recipe (Valheim, not served by any registry; an asset, so a plain engine
// Object here): crafting m_item (m_amount of it) at m_craftingStation from m_resources. A
// one-ingredient recipe (m_requireOnlyOneIngredient) is paid with any single listed material, the
// first one the crafter has enough of (Player.GetFirstRequiredItem), and yields that requirement's
// m_extraAmountOnlyOneIngredient on top.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>
    /// Items one craft yields (times craftMultiplier). For a one-ingredient recipe need is the chosen
    /// material's cost and singleReqItem the local player's stack that pays it (null when none does);
    /// otherwise need is 0 and singleReqItem null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        int amount = m_amount;
        need = 0;
        singleReqItem = null;
        var player = Player.m_localPlayer;
        if (m_requireOnlyOneIngredient && player)
        {
            singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
            amount += extra;
        }
        return amount * craftMultiplier;
    }
}
