/*
 * Gives each displayed item row a numeric string ID that is unique across snapshots, and maps IDs
 * back to the items they came from. Calls must come in order: Begin, then one Append for the local
 * inventory, then Appends for module inventories. This is because Local and Rebind treat entries
 * below LocalCount as local rows. Module rows reuse per-inventory caches of cloned items, keyed by
 * grid slot, so unchanged stacks keep the same displayed object between snapshots. Rebind moves
 * module rows onto a newly verified replacement inventory by grid position, and TryGet with
 * Entry.Valid tells whether a row still refers to the same item.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RunicStorage
{
    internal sealed class StackSnapshot
    {
        /// <summary>
        /// A row's link to its item: the checkpoint, the item's list index at snapshot time, and
        /// the original object. AbsentFrom marks a row whose item was missing from a rebound
        /// inventory.
        /// </summary>
        internal readonly struct Entry
        {
            readonly BeforeImage checkpoint;
            readonly int index;
            internal readonly ItemDrop.ItemData Original;
            internal readonly string Prefab;
            internal readonly Inventory AbsentFrom;
            internal Inventory Source => checkpoint.Inventory;

            internal Entry(BeforeImage checkpoint, int index, ItemDrop.ItemData original,
                string prefab, Inventory absentFrom = null)
            {
                this.checkpoint = checkpoint;
                this.index = index;
                Original = original;
                Prefab = prefab;
                AbsentFrom = absentFrom;
            }

            /// <summary>
            /// Keeps the old checkpoint, so Source still names the earlier inventory, and records
            /// where the item was found missing.
            /// </summary>
            internal Entry Removed(Inventory current) => new(checkpoint, index, Original, Prefab, current);

            /// <summary>
            /// Needs unchanged dimensions and a checkpoint that still matches the slot. After that,
            /// the original object must be either at its old list index, compared by reference, or
            /// anywhere in Source.
            /// </summary>
            internal bool Valid =>
                checkpoint.SameDimensions && checkpoint.Matches(index, Original) &&
                (index < Source.GetAllItems().Count && ReferenceEquals(Source.GetAllItems()[index], Original) ||
                 Source.ContainsItem(Original));
        }

        readonly List<Entry> entries = new();
        /// <summary>
        /// Per-inventory arrays of cloned items, indexed by y*32+x.
        /// </summary>
        readonly Dictionary<Inventory, ItemDrop.ItemData[]> displayed = new();
        readonly List<Inventory> expired = new();
        readonly PrefabNames names = new();
        /// <summary>
        /// Absolute ID of entries[0]; IDs start at 1.
        /// </summary>
        long first = 1;
        internal int LocalCount { get; private set; }
        internal Entry Local(int index) => index >= 0 && index < LocalCount
            ? entries[index]
            : throw new ArgumentOutOfRangeException(nameof(index));

        internal void Begin(IReadOnlyList<Inventory> inventories, int count)
        {
            // Advancing the base before clearing makes every ID from the previous snapshot
            // unresolvable. Example: first 1 with 5 entries becomes 6, so "3" then fails TryGet.
            // checked throws instead of wrapping on overflow.
            first = checked(first + entries.Count);
            entries.Clear();
            if (entries.Capacity < count) entries.Capacity = count;
            LocalCount = 0;
            names.Clear();
            expired.Clear();
            // Caches of inventories no longer shown are gathered first and then removed, since a
            // dictionary cannot be changed while it is being enumerated.
            foreach (Inventory inventory in displayed.Keys)
            {
                bool visible = false;
                for (int i = 0; i < inventories.Count; i++)
                    visible |= ReferenceEquals(inventories[i], inventory);
                if (!visible) expired.Add(inventory);
            }
            foreach (Inventory inventory in expired) displayed.Remove(inventory);
        }

        internal bool TryGet(string id, out Entry entry)
        {
            entry = default;
            // NumberStyles.None and the leading-zero check leave each entry exactly one accepted
            // string. Example: first 6 with 4 entries accepts "6" to "9" and rejects "06", "+7"
            // and "10".
            if (string.IsNullOrEmpty(id) || id[0] == '0' ||
                !long.TryParse(id, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long absolute) ||
                absolute < first || absolute - first >= entries.Count) return false;
            entry = entries[(int)(absolute - first)];
            return true;
        }

        internal void Rebind(Inventory previous, BeforeImage current)
        {
            // The replacement must be a different inventory from the one being retired.
            if (previous == null || current == null || ReferenceEquals(previous, current.Inventory))
                throw new ArgumentException("Expected a newly verified inventory.");
            // If the new checkpoint already reports changes, rows are left as they are.
            if (current.Changed()) return;
            List<ItemDrop.ItemData> currentItems = current.Inventory.GetAllItems();
            // Position key is y*32+x, for example (3,2) gives 67. Add throws if two items share a
            // position.
            Dictionary<int, int> atPosition = new(currentItems.Count);
            for (int i = 0; i < currentItems.Count; i++)
                atPosition.Add(currentItems[i].m_gridPos.y * Core.ModuleFormat.Width + currentItems[i].m_gridPos.x, i);
            // Only module rows are rebound; local rows are never touched.
            for (int i = LocalCount; i < entries.Count; i++)
            {
                Entry row = entries[i];
                // Handles rows that came from the previous inventory or were already marked absent
                // from it, and only those still valid.
                if (!ReferenceEquals(row.AbsentFrom ?? row.Source, previous) || !row.Valid) continue;
                Vector2i p = row.Original.m_gridPos;
                if (!atPosition.TryGetValue(p.y * Core.ModuleFormat.Width + p.x, out int index))
                    entries[i] = row.Removed(current.Inventory);
                else if (row.AbsentFrom == null)
                {
                    ItemDrop.ItemData replacement = currentItems[index];
                    // Rebinds only when the item at that position is compatible with the original
                    // and matches the new checkpoint; otherwise the row keeps pointing at the old
                    // inventory.
                    if (replacement.m_gridPos.x == p.x && replacement.m_gridPos.y == p.y &&
                        NativeItems.Compatible(row.Original, replacement) &&
                        current.Matches(index, replacement))
                        entries[i] = new Entry(current, index, replacement, row.Prefab);
                }
            }
        }

        internal void Append(List<StackRow> rows, BeforeImage checkpoint, string moduleId,
            int visibleRows, Func<ItemDrop.ItemData, bool> protectedItem = null,
            Func<ItemDrop.ItemData, string> resolveName = null)
        {
            Inventory inventory = checkpoint.Inventory;
            bool local = moduleId == null;
            int width = inventory.GetWidth();
            ItemDrop.ItemData[] cache = null;
            if (!local)
            {
                // One cache slot per y*32+x position over the full height; checked guards the
                // multiplication.
                int slots = checked(inventory.GetHeight() * Core.ModuleFormat.Width);
                // Array.Resize creates the array when none exists and keeps existing clones when
                // the size changes.
                if (!displayed.TryGetValue(inventory, out cache) || cache.Length != slots)
                {
                    Array.Resize(ref cache, slots);
                    displayed[inventory] = cache;
                }
            }
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int index = 0; index < items.Count; index++)
            {
                ItemDrop.ItemData item = items[index];
                // Items outside the grid width or the visible rows get no row and no ID.
                if (item.m_gridPos.y < 0 || item.m_gridPos.y >= visibleRows || item.m_gridPos.x < 0 || item.m_gridPos.x >= width) continue;
                string prefab = resolveName == null ? names.Get(item) : resolveName(item);
                // Items without a resolvable prefab name are skipped as well.
                if (string.IsNullOrEmpty(prefab)) continue;
                ItemDrop.ItemData shown;
                if (local)
                {
                    LocalCount++;
                    // Local items are cloned every time and counted in LocalCount. A local Append
                    // needs a non-null protectedItem, which is called below to set Equipped.
                    shown = item.Clone();
                }
                else
                {
                    int slot = item.m_gridPos.y * Core.ModuleFormat.Width + item.m_gridPos.x;
                    shown = cache[slot];
                    // Reuses the cached clone only if it shares the item's shared data, has custom
                    // data and still matches; otherwise it caches a fresh clone.
                    if (shown == null || !ReferenceEquals(shown.m_shared, item.m_shared) ||
                        shown.m_customData == null || !NativeItems.Matches(item, shown))
                        cache[slot] = shown = item.Clone();
                }
                // Because the ID is first plus the entry's index, TryGet finds it again with
                // entries[ID - first].
                long absolute = checked(first + entries.Count);
                string id = absolute.ToString(System.Globalization.CultureInfo.InvariantCulture);
                entries.Add(new Entry(checkpoint, index, item, prefab));
                rows.Add(new StackRow
                {
                    Id = id,
                    Prefab = prefab,
                    Item = shown,
                    ModuleId = moduleId,
                    Equipped = local && protectedItem(item),
                    Hotbar = local && item.m_gridPos.y == 0
                });
            }
        }
    }
}
