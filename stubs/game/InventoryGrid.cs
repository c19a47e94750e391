// Stand-in for the game's InventoryGrid and InventoryElement (Valheim, not served by any registry):
// the on-screen grid of one inventory. UpdateInventory lays out one element per cell under m_gridRoot
// (a copy of m_elementPrefab each, 70 pixels apart, rebuilt when the size changes) and
// shows each cell's item: icon, amount, quality, equipped mark, durability and tooltip. A left click
// on an element reports (grid, item, cell, modifier) through m_onSelected: Shift makes it Split,
// Ctrl Move, else Select; a right click reports through m_onRightClick.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    const float ElementSpace = 70f;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    Inventory m_inventory;
    List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows inventory for player; the stack being dragged (dragItem) shows dimmed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (m_elements.Count != width * height) Build(width, height);
        foreach (var element in m_elements)
        {
            var item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_used = item != null;
            var icons = item?.m_shared.m_icons;
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = icons != null && icons.Length > 0 ? icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)] : null;
            element.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, .4f) : Color.white;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            element.m_quality.text = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            element.m_equiped.enabled = item != null && player && player.IsItemEquiped(item);
            element.m_durability.enabled = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            if (element.m_durability.enabled) element.m_durability.fillAmount = item.GetDurabilityPercentage();
            element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
            element.m_food.enabled = item != null && item.m_shared.m_teleportable && item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr > 0f;
            if (item != null) element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
            else element.m_tooltip.Set("", "");
        }
    }

    void Build(int width, int height)
    {
        foreach (var old in m_elements)
            if (old) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var copy = Instantiate(m_elementPrefab, m_gridRoot);
                copy.name = "Element " + x + "," + y;
                var rect = (RectTransform)copy.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x * ElementSpace, -y * ElementSpace);
                copy.SetActive(true);
                var element = copy.GetComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                element.m_grid = this;
                m_elements.Add(element);
            }
    }

    internal void Clicked(InventoryElement element, PointerEventData.InputButton button)
    {
        if (m_inventory == null) return;
        var item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
        if (button == PointerEventData.InputButton.Right)
        {
            m_onRightClick?.Invoke(this, item, element.Position);
            return;
        }
        if (button != PointerEventData.InputButton.Left) return;
        var modifier = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, item, element.Position, modifier);
    }
}

public class InventoryElement : MonoBehaviour, IPointerClickHandler
{
    internal Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    internal Image m_equiped;
    internal Image m_durability;
    public Image m_food;
    public Image m_noteleport;
    public Button m_button;
    internal UITooltip m_tooltip;
    public bool m_used;
    internal InventoryGrid m_grid;

    /// <summary>The inventory cell this element shows.</summary>
    public Vector2i Position { get; internal set; }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (m_grid) m_grid.Clicked(this, eventData.button);
    }
}
