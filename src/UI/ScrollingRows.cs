/*
 * Shows a list of any length in a vertical scroll view while holding only a fixed pool of row
 * objects. Bind stores the item count and a paint callback, sizes the content to the full list
 * height through the layout helper, clamps the scroll offset and forces a Draw. Every later scroll
 * change calls Draw again. Draw maps each item index in the band around the view onto a pool cell
 * by index modulo pool size. It asks Cell.Position whether that cell changed occupant, and only
 * then calls the paint callback, which is expected to call Cell.Show and, where wanted, Cell.Star.
 * Selection, quick action and star toggles reach the caller as item indices, read from the cell
 * when the click happens.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static RunicStorage.UI.Controls;

namespace RunicStorage.UI;

/// <summary>
/// Shared body for the terminal's virtualised lists: a scroller sized for any number of rows,
/// backed by a fixed set of Valheim-skinned rows that are recycled and repainted with content
/// instead of kept as one gameobject per item.
/// </summary>
internal sealed class ScrollingRows
{
    /// <summary>
    /// One recycled row: a tinted button background with a gold accent strip, an icon, a title and
    /// note on the left and a right-aligned number. Click handlers read Index at press time, so a
    /// recycled row always reports its current occupant.
    /// </summary>
    internal sealed class Cell
    {
        private readonly Image background, accent, icon;

        private readonly TextMeshProUGUI title, note, number;

        private readonly RowButton button;

        /// <summary>
        /// Created on the first Star call; rows of lists that never call Star have no star.
        /// </summary>
        private KeepStar star;

        /// <summary>
        /// The star's button; null until Star runs, which is why other code checks it before use.
        /// </summary>
        private RowButton starButton;

        /// <summary>
        /// Cached tooltip bodies for the row and for the star; overStar says which one is currently
        /// shown.
        /// </summary>
        private string rowTip, starTip;

        private bool overStar;

        /// <summary>
        /// The stack and note that rowTip was built from; Show compares them by reference to skip
        /// rebuilding.
        /// </summary>
        private StackRow tooltipStack;

        private string tooltipNote;

        internal Cell(Transform parent, int width, int height, int numberWidth, Action<int> select, Action<int> quick)
        {
            background = Paint(parent, 0, 0, width, height - 2, Color.white, "Row", true);
            RectTransform rect = background.rectTransform;
            button = rect.gameObject.AddComponent<RowButton>();
            button.targetGraphic = background;
            button.navigation = new() { mode = Navigation.Mode.None };
            ColorBlock colors = button.colors;
            // Normal and selected share one colour, so the button never keeps a lasting selected
            // look; selection is drawn by Highlight instead.
            colors.normalColor = colors.selectedColor = new Color32(61, 49, 42, 105);
            colors.highlightedColor = new Color32(128, 96, 59, 165);
            colors.pressedColor = new Color32(169, 125, 64, 190);
            colors.fadeDuration = .06f;
            button.colors = colors;
            button.onClick.AddListener(() => TerminalUI.Guard(delegate
            {
                // A Quick press goes to the quick handler when one was supplied; any other press
                // selects, both with the index the row holds right now.
                if (button.Quick && quick != null) quick(Index); else select(Index);
            }));
            accent = Paint(rect, 0, 0, 4, height - 2, Gold, "Inlay", false);

            icon = Icon(rect, 7, 2, height - 6);
            // Text starts after a square icon area plus padding; for width 400, height 50 and
            // numberWidth 80, textLeft is 60 and textWidth is 400 - 60 - 80 - 10 = 250.
            float textLeft = height + 10;
            float textWidth = width - textLeft - numberWidth - 10;
            // Midline of the row background; for height 50 it is 24, so the title starts 23 above
            // it and the note 1 below it.
            float centre = (height - 2) * .5f;
            title = Label(rect, "", textLeft, centre - 23, textWidth, 25, 20, Color.white);
            note = Label(rect, "", textLeft, centre + 1, textWidth, 21, 16, Soft);
            number = Label(rect, "", width - numberWidth - 8, 0, numberWidth, height - 2, 21, Bone, TextAlignmentOptions.Right, false, false);
        }

        /// <summary>The item the row is showing; -1 while it is recycled and empty.</summary>
        internal int Index { get; private set; } = -1;

        /// <summary>Moves the row for another item; reports whether it needs a repaint.</summary>
        internal bool Position(int index, float y, bool visible, bool force)
        {
            // A forced call counts as a move even when the index is unchanged.
            bool move = force || Index != index;
            if (move)
            {
                // A press armed on the old occupant must not be completed by the
                // second half of the same gesture landing on the new one.
                button.Disarm();
                if (starButton) starButton.Disarm();
            }
            Index = index;
            // activeSelf is checked first so SetActive runs only on a real change.
            if (background.gameObject.activeSelf != visible) background.gameObject.SetActive(visible);
            if (visible) background.rectTransform.anchoredPosition = new(0, y);
            else if (overStar || tooltipStack != null || tooltipNote != null)
            {
                overStar = false;
                rowTip = null;
                tooltipStack = null;
                tooltipNote = null;
                Hint(background, "", null);
            }
            // Only a visible row that changed occupant or was forced needs painting.
            return visible && move;
        }

        /// <summary>Marks the row as the selected one.</summary>
        internal void Highlight(bool selected)
        {
            accent.enabled = selected;
            title.color = selected ? Gui.ValheimYellow : Color.white;
        }

        /// <summary>Paints the current occupant; missing detail lines are empty strings.</summary>
        internal void Show(Sprite sprite, string caption, string detail, string value, bool selected, Color? valueColor = null, StackRow exact = null, string hint = null)
        {
            Highlight(selected);
            title.text = caption;
            note.text = detail;
            RectTransform titleRect = title.rectTransform;
            // The title is centred when there is no detail line and raised when there is; for a 48
            // px background it gets y 12.5 - 24 = -11.5 alone, or 23 - 24 = -1 with a note.
            Vector2 where = titleRect.anchoredPosition;
            where.y = (string.IsNullOrEmpty(detail) ? 12.5f : 23) - background.rectTransform.sizeDelta.y * .5f;
            titleRect.anchoredPosition = where;
            number.text = value;
            number.color = valueColor ?? Bone;
            SetSprite(icon, sprite);
            // With the same stack and note only the tooltip's title follows the new caption.
            if (tooltipStack == exact && tooltipNote == hint) { Hint(background, caption, overStar ? starTip : rowTip); return; }
            tooltipNote = hint;
            tooltipStack = exact;
            // Tooltips are only rebuilt when the shown stack or note changes.
            string tip = hint;
            // GetTooltip can throw for an item; the prefab name is shown instead.
            if (exact != null)
                try { tip = exact.Item.GetTooltip(); }
                catch (Exception) { tip = exact.Prefab; }
            rowTip = tip;
            // While the pointer is over the star its hint stays up; the new row hint waits until
            // the pointer leaves.
            Hint(background, caption, overStar ? starTip : rowTip);
        }

        /// <summary>
        /// Called by the star button on enter and exit. It swaps the hint between star and row and
        /// restarts the tooltip only when the raycast actually hits the expected element, and never
        /// on touch input.
        /// </summary>
        private void HoverStar(bool inside, PointerEventData pointer)
        {
            overStar = inside;
            GameObject target = inside ? starButton.gameObject : background.gameObject;
            Hint(background, title.text, inside ? starTip : rowTip);
            UITooltip tooltip = background.GetComponent<UITooltip>();
            if (tooltip && tooltip.isActiveAndEnabled && pointer.pointerCurrentRaycast.gameObject == target && !ZInput.IsTouchActive())
                tooltip.OnHoverStart(target);
        }

        /// <summary>Shows the keep star at the row's right edge, creating it on first use.</summary>
        internal void Star(bool marked, bool available, Action<int> toggle, string hint)
        {
            if (!star)
            {
                RectTransform rect = background.rectTransform;
                // A 40x42 box at the right edge; the number moves 40 left and title and note
                // shrink by 40 so nothing overlaps it. This runs only once, inside the creation
                // branch.
                GameObject holder = Box(rect, "KeepStar", rect.sizeDelta.x - 42, 2, 40, 42).gameObject;
                star = holder.AddComponent<KeepStar>();
                starButton = holder.AddComponent<RowButton>();
                starButton.targetGraphic = star;
                starButton.navigation = new() { mode = Navigation.Mode.None };
                starButton.Hover = HoverStar;
                // The toggle delegate is captured on the first call only; later calls with another
                // delegate do not replace it.
                starButton.onClick.AddListener(() => TerminalUI.Guard(() => toggle(Index)));
                number.rectTransform.anchoredPosition += Vector2.left * 40;
                title.rectTransform.sizeDelta -= new Vector2(40, 0);
                note.rectTransform.sizeDelta -= new Vector2(40, 0);
            }
            star.Mark(marked);
            // available decides only whether the star can be pressed; its marked state still
            // shows.
            starButton.interactable = available;
            starTip = hint;
            if (overStar) Hint(background, title.text, starTip);
        }
    }

    /// <summary>The number of rows that fit in the view.</summary>
    internal int PageSize => layout.Page;

    private readonly ScrollRect scroll;
    private readonly RectTransform content;
    private readonly TextMeshProUGUI empty;
    private readonly Cell[] cells;
    private readonly RowLayout layout;
    /// <summary>
    /// Number of items bound; rows at or past it are hidden and it sets the content height.
    /// </summary>
    private int count;
    private Action<Cell, int> paint;
    /// <summary>
    /// Offset of the last Draw; an unforced Draw at the same offset returns early.
    /// </summary>
    private float lastOffset = -1;
    /// <summary>
    /// First item index drawn; Jump uses it to know the current page.
    /// </summary>
    private int first = -1;

    internal ScrollingRows(Transform parent, string name, int x, int y, int width, int height, int rowHeight, int numberWidth, Action<int> onSelect, Action<int> onQuick = null)
    {
        // Built from view and row heights; answers page size, pool size, content length, clamping
        // and row positions.
        layout = new(height, rowHeight);
        RectTransform frame = Paint(parent, x, y, width, height, Ink, name).rectTransform;
        scroll = frame.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // Wheel scrolling moves in steps scaled to the row height.
        scroll.scrollSensitivity = rowHeight;

        // 18 px of the width is reserved for the scrollbar, so content and rows are that much
        // narrower.
        const int bar = 18;
        RectTransform viewport = Box(frame, "Viewport", 0, 0, width - bar, height);
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll.viewport = viewport;
        content = Box(viewport, "Content", 0, 0, width - bar, height);
        scroll.content = content;

        Image track = Paint(frame, width - bar + 6, 0, 10, height, Ink, "Scrollbar");
        Scrollbar scrollbar = track.gameObject.AddComponent<Scrollbar>();
        // The thumb has a fixed 14 px height in a range box inset 7 px at each end.
        Image thumb = Paint(Box(track.transform, "Range", 0, 7, 10, height - 14), 0, 0, 10, 14, Color.white, "Thumb");
        thumb.rectTransform.pivot = Vector2.one * .5f;
        thumb.rectTransform.sizeDelta = new(0, 14);
        scrollbar.targetGraphic = thumb;
        scrollbar.handleRect = thumb.rectTransform;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.navigation = new() { mode = Navigation.Mode.None };
        Gui.ApplyScrollbarStyle(scrollbar);
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        // Sits over the whole frame; Bind enables it only when the count is zero.
        empty = Label(frame, "", 25, 0, width - 50, height, 20, Soft, TextAlignmentOptions.Center);

        cells = new Cell[layout.Cells];
        // Cells are parented to the viewport, not the content, so scrolling the content does not
        // move them; Draw places each one by computed Y.
        for (int i = 0; i < cells.Length; i++) cells[i] = new(viewport, width - bar, rowHeight, numberWidth, onSelect, onQuick);

        // Scrolling redraws unforced, which repaints only rows that changed occupant.
        scroll.onValueChanged.AddListener(_ => TerminalUI.Guard(() => Draw(false)));
    }

    /// <summary>Resets the widget for a new use: no rows and no painter.</summary>
    internal void Clear()
    {
        paint = null;
        count = 0;
        // A forced hide sets every Index to -1 and drops tooltip state, so the next Bind repaints
        // every row.
        foreach (Cell cell in cells) cell.Position(-1, 0, false, true);
    }

    /// <summary>Adopts a fresh collection and repositions; the only way contents change.</summary>
    internal void Bind(int length, Action<Cell, int> render, string emptyMessage, bool reset = false)
    {
        paint = render;
        count = length;
        empty.text = emptyMessage;
        empty.enabled = count == 0;
        // Halts scroll motion before the content is resized and moved.
        scroll.StopMovement();
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layout.Length(count));
        // Without reset the old offset is kept but clamped to the new length, so a shorter list
        // cannot leave the view past its end.
        SetOffset(reset ? 0 : content.anchoredPosition.y);
        // Forced, because the items behind unchanged indices may have changed.
        Draw(true);
    }

    /// <summary>The index a page jump in either direction lands on.</summary>
    internal int Jump(int selection, int delta) => layout.Jump(selection, delta, first, count);

    /// <summary>Scrolls the minimum needed to bring an index into view, then redraws.</summary>
    internal void Reveal(int index, bool repaint = true) { SetOffset(layout.Reveal(content.anchoredPosition.y, index, count)); Draw(repaint); }

    /// <summary>
    /// The index &gt;= 0 test stops -1 from highlighting empty rows, whose Index is also -1.
    /// </summary>
    internal void Highlight(int index) { foreach (Cell cell in cells) cell.Highlight(index >= 0 && cell.Index == index); }

    /// <summary>Clamps the one scroll position, used by <see cref="Bind"/> and <see cref="Reveal"/> alike.</summary>
    private void SetOffset(float top) => content.anchoredPosition = new(0, layout.Clamp(top, count));

    /// <summary>Materialises only the band around the view, once per change of the offset.</summary>
    internal void Draw(bool force)
    {
        // Before the first Bind, or after Clear, nothing is drawn.
        if (paint == null) return;
        float top = layout.Clamp(content.anchoredPosition.y, count);
        if (!force && top == lastOffset) return;
        lastOffset = top;
        first = layout.First(top, count);
        for (int i = 0; i < cells.Length; i++)
        {
            int index = first + i;
            // Index modulo pool size keeps an item in the same cell while it stays in the band;
            // with 12 cells item 25 always uses cell 1.
            Cell cell = cells[index % cells.Length];
            // Indices at or past count hide their cell.
            if (cell.Position(index, layout.Y(index, top), index < count, force)) paint(cell, index);
        }
    }
}
