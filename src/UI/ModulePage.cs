/*
 * Shows accessible storage modules in a scrolling list, with a detail panel below that follows the
 * selected row. A module at the highest tier gets a summary panel with a fill meter. Any other
 * module gets an upgrade preview with cost rows checked against stored totals, the required
 * station and the reason it is blocked. Upgrading takes two steps: the upgrade button toggles a
 * confirming state, and only the confirm button then runs Session.Upgrade through Window.Execute.
 * Bind re-syncs everything after the data changes and keeps the selection by module Id.
 */
using System;
using System.Linq;
using RunicStorage.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunicStorage.UI;

internal sealed class ModulePage : Page
{
    private readonly ScrollingRows modules, costs;
    private readonly RectTransform preview, complete;
    private readonly TextMeshProUGUI completeSlots;
    private readonly Controls.Meter completeMeter;
    private readonly TextMeshProUGUI title, currentName, currentSlots, nextName,
        nextSlots, gain, station, reason, costsTitle;
    private readonly Image currentArt, nextArt;
    private readonly Button upgrade, confirm;
    /// <summary>
    /// choice and chosenIndex always point at the same entry of Data.Modules. confirming is cleared
    /// by every rebind, selection change and commit.
    /// </summary>
    private ModuleRow choice;
    private int chosenIndex;
    private bool confirming;

    internal override string Help => T(
        "Die Kosten kommen aus dem Lager. Das Modul bleibt an seinem Platz und behält seinen Inhalt.",
        "Costs come from storage. The module stays in place and keeps its contents.");

    internal ModulePage(Dialog window, RectTransform root) : base(window, root)
    {
        modules = new ScrollingRows(root, "Modules", 0, 0, 656, 192, 64, 130, Choose);
        // complete and preview share the same rectangle, and ShowDetails activates at most one of
        // them.
        complete = Controls.Box(root, "FullyUpgraded", 0, 209, 656, 393);
        Controls.Paint(complete, 0, 0, 656, 393, Controls.Ink);
        Controls.Label(complete, T("Höchste Stufe", "Maximum tier"), 0, 15, 656, 36, 25,
            Controls.Gold, TextAlignmentOptions.Center);
        Controls.Icon(complete, 232, 56, 192, Visuals.Icon(Rules.Tiers.Count));
        Controls.Label(complete, TierName(Rules.Tiers.Count), 0, 254, 656, 48, 36,
            Controls.Gold, TextAlignmentOptions.Center, true);
        completeSlots = Controls.Label(complete, "", 0, 312, 656, 30, 21, Controls.Bone,
            TextAlignmentOptions.Center);
        completeMeter = new Controls.Meter(complete, 148, 355, 360, 12);
        preview = Controls.Box(root, "Upgrade", 0, 209, 656, 393);
        Controls.Paint(preview, 0, 0, 656, 393, Controls.Ink);
        title = Controls.Label(preview, "", 185, 7, 286, 32, 24, Controls.Bone,
            TextAlignmentOptions.Center);
        currentArt = Controls.Icon(preview, 10, 9, 78, null);
        nextArt = Controls.Icon(preview, 568, 9, 78, null);
        currentName = Controls.Label(preview, "", 94, 15, 152, 32, 23, Controls.Bone,
            TextAlignmentOptions.Left);
        nextName = Controls.Label(preview, "", 410, 15, 152, 32, 23, Controls.Gold,
            TextAlignmentOptions.Right);
        currentSlots = Controls.Label(preview, "", 94, 48, 152, 29, 18, Controls.Soft,
            TextAlignmentOptions.Left);
        nextSlots = Controls.Label(preview, "", 410, 48, 152, 29, 18, Controls.Soft,
            TextAlignmentOptions.Right);
        gain = Controls.Label(preview, "", 252, 43, 152, 34, 21, Controls.Good,
            TextAlignmentOptions.Center);
        Controls.Paint(preview, 16, 92, 624, 1, Controls.Bronze);
        costsTitle = Controls.Label(preview, "", 18, 98, 247, 31, 20, Controls.Bone,
            TextAlignmentOptions.Left);
        station = Controls.Label(preview, "", 266, 98, 370, 31, 19, Controls.Bone,
            TextAlignmentOptions.Right);
        // Cost rows are display only, so clicking one does nothing.
        costs = new ScrollingRows(preview, "Costs", 15, 134, 626, 144, 48, 164,
            _ => { });
        reason = Controls.Label(preview, "", 16, 283, 624, 42, 18, Controls.Soft,
            TextAlignmentOptions.Center, false, true);
        confirm = Controls.ActionButton(preview, "Confirm",
            T("Kosten bestätigen", "Confirm cost"), 15, 331, 307, 47, Commit, 20);
        upgrade = Controls.ActionButton(preview, "Upgrade", "", 334, 331, 307, 47,
            ToggleConfirmation, 20);
    }

    /// <summary>
    /// Levels 1 to 6 have fixed localized names. Any other level falls back to the tier's own Name.
    /// </summary>
    private string TierName(int level) => level switch
    {
        1 => "Bronze",
        2 => T("Eisen", "Iron"),
        3 => T("Silber", "Silver"),
        4 => T("Schwarzmetall", "Black metal"),
        5 => "Eitr",
        6 => T("Flammetall", "Flametal"),
        _ => Rules.GetTier(level).Name,
    };

    internal override void Bind(bool reset)
    {
        string previous = choice?.Id;
        int oldIndex = chosenIndex;
        // FindIndex returns -1 when the previously chosen Id is gone or there was none, and
        // Math.Max turns that into 0. For example, if the selected module was removed, the first
        // module becomes selected. With an empty list, choice becomes null and both panels hide.
        chosenIndex = Math.Max(0, Data.Modules.FindIndex(m => m.Id == previous));
        choice = Data.Modules.Count == 0 ? null : Data.Modules[chosenIndex];
        confirming = false;
        modules.Bind(Data.Modules.Count, DrawRow,
            T("Keine erreichbaren Module", "No accessible modules"), reset);
        ShowDetails();
        // The list scrolls only on reset or when the index shifted. For example, if a module above
        // the selection disappears, index 3 becomes 2 and is scrolled into view.
        if (choice != null && (reset || chosenIndex != oldIndex))
            modules.Reveal(chosenIndex);
    }

    private void DrawRow(ScrollingRows.Cell cell, int index)
    {
        var row = Data.Modules[index];
        var tier = Rules.GetTier(row.Tier);
        // The count turns gold at or above capacity. A module holding more than its tier allows
        // also gets a make-room warning.
        cell.Show(Visuals.Icon(row.Tier), TierName(row.Tier),
            T("Stufe ", "Tier ") + row.Tier + (row.CanUpgrade
                ? T("   ·   Bereit", "   ·   Ready") : ""),
            row.Used + "/" + tier.Slots, row == choice,
            row.Used >= tier.Slots ? Controls.Gold : Controls.Bone, null,
            row.Used > tier.Slots ? T("Erst Platz schaffen", "Make room first") : null);
    }

    private void Choose(int index)
    {
        // The keyboard handler can pass -1 or Count. Out-of-range indices are ignored here, so the
        // selection stops at the ends instead of wrapping.
        if (Window.TransferLocked || index < 0 || index >= Data.Modules.Count)
            return;
        confirming = false;
        chosenIndex = index;
        choice = Data.Modules[index];
        modules.Reveal(index);
        ShowDetails();
    }

    private void ShowDetails()
    {
        // A module whose level equals the tier count is treated as fully upgraded and gets no
        // upgrade controls.
        bool completed = choice != null && choice.Tier == Rules.Tiers.Count;
        complete.gameObject.SetActive(completed);
        preview.gameObject.SetActive(choice != null && !completed);
        if (choice == null)
            return;
        if (completed)
        {
            int slots = Rules.GetTier(choice.Tier).Slots;
            completeSlots.text = choice.Used + " / " + slots + T(" Plätze", " slots");
            completeMeter.Show(choice.Used, slots);
            upgrade.interactable = false;
            return;
        }
        var current = Rules.GetTier(choice.Tier);
        var next = Rules.Next(current.Level);
        // The upgrade button is interactable only when a next tier exists, materials and access
        // suffice, the station is in range and the tier is available.
        bool ready = next != null && choice.CanUpgrade && choice.StationPresent
            && choice.TierAvailable;
        title.text = T("Verbesserung", "Upgrade");
        Controls.SetSprite(currentArt, Visuals.Icon(current.Level));
        Controls.SetSprite(nextArt, next == null ? null : Visuals.Icon(next.Level));
        currentName.text = TierName(current.Level);
        currentSlots.text = choice.Used + " / " + current.Slots
            + T(" belegt", " occupied");
        nextName.text = next == null ? T("Höchste Stufe", "Maximum tier")
            : TierName(next.Level);
        nextSlots.text = next == null ? "" : next.Slots + T(" Plätze", " slots");
        gain.text = next == null ? "" : "+" + (next.Slots - current.Slots)
            + T(" Plätze", " slots");
        costsTitle.text = next == null ? "" : T("Material", "Materials");
        // With no next tier, zero rows are bound, so the lambda never dereferences the null next.
        // Each row compares the window's stored total with the required amount, green when covered
        // and red when not.
        costs.Bind(next?.Cost.Count ?? 0, (cell, index) =>
        {
            var need = next.Cost.ElementAt(index);
            long have = Window.Total(need.Key);
            cell.Show(ItemIcon(Item(need.Key)), ItemName(need.Key), "",
                have + " / " + need.Value, false,
                have >= need.Value ? Controls.Good : Controls.Bad);
        }, "", false);
        station.text = next == null ? ""
            : StationName(next.Station) + (choice.StationPresent
                ? T(" in Reichweite", " in range")
                : T(" fehlt", " required"));
        station.color = choice.StationPresent ? Controls.Good : Controls.Bad;
        // Messages follow a priority order: a locked tier first, then a missing station (left
        // blank because the station label already says it), then missing materials, and finally
        // the confirmation prompt.
        reason.text = next == null ? ""
            : !choice.TierAvailable
                ? T("Diese Stufe ist in dieser Spielversion gesperrt.",
                    "This tier is unavailable in this game version.")
            : !choice.StationPresent
                ? ""
                : !choice.CanUpgrade
                    ? T("Material oder Zugriff fehlt.",
                        "Missing materials or access.")
                    : confirming ? T("Material aus dem Lager nehmen?",
                        "Use stored materials?") : "";
        reason.color = confirming ? Controls.Gold : ready ? Controls.Good : Controls.Bad;
        // While confirming, the confirm button appears in the left half at x 15. The upgrade
        // button, now labelled Cancel, shifts from centred (174, about (656 - 307) / 2) to the
        // right half at 334.
        confirm.gameObject.SetActive(ready && confirming);
        upgrade.GetComponent<RectTransform>().anchoredPosition =
            new Vector2(confirming ? 334 : 174, -331);
        Controls.SetButton(upgrade, confirming ? T("Abbrechen", "Cancel")
            : T("Verbessern", "Upgrade"), ready);
    }

    private string StationName(string key)
    {
        // The localized name of the station prefab's CraftingStation is preferred. Without a
        // scene, prefab or name, two keys get fixed names and any other key is shown raw.
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(key) : null;
        var craftingStation = prefab ? prefab.GetComponent<CraftingStation>() : null;
        if (craftingStation && !string.IsNullOrEmpty(craftingStation.m_name))
            return Local(craftingStation.m_name);
        return key == "forge"
            ? T("Schmiede", "Forge")
            : key == "blackforge" ? T("Schwarze Schmiede", "Black forge") : key;
    }

    private void ToggleConfirmation()
    {
        // Toggling only re-renders, so nothing is spent until Commit runs.
        if (Window.TransferLocked || choice == null || !choice.CanUpgrade)
            return;
        confirming = !confirming;
        ShowDetails();
    }

    private void Commit()
    {
        // Commit requires the confirming state, so a single click can never spend materials.
        if (Window.TransferLocked || choice == null || !choice.CanUpgrade || !confirming)
            return;
        confirming = false;
        // The Id is copied before Execute so the action targets this module even if choice changes
        // later.
        string id = choice.Id;
        Window.Execute(() => Window.Session.Upgrade(id));
    }

    /// <summary>
    /// Every move goes through Choose, so Up on the first row or Down on the last does nothing.
    /// PageUp and PageDown let the list compute the target from its page size.
    /// </summary>
    internal override void Keyboard()
    {
        if (choice == null)
            return;
        if (Dialog.Key(KeyCode.UpArrow)) Choose(chosenIndex - 1);
        else if (Dialog.Key(KeyCode.DownArrow)) Choose(chosenIndex + 1);
        else if (Dialog.Key(KeyCode.Home)) Choose(0);
        else if (Dialog.Key(KeyCode.End)) Choose(Data.Modules.Count - 1);
        else if (Dialog.Key(KeyCode.PageUp))
            Choose(modules.Jump(chosenIndex, -modules.PageSize));
        else if (Dialog.Key(KeyCode.PageDown))
            Choose(modules.Jump(chosenIndex, modules.PageSize));
    }
}
