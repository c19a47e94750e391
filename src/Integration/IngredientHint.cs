/*
 * Turns a crafting-ingredient tooltip into a card showing carried and stored counts. The first
 * Show with a positive stored count swaps the tooltip's prefab to a shared template and records
 * the old prefab and topic; Restore puts them back. Keeping state in a ConditionalWeakTable ties
 * each hint's lifetime to its tooltip.
 */
using System.Runtime.CompilerServices;
using RunicStorage.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RunicStorage.Integration;

internal sealed class IngredientHint
{
    private static readonly ConditionalWeakTable<UITooltip, IngredientHint> Rows = new();
    private static GameObject template;
    private readonly GameObject original, card;
    private readonly string oldTopic;
    private string topic, body;
    private int carried, stored;
    private bool german;

    private IngredientHint(UITooltip tip, GameObject prefab)
    {
        original = tip.m_tooltipPrefab;
        oldTopic = tip.m_topic;
        card = prefab;
    }

    /// <summary>
    /// Clones the player grid's tooltip prefab once under the inventory GUI, shifting its first
    /// child by (-111, 144). When no such prefab exists, it keeps the tooltip's own.
    /// </summary>
    private static GameObject InventoryCard(UITooltip tip)
    {
        if (template)
            return template;
        var gui = InventoryGui.instance;
        var grid = gui ? gui.m_playerGrid : null;
        var source = grid && grid.m_elementPrefab ? grid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
        if (!source || !source.m_tooltipPrefab)
            return tip.m_tooltipPrefab;
        template = Object.Instantiate(source.m_tooltipPrefab, gui.transform, false);
        template.SetActive(false);
        template.name = "RunicIngredient";
        if (template.transform.childCount > 0 && template.transform.GetChild(0) is RectTransform text)
            text.anchoredPosition += new Vector2(-111f, 144f);
        return template;
    }

    /// <summary>
    /// Undoes only fields still holding this hint's values, so later changes made by others stay,
    /// then forgets the tooltip.
    /// </summary>
    internal static void Restore(Transform element)
    {
        if (!element.TryGetComponent<UITooltip>(out var tip) || !Rows.TryGetValue(tip, out var hint))
            return;
        if (tip.m_tooltipPrefab == hint.card)
            tip.m_tooltipPrefab = hint.original;
        if (tip.m_topic == hint.topic)
            tip.Set(hint.oldTopic, tip.m_text);
        Rows.Remove(tip);
    }

    /// <summary>
    /// A stored count of zero or less restores the tooltip. Otherwise the body is rebuilt and Set
    /// is called only when the item, either count or the language changed; in the other case the
    /// cached body is written back into the text.
    /// </summary>
    internal static void Show(Transform element, int local, int remote)
    {
        if (remote <= 0)
        {
            Restore(element);
            return;
        }
        if (!element.TryGetComponent<UITooltip>(out var tip))
            return;
        if (!Rows.TryGetValue(tip, out var hint))
        {
            hint = new IngredientHint(tip, InventoryCard(tip));
            Rows.Add(tip, hint);
            tip.m_tooltipPrefab = hint.card;
        }

        var item = tip.m_text;
        var german = Localization.instance.GetSelectedLanguage() == "German";
        if (hint.topic != item || hint.carried != local || hint.stored != remote || hint.german != german)
        {
            hint.topic = item;
            hint.carried = local;
            hint.stored = remote;
            hint.german = german;
            hint.body = german
                ? $"Inventar {local}  ·  Runenlager {remote}"
                : $"Inventory {local}  ·  Runic storage {remote}";
            tip.Set(item, hint.body);
        }
        else
        {
            tip.m_text = hint.body;
        }
    }
}
