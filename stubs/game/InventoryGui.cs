// Stand-in for the game's InventoryGui (Valheim, not served by any registry): the inventory screen,
// built in Awake as a small uGUI hierarchy on its own canvas (unless it already sits under one):
// "root" (shown while the screen is open) holds the full-screen "DropArea", the "Player" panel with
// the player grid, the "Info" panel, the "Crafting" panel (station name, "RecipeList", requirement
// rows "Requirement0".."Requirement3", the "Craft" button) and the "SplitDialog". Inactive templates
// (drag item, grid element, tooltip, recipe element) sit under "Templates".
// Behaviour: Tab opens and closes the screen, Escape closes it (or the split dialog). A click on a
// bag item picks up its stack (Shift + click asks an amount first), the next click on a cell puts
// it there (merging or swapping), a click on empty screen drops it into the world, a right click
// equips or unequips. At a crafting station the recipe list shows the recipes made there (known or
// discoverable from known materials) and upgrades of carried items; "Craft" starts the craft
// timer (1.5 s) and DoCrafting pays and delivers when it runs out. At an upgrader station an
// upgrade raises the carried item's m_quality by one and restores its m_durability in place,
// changing nothing else; elsewhere an upgrade replaces the item by a new one of the next quality
// in the same cell.
// Host-readable (the mod does not use them): m_recipeListRoot (recipe elements named "Recipe <item
// prefab>" or "Recipe <item prefab> +<quality>"), m_recipeRequirementList and m_craftButton.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_player;
    public RectTransform m_info;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_playerName;
    public SplitDialog m_splitDialog;
    public GameObject m_dragItemPrefab;
    public RectTransform m_recipeListRoot;
    public GameObject[] m_recipeRequirementList;
    public Button m_craftButton;
    const float CraftDuration = 1.5f;
    TMP_Text m_weight;
    GameObject m_recipeElementPrefab;
    TMP_Text m_craftingStationName;
    TMP_Text m_recipeName;
    TMP_Text m_craftProgress;

    GameObject m_root;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    GameObject m_dragGo;
    ItemDrop.ItemData m_splitItem;
    Inventory m_splitInventory;
    string m_splitInput = "";
    float m_craftTimer = -1f;
    readonly List<RecipeChoice> m_availableRecipes = new List<RecipeChoice>();
    RecipeChoice m_selectedRecipe;
    RecipeChoice m_craftRecipe;
    Inventory m_watched;
    bool m_recipesDirty;

    /// <summary>A listed recipe: a new craft, or the upgrade of one carried item.</summary>
    sealed class RecipeChoice
    {
        internal Recipe Recipe;
        internal ItemDrop.ItemData Upgrade;
        internal GameObject Element;
        internal int Quality => Upgrade != null ? Upgrade.m_quality + 1 : 1;
        internal bool Same(RecipeChoice other) => other != null && other.Recipe == Recipe && other.Upgrade == Upgrade;
    }

    /// <summary>The empty screen around the panels: a click there drops what is held.</summary>
    sealed class OutsideArea : MonoBehaviour, IPointerClickHandler
    {
        internal InventoryGui m_gui;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && m_gui) m_gui.OnDropOutside();
        }
    }

    void Awake()
    {
        instance = this;
        var self = transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        if (!GetComponentInParent<Canvas>()) gameObject.AddComponent<Canvas>();
        self.anchorMin = Vector2.zero;
        self.anchorMax = Vector2.one;
        self.sizeDelta = Vector2.zero;
        Build();
        m_root.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Build()
    {
        var templates = GuiParts.Stretch(transform, "Templates").gameObject;
        templates.SetActive(false);
        var tooltip = TooltipTemplate(templates.transform);
        m_dragItemPrefab = DragTemplate(templates.transform);
        m_recipeElementPrefab = RecipeTemplate(templates.transform);

        m_root = GuiParts.Stretch(transform, "root").gameObject;
        var outside = GuiParts.Stretch(m_root.transform, "DropArea").gameObject;
        var clear = outside.AddComponent<Image>();
        clear.color = new Color(0f, 0f, 0f, 0f);
        outside.AddComponent<OutsideArea>().m_gui = this;

        m_player = GuiParts.Rect(m_root.transform, "Player", 40f, 40f, 600f, 360f);
        GuiParts.Image(m_player, "sunken", 0f, 40f, 600f, 320f, new Color(.1f, .08f, .06f, .9f), true);
        m_playerName = GuiParts.Text(m_player, "Name", "", 10f, 5f, 580f, 30f, 24f);
        m_playerGrid = GuiParts.Rect(m_player, "PlayerGrid", 20f, 60f, 560f, 280f).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_gridRoot = GuiParts.Rect(m_playerGrid.transform, "Root", 0f, 0f, 560f, 280f);
        m_playerGrid.m_elementPrefab = ElementTemplate(templates.transform, tooltip);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;

        m_info = GuiParts.Rect(m_root.transform, "Info", 40f, 410f, 600f, 60f);
        GuiParts.Image(m_info, "Bkg", 0f, 0f, 600f, 60f, new Color(.1f, .08f, .06f, .9f), true);
        m_weight = GuiParts.Text(m_info, "Weight", "", 15f, 15f, 570f, 30f);

        m_crafting = GuiParts.Rect(m_root.transform, "Crafting", 680f, 40f, 570f, 700f);
        GuiParts.Image(m_crafting, "Bkg", 0f, 0f, 570f, 700f, new Color(.15f, .1f, .07f, .95f), true);
        m_craftingStationName = GuiParts.Text(m_crafting, "StationName", "", 20f, 15f, 530f, 30f, 24f);
        m_recipeListRoot = GuiParts.Rect(m_crafting, "RecipeList", 20f, 60f, 250f, 560f);
        m_recipeName = GuiParts.Text(m_crafting, "RecipeName", "", 290f, 60f, 260f, 30f, 22f);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i] = RequirementRow(m_crafting, i, tooltip);
        m_craftButton = GuiParts.Button(m_crafting, "Craft", "Craft", 290f, 360f, 260f, 50f);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_craftProgress = GuiParts.Text(m_crafting, "Progress", "", 290f, 420f, 260f, 30f);

        m_splitDialog = GuiParts.Rect(m_root.transform, "SplitDialog", 800f, 400f, 320f, 190f).gameObject.AddComponent<SplitDialog>();
        m_splitDialog.SplitAccepted += OnSplitOk;
        m_splitDialog.SplitCanceled += HideSplitDialog;
        m_splitDialog.SetActive(false);
        outside.transform.SetAsFirstSibling();
    }

    static GameObject TooltipTemplate(Transform parent)
    {
        var tooltip = GuiParts.Rect(parent, "InventoryTooltip", 0f, 0f, 320f, 140f);
        var frame = GuiParts.Image(tooltip, "Bkg", 0f, 0f, 320f, 140f, new Color(0f, 0f, 0f, .9f));
        GuiParts.Text(frame.transform, "Topic", "", 10f, 5f, 300f, 30f, 20f);
        GuiParts.Text(frame.transform, "Text", "", 10f, 40f, 300f, 95f, 16f);
        return tooltip.gameObject;
    }

    static GameObject DragTemplate(Transform parent)
    {
        var drag = GuiParts.Rect(parent, "DragItem", 0f, 0f, 64f, 64f);
        drag.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
        GuiParts.Image(drag, "icon", 0f, 0f, 64f, 64f, Color.white);
        GuiParts.Text(drag, "name", "", 0f, 64f, 160f, 24f, 16f);
        GuiParts.Text(drag, "amount", "", 0f, 40f, 64f, 24f, 16f);
        return drag.gameObject;
    }

    static GameObject ElementTemplate(Transform parent, GameObject tooltip)
    {
        var frame = GuiParts.Image(parent, "Element", 0f, 0f, 64f, 64f, new Color(.2f, .15f, .1f, .8f), true);
        var element = frame.gameObject.AddComponent<InventoryElement>();
        element.m_button = frame.gameObject.AddComponent<Button>();
        element.m_button.targetGraphic = frame;
        element.m_tooltip = frame.gameObject.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = tooltip;
        element.m_icon = GuiParts.Image(frame.transform, "icon", 4f, 4f, 56f, 56f, Color.white);
        element.m_durability = GuiParts.Image(frame.transform, "durability", 4f, 58f, 56f, 4f, Color.green);
        element.m_equiped = GuiParts.Image(frame.transform, "equiped", 0f, 0f, 64f, 64f, new Color(.3f, .5f, 1f, .3f));
        element.m_food = GuiParts.Image(frame.transform, "foodicon", 46f, 2f, 16f, 16f, Color.white);
        element.m_noteleport = GuiParts.Image(frame.transform, "noteleport", 46f, 2f, 16f, 16f, Color.red);
        element.m_amount = GuiParts.Text(frame.transform, "amount", "", 2f, 42f, 60f, 20f, 14f);
        element.m_quality = GuiParts.Text(frame.transform, "quality", "", 44f, 2f, 18f, 20f, 14f);
        return frame.gameObject;
    }

    static GameObject RecipeTemplate(Transform parent)
    {
        var button = GuiParts.Button(parent, "RecipeElement", "", 0f, 0f, 250f, 30f);
        button.transform.Find("Text").name = "name";
        return button.gameObject;
    }

    static GameObject RequirementRow(Transform parent, int index, GameObject tooltip)
    {
        var row = GuiParts.Image(parent, "Requirement" + index, 290f, 100f + index * 60f, 260f, 54f, new Color(0f, 0f, 0f, .4f), true);
        row.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        GuiParts.Image(row.transform, "res_icon", 5f, 5f, 44f, 44f, Color.white);
        GuiParts.Text(row.transform, "res_name", "", 55f, 2f, 200f, 24f, 16f);
        GuiParts.Text(row.transform, "res_amount", "", 55f, 28f, 200f, 24f, 16f);
        row.gameObject.SetActive(false);
        return row.gameObject;
    }

    public static bool IsVisible() => instance && instance.m_root && instance.m_root.activeSelf;

    public bool IsContainerOpen() => m_currentContainer;

    /// <summary>Opens the screen (with container beside the player's inventory, if any).</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_root.SetActive(true);
        m_crafting.gameObject.SetActive(true);
        UpdateCraftingPanel(false);
    }

    /// <summary>Closes the screen: ends any drag, split, craft and the station visit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_root.activeSelf) return;
        SetupDragItem(null, null, 1);
        if (m_splitDialog.IsActive) HideSplitDialog();
        m_root.SetActive(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
        m_craftRecipe = null;
        var player = Player.m_localPlayer;
        if (player) player.SetCraftingStation(null);
        UITooltip.HideTooltip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible())
        {
            if (player && ZInput.GetKeyDown(KeyCode.Tab)) Show(null, 1);
            return;
        }
        if (!player)
        {
            Hide();
            return;
        }
        if (m_splitDialog.IsActive)
        {
            for (var key = KeyCode.Alpha0; key <= KeyCode.Alpha9; key++)
                if (ZInput.GetKeyDown(key) && m_splitInput.Length < 9)
                {
                    m_splitInput += (char)('0' + (key - KeyCode.Alpha0));
                    m_splitDialog.SetValue(int.Parse(m_splitInput));
                }
            if (ZInput.GetKeyDown(KeyCode.Return)) OnSplitOk();
            else if (ZInput.GetKeyDown(KeyCode.Escape)) HideSplitDialog();
        }
        else if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab))
        {
            Hide();
            return;
        }
        var station = player.GetCurrentCraftingStation();
        if (station && !station.InUseDistance(player))
        {
            player.SetCraftingStation(null);
            m_recipesDirty = true;
        }
        if (m_dragGo) m_dragGo.transform.position = ZInput.pointerPosition;
        Watch(player.GetInventory());
        if (m_recipesDirty)
        {
            m_recipesDirty = false;
            UpdateCraftingPanel(false);
        }
        var inventory = player.GetInventory();
        m_playerGrid.UpdateInventory(inventory, player, m_dragItem);
        m_playerName.text = player.GetPlayerName();
        float weight = 0f;
        foreach (var item in inventory.GetAllItems()) weight += item.m_shared.m_weight * item.m_stack;
        m_weight.text = Localization.instance.Localize("$item_weight: ") + weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>Follows the player's inventory so the recipe list is rebuilt after it changes.</summary>
    void Watch(Inventory inventory)
    {
        if (m_watched == inventory) return;
        if (m_watched != null) m_watched.m_onChanged -= RecipesChanged;
        m_watched = inventory;
        inventory.m_onChanged += RecipesChanged;
        m_recipesDirty = true;
    }

    void RecipesChanged() => m_recipesDirty = true;

    /// <summary>Starts holding amount units of item from inventory (null ends holding).</summary>
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform);
        m_dragGo.name = "DragItem";
        var icons = item.m_shared.m_icons;
        m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = icons.Length > 0 ? icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)] : null;
        m_dragGo.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(item.m_shared.m_name);
        m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text = amount > 1 ? amount.ToString() : "";
        m_dragGo.transform.position = ZInput.pointerPosition;
    }

    /// <summary>A left click on a grid cell: put down what is held, else pick up or split the stack there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (!Player.m_localPlayer || m_splitDialog.IsActive) return;
        if (m_dragItem != null)
        {
            if (m_dragInventory.ContainsItem(m_dragItem))
                grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            m_splitItem = item;
            m_splitInventory = grid.GetInventory();
            m_splitInput = "";
            m_splitDialog.UpdateLimits(item.m_stack);
            var icons = item.m_shared.m_icons;
            m_splitDialog.UpdateIcon(icons.Length > 0 ? icons[0] : null, Localization.instance.Localize(item.m_shared.m_name));
            m_splitDialog.SetActive(true);
            return;
        }
        // A move click sends a stack to an open container; the stand-in world has none.
        if (mod == InventoryGrid.Modifier.Move) return;
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    /// <summary>A right click on one of the player's items equips or unequips it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item == null || !player || grid.GetInventory() != player.GetInventory()) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    /// <summary>A click beside the panels while holding a stack drops the held amount at the player's feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDropOutside()
    {
        var player = Player.m_localPlayer;
        var item = m_dragItem;
        var from = m_dragInventory;
        int amount = m_dragAmount;
        SetupDragItem(null, null, 1);
        if (item == null || !player || !from.ContainsItem(item) || amount > item.m_stack) return;
        if (amount == item.m_stack) player.UnequipItem(item);
        ItemDrop.DropItem(item, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        from.RemoveItem(item, amount);
    }

    /// <summary>The split dialog's OK: holds the chosen amount of the stack being split.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSplitOk()
    {
        var item = m_splitItem;
        var inventory = m_splitInventory;
        int amount = item == null ? 0 : Mathf.Clamp(Mathf.RoundToInt(m_splitDialog.SliderValue), 1, item.m_stack);
        HideSplitDialog();
        if (item != null && inventory.ContainsItem(item)) SetupDragItem(item, inventory, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HideSplitDialog()
    {
        m_splitItem = null;
        m_splitInventory = null;
        m_splitInput = "";
        if (m_splitDialog.IsActive) m_splitDialog.SetActive(false);
    }

    /// <summary>
    /// Lists the recipes of the player's current station: enabled ones (or in the running season),
    /// for that station and level. The list does not scroll, so focusView changes nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        var station = player ? player.GetCurrentCraftingStation() : null;
        m_craftingStationName.text = station ? Localization.instance.Localize(station.m_name) : "";
        var recipes = new List<Recipe>();
        if (station && ObjectDB.instance)
            foreach (var recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_item && recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name &&
                    station.GetLevel() >= recipe.m_minStationLevel &&
                    (recipe.m_enabled || player.CurrentSeason && player.CurrentSeason.Recipes.Contains(recipe)))
                    recipes.Add(recipe);
        UpdateRecipeList(recipes);
    }

    /// <summary>
    /// Rebuilds the recipe list: a recipe shows once known, or once its materials are known (which
    /// makes it known). Each gives a new craft (not at an upgrader) and one upgrade per carried item
    /// below its top quality; those the player can pay for show white, the others grey.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipeList(List<Recipe> recipes)
    {
        var player = Player.m_localPlayer;
        var station = player ? player.GetCurrentCraftingStation() : null;
        var selected = m_selectedRecipe;
        foreach (var old in m_availableRecipes)
            if (old.Element) Destroy(old.Element);
        m_availableRecipes.Clear();
        m_selectedRecipe = null;
        if (!player) return;
        var choices = new List<RecipeChoice>();
        foreach (var recipe in recipes)
        {
            var shared = recipe.m_item.m_itemData.m_shared;
            if (!player.IsRecipeKnown(shared.m_name))
            {
                if (!player.HaveRequirements(recipe, true, 1, 1)) continue;
                player.AddKnownRecipe(recipe);
            }
            if (!station || !station.m_upgrader) choices.Add(new RecipeChoice { Recipe = recipe });
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == shared.m_name && item.m_quality < shared.m_maxQuality)
                    choices.Add(new RecipeChoice { Recipe = recipe, Upgrade = item });
        }
        foreach (var choice in choices)
        {
            bool can = player.HaveRequirements(choice.Recipe, false, choice.Quality, 1);
            var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            element.name = "Recipe " + choice.Recipe.m_item.name + (choice.Upgrade != null ? " +" + choice.Quality : "");
            var rect = (RectTransform)element.transform;
            rect.anchoredPosition = new Vector2(0f, -32f * m_availableRecipes.Count);
            var label = element.transform.Find("name").GetComponent<TMP_Text>();
            label.text = Localization.instance.Localize(choice.Recipe.m_item.m_itemData.m_shared.m_name) + (choice.Upgrade != null ? " +" + choice.Quality : "");
            label.color = can ? Color.white : Color.gray;
            var chosen = choice;
            element.GetComponent<Button>().onClick.AddListener(() => m_selectedRecipe = chosen);
            choice.Element = element;
            m_availableRecipes.Add(choice);
            if (choice.Same(selected)) m_selectedRecipe = choice;
        }
        if (m_selectedRecipe == null && m_availableRecipes.Count > 0) m_selectedRecipe = m_availableRecipes[0];
    }

    /// <summary>
    /// Shows the selected recipe with its requirement rows and whether it can be crafted, and runs
    /// the craft timer: when it reaches CraftDuration the craft happens.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipe(Player player, float dt)
    {
        var choice = m_selectedRecipe;
        foreach (var listed in m_availableRecipes)
            if (listed.Element) listed.Element.GetComponent<Image>().color = listed == choice ? new Color(.6f, .45f, .2f, 1f) : new Color(.3f, .2f, .1f, .9f);
        int rows = 0;
        if (choice == null)
        {
            m_recipeName.text = "";
            m_craftButton.interactable = false;
        }
        else
        {
            int quality = choice.Quality;
            m_recipeName.text = Localization.instance.Localize(choice.Recipe.m_item.m_itemData.m_shared.m_name) + (choice.Upgrade != null ? " +" + quality : "");
            var station = player.GetCurrentCraftingStation();
            bool upgrader = station && station.m_upgrader;
            int index = 0;
            foreach (var requirement in choice.Recipe.m_resources)
            {
                if (index >= m_recipeRequirementList.Length) break;
                if (!requirement.m_resItem || requirement.m_upgraderResource != upgrader || requirement.GetAmount(quality) <= 0) continue;
                var row = m_recipeRequirementList[index++];
                row.SetActive(true);
                SetupRequirement(row.transform, requirement, player, true, quality);
            }
            rows = index;
            bool can = player.NoCostCheat() || player.HaveRequirements(choice.Recipe, false, quality, 1);
            m_craftButton.interactable = can && m_craftTimer < 0f && (choice.Upgrade == null || player.GetInventory().ContainsItem(choice.Upgrade));
        }
        // Only rows left unused are hidden, so a hovered row keeps its tooltip from frame to frame.
        for (int i = rows; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i].SetActive(false);
        if (m_craftTimer < 0f)
        {
            m_craftProgress.text = "";
            return;
        }
        m_craftTimer += dt;
        m_craftProgress.text = Mathf.RoundToInt(100f * Mathf.Clamp01(m_craftTimer / CraftDuration)) + "%";
        if (m_craftTimer < CraftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftProgress.text = "";
    }

    /// <summary>
    /// One requirement row: icon, name and "have/need" (red when short), its tooltip text the
    /// material's name. craft false shows only the need.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        var icon = elementRoot.Find("res_icon").GetComponent<Image>();
        var name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        if (!req.m_resItem)
        {
            icon.sprite = null;
            name.text = amount.text = "";
            return false;
        }
        var shared = req.m_resItem.m_itemData.m_shared;
        icon.sprite = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        name.text = Localization.instance.Localize(shared.m_name);
        if (elementRoot.TryGetComponent(out UITooltip tooltip)) tooltip.m_text = shared.m_name;
        int need = req.GetAmount(quality);
        int have = player.GetInventory().CountItems(shared.m_name, -1, true);
        amount.text = craft ? have + "/" + need : need.ToString();
        amount.color = craft && have < need ? Color.red : Color.white;
        return true;
    }

    /// <summary>"Craft" starts the timer for the selected recipe when its ingredient can be chosen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCraftPressed()
    {
        var player = Player.m_localPlayer;
        var choice = m_selectedRecipe;
        if (!player || choice == null || m_craftTimer >= 0f) return;
        int amount = choice.Recipe.GetAmount(choice.Quality, out _, out var ingredient, 1);
        if (amount <= 0 || choice.Recipe.m_requireOnlyOneIngredient && ingredient == null)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftRecipe = choice;
        m_craftTimer = 0f;
    }

    /// <summary>
    /// Crafts what "Craft" was pressed on: checks the costs again, pays them (one ingredient's cost
    /// for a one-ingredient recipe), then delivers. At an upgrader the carried item goes up one
    /// quality in place; elsewhere an upgrade replaces it in its cell with a new item keeping maker
    /// and variant; a one-ingredient recipe yields its items at the ingredient's quality; stackable
    /// items come unsigned, others one by one signed by the crafter. Cheated ingredients mark the result.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoCrafting(Player player)
    {
        var choice = m_craftRecipe;
        if (choice == null || !player) return;
        var recipe = choice.Recipe;
        var upgrade = choice.Upgrade;
        var inventory = player.GetInventory();
        var station = player.GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;
        int quality = choice.Quality;
        int amount = recipe.GetAmount(quality, out int cost, out var ingredient, 1);
        if (upgrade != null && !inventory.ContainsItem(upgrade) || upgrader && upgrade == null) return;
        if (amount <= 0 || recipe.m_requireOnlyOneIngredient && ingredient == null ||
            !player.NoCostCheat() && !player.HaveRequirements(recipe, false, quality, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        bool cheated = inventory.ItemCheated(recipe.m_resources, quality, true) || ingredient != null && ingredient.m_cheated;
        int ingredientQuality = ingredient != null ? ingredient.m_quality : 1;
        if (!player.NoCostCheat())
        {
            if (recipe.m_requireOnlyOneIngredient) inventory.RemoveItem(ingredient.m_shared.m_name, cost, ingredient.m_quality, true);
            else player.ConsumeResources(recipe.m_resources, quality, -1, 1);
        }
        string prefab = recipe.m_item.gameObject.name;
        var shared = recipe.m_item.m_itemData.m_shared;
        var anyCell = new Vector2i(-1, -1);
        long maker = shared.m_maxStackSize > 1 ? 0L : player.GetPlayerID();
        string makerName = maker != 0L ? player.GetPlayerName() : "";
        ItemDrop.ItemData made = null;
        if (upgrader)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            made = upgrade;
        }
        else if (upgrade != null)
        {
            inventory.RemoveItem(upgrade);
            made = inventory.AddItem(prefab, 1, quality, upgrade.m_variant, upgrade.m_crafterID, upgrade.m_crafterName, upgrade.m_gridPos, cheated, upgrade.m_pickedUp, true);
        }
        else if (recipe.m_requireOnlyOneIngredient)
            made = inventory.AddItem(prefab, amount, Mathf.Clamp(ingredientQuality, 1, shared.m_maxQuality), 0, maker, makerName, anyCell, cheated, false, true);
        else if (shared.m_maxStackSize > 1)
            made = inventory.AddItem(prefab, amount, 1, 0, 0L, "", anyCell, cheated, false, true);
        else
            for (int i = 0; i < amount; i++)
                made = inventory.AddItem(prefab, 1, 1, 0, maker, makerName, anyCell, cheated, false, true);
        if (made != null) player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + shared.m_name, upgrader ? 0 : amount);
        m_recipesDirty = true;
    }
}
