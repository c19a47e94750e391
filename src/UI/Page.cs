/*
 * Base for the dialog's tabs, each holding its own root and reading the dialog's current snapshot,
 * translation and item lookups through it.
 */
using RunicStorage.Core;
using UnityEngine;

namespace RunicStorage.UI;

internal abstract class Page(Dialog window, RectTransform root)
{
    internal readonly RectTransform Root = root;
    protected readonly Dialog Window = window;
    protected Snapshot Data => Window.Data;
    protected string T(string de, string en) => Window.T(de, en);
    internal abstract void Bind(bool reset);
    internal abstract string Help { get; }
    internal abstract void Keyboard();
    protected static string Local(string name) =>
        Localization.instance?.Localize(name ?? "") ?? name ?? "";

    /// <summary>
    /// Returns null before the object database exists, and for empty or unknown prefab names.
    /// </summary>
    protected static ItemDrop.ItemData Item(string prefab)
    {
        if (!ObjectDB.instance || string.IsNullOrEmpty(prefab))
            return null;
        var found = ObjectDB.instance.GetItemPrefab(prefab);
        return found ? found.GetComponent<ItemDrop>()?.m_itemData : null;
    }

    /// <summary>
    /// An unknown prefab localizes its raw name instead.
    /// </summary>
    protected static string ItemName(string prefab) =>
        Local(Item(prefab)?.m_shared?.m_name ?? prefab);

    protected static Sprite ItemIcon(ItemDrop.ItemData item)
    {
        var variants = item?.m_shared?.m_icons;
        // Clamps the variant into range: variant 3 with two icons gives index 1, and a negative
        // variant gives 0.
        return variants == null || variants.Length == 0
            ? null
            : variants[Mathf.Clamp(item.m_variant, 0, variants.Length - 1)];
    }
}
