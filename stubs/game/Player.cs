// Stand-in for the game's Player (Valheim, not served by any registry): the humanoid a person
// controls. It knows the materials it has carried and the recipes it has discovered, stands at one
// crafting station at a time, checks and pays recipe and piece costs from its inventory, places
// pieces with the hammer and shows messages through MessageHud. Costs count only the requirements
// for the current station's kind (Requirement.m_upgraderResource equal to the station's m_upgrader).
// Host-only additions (the game does these from its own start-up and controls): SetLocalPlayer(),
// SetPlayerID(id, name), TryPlacePiece(piece, position, rotation) takes the placement point the
// hammer's ghost would give, RemovePiece(piece) is the hammer's removal.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;
    const float MaxPlaceDistance = 8f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Season CurrentSeason;
    long m_playerID;
    string m_playerName = "";
    bool m_idWritten;
    CraftingStation m_currentStation;
    readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    static readonly int[] AnyQuality = { -1 };

    protected override void Awake()
    {
        base.Awake();
        GetInventory().m_onChanged += LearnMaterials;
    }

    void Update()
    {
        // The id reaches the ZDO once it exists and is ours, so other peers can tell whose body this is.
        var view = NView;
        if (m_idWritten || m_playerID == 0 || !view || !view.IsOwner()) return;
        view.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
        m_idWritten = true;
    }

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Host-only: makes this the player this game instance controls.</summary>
    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>Host-only: the profile's id and name (the game sets them when the character spawns).</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        m_idWritten = false;
        Update();
    }

    /// <summary>The profile's id; for another peer's character, the id its ZDO carries.</summary>
    public long GetPlayerID() =>
        m_playerID != 0 || !NView || !NView.IsValid() ? m_playerID : NView.GetZDO().GetLong(ZDOVars.s_playerID, 0L);

    public string GetPlayerName() => m_playerName;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>The stand-in has no debug mode, so costs always apply.</summary>
    public bool NoCostCheat() => false;

    void LearnMaterials()
    {
        foreach (var item in GetInventory().GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    internal void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    internal void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    bool AtUpgrader() => m_currentStation && m_currentStation.m_upgrader;

    /// <summary>
    /// A recipe needing a station can be crafted only at a station of that name and level; discovery
    /// (discover) asks only whether the materials are known.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && recipe.m_craftingStation)
        {
            var station = m_currentStation;
            if (!station || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel() < recipe.m_minStationLevel) return false;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>
    /// Whether the inventory covers every requirement (any one of them for a one-ingredient recipe,
    /// where a single quality must cover the cost); with discover, whether those materials are known.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        bool one = piece.m_requireOnlyOneIngredient, upgrader = AtUpgrader();
        foreach (var requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_upgraderResource != upgrader) continue;
            var shared = requirement.m_resItem.m_itemData.m_shared;
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            bool have = false;
            if (discover) have = IsKnownMaterial(shared.m_name);
            else
                foreach (int quality in one ? Qualities(shared.m_maxQuality) : AnyQuality)
                    if (GetInventory().CountItems(shared.m_name, quality, true) >= need)
                    {
                        have = true;
                        break;
                    }
            if (one && have) return true;
            if (!one && !have) return false;
        }
        return !one;
    }

    static int[] Qualities(int max)
    {
        var all = new int[Math.Max(1, max)];
        for (int i = 0; i < all.Length; i++) all[i] = i + 1;
        return all;
    }

    /// <summary>
    /// For a one-ingredient recipe: the first requirement (in order, lowest quality first) the
    /// inventory covers, as its first matching stack, with the cost and the extra yield.
    /// </summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        bool upgrader = AtUpgrader();
        foreach (var requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_upgraderResource != upgrader) continue;
            var shared = requirement.m_resItem.m_itemData.m_shared;
            int need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            if (need <= 0) continue;
            foreach (int quality in Qualities(shared.m_maxQuality))
            {
                if (inventory.CountItems(shared.m_name, quality, true) < need) continue;
                amount = need;
                extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                return inventory.GetAllItems().Find(i => i.m_shared.m_name == shared.m_name && i.m_quality == quality && i.m_worldLevel >= Game.m_worldLevel);
            }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    /// <summary>Removes every requirement's cost at qualityLevel (times multiplier) from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        bool upgrader = AtUpgrader();
        foreach (var requirement in requirements)
        {
            if (!requirement.m_resItem || requirement.m_upgraderResource != upgrader) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    bool HavePieceRequirements(Piece piece)
    {
        foreach (var requirement in piece.m_resources)
            if (requirement.m_resItem && GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(0))
                return false;
        return true;
    }

    /// <summary>
    /// Builds piece (a prefab from the hammer's table) at the given spot: within reach, near the
    /// station it needs, with its materials, outside others' wards. The copy is created there, the
    /// player recorded as its creator, its place effect played and its cost paid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (!piece) return false;
        if (Vector3.Distance(transform.position, position) > MaxPlaceDistance)
        {
            Message(MessageHud.MessageType.Center, "$msg_toofar");
            return false;
        }
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!NoCostCheat() && !HavePieceRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (!PrivateArea.CheckAccess(position, 0f, true, false)) return false;
        var placed = Instantiate(piece.gameObject, position, rotation).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(position, rotation);
        if (!NoCostCheat())
            foreach (var requirement in piece.m_resources)
                if (requirement.m_resItem && requirement.GetAmount(0) > 0)
                    GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(0));
        return true;
    }

    /// <summary>
    /// Host-only, the hammer's removal: a piece that may be removed, outside others' wards, is taken
    /// over, its recoverable materials are returned to the inventory and it is destroyed.
    /// </summary>
    public bool RemovePiece(Piece piece)
    {
        if (!piece) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        var view = piece.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        if (!view.IsOwner()) view.GetZDO().SetOwner(ZDOMan.GetSessionID());
        foreach (var requirement in piece.m_resources)
            if (requirement.m_recover && requirement.m_resItem)
                GetInventory().AddItem(requirement.m_resItem.gameObject.name, requirement.GetAmount(0), 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

/// <summary>A season's group of recipes that are available while it runs even when disabled.</summary>
public class Season : UnityEngine.Object
{
    public List<Recipe> Recipes = new List<Recipe>();
}
