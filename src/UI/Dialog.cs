/*
 * Builds a two-tab storage window beside the game's inventory, hiding the crafting panel while it
 * is open and restoring it in Release. Build creates the frame and opens the first tab. Tick then
 * closes the window when the player, session or inventory state no longer fits, polls shared
 * storage and passes keys to the active page. Pages read the Snapshot in Data, which Refresh
 * replaces from Session.Read. Commands go through Execute, which runs at most one per frame and
 * none while busy, closing or transfer-locked; for shared sessions, results arrive through
 * PollFriend when the observed revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicStorage.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static RunicStorage.UI.Controls;

namespace RunicStorage.UI;

internal sealed class Dialog
{
    /// <summary>
    /// Layout sizes for the window; tab i sits at x = 26 + i * (TabWidth + 6), so tab 0 is at 26
    /// and tab 1 at 167.
    /// </summary>
    private const int Width = InventoryLayout.Width, Height = InventoryLayout.Height, TabCount = 2, TabWidth = 135;
    private readonly bool german;
    private readonly long playerId;
    private Button refreshButton;
    private bool selectionCleared;
    private readonly string[] titles;

    /// <summary>
    /// Null for sessions that are not IFriendTerminal; every shared-storage path is gated on this.
    /// </summary>
    private IFriendTerminal Friend => Session as IFriendTerminal;
    /// <summary>
    /// Only a shared session can lock; stock decides from the friend's revision, its pending flag
    /// and the current frame.
    /// </summary>
    internal bool TransferLocked =>
        Friend != null && stock.Locked(Friend.Revision, Friend.Pending, Time.frameCount);
    internal bool Waiting => stock.Waiting;
    internal InventoryPage Inventory => tab == 0 ? pages[0] as InventoryPage : null;
    internal bool Editing => Inventory?.Editing ?? false;
    /// <summary>
    /// Star edits also need the pin book to belong to the local player, and no pending close or
    /// running command.
    /// </summary>
    internal bool CanEditStars =>
        !TransferLocked && !busy && closeFrame < 0 && Player.m_localPlayer &&
        Player.m_localPlayer.GetPlayerID() == Pins.PlayerId &&
        !Player.m_localPlayer.IsDead() &&
        !Player.m_localPlayer.IsTeleporting() && Session.IsValid;

    /// <summary>
    /// Holds the last observed shared revision and pending state, which PollFriend compares
    /// against.
    /// </summary>
    private readonly StockRevision stock = new();
    private readonly Button[] tabs = new Button[TabCount];
    private readonly Page[] pages = new Page[TabCount];
    /// <summary>
    /// Sums of stored stack sizes per prefab, keyed ordinally; filled only while a tab other than 0
    /// is shown.
    /// </summary>
    private readonly Dictionary<string, long> totals = new(StringComparer.Ordinal);
    private RectTransform root, panel;
    private TMPro.TextMeshProUGUI capacity, status;
    private string summary;
    private Meter meter;
    /// <summary>
    /// closeFrame is -1 until a close is requested; lastCommand stores the frame of the last
    /// Execute so a second command in the same frame is dropped.
    /// </summary>
    private int tab, closeFrame = -1, lastCommand = -1;
    private bool busy, craftingWasActive, ownsInventory;
    private readonly Vector3[] corners = new Vector3[4];
    private InventoryGui gui;
    /// <summary>
    /// checkAfter throttles player checks to every 0.2 s; openingUntil is a 2 s grace in which a
    /// window not yet active in the hierarchy is not closed.
    /// </summary>
    private float checkAfter, openingUntil;
    internal Snapshot Data { get; private set; }
    internal readonly ITerminal Session;
    internal readonly PinBook Pins;

    internal Dialog(ITerminal session)
    {
        Session = session;
        // The language is read once, so a later language switch leaves this dialog's texts
        // unchanged.
        german = string.Equals(Localization.instance?.GetSelectedLanguage(), "German",
            StringComparison.OrdinalIgnoreCase);
        playerId = Player.m_localPlayer.GetPlayerID();
        Pins = PinBook.For(playerId, BepInEx.Paths.ConfigPath);
        titles = [T("Lager", "Storage"), T("Module", "Modules")];
    }

    internal string T(string de, string en) => german ? de : en;

    internal long Total(string prefab) => totals.TryGetValue(prefab, out var total) ? total : 0L;

    /// <summary>
    /// The order matters: the inventory is shown first, the crafting panel's visibility is recorded
    /// for Release, and root stays inactive until it is fitted and the first tab is bound.
    /// </summary>
    internal void Build()
    {
        gui = InventoryGui.instance;
        gui.Show(null, 0);
        openingUntil = Time.unscaledTime + 2f;
        ownsInventory = true;
        craftingWasActive = gui.m_crafting.gameObject.activeSelf;
        gui.m_crafting.gameObject.SetActive(false);

        root = Box(gui.m_crafting.parent, "RunicStorage", 0, 0, Width, Height);
        // Anchors and pivot go to the parent's top-right corner; Fit then places the window
        // through localPosition.
        root.anchorMax = root.pivot = root.anchorMin = Vector2.one;
        // Placed right after the crafting panel so it draws above it.
        root.SetSiblingIndex(gui.m_crafting.GetSiblingIndex() + 1);
        root.gameObject.SetActive(false);

        // Reuses the crafting background sprite when there is one, otherwise falls back to a wood
        // panel from Gui.
        var sourcePanel = gui.m_crafting.transform.Find("Bkg")?.GetComponent<Image>();
        if (sourcePanel && sourcePanel.sprite)
        {
            panel = Box(root, "Terminal", 0, 0, Width, Height);
            Surface(panel, sourcePanel, -10, -10, Width + 20, Height + 20);
        }
        else
        {
            panel = (RectTransform)Gui.CreateWoodpanel(root, Vector2.up, Vector2.up,
                Vector2.zero, Width, Height, false).transform;
            panel.name = "Terminal";
            panel.pivot = Vector2.up;
            panel.anchoredPosition = Vector2.zero;
        }
        var heading = Label(panel, T("Runenlager", "Runic Storage"), 29, 15, 232, 46,
            37, Gold, TMPro.TextAlignmentOptions.Left, true);
        // Copies the player-name font so the heading matches the inventory's style.
        var playerName = gui.m_playerName;
        if (playerName && playerName.font && playerName.fontSharedMaterial)
        {
            heading.font = playerName.font;
            heading.fontSharedMaterial = playerName.fontSharedMaterial;
            heading.fontStyle = playerName.fontStyle;
            heading.color = playerName.color;
        }
        capacity = Label(panel, "", 268, 15, 202, 30, 20, Bone);
        meter = new Meter(panel, 270, 47, 198, 10);
        ActionButton(panel, "Close", "×", 638, 20, 44, 41, RequestClose, 24);
        for (var i = 0; i < tabs.Length; i++)
        {
            var index = i;
            tabs[i] = ActionButton(panel, "Tab" + i, titles[i],
                26 + i * (TabWidth + 6), 71, TabWidth, 43, () => Switch(index), 22);
        }
        refreshButton = ActionButton(panel, "Refresh", T("Aktualisieren", "Refresh"), 486, 20, 146, 41,
            RequestRefresh, 18);
        Hint(refreshButton, T("Aktualisieren", "Refresh"), T("Strg + R", "Ctrl + R"));
        status = Label(panel, "", 309, 69, 369, 46, 18, Soft, TMPro.TextAlignmentOptions.Right, false, true);

        Fit();
        Switch(0);
        // Checked again because the first Refresh can end in TerminalUI.Close, and Release sets
        // root to null.
        if (root)
            root.gameObject.SetActive(true);
    }

    /// <summary>
    /// Converts the screen corners into parent space. right is the distance from the screen's left
    /// edge to the grid's right edge plus 98; top is the distance from the screen's top edge to the
    /// grid's bottom plus 22; info is the depth of the info panel when it is shown. InventoryLayout
    /// turns these into a scale and a top offset, and the window is kept 40 units in from the right
    /// edge.
    /// </summary>
    private void Fit()
    {
        if (root.parent is not RectTransform parent || !gui.m_playerGrid || !gui.m_playerGrid.m_gridRoot)
            return;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, Vector2.zero, null, out var low);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, new Vector2(Screen.width, Screen.height), null, out var high);
        var screen = high - low;
        // Skips fitting when the conversion gives no positive size, keeping the last placement.
        if (screen.x <= 0 || screen.y <= 0)
            return;
        gui.m_playerGrid.m_gridRoot.GetWorldCorners(corners);
        var right = parent.InverseTransformPoint(corners[2]).x - low.x + 98f;
        var top = high.y - parent.InverseTransformPoint(corners[0]).y + 22f;
        var info = 0f;
        if (gui.m_info && gui.m_info.gameObject.activeInHierarchy)
        {
            gui.m_info.GetWorldCorners(corners);
            info = high.y - parent.InverseTransformPoint(corners[0]).y;
        }
        var layout = new InventoryLayout(
            screen.x, screen.y, right, top, info, gui.m_crafting.rect.width);
        root.localScale = Vector3.one * layout.Scale;
        root.localPosition = new Vector3(high.x - InventoryLayout.Margin, high.y - layout.Top, 0);
    }

    /// <summary>
    /// Nested try/finally: even if tearing down the UI throws, the crafting panel is restored and
    /// the friend is told about the close. A Closed failure is logged, not rethrown.
    /// </summary>
    internal void Release()
    {
        try
        {
            (pages[0] as InventoryPage)?.Cancel();
            if (!root)
                return;
            // Clears the selection if it lies inside the window, so nothing destroyed stays
            // selected.
            var eventSystem = EventSystem.current;
            if (eventSystem && eventSystem.currentSelectedGameObject && eventSystem.currentSelectedGameObject.transform.IsChildOf(root))
                eventSystem.SetSelectedGameObject(null);
            root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(root.gameObject);
            root = null;
        }
        finally
        {
            // ownsInventory is set only by Build. The inventory stays open when a container is
            // using it.
            if (gui && ownsInventory)
            {
                if (gui.m_crafting)
                    gui.m_crafting.gameObject.SetActive(craftingWasActive);
                if (!gui.IsContainerOpen())
                    gui.Hide();
            }
            try { Friend?.Closed(); }
            catch (Exception failure)
            {
                Debug.LogError("[RunicStorage] Closing shared storage. " + failure);
            }
        }
    }

    /// <summary>
    /// Deferred close: Tick closes on a later frame, and Execute and Switch already refuse once
    /// this is set.
    /// </summary>
    private void RequestClose() => closeFrame = Time.frameCount;

    internal void Tick()
    {
        // Ends the window when it is gone or hidden, or when a close requested on an earlier frame
        // is still pending.
        if (!root || !root.gameObject.activeSelf || (closeFrame >= 0 && closeFrame != Time.frameCount))
        {
            TerminalUI.Close();
            return;
        }
        if (!gui || gui != InventoryGui.instance || gui.IsContainerOpen())
        {
            TerminalUI.Close();
            return;
        }
        // While the inventory is still animating open, an inactive hierarchy is tolerated until
        // openingUntil.
        if (!root.gameObject.activeInHierarchy)
        {
            if (Time.unscaledTime >= openingUntil)
                TerminalUI.Close();
            return;
        }
        openingUntil = 0f;
        // Hides the crafting panel again whenever something else re-enabled it.
        if (gui.m_crafting.gameObject.activeSelf)
            gui.m_crafting.gameObject.SetActive(false);
        // Checks the player and overlays and refits the window every 0.2 s instead of every frame.
        if (Time.unscaledTime >= checkAfter)
        {
            checkAfter = Time.unscaledTime + .2f;
            var player = Player.m_localPlayer;
            if (!player || player.GetPlayerID() != playerId || player.IsDead() ||
                player.IsTeleporting() || player.InCutscene() || !Session.IsValid ||
                Menu.IsVisible() || Console.IsVisible() || Minimap.IsOpen())
            {
                TerminalUI.Close();
                return;
            }
            Fit();
        }
        if (busy || closeFrame >= 0)
            return;
        PollFriend();
        // Keys are ignored while a lock holds on a tab other than inventory, or while the split
        // dialog is open.
        if (!root || (TransferLocked && tab != 0))
            return;
        if (gui.m_splitDialog.IsActive)
            return;
        if (ControlHeld && Key(KeyCode.R) && !Editing && !TransferLocked)
            RequestRefresh();
        else
            pages[tab].Keyboard();
    }

    internal static bool Key(KeyCode key) => ZInput.GetKeyDown(key);
    internal static bool ControlHeld => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);

    /// <summary>
    /// A local session rereads at once. A shared one only sends a request, and the new stock
    /// appears later through PollFriend.
    /// </summary>
    private void RequestRefresh()
    {
        if (Friend is null)
            Refresh(false);
        else
            Execute(() => { Friend.RequestRefresh(); return null; });
    }

    /// <summary>
    /// pendingChanged is true when the friend's pending flag differs from the one last stored, and changed
    /// is what Observe reports. A call with neither and without opening does nothing. On a change
    /// the snapshot is reread; on a pending flip alone the inventory page is told. The status
    /// shows, in this order: waiting (with the provisional text from Execute when given), a remote
    /// change that cleared the selection, the friend's message, or the summary.
    /// </summary>
    private void PollFriend(string provisional = null, bool opening = false)
    {
        var shared = Friend;
        if (shared is null)
            return;
        var pendingChanged = Waiting != shared.Pending;
        var changed = stock.Observe(
            shared.Revision, shared.Pending, Time.frameCount);
        if (!changed && !pendingChanged && !opening)
            return;
        // While waiting, Refresh, the tabs and the non-inventory page's CanvasGroup are disabled.
        refreshButton.interactable = !Waiting;
        foreach (var button in tabs)
            button.interactable = !Waiting;
        if (tab != 0)
            pages[tab].Root.GetComponent<CanvasGroup>().interactable = !Waiting;
        // The first display does not invalidate the transfer selection; later waits or changes do,
        // and record whether a selection was dropped.
        if (!opening && (Waiting || changed))
            selectionCleared |= Inventory?.InvalidateTransfer() ?? false;
        if (changed)
        {
            Refresh(opening);
            if (!root)
                return;
        }
        else if (pendingChanged)
            (pages[tab] as InventoryPage)?.PendingChanged();
        if (Waiting)
            Notice(string.IsNullOrEmpty(provisional)
                    ? T("Warte auf den Server...", "Waiting for the server...")
                    : provisional,
                Soft);
        else if ((shared as ISharedView)?.RemoteChange == true && selectionCleared)
            Notice(T("Bestand geändert. Bitte neu wählen.",
                "Stock changed. Select again."), Soft);
        else if (!string.IsNullOrEmpty(shared.Message))
            Notice(shared.Message,
                (shared as ISharedView)?.RemoteChange == true
                    ? Soft : shared.LastSuccess ? Good : Bad);
        else if (Pins.Available)
            Notice("", Soft);
        selectionCleared = false;
    }

    /// <summary>
    /// Refused while locked with data loaded, busy, splitting or dragging. Pages are built on first
    /// use and then reused. The module page gets a CanvasGroup under shared storage so PollFriend
    /// can disable it.
    /// </summary>
    private void Switch(int index)
    {
        if (Data != null && TransferLocked)
            return;
        if (busy || (gui && gui.m_splitDialog.IsActive) || InventoryBridge.Dragged is not null)
            return;
        pages[tab]?.Root.gameObject.SetActive(false);
        // Leaving the inventory tab releases its rows.
        if (index != tab && pages[tab] is InventoryPage releasedInventory)
            releasedInventory.ReleaseRows();
        tab = index;
        for (var i = 0; i < tabs.Length; i++)
            SetButton(tabs[i], titles[i], true, i == tab);
        if (pages[tab] is null)
        {
            var pageRoot = Box(panel, "Page" + tab, 26, 127, 656, 604);
            if (tab != 0 && Friend is not null)
                pageRoot.gameObject.AddComponent<CanvasGroup>();
            pages[tab] = tab == 0 ? new InventoryPage(this, pageRoot) : new ModulePage(this, pageRoot);
        }
        pages[tab].Root.gameObject.SetActive(true);
        // The first shared display goes through PollFriend with opening set, so button states and
        // the notice apply even without a change.
        if (Friend is not null && Data is null)
            PollFriend(opening: true);
        else
            Refresh(true);
    }

    /// <summary>
    /// Closes the window when the session is invalid or Read returns null. The capacity turns red
    /// when used exceeds the total from Rules. The summary becomes an over-capacity note when any
    /// module holds more than its tier's slots.
    /// </summary>
    private void Refresh(bool reset)
    {
        if (!Session.IsValid)
        {
            TerminalUI.Close();
            return;
        }
        Data = Session.Read();
        if (Data == null)
        {
            TerminalUI.Close();
            return;
        }
        totals.Clear();
        // Sums stacks that have a module id: stacks of one prefab with 50 and 30 give a total of
        // 80.
        if (tab != 0)
            foreach (var stack in Data.Stacks)
                if (stack.ModuleId != null)
                    totals[stack.Prefab] = Total(stack.Prefab) + stack.Item.m_stack;
        var used = Data.Modules.Sum(m => m.Used);
        var max = Rules.Capacity(Data.Modules.Select(m => m.Tier));
        capacity.text = used + " / " + max + T(" Plätze", " slots");
        meter.Show(used, max);
        capacity.color = used > max ? Bad : Bone;
        var count = Data.Modules.Count;
        summary = count + (count == 1 ? T(" Modul", " module") : T(" Module", " modules"));
        if (Data.Modules.Any(m => m.Used > Rules.GetTier(m.Tier).Slots))
            summary = T("Modul überfüllt · Entnehmen möglich", "Over capacity · Withdrawals available");
        pages[tab].Bind(reset);
        Hint(tabs[tab], titles[tab], pages[tab].Help);
        // On the inventory tab without a pin book, its help is shown in red; otherwise the
        // summary.
        Notice(tab == 0 && !Pins.Available ? pages[tab].Help : "", Bad);
    }

    /// <summary>
    /// An empty text shows the summary in the soft color.
    /// </summary>
    internal void Notice(string text, UnityEngine.Color color)
    {
        var empty = string.IsNullOrEmpty(text);
        status.text = empty ? summary : text;
        status.color = empty ? Soft : color;
    }

    /// <summary>
    /// request may return null. For a shared session, a pending state or a null result with a new
    /// revision is left to PollFriend, with the result's message shown as the provisional text.
    /// Otherwise the revision is recorded as settled, so PollFriend won't treat it as a change.
    /// busy is reset in finally even if request throws.
    /// </summary>
    internal void Execute(Func<Result> request, bool transfer = false)
    {
        if (TransferLocked)
            return;
        if (busy || closeFrame >= 0 || lastCommand == Time.frameCount)
            return;
        if (!Session.IsValid || !Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != playerId)
        {
            TerminalUI.Close();
            return;
        }
        busy = true;
        lastCommand = Time.frameCount;
        try
        {
            var result = request();
            if (!root)
                return;
            if (Friend is { } shared)
            {
                if (shared.Pending || (result is null && shared.Revision != stock.Revision))
                {
                    PollFriend(result?.Message);
                    return;
                }
                stock.Observe(shared.Revision, false, Time.frameCount);
            }

            Refresh(false);
            if (!root || result == null)
                return;
            var message = result.Message ?? "";
            // Transfer text: Moved 12 with message "Stored" and Remaining 3 gives "12 stored   /
            // Remaining 3" in gold; a failure is shown in red.
            if (transfer && (result.Moved > 0 || result.Remaining > 0))
            {
                if (result.Success && result.Moved > 0)
                    message = result.Moved + " " + message.ToLowerInvariant();
                if (result.Remaining > 0) message += T("   /   Übrig ", "   /   Remaining ") + result.Remaining;
            }
            Notice(message, !result.Success ? Bad : result.Remaining > 0 ? Gold : Good);
        }
        finally
        {
            busy = false;
        }
    }
}
