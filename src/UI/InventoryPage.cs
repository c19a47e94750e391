/*
 * Shows the terminal's stored items and moves stacks between storage and the local player's bag.
 * Clicking a stored row does one of three things: it withdraws at once, it opens the game's split
 * dialog to ask for an amount, or it picks the stack onto a cursor that is later dropped on a bag
 * slot. Bag items come back through drags or FromBag, and both paths go through Deposit. Search,
 * filter, sort and view state lives in the StackList model, and every change calls Redraw, which
 * rebuilds rows and rebinds the grid. A Harmony postfix on the player's inventory grid gives each
 * bag slot an InventoryStar that shows and toggles keep stars in a PinBook, and bulk deposits send
 * a snapshot of those stars.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using RunicStorage.Data;

namespace RunicStorage.UI;

internal sealed class InventoryPage : Page
{
    /// <summary>
    /// Filter and Sort values are used as indices into filters and orders, both when cycling and
    /// when labelling, so each enum must have exactly as many values as its label array.
    /// </summary>
    readonly StackList model = new() { Grouped = true, Order = Sort.Kind };
    readonly RectTransform stored;
    readonly ShrineGrid grid;
    /// <summary>
    /// Holds the list the grid was last bound to. Press and ToggleStar index into it, so it must be
    /// replaced every time grid.Bind is called.
    /// </summary>
    IReadOnlyList<StackList.Entry> rows;
    readonly TMP_InputField search;
    readonly Button filter, sort, view, auto, existing, all;
    readonly string[] filters, orders;
    readonly SplitDialog split;
    /// <summary>
    /// Non-null only while the split dialog is waiting for an amount. limit is the highest amount
    /// that can be accepted.
    /// </summary>
    Action<int> accept;
    int limit;
    /// <summary>
    /// Stored source ids of the stack on the cursor. carriedAmount is how much a drop on the bag
    /// will withdraw.
    /// </summary>
    string[] held;
    int carriedAmount;
    GameObject cursor;
    /// <summary>
    /// Reused buffer for ReleasePointer's raycast results.
    /// </summary>
    readonly List<RaycastResult> hits = [];
    internal bool Holding => held is not null;
    internal bool Choosing => accept is not null;
    internal bool Editing => search && search.isFocused;
    /// <summary>
    /// Lets callers tell that a pick or transfer was dropped during the current frame.
    /// </summary>
    internal bool CanceledThisFrame => canceled == Time.frameCount;
    internal override string Help => Window.Pins.Available
        ? T("Strg + Klick verschiebt einen Stapel. Umschalt + Klick wählt die Menge.", "Ctrl + click moves one stack. Shift + click chooses an amount.")
        : T("Sterne nicht lesbar. Sammeleinlagerung gesperrt.", "Could not read stars. Bulk deposits disabled.");
    /// <summary>
    /// Starts at -1 so no frame matches before the first cancel.
    /// </summary>
    int canceled = -1;

    internal InventoryPage(Dialog window, RectTransform root) : base(window, root)
    {
        // Borrows the game's own split dialog. Ask subscribes to its events and CancelAmount
        // removes them again.
        split = InventoryGui.instance.m_splitDialog;
        filters = [T("Alle", "All"), T("Material", "Materials"), T("Verbrauch", "Consumables"), T("Ausrüstung", "Equipment"), T("Sonstiges", "Other"), T("Mit Stern", "Starred")];
        orders = [T("Name", "Name"), T("Menge", "Amount"), T("Qualität", "Quality"), T("Platz", "Slot"), T("Typ", "Type")];
        search = Controls.Field(root, "Search", T("Suchen", "Search"), 0f, 0f, 209f, 42f);
        // Every keystroke updates the query and redraws with reset, which drops any pick or prompt
        // because row indices change.
        search.onValueChanged.AddListener(value => TerminalUI.Guard(() => { model.Query = value; Redraw(true); }));
        // Submitting only leaves the field, since the query is already applied.
        search.onSubmit.AddListener(_ => search.DeactivateInputField(false));
        Controls.Hint(Controls.ActionButton(root, "Reset", "×", 213f, 0f, 42f, 42f, ResetFilters, 24f), T("Zurücksetzen", "Reset"), T("Suche und Filter löschen.", "Clear search and filters."));
        filter = Controls.ActionButton(root, "Filter", "", 266f, 0f, 141f, 42f, NextFilter);
        sort = Controls.ActionButton(root, "Sort", "", 413f, 0f, 113f, 42f, NextSort);
        view = Controls.ActionButton(root, "View", "", 532f, 0f, 124f, 42f, ToggleView);
        var player = InventoryGui.instance.m_player;
        var sunken = player ? player.Find("sunken")?.GetComponent<Image>() : null;
        // The backdrop copies the sprite of the player panel's "sunken" image, and is skipped when
        // that image or sprite is missing.
        if (sunken && sunken.sprite) Controls.Surface(root, sunken, -5f, 48f, 650f, 490f);
        stored = Controls.Box(root, "Stored", 0f, 53f, 656f, 480f);
        // The grid reports clicks as a row index to Press, and star clicks to ToggleStar.
        grid = new(stored, Press, ToggleStar);
        // The three bulk buttons differ only in their DepositMode. Redraw decides whether they are
        // enabled.
        auto = Controls.ActionButton(root, "AutoStore", T("Material einlagern", "Store materials"), 0f, 552f, 215f, 48f, () => Bulk(Core.DepositMode.Materials));
        existing = Controls.ActionButton(root, "ExistingOnly", T("Nur Vorhandenes", "Existing only"), 222f, 552f, 212f, 48f, () => Bulk(Core.DepositMode.ExistingMaterials));
        all = Controls.ActionButton(root, "StoreAll", T("Alles einlagern", "Store all"), 441f, 552f, 215f, 48f, () => Bulk(Core.DepositMode.All));
        var scope = T("Auch aus der Schnellleiste. Dinge mit Stern bleiben bei dir.", "Includes the hotbar. Starred items stay with you.");
        Controls.Hint(auto, T("Alles Material", "All materials"), scope);
        Controls.Hint(existing, T("Nur vorhandenes Material", "Restock materials"), scope);
        Controls.Hint(all, T("Auch angelegte Ausrüstung", "Includes equipped gear"), scope);
    }

    internal override void Bind(bool reset)
    {
        // Any pick or prompt is dropped before reloading, because held ids and row indices belong
        // to the old data.
        Cancel();
        model.Load(Data.Stacks, Local);
        Redraw(reset);
    }

    internal bool InvalidateTransfer()
    {
        // Returns false when nothing is pending. Otherwise it marks this frame as canceled and
        // clears the pick, the prompt and any bag drag.
        if (!Holding && !Choosing && InventoryBridge.Dragged is null) return false;
        canceled = Time.frameCount;
        Cancel();
        InventoryBridge.ClearDrag();
        return true;
    }

    /// <summary>
    /// Pending-state and star changes redraw without reset, so a held stack and the scroll position
    /// survive.
    /// </summary>
    internal void PendingChanged() => Redraw(false);
    internal void PinsChanged() => Redraw(false);

    internal void ReleaseRows()
    {
        Cancel();
        model.Clear();
        rows = [];
        // The emptied list is bound with both reset and waiting set to true.
        grid.Bind(rows, Window.Pins.Contains, true, true);
    }

    void NextFilter()
    {
        // Steps to the next category and wraps from the last label back to index 0. With six
        // labels, index 5 becomes 0.
        model.Category = (Filter)(((int)model.Category + 1) % filters.Length);
        Redraw(true);
    }

    void NextSort()
    {
        model.Order = (Sort)(((int)model.Order + 1) % orders.Length);
        Redraw(true);
    }

    void ToggleView()
    {
        model.Grouped = !model.Grouped;
        Redraw(true);
    }

    void ResetFilters()
    {
        search.SetTextWithoutNotify("");
        model.Query = "";
        model.Category = Filter.Everything;
        Redraw(true);
    }

    void Redraw(bool reset)
    {
        if (reset) Cancel();
        var waiting = Window.Waiting;
        // Bulk buttons need no pending request, readable stars and at least one module.
        existing.interactable = all.interactable = auto.interactable = !waiting && Window.Pins.Available && Data.Modules.Count != 0;
        // The last argument highlights the filter button whenever the category is not the first
        // one, Everything.
        Controls.SetButton(filter, filters[(int)model.Category], true, model.Category != Filter.Everything);
        Controls.SetButton(sort, orders[(int)model.Order], true, false);
        Controls.SetButton(view, model.Grouped ? T("Mengen", "Totals") : T("Stapel", "Stacks"), true, false);
        Controls.Hint(filter, T("Filtern", "Filter"), string.Join(" · ", filters));
        Controls.Hint(sort, T("Sortieren", "Sort"), string.Join(" · ", orders));
        Controls.Hint(view, T("Ansicht wechseln", "Change view"), Help);
        // The new list goes to the grid as well, so later Press and ToggleStar indices refer to
        // what is on screen.
        rows = model.Visible(false, Window.Pins.Contains);
        grid.Bind(rows, Window.Pins.Contains, reset, waiting);
    }

    void ToggleStar(int index)
    {
        // Stars can't change while a stack is held, prompted or dragged, or when star editing is
        // off. Indices outside rows are ignored.
        if (Holding || Choosing || InventoryBridge.Dragged is not null || !Window.CanEditStars || index < 0 || index >= rows.Count) return;
        // Stars are keyed by the row's prefab. A successful toggle redraws, and a failed save
        // shows a notice.
        if (Window.Pins.Toggle(rows[index].Source.Prefab)) { PinsChanged(); return; }
        Window.Notice(T("Stern konnte nicht gespeichert werden.", "Could not save this star."), Controls.Bad);
    }

    void Bulk(Core.DepositMode mode)
    {
        if (Window.TransferLocked || !Window.Pins.Available || Choosing || Holding || InventoryBridge.Dragged is not null) return;
        // The session is read first. AutoStore then gets the stars as they are at execution time,
        // and starred items are left in the bag.
        Window.Execute(() => { Window.Session.Read(); return Window.Session.AutoStore(mode, Window.Pins.Snapshot()); });
    }

    void Press(int index, PointerEventData pointer)
    {
        // A bag drag takes precedence and drops into storage whatever row was clicked. A click
        // while holding a stack cancels the pick instead of picking another.
        if (Window.TransferLocked || split.IsActive || Choosing) return;
        if (InventoryBridge.Dragged is not null) { DropInStorage(); return; }
        if (Holding) { Cancel(); return; }
        if (index < 0 || index >= rows.Count) return;
        // Shift asks for an amount, Ctrl moves one stack at once, and a plain click picks the
        // stack up.
        Pick(rows[index], ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false), Dialog.ControlHeld);
    }

    void Pick(StackList.Entry entry, bool shift, bool ctrl)
    {
        var item = entry.Source.Item;
        var sources = model.StoredSources(entry);
        if (entry.Count <= 0 || sources.Length == 0) return;
        // The row count is capped at int.MaxValue so it fits the dialog and the transfer calls.
        var max = (int)Math.Min(int.MaxValue, entry.Count);
        // One stack is the item's max stack size, at least 1 and at most what is stored. For
        // example, 250 stored with a max of 100 gives 100, and 30 stored gives 30.
        var oneStack = Math.Min(max, Math.Max(1, item.m_shared.m_maxStackSize));
        // Shift only prompts when more than one item is stored. Shift on a single item behaves
        // like Ctrl.
        if (shift && max > 1) Ask(item, max, amount => Withdraw(sources, amount));
        else if (ctrl || shift) Withdraw(sources, oneStack);
        else
        {
            held = sources;
            carriedAmount = oneStack;
            var menu = InventoryGui.instance;
            // The cursor is a copy of the game's drag-item prefab. Its raycasts are turned off so
            // it never covers the target that ReleasePointer looks for under the pointer.
            cursor = UnityEngine.Object.Instantiate(menu.m_dragItemPrefab, menu.transform);
            cursor.name = "RunicStorage.Cursor";
            var group = cursor.GetComponent<CanvasGroup>() ?? cursor.AddComponent<CanvasGroup>();
            group.interactable = group.blocksRaycasts = false;
            foreach (var graphic in cursor.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            cursor.transform.Find("icon").GetComponent<Image>().sprite = ItemIcon(item);
            cursor.transform.Find("name").GetComponent<TMP_Text>().text = entry.Name;
            cursor.transform.Find("amount").GetComponent<TMP_Text>().text = oneStack > 1 ? oneStack.ToString() : "";
            cursor.transform.position = ZInput.pointerPosition;
            UITooltip.HideTooltip();
        }
    }

    void Withdraw(string[] ids, int amount, int x = -1, int y = -1)
    {
        if (amount <= 0 || Window.TransferLocked) return;
        // A session implementing IWithdrawal can take from several sources into a chosen slot.
        // Otherwise only a single source with no target slot can go through Move, and every other
        // case returns a failure message.
        Window.Execute(() => Window.Session is IWithdrawal direct
            ? direct.Withdraw(ids, amount, x, y)
            : ids.Length == 1 && x < 0
                ? Window.Session.Move(ids[0], false, amount)
                : new() { Message = T("Entnahme nicht möglich", "Withdrawal unavailable") });
    }

    internal void DropInBag(Vector2i pos)
    {
        // Requires a held stack and a slot with non-negative coordinates.
        if (!Holding || Window.TransferLocked || pos.x < 0 || pos.y < 0) return;
        var sources = held;
        var amount = carriedAmount;
        // The pick is copied before Cancel clears held and carriedAmount.
        Cancel();
        Withdraw(sources, amount, pos.x, pos.y);
    }

    internal bool OverStock(Vector2 screenPosition) =>
        stored && stored.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(stored, screenPosition);

    internal void DropInStorage()
    {
        if (Window.TransferLocked || Choosing || !Player.m_localPlayer) return;
        var item = InventoryBridge.TakeDrag(Player.m_localPlayer.GetInventory(), out var amount);
        // Nothing happens when TakeDrag yields no item.
        if (item is not null) Deposit(item, amount);
    }

    internal void FromBag(ItemDrop.ItemData item, bool shift)
    {
        if (Window.TransferLocked || Choosing || !Player.m_localPlayer) return;
        // Same rule as Pick: Shift prompts only when there is more than one item.
        if (shift && item.m_stack > 1) Ask(item, item.m_stack, amount => Deposit(item, amount));
        else Deposit(item, item.m_stack);
    }

    void Deposit(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || Window.TransferLocked) return;
        Window.Execute(() =>
        {
            var inventory = Player.m_localPlayer.GetInventory();
            var position = item.m_gridPos;
            // At execution the slot is checked again. It must be inside the visible grid, still
            // hold this exact item, and the amount must fit its stack.
            if (position.x >= 0 && position.y >= 0 && position.x < inventory.GetWidth() && position.y < PlayerSlots.VisibleRows(inventory) &&
                amount <= item.m_stack && inventory.GetItemAt(position.x, position.y) == item)
            {
                // The item must also match the session's own bag row at that slot, the one with no
                // module, by prefab and stack size. Any mismatch returns "Stack has changed"
                // instead of moving.
                var row = Window.Session.Read()?.Stacks.Find(s => s.ModuleId is null && s.Item.m_gridPos == position);
                if (row is not null && row.Prefab == NativeItems.Prefab(item) && row.Item.m_stack == item.m_stack) return Window.Session.Move(row.Id, true, amount);
            }
            return new() { Message = T("Stapel hat sich geändert", "Stack has changed") };
        });
    }

    void Ask(ItemDrop.ItemData item, int max, Action<int> confirmed)
    {
        // Only one prompt at a time, and never while a stack is held.
        if (split.IsActive || Choosing || Holding || Window.TransferLocked) return;
        // Leaves the search field so typed digits go to the dialog rather than the query.
        search.DeactivateInputField(false);
        limit = max;
        accept = confirmed;
        InventoryBridge.ResetDigits();
        split.UpdateLimits(max);
        split.UpdateIcon(ItemIcon(item), Local(item.m_shared.m_name));
        // The handlers are removed in CancelAmount, so each prompt leaves exactly one subscription
        // pair.
        split.SplitAccepted += AcceptAmount;
        split.SplitCanceled += CancelAmount;
        split.SetActive(true);
        UITooltip.HideTooltip();
    }

    internal void AcceptAmount()
    {
        if (!Choosing) return;
        var callback = accept;
        // The slider value is rounded and clamped to 1..limit. With a limit of 50, 0.4 gives 1 and
        // 73.6 gives 50.
        var amount = Mathf.Clamp(Mathf.RoundToInt(split.SliderValue), 1, limit);
        // The prompt is closed and the callback kept in a local first, so Choosing is already
        // false when the callback runs and starts a transfer.
        CancelAmount();
        TerminalUI.Guard(() => callback(amount));
    }

    internal void CancelAmount()
    {
        if (!Choosing) return;
        accept = null;
        // If the dialog object is gone, only the page state is cleared.
        if (!split) return;
        split.SplitAccepted -= AcceptAmount;
        split.SplitCanceled -= CancelAmount;
        if (split.IsActive) split.SetActive(false);
    }

    internal void Cancel()
    {
        CancelAmount();
        // The canceled frame is only recorded when a held stack is dropped.
        if (Holding) canceled = Time.frameCount;
        held = null;
        if (cursor)
        {
            // Deactivated first because Destroy only takes effect at the end of the frame.
            cursor.SetActive(false);
            UnityEngine.Object.Destroy(cursor);
        }

        cursor = null;
    }

    internal void ReleasePointer(Vector2 screenPosition)
    {
        // Runs on mouse-up, and only for a held stack or a bag drag.
        if (Window.TransferLocked || Choosing || !EventSystem.current) return;
        if (!Holding && InventoryBridge.Dragged is null) return;
        var eventSystem = EventSystem.current;
        hits.Clear();
        eventSystem.RaycastAll(new PointerEventData(eventSystem) { position = screenPosition }, hits);
        if (hits.Count == 0) return;
        var target = hits[0].gameObject;
        // A held stack is dropped only on a slot of the player grid, and any other target leaves
        // it held. A bag drag is stored only when the top hit is inside the stored area and under
        // the pointer.
        if (Holding)
        {
            var element = target.GetComponentInParent<InventoryElement>();
            if (element && element.transform.IsChildOf(InventoryGui.instance.m_playerGrid.m_gridRoot))
                DropInBag(element.Position);
        }
        else if (target.transform.IsChildOf(stored) && OverStock(screenPosition))
            DropInStorage();
    }

    internal override void Keyboard()
    {
        // The cursor follows the pointer every frame. A right click cancels a pick before mouse-up
        // is handled.
        if (cursor) cursor.transform.position = ZInput.pointerPosition;
        if (ZInput.GetMouseButtonDown(1) && Holding) { Cancel(); return; }
        if (ZInput.GetMouseButtonUp(0)) ReleasePointer(ZInput.pointerPosition);
        if (Editing || Window.TransferLocked || Holding || InventoryBridge.Dragged is not null) return;
        // Ctrl+F focuses search only when no typing, lock, pick or drag is active.
        if (Dialog.ControlHeld && Dialog.Key(KeyCode.F)) { search.Select(); search.ActivateInputField(); }
    }
}

/// <summary>
/// Adds keep stars to the player's bag grid after each refresh of that grid.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
internal static class InventoryStars
{
    /// <summary>
    /// marks lines up index for index with the grid's elements. It is rebuilt when the grid, the
    /// player or the element count changes.
    /// </summary>
    static InventoryStar[] marks = [];
    static InventoryGrid active;
    static Player owner;
    /// <summary>
    /// A cached check for another plugin's mode. checkedModes makes the reflection lookup run only
    /// once.
    /// </summary>
    static Func<bool> otherMode;
    static bool checkedModes, disabled;

    internal static void Install(Harmony patcher)
    {
        // If patching fails, stars are disabled instead of the exception propagating.
        try { patcher.CreateClassProcessor(typeof(InventoryStars)).Patch(); }
        catch (Exception exception) { Disable(exception); }
    }

    internal static void Clear()
    {
        foreach (var mark in marks)
            if (mark)
            {
                mark.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(mark.gameObject);
            }
        marks = [];
        active = null;
        owner = null;
    }

    static void Disable(Exception ex)
    {
        // Once disabled, UpdateSlots returns at once for the rest of the session.
        disabled = true;
        Clear();
        UnityEngine.Debug.LogWarning("[RunicStorage] Player inventory stars unavailable. Use the lectern. " + ex);
    }

    /// <summary>
    /// Reports whether another plugin, found by its plugin ID, is in its favoriting mode. Its
    /// method must be static, parameterless and return bool. Any failure replaces the delegate with
    /// one that always returns true, so star clicks stay off from then on.
    /// </summary>
    internal static bool OtherMode()
    {
        try
        {
            if (!checkedModes)
            {
                checkedModes = true;
                if (Chainloader.PluginInfos.TryGetValue("goldenrevolver.quick_stack_store", out var info))
                {
                    var method = info.Instance.GetType().Assembly.GetType("QuickStackStore.FavoritingMode")
                        ?.GetMethod("IsInFavoritingMode", AccessTools.all, null, Type.EmptyTypes, null);
                    if (method is not { IsStatic: true } || method.ReturnType != typeof(bool)) throw new MissingMethodException("QuickStackStore.FavoritingMode");
                    otherMode = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
                }
            }
            return otherMode is not null && otherMode();
        }
        catch (Exception ex)
        {
            otherMode = () => true;
            UnityEngine.Debug.LogWarning("[RunicStorage] Leaving slot clicks to Quick Stack Store. " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Last priority makes this run after other postfixes on the same method.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void UpdateSlots(InventoryGrid __instance, Inventory __0, Player __1, ItemDrop.ItemData __2, List<InventoryElement> ___m_elements)
    {
        if (disabled) return;
        try
        {
            var menu = InventoryGui.instance;
            if (!menu || __instance != menu.m_playerGrid) return;
            // Stars only appear on the local player's own inventory with a nonzero player id.
            // Otherwise existing marks are removed.
            if (!__1 || __1 != Player.m_localPlayer || __0 != __1.GetInventory() || !Friends.Duo.LocalReady || __1.GetPlayerID() == 0 || ___m_elements is null)
            {
                if (marks.Length != 0) Clear();
                return;
            }
            if (active != __instance || owner != __1 || marks.Length != ___m_elements.Count)
            {
                Clear();
                active = __instance;
                owner = __1;
                marks = new InventoryStar[___m_elements.Count];
            }
            var pins = PinBook.For(__1.GetPlayerID(), Paths.ConfigPath);
            var rows = PlayerSlots.VisibleRows(__0);
            // Stars only take clicks when the third patched argument is null, no touch or
            // exclusive gamepad input is active, and the other plugin's mode is off.
            var input = pins.Available && __2 is null && !ZInput.IsTouchActive() &&
                !ZInput.IsExclusiveGamepadActive() && !OtherMode();
            for (var index = 0; index < marks.Length; ++index)
            {
                var slot = ___m_elements[index];
                var mark = marks[index];
                // A star sitting on a replaced slot object is destroyed before a new one is
                // attached.
                if (mark && mark.Slot != slot)
                {
                    mark.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(mark.gameObject);
                    mark = marks[index] = null;
                }
                // An item is read only for a used, enabled slot under the grid root and inside the
                // visible rows and width.
                var item = slot && slot.m_used && slot.isActiveAndEnabled && __instance.m_gridRoot &&
                    slot.transform.IsChildOf(__instance.m_gridRoot) &&
                    slot.Position.y is >= 0 && slot.Position.y < rows && slot.Position.x is >= 0 && slot.Position.x < __0.GetWidth()
                    ? __0.GetItemAt(slot.Position.x, slot.Position.y) : null;
                // Slots without an item or drop prefab keep their star but hide it.
                if (item is null || !item.m_dropPrefab || !pins.Available) { if (mark) mark.Hide(); continue; }
                if (!mark) mark = marks[index] = InventoryStar.Attach(slot);
                mark.Bind(pins, item, input);
            }
        }
        catch (Exception ex) { Disable(ex); }
    }
}

/// <summary>
/// Each star sits on one bag slot. The raycast filter decides whether the star catches the pointer,
/// a press is recorded on pointer down, and only a matching click toggles the star.
/// </summary>
internal sealed class InventoryStar: MonoBehaviour,
    ICanvasRaycastFilter,
    IPointerDownHandler, IPointerClickHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler
{
    PinBook book;
    KeepStar image;
    ItemDrop.ItemData item;
    GameObject prefab;
    string key;
    StarPress press;

    internal static InventoryStar Attach(InventoryElement slot)
    {
        // Top-row slots place the star at a different x offset from the other rows.
        var box = Controls.Box(slot.transform, "RunicStorage.Keep", slot.Position.y == 0 ? 20.5f : 2f, 2f, 18f, 18f).gameObject;
        box.layer = slot.gameObject.layer;
        var mark = box.AddComponent<InventoryStar>();
        mark.Slot = slot;
        mark.image = box.AddComponent<KeepStar>();
        // Stays off until Bind enables input.
        mark.image.raycastTarget = false;
        var shade = box.AddComponent<Outline>();
        shade.effectDistance = new(0.8f, -0.8f);
        shade.effectColor = new Color32(28, 16, 5, 210);
        return mark;
    }

    internal InventoryElement Slot { get; private set; }

    internal void Hide()
    {
        item = null;
        press = default;
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }

    internal void Bind(PinBook pins, ItemDrop.ItemData current, bool input)
    {
        // A pending press is dropped whenever the book, the item or its prefab changes, or input
        // is off, so a click can't complete on a different item.
        if (book != pins || item != current || prefab != current.m_dropPrefab || !input) press = default;
        // The key is recomputed only when the prefab changes.
        if (prefab != current.m_dropPrefab)
        {
            prefab = current.m_dropPrefab;
            key = NativeItems.Prefab(current);
        }
        if (string.IsNullOrEmpty(key)) { Hide(); return; }
        book = pins;
        item = current;
        var marked = book.Contains(key);
        image.Mark(marked);
        image.raycastTarget = input;
        // Shown when the item is starred, or when stars are clickable, so empty stars appear only
        // while input is allowed.
        if (gameObject.activeSelf != (input | marked)) gameObject.SetActive(input | marked);
    }

    /// <summary>
    /// Returning false lets the pointer pass through the star to the slot beneath. Any transfer,
    /// modifier key, non-left mouse button, trigger, gamepad or touch input, or the other plugin's
    /// mode makes it false.
    /// </summary>
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) =>
        image && image.raycastTarget && Slot && Slot.m_used && Slot.isActiveAndEnabled && item is not null &&
        TerminalUI.Active?.CanEditStars != false && TerminalUI.Active?.Inventory?.Holding != true &&
        InventoryBridge.Dragged is null && InventoryGui.instance is var menu && menu && menu.m_playerGrid &&
        menu.m_playerGrid.m_gridRoot && Slot.transform.IsChildOf(menu.m_playerGrid.m_gridRoot) &&
        InventoryGui.IsVisible() && (!menu.m_splitDialog || !menu.m_splitDialog.IsActive) &&
        !ZInput.IsTouchActive() && !ZInput.IsExclusiveGamepadActive() &&
        !ZInput.GetMouseButton(1) && !ZInput.GetMouseButton(2) &&
        !ZInput.GetButton("JoyLTrigger") && !ZInput.GetButton("JoyLBumper") &&
        !Dialog.ControlHeld && !ZInput.GetKey(KeyCode.LeftShift, false) && !ZInput.GetKey(KeyCode.RightShift, false) &&
        !ZInput.GetKey(KeyCode.LeftAlt, false) && !ZInput.GetKey(KeyCode.RightAlt, false) && !InventoryStars.OtherMode();

    /// <summary>
    /// Adds further checks on top of the raycast test. It must be a left-button press that is not
    /// dragging, the player must own the book and be alive and not teleporting, and the slot must
    /// still hold the same item with the same key.
    /// </summary>
    bool Live(PointerEventData e) => e is not null && e.button == PointerEventData.InputButton.Left &&
        !e.dragging && IsRaycastLocationValid(e.position, e.pressEventCamera) &&
        Friends.Duo.LocalReady && Player.m_localPlayer is var player && player && player.GetPlayerID() == book.PlayerId &&
        !player.IsDead() && !player.IsTeleporting() && InventoryGui.instance.m_playerGrid is var grid && grid &&
        Slot.transform.IsChildOf(grid.m_gridRoot) && grid.GetInventory() is { } inventory && inventory == player.GetInventory() && Slot.Position is var position &&
        position.x >= 0 && position.x < inventory.GetWidth() && position.y >= 0 && position.y < PlayerSlots.VisibleRows(inventory) &&
        inventory.GetItemAt(position.x, position.y) == item && NativeItems.Prefab(item) == key;

    /// <summary>
    /// The press is recorded only if it is live at pointer down.
    /// </summary>
    public void OnPointerDown(PointerEventData e) => press = Live(e) ? new(book, key, item, e.pointerId) : default;

    public void OnPointerClick(PointerEventData e)
    {
        var pressed = press;
        press = default;
        // Toggles only when the click matches the recorded press by book, key, item and pointer,
        // and is still live.
        if (!Live(e) || !pressed.Matches(book, key, item, e.pointerId)) return;
        if (book.Toggle(key))
        {
            image.Mark(book.Contains(key));
            // The page is redrawn so its star filter and marks follow the change.
            TerminalUI.Guard(() => TerminalUI.Active.Inventory?.PinsChanged());
        }
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, Words.Text("Stern konnte nicht gespeichert werden.", "Could not save this star."));
    }

    /// <summary>
    /// Leaving the star, starting a drag or disabling the star clears the press, so dragging a
    /// stack off a star never toggles it.
    /// </summary>
    public void OnPointerExit(PointerEventData e) => press = default;
    public void OnBeginDrag(PointerEventData e) => press = default;
    public void OnDrag(PointerEventData e) { }
    private void OnDisable() => press = default;
}
