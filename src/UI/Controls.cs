/*
 * Builds the storage screen's uGUI pieces in code on top of Jotunn's GUIManager. Box makes a
 * RectTransform placed from its parent's top-left, and Paint puts a tinted Image on it, so every
 * other helper builds on those two. Coordinates are parent pixels with y counted downward, and
 * GUIManager.Instance must exist before any helper runs.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using TMPro;
using System;

namespace RunicStorage.UI {
  // Shared UI building blocks over Jotunn's GUIManager.
  static class Controls {
    internal static GUIManager Gui { get { return GUIManager.Instance; } }

    // Gold and Bone alias Jotunn's Valheim swatches.
    internal static Color Gold { get { return Gui.ValheimOrange; } }
    internal static Color Bone { get { return Gui.ValheimBeige; } }
    /// <summary>
    /// Soft greys disabled button text and field placeholders, and Bad marks a full meter.
    /// </summary>
    internal static readonly Color Soft = new Color32(0xD1, 0xC3, 0xA4, 255);
    internal static readonly Color Good = new Color32(0xB0, 0xDF, 0x98, 255);
    internal static readonly Color Bad = new Color32(0xFF, 0x90, 0x6D, 255);
    internal static readonly Color Ink = new Color32(0x12, 0x0C, 0x0A, 0x86);
    internal static readonly Color Frost = new Color32(0x96, 0xE9, 0xFF, 255);
    internal static readonly Color Lilac = new Color32(0xD5, 0xBA, 0xFF, 255);
    internal static readonly Color Bronze = new Color32(0xCD, 0x96, 0x4F, 0x9C);

    // A bar that fills with the used share of a capacity.
    internal sealed class Meter {
      readonly RectTransform fill;
      /// <summary>
      /// The inner width left after a 2 px inset on each side; the fill is resized as a share of
      /// it.
      /// </summary>
      readonly float length;
      /// <summary>
      /// Stacks three images, each drawn over the last: a Bronze border, a dark plate inset 1 px,
      /// and the fill inset 2 px, so w = 200 leaves a fill of at most 196 px.
      /// </summary>
      internal Meter(Transform parent, float x, float y, float w, float h) {
        // Explicit visible border and background; no transparent screen-blend trap.
        Paint(parent, x, y, w, h, Bronze);
        Paint(parent, x + 1f, y + 1f, w - 2f, h - 2f, new Color32(0x10, 0x0B, 0x07, 246));
        length = w - 4f;
        fill = Paint(parent, x + 2f, y + 2f, length, h - 4f, Gold).rectTransform;
      }
      internal void Show(float used, float max) {
        // A max of zero or less shows an empty bar instead of dividing by zero; used 30 against
        // max 20 clamps to 1, so the bar is full and turns Bad.
        float r = max > 0f ? Mathf.Clamp01(used / max) : 0f;
        fill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, length * r);
        fill.GetComponent<Image>().color = r >= 1f ? Bad : Gold;
      }
    }

    // A frame anchored at its parent's top-left corner, placed downward from it.
    internal static RectTransform Box(Transform parent, string name, float x, float y, float w, float h) {
      var r = new GameObject(name, typeof(RectTransform)) { layer = 5 }.transform as RectTransform;
      r.SetParent(parent, false);
      // Anchors and pivot at (0,1) make anchoredPosition an offset from the top-left corner, hence
      // -y to go down, and make sizeDelta the plain width and height.
      r.anchorMax = r.anchorMin = r.pivot = Vector2.up;
      r.anchoredPosition = new Vector2(x, -y);
      r.sizeDelta = new Vector2(w, h);
      return r;
    }

    internal static Image Paint(Transform parent, float x, float y, float w, float h, Color color, string name = "Inlay", bool capture = false) {
      Image image = Box(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
      image.color = color;
      // Decorative images ignore raycasts so they never block clicks beneath them; buttons and
      // fields pass capture true to receive hits.
      image.raycastTarget = capture;
      return image;
    }

    // Paints against an existing rune art image of any natural size, sharing its atlas material.
    internal static void Surface(Transform parent, Image source, float x, float y, float w, float h, bool capture = false) {
      Image image = Paint(parent, x, y, w, h, source.color, source.name, capture);
      image.sprite = source.sprite;
      image.type = source.type;
      image.material = source.material;
      image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    // An art icon that preserves its aspect.
    internal static Image Icon(Transform parent, float x, float y, float size, Sprite sprite = null) {
      Image image = Paint(parent, x, y, size, size, Color.white, "Icon");
      image.preserveAspect = true;
      SetSprite(image, sprite);
      return image;
    }

    // A missing sprite hides the image rather than drawing the default white square.
    internal static void SetSprite(Image image, Sprite sprite) {
      image.sprite = sprite;
      image.enabled = sprite != null;
    }

    // Built while inactive, then activated.
    internal static TextMeshProUGUI Label(Transform parent, string text, float x, float y, float w, float h,
      float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Left, bool title = false, bool wrap = false) {
      var go = Box(parent, "Label", x, y, w, h).gameObject;
      go.SetActive(false);
      var label = go.AddComponent<TextMeshProUGUI>();
      // The Norse font is used only for titles and only when loaded; otherwise Averia Sans Libre
      // is used, and if that is missing too the component keeps its default font.
      TMP_FontAsset font = title && Gui.TMP_Norse ? Gui.TMP_Norse : Gui.TMP_AveriaSansLibre;
      if (font) label.font = font;
      label.color = color;
      label.fontSize = size;
      label.enableAutoSizing = true;
      label.fontSizeMax = size;
      // Auto-sizing may shrink to 79% of size but not below 14, and never above size: 24 gives a
      // floor of 18.96, while 12 gives min(12, 14) = 12, so small text never shrinks.
      label.fontSizeMin = Mathf.Min(size, Mathf.Max(14f, size * 0.79f));
      label.alignment = align;
      label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
      label.overflowMode = TextOverflowModes.Truncate;
      label.raycastTarget = false;
      label.richText = false;
      label.text = text ?? "";
      go.SetActive(true);
      return label;
    }

    // One deliberate node button on a readable plate.
    internal static Button ActionButton(Transform parent, string name, string text, float x, float y, float w, float h, Action onClick, float size = 20f) {
      // The plate captures raycasts so the Button can receive clicks, and it also serves as the
      // Button's target graphic.
      Image plate = Paint(parent, x, y, w, h, Color.white, name, true);
      var button = plate.gameObject.AddComponent<Button>();
      button.targetGraphic = plate;
      button.navigation = new Navigation { mode = Navigation.Mode.None };

      Gui.ApplyButtonStyle(button, (int)size);

      Label(button.transform, text, 7f, 2f, w - 14f, h - 4f, size, Gold, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
      button.onClick.AddListener(() => TerminalUI.Guard(onClick));
      return button;
    }

    internal static void SetButton(Button button, string text, bool usable = true, bool selected = false) {
      var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
      label.text = text;
      // Unusable wins over selected, so a disabled, selected button still shows Soft text.
      label.color = !usable ? Soft : selected ? Gui.ValheimYellow : Gold;
      button.interactable = usable;
      button.image.color = selected ? new Color(1f, 0.85f, 0.64f) : Color.white;
    }

    // A single-line text field on Valheim's text_field sprite.
    internal static TMP_InputField Field(Transform parent, string name, string hint, float x, float y, float w, float h, bool numeric = false) {
      var paper = Paint(parent, x, y, w, h, Color.white, name, true);
      // The field stays inactive until every part below is wired, and is activated only at the
      // end.
      paper.gameObject.SetActive(false);
      paper.sprite = Gui.GetSprite("text_field");
      paper.type = Image.Type.Sliced;
      // The viewport is inset 11 px horizontally and 3 px vertically, and RectMask2D clips typed
      // text to it.
      var viewport = Box(paper.transform, "Viewport", 11f, 3f, w - 22f, h - 6f);
      viewport.gameObject.AddComponent<RectMask2D>();
      float line = h - 6f;
      const float font = 20f;
      var text = Label(viewport, "", 0f, 0f, w - 22f, line, font, Color.white);
      // Typed text keeps a fixed 20 pt, matching pointSize, and overflows into the mask so long
      // input scrolls instead of being truncated.
      text.enableAutoSizing = false;
      text.overflowMode = TextOverflowModes.Overflow;
      var placeholder = Label(viewport, hint, 0f, 0f, w - 22f, line, 18f, Soft);
      var input = paper.gameObject.AddComponent<TMP_InputField>();
      input.targetGraphic = paper;
      input.textViewport = viewport;
      input.textComponent = text;
      input.placeholder = placeholder;
      input.richText = false;
      input.pointSize = font;
      input.caretWidth = 2;
      input.customCaretColor = true;
      input.caretColor = Gold;
      input.selectionColor = new Color(0.9f, 0.57f, 0.2f, 0.45f);
      // Numeric fields take at most 10 digits, enforced by Digit validation below; other fields
      // take up to 80 characters.
      input.characterLimit = numeric ? 10 : 80;
      input.lineType = TMP_InputField.LineType.SingleLine;
      if (numeric) input.characterValidation = TMP_InputField.CharacterValidation.Digit;
      input.navigation = new Navigation { mode = Navigation.Mode.None };
      input.onFocusSelectAll = numeric;

      paper.gameObject.SetActive(true);
      return input;
    }

    // Borrows the inventory grid's tooltip prefab; an empty description turns the tooltip off.
    internal static void Hint(Component target, string title, string description) {
      var tooltip = target.GetComponent<UITooltip>();
      if (string.IsNullOrEmpty(description)) {
        if (tooltip) tooltip.enabled = false;
        return;
      }
      // A tooltip is added only once, on first use; if the inventory screen or its grid prefab is
      // not ready yet, the call quietly does nothing.
      if (!tooltip) {
        InventoryGui inventory = InventoryGui.instance;
        if (!inventory || !inventory.m_playerGrid || !inventory.m_playerGrid.m_elementPrefab) return;
        UITooltip template = inventory.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true);
        if (!template || !template.m_tooltipPrefab) return;
        tooltip = target.gameObject.AddComponent<UITooltip>();
        tooltip.m_tooltipPrefab = template.m_tooltipPrefab;
      }
      tooltip.enabled = true;
      tooltip.Set(title, description, null, Vector2.zero);
    }
  }
}
