/*
 * Shows item entries as an eight-column grid in a 640x480 scroll view, reusing a fixed pool of
 * slot objects. Bind stores the entries, a test for starred prefabs and a lock flag, sizes the
 * content to the number of grid lines, clamps the offset and forces a Draw; scrolling calls Draw
 * again. Draw walks the band of lines around the view and maps each grid index to a slot by index
 * modulo pool size. It repaints a slot only when Place reports a new occupant or the draw is
 * forced. Presses, star toggles and hovers go to the caller's callbacks by entry index, and are
 * ignored while locked.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static RunicStorage.UI.Controls;

namespace RunicStorage.UI;

/// <summary>
/// A scrollable item grid eight columns wide. Every slot wears the game's inventory-element
/// skin - frame, badges, quality, stack and wear readouts - and a filled slot carries a star that
/// marks its item to be kept. The widget keeps no state of its own about what the rows mean;
/// the caller decides what a press or a star does.
/// </summary>
internal sealed class ShrineGrid
{
    private readonly ScrollRect scroll;
    private readonly RectTransform content;
    private readonly Slot[] slots;
    /// <summary>
    /// Caller's press handler; it receives the entry index, or -1 for the background or an empty
    /// slot.
    /// </summary>
    private readonly Action<int, PointerEventData> press;
    private readonly Action<int> toggleStar;

    /// <summary>
    /// Entries in reading order, left to right and then top to bottom; Bind never leaves it null.
    /// </summary>
    private IReadOnlyList<StackList.Entry> rows;
    private Func<string, bool> pinned;
    /// <summary>
    /// While true, presses, star toggles, hover highlight and tooltips are suppressed.
    /// </summary>
    private bool locked;
    /// <summary>
    /// Grid lines the content spans; Bind never sets it below one page.
    /// </summary>
    private int lineCount;

    // Eight columns of 80px cells in a 640x480 view.
    private const int Columns = 8;
    private const int Pitch = 80;
    private const int Height = 480;
    private const int Width = 640;

    /// <summary>
    /// One layout row is one line of eight slots, so every layout count is in lines, not entries.
    /// </summary>
    private readonly RowLayout layout = new(Height, Pitch);

    internal ShrineGrid(RectTransform root, Action<int, PointerEventData> press, Action<int> toggleStar)
    {
        this.press = press;
        this.toggleStar = toggleStar;

        scroll = root.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.inertia = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = Pitch;
        RectTransform viewport = Paint(root, 0, 0, Width, Height, Color.clear, "Viewport", true).rectTransform;
        viewport.gameObject.AddComponent<RectMask2D>();
        // A press on the viewport outside any slot is reported with index -1.
        viewport.gameObject.AddComponent<ShrineGridPointer>().Press = e => { if (!locked) press(-1, e); };
        scroll.viewport = viewport;
        scroll.content = content = Box(viewport, "Content", 0, 0, Width, Height);

        // Shared bar skin, same as the list panels: outlined track, flat thumb.
        Image track = Paint(root, Width + 7, 0, 20, Height, Ink, "Scrollbar");
        Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
        // The thumb has a fixed 32 px height in a track inset 16 px at each end.
        Image thumb = Paint(Box(track.transform, "Range", 0, 16, 20, Height - 32), 0, 0, 20, 32, Color.white, "Thumb");
        thumb.rectTransform.pivot = Vector2.one * .5f;
        thumb.rectTransform.sizeDelta = new(0, 32);
        bar.targetGraphic = thumb;
        bar.handleRect = thumb.rectTransform;
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.navigation = new() { mode = Navigation.Mode.None };
        Gui.ApplyScrollbarStyle(bar);
        scroll.verticalScrollbar = bar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        // The player grid's element prefab lends its skin to every slot.
        InventoryGui gui = InventoryGui.instance;
        // Each lookup falls back to null when the inventory GUI or its player grid is absent;
        // slots then use their own colours and fonts.
        GameObject prefab = gui && gui.m_playerGrid ? gui.m_playerGrid.m_elementPrefab : null;
        InventoryElement skin = prefab ? prefab.GetComponentInChildren<InventoryElement>(true) : null;
        // Eight slots per layout line, so the pool covers a whole band of lines.
        slots = new Slot[Columns * layout.Cells];
        for (int i = 0; i < slots.Length; i++) slots[i] = new(this, viewport, skin);
        scroll.onValueChanged.AddListener(_ => TerminalUI.Guard(() => Draw(false)));
    }

    /// <summary>
    /// Adopts the rows to show, the test for a starred prefab and whether the grid may be touched.
    /// <paramref name="reset"/> reopens at the top; otherwise the view keeps its place.
    /// </summary>
    internal void Bind(IReadOnlyList<StackList.Entry> rows, Func<string, bool> pinned, bool reset, bool locked)
    {
        this.rows = rows ?? Array.Empty<StackList.Entry>();
        this.pinned = pinned;
        this.locked = locked;
        // Lines round up: 17 entries need (17 + 7) / 8 = 3 lines. At least layout.Page lines are
        // kept, so the content is never shorter than the view.
        lineCount = Math.Max(layout.Page, (this.rows.Count + Columns - 1) / Columns);
        scroll.StopMovement();
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layout.Length(lineCount));
        // Keeping its place still clamps the old offset to the new length.
        content.anchoredPosition = new(0, reset ? 0 : layout.Clamp(content.anchoredPosition.y, lineCount));
        // Forced, because the entries behind unchanged indices may differ.
        Draw(true);
    }

    /// <summary>
    /// Materialises only the slots around the current view, recycling the cells that
    /// scrolled out of it.
    /// </summary>
    private void Draw(bool force)
    {
        // Nothing is drawn before the first Bind.
        if (rows == null) return;
        float top = layout.Clamp(content.anchoredPosition.y, lineCount);
        int first = layout.First(top, lineCount);
        // Walks as many lines as the pool covers, starting at the first visible one.
        for (int line = first; line < first + layout.Cells; line++)
        {
            float y = layout.Y(line, top);
            // Lines past the content, or at or below -Height, are hidden.
            bool visible = line < lineCount && y > -Height;
            for (int column = 0; column < Columns; column++)
            {
                int index = line * Columns + column;
                // With a pool of Columns times Cells slots, a line always maps to the same block
                // of slots and each column to its own slot within it.
                Slot slot = slots[index % slots.Length];
                // Slots past the last entry but inside a visible line show as empty cells.
                if (slot.Place(index, y, visible, force))
                    slot.Show(index < rows.Count ? rows[index] : null);
            }
        }
    }

    /// <summary>
    /// One cell: the game's own button skin (normal and highlighted read off the element prefab),
    /// its corner readouts, a durability bar for worn single stacks and a star over a filled slot.
    /// </summary>
    private sealed class Slot
    {
        private readonly ShrineGrid owner;
        private readonly Image back, icon, badge, wearTrack, wear;
        private readonly TextMeshProUGUI amount, quality;
        private readonly Color normal, highlight;
        private readonly KeepStar star;
        private readonly ShrineGridPointer starInput;
        private readonly Image food, noPortal;
        /// <summary>
        /// Entry shown, or null for an empty cell; the press and star handlers read it at event
        /// time.
        /// </summary>
        private StackList.Entry entry;
        /// <summary>
        /// Whether the cell or its star is under the pointer; kept so Show can refresh highlight
        /// and tooltip after a repaint.
        /// </summary>
        private GameObject hover;
        /// <summary>
        /// Grid index of the occupant, -1 while hidden.
        /// </summary>
        private int index = -1;

        internal Slot(ShrineGrid owner, RectTransform parent, InventoryElement skin)
        {
            this.owner = owner;
            // A 78 px square on an 80 px pitch leaves a 2 px gap; Place shifts it by 1 px.
            back = Paint(parent, 0, 0, 78, 78, Color.white, "Slot", true);
            Button button = skin ? skin.m_button : null;
            Image frame = button ? button.image : null;
            if (frame && frame.sprite)
            {
                // The stock element wears the ornate corner frame, each state tinted by the
                // button's own colours.
                back.sprite = frame.sprite;
                back.type = frame.type;
                // Each state colour is the frame's colour multiplied by the button's colour for
                // that state.
                normal = frame.color * button.colors.normalColor;
                highlight = frame.color * button.colors.highlightedColor;
            }
            // With no skin found, or a nearly transparent normal tint, fixed dark and blue colours
            // are used.
            if (normal.a <= .01f) { normal = new Color32(16, 11, 12, 146); highlight = new Color32(59, 113, 161, 218); }
            back.color = normal;

            ShrineGridPointer pointer = back.gameObject.AddComponent<ShrineGridPointer>();
            // An empty slot reports -1, the same as the background.
            pointer.Press = e => { if (!owner.locked) owner.press(entry == null ? -1 : index, e); };
            pointer.Hover = Hover;

            RectTransform slot = back.rectTransform;
            icon = Icon(slot, 5, 5, 68);
            // Straight off the element prefab, the same texts, fonts and badges the game itself wears.
            food = skin ? skin.m_food : null;
            // These prefab images are never placed in the slot; Show copies only their sprite and
            // colour into the one badge image.
            noPortal = skin ? skin.m_noteleport : null;
            badge = Icon(slot, 54, 2, 22);
            // Quality sits top right and the amount along the bottom, both in the prefab's text
            // style when available.
            quality = Number(slot, skin ? skin.m_quality : null, 47, 0, 27, Gold);
            amount = Number(slot, skin ? skin.m_amount : null, 2, 53, 72, Color.white);

            // The fill is 64 px wide at full durability; Show sizes it from the item's wear.
            wearTrack = Paint(slot, 6, 66, 66, 7, new Color32(12, 8, 5, 205), "Wear", false);
            wear = Paint(wearTrack.transform, 1, 1, 64, 5, Color.white, "Fill", false);

            GameObject starBox = Box(slot, "Star", 2, 2, 21, 21).gameObject;
            star = starBox.AddComponent<KeepStar>();
            Outline outline = starBox.AddComponent<Outline>();
            outline.effectDistance = new(.8f, -.8f);
            outline.effectColor = new Color32(28, 16, 5, 210);
            starInput = starBox.AddComponent<ShrineGridPointer>();
            starInput.Hover = Hover;
            // Toggles only a filled slot while unlocked, with the index current at the click.
            starInput.Toggle = () => { if (!owner.locked && entry != null) owner.toggleStar(index); };
            // Slots start hidden until Place shows them.
            back.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes a right-aligned 23 px label and, when the prefab text has a font, copies its
        /// colour, font, material and style.
        /// </summary>
        private static TextMeshProUGUI Number(RectTransform rect, TMP_Text style, int x, int y, int width, Color color)
        {
            TextMeshProUGUI text = Label(rect, "", x, y, width, 23, 19, style ? style.color : color, TextAlignmentOptions.Right, false, false);
            if (style && style.font)
            {
                // Take over the game's own font and style.
                text.font = style.font;
                text.fontSharedMaterial = style.fontSharedMaterial;
                text.fontStyle = style.fontStyle;
            }
            text.fontSizeMin = 10;
            return text;
        }

        /// <summary>Repositions the cell over another item; reports whether it needs a repaint.</summary>
        internal bool Place(int next, float y, bool visible, bool force)
        {
            // A hidden slot forgets occupant and hover, so its next visible Place counts as a move
            // and repaints.
            if (!visible)
            {
                if (back.gameObject.activeSelf) back.gameObject.SetActive(false);
                entry = null;
                index = -1;
                hover = null;
                return false;
            }
            bool move = next != index;
            index = next;
            if (move)
            {
                // A half-finished star press must not complete on the new occupant.
                starInput.Disarm();
                back.name = "Slot" + next;
            }
            // The column sets x: index 13 is column 5, at 5 * 80 + 1 = 401.
            back.rectTransform.anchoredPosition = new(next % Columns * Pitch + 1, y - 1);
            if (!back.gameObject.activeSelf) back.gameObject.SetActive(true);
            // The position always updates, but a repaint is needed only on a move or a forced
            // draw.
            return force || move;
        }

        internal void Show(StackList.Entry row)
        {
            // The star press is also disarmed when the entry changes in place or the grid is
            // locked.
            if (entry != row || owner.locked) starInput.Disarm();
            entry = row;
            bool filled = row != null;
            star.gameObject.SetActive(filled);
            // A locked grid makes the star ignore raycasts.
            star.raycastTarget = !owner.locked;
            // Without a pinned test every star shows unmarked.
            if (filled) star.Mark(owner.pinned?.Invoke(row.Source.Prefab) ?? false);
            ItemDrop.ItemData item = row != null ? row.Source.Item : null;
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            Sprite[] icons = shared == null ? null : shared.m_icons;
            // The variant is clamped into the icon array; variant 5 with 3 icons uses icon 2.
            SetSprite(icon, icons != null && icons.Length > 0 ? icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)] : null);

            // A mixed row speaks for itself: its count is the whole truth and a lone item's
            // readouts would contradict it.
            bool uniform = filled && row.Stacks == 1;
            // Quality shows only for a single-stack row of an item with more than one quality
            // level.
            quality.text = uniform && shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            // Empty slots show nothing, mixed rows their total count, and a single stack count
            // over maximum, such as 7/50, or nothing for items that do not stack.
            amount.text = !filled ? "" : !uniform ? row.Count.ToString()
                : shared.m_maxStackSize > 1 ? string.Format("{0}/{1}", row.Count, shared.m_maxStackSize) : "";

            // The wear bar shows only for a single stack whose durability is below its maximum.
            bool worn = uniform && shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            wearTrack.gameObject.SetActive(worn);
            if (worn)
            {
                bool broken = item.m_durability <= 0;
                wear.color = broken ? Color.red : Color.white;
                // A broken item gets a full red bar; any other a white bar 64 times the durability
                // fraction wide and at least 1 px, so 0.25 gives 16 px.
                wear.rectTransform.sizeDelta = new(broken ? 64 : Mathf.Max(1, 64 * item.GetDurabilityPercentage()), 5);
            }

            // The badge shows only when there is no quality readout: no-portal first, then food.
            Image badgeSource = null;
            if (filled && quality.text.Length == 0)
            {
                if (!shared.m_teleportable) badgeSource = noPortal;
                else if (shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0) badgeSource = food;
            }
            SetSprite(this.badge, badgeSource ? badgeSource.sprite : null);
            // No-portal keeps its own colour. Food is tinted by its largest value: blue when
            // m_foodEitr is above both others, red when m_food leads m_foodStamina, yellow when
            // stamina leads, white on a tie.
            if (badgeSource) this.badge.color = badgeSource != food ? badgeSource.color
                : shared.m_foodEitr > Mathf.Max(shared.m_food, shared.m_foodStamina) ? new Color(.6f, .6f, 1)
                : shared.m_food > shared.m_foodStamina ? new Color(1, .5f, .5f)
                : shared.m_foodStamina > shared.m_food ? new Color(1, 1, .5f) : Color.white;
            // Reapplies the last hover so highlight and tooltip follow the new contents while the
            // pointer stays put.
            Hover(hover);
        }

        /// <summary>Targets are the cell and its star, never anything else the raycaster hits.</summary>
        private void Hover(GameObject target)
        {
            // Any other raycast target counts as no hover.
            hover = target == back.gameObject || target == star.gameObject ? target : null;
            // A locked grid shows no highlight.
            back.color = hover && !owner.locked ? highlight : normal;
            if (!hover || entry == null || owner.locked)
            {
                Hint(back, "", null);
                return;
            }
            // The star gets a keep or remove hint, a mixed row its count and stack count, and a
            // single stack the item's own tooltip, or the prefab name if building that throws.
            string tip;
            if (hover == star.gameObject)
                tip = star.Marked ? Words.Text("Stern entfernen", "Remove star")
                    : Words.Text("Im Inventar behalten", "Keep in inventory");
            else if (entry.Stacks > 1)
                tip = string.Format("{0} · {1} ", entry.Count, entry.Stacks) + Words.Text("Stapel", "stacks");
            else
            {
                try { tip = entry.Source.Item.GetTooltip(); }
                catch (Exception) { tip = entry.Source.Prefab; }
            }
            Hint(back, entry.Name, tip);
            UITooltip tooltip = back.GetComponent<UITooltip>();
            // Restarts the tooltip for the current target; skipped on touch input.
            if (tooltip && tooltip.isActiveAndEnabled && !ZInput.IsTouchActive()) tooltip.OnHoverStart(hover);
        }
    }
}
