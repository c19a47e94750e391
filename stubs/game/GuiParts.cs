// Part of the game stand-in (Valheim, not served by any registry): small builders the stand-in's
// screens (InventoryGui, SplitDialog) use to lay out their uGUI objects. Positions are in pixels from
// the parent's top-left corner.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class GuiParts
{
    internal static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    internal static RectTransform Stretch(Transform parent, string name)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    internal static Image Image(Transform parent, string name, float x, float y, float width, float height, Color color, bool raycast = false)
    {
        var image = Rect(parent, name, x, y, width, height).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    internal static TextMeshProUGUI Text(Transform parent, string name, string text, float x, float y, float width, float height, float size = 18f)
    {
        var label = Rect(parent, name, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.raycastTarget = false;
        return label;
    }

    internal static Button Button(Transform parent, string name, string text, float x, float y, float width, float height)
    {
        var image = Image(parent, name, x, y, width, height, new Color(.3f, .2f, .1f, .9f), true);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        Text(image.transform, "Text", text, 0f, 0f, width, height);
        return button;
    }
}
