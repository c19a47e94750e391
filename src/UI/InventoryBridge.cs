/*
 * While the storage dialog is open, Harmony prefixes on InventoryGui decide per call whether the
 * stock handler runs (return true) or is skipped (return false). When skipped, clicks, drags and
 * split amounts go to the dialog's inventory page instead. Private InventoryGui fields and
 * SetupDragItem are bound once through AccessTools and then used directly. Install must run once
 * before any of this applies, and every check reads TerminalUI.Active at call time.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicStorage.UI {
  // Harmony patches that route Valheim's inventory clicks, drags and split dialog to the storage dialog while it is open.
  static class InventoryBridge {
    /// <summary>
    /// Field references are bound once and then read or written like plain fields on the live
    /// InventoryGui.
    /// </summary>
    static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
      AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    static readonly AccessTools.FieldRef<InventoryGui, Inventory> Source =
      AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    static readonly AccessTools.FieldRef<InventoryGui, int> Amount =
      AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
    static readonly AccessTools.FieldRef<InventoryGui, string> SplitInput =
      AccessTools.FieldRefAccess<InventoryGui, string>("m_splitInput");
    static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem =
      AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory,
        int>>(AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));

    internal static ItemDrop.ItemData Dragged {
      get { return InventoryGui.instance ? DragItem(InventoryGui.instance) : null; }
    }

    internal static void Install(Harmony patcher) {
      // Throws MissingMethodException when the game lacks a method, so a missing target stops
      // Install instead of leaving that patch unapplied.
      void patch(string method, string prefix, string postfix = null) {
        MethodInfo original = AccessTools.Method(typeof(InventoryGui), method)
          ?? throw new MissingMethodException(method);
        patcher.Patch(original,
          prefix == null ? null : new HarmonyMethod(typeof(InventoryBridge), prefix),
          postfix == null ? null : new HarmonyMethod(typeof(InventoryBridge), postfix));
      }
      patch("OnSelectedItem", "Select", null);
      patch("OnDropOutside", "Outside", null);
      patch("OnRightClickItem", "Right", null);
      patch("OnSplitOk", "Accept", null);
      patch("HideSplitDialog", null, "Dismiss");
      patch("Update", "Update", null);
      patch("Hide", null, "Hidden");
      patch("OnCraftPressed", "CanCraft", null);
      // While the storage inventory page is open, the stock inventory hints give way to the container hints.
      patcher.Patch(AccessTools.Method(typeof(KeyHints), "DisableAllExcept", new[] { typeof(GameObject) }),
        prefix: new HarmonyMethod(typeof(InventoryBridge), "ChestHints"));
    }

    /// <summary>
    /// __0 is the object KeyHints is about to keep visible, and swapping it by ref changes what the
    /// stock method shows; only the inventory hints are swapped, and only when container hints
    /// exist.
    /// </summary>
    static void ChestHints(KeyHints __instance, ref GameObject __0) {
      if (TerminalUI.Active?.Inventory == null || !__0 || __0 != __instance.m_inventoryHints
        || !__instance.m_inventoryWithContainerHints) return;
      __0 = __instance.m_inventoryWithContainerHints;
    }

    // Player-grid clicks while the dialog is open: a held card drops into the
    // bag, and a split or move click takes the item from the bag.
    static bool Select(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1,
      Vector2i __2, InventoryGrid.Modifier __3) {
      Dialog active = TerminalUI.Active;
      // Clicks on any grid other than the player's, or with no dialog open, keep their stock
      // behaviour.
      if (active == null || __0 != __instance.m_playerGrid) return true;
      if (active.TransferLocked || __instance.m_splitDialog.IsActive) return false;
      InventoryPage page = active.Inventory;
      if (page?.Holding == true) {
        TerminalUI.Guard(() => page.DropInBag(__2));
        return false;
      }
      // During a stock drag, or on a plain click without the move or split modifier, the stock
      // handler runs.
      if (Dragged != null || __3 != InventoryGrid.Modifier.Move
        && __3 != InventoryGrid.Modifier.Split) {
        return true;
      }
      // Without a page or an item, the modifier click is still consumed and nothing moves.
      if (page != null && __1 != null) {
        TerminalUI.Guard(() => page.FromBag(__1, __3 == InventoryGrid.Modifier.Split));
      }
      return false;
    }

    // While open, a stock drag released over storage goes into it; any other
    // release cancels the held card and the drag.
    static bool Outside() {
      if (!TerminalUI.IsOpen) return true;
      TerminalUI.Guard(() => {
        InventoryPage page = TerminalUI.Active.Inventory;
        // Both conditions are needed: a release over storage without a stock drag also falls
        // through to cancelling.
        if (page?.OverStock(ZInput.pointerPosition) == true && Dragged != null) {
          page.DropInStorage();
        } else {
          page?.Cancel();
          ClearDrag();
        }
      });
      return false;
    }

    // While open, a right click is swallowed when transfers are locked or a
    // cancel already ran this frame, and cancels a held card.
    static bool Right() {
      Dialog active = TerminalUI.Active;
      if (active == null) return true;
      if (active.TransferLocked || active.Inventory?.CanceledThisFrame == true)
        return false;
      if (active.Inventory?.Holding != true) return true;
      active.Inventory.Cancel();
      return false;
    }

    // The stock update pauses while the dialog edits text.
    static bool Update() {
      // A null Active or an Editing of false runs the stock Update; an Editing of true skips it
      // for that frame.
      return TerminalUI.Active?.Editing != true;
    }

    // Crafting stays off while the dialog is open.
    static bool CanCraft() {
      return !TerminalUI.IsOpen;
    }

    // Hiding the inventory closes the dialog.
    static void Hidden() {
      TerminalUI.Close();
    }

    // Ends the held drag.
    internal static void ClearDrag() {
      if (Dragged != null) SetupDragItem(InventoryGui.instance, null, null, 1);
    }

    // Ends the held drag and hands over its item only when it came from bag.
    internal static ItemDrop.ItemData TakeDrag(Inventory bag, out int amount) {
      InventoryGui gui = InventoryGui.instance;
      ItemDrop.ItemData item = Dragged;
      // Item, amount and source are read before ClearDrag, which passes null, null and 1 to
      // SetupDragItem.
      amount = Amount(gui);
      bool onBag = Source(gui) == bag;
      ClearDrag();
      // A drag from another inventory is still ended, but yields null while amount keeps the value
      // that was read.
      return onBag ? item : null;
    }

    // Clears the split dialog's typed amount.
    internal static void ResetDigits() {
      SplitInput(InventoryGui.instance) = "";
    }

    // The dialog's own amount choice is accepted here; otherwise the stock
    // split goes on only when transfers are allowed.
    static bool Accept() {
      Dialog active = TerminalUI.Active;
      InventoryPage page = active?.Inventory;
      if (page == null) return true;
      if (page.Choosing) {
        page.AcceptAmount();
        return false;
      }
      // Outside the dialog's own amount choice, the stock OK runs only when transfers are open, no
      // cancel ran this frame and the split dialog is still showing.
      return !active.TransferLocked && !page.CanceledThisFrame
        && InventoryGui.instance.m_splitDialog.IsActive;
    }

    /// <summary>
    /// Runs after every stock hide of the split dialog and drops any pending amount choice, doing
    /// nothing when no dialog or page is open.
    /// </summary>
    static void Dismiss() => TerminalUI.Active?.Inventory?.CancelAmount();
  }
}
