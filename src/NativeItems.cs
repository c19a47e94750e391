/*
 * Stores inventory stacks as per-page native records on a world object and moves, pays and checks
 * stacks between inventories. PageStorage.Encode validates the inventory, asks a paged BeforeImage
 * which pages differ, groups the items of those pages into fresh 32-wide inventories and encodes
 * each one through NativeItems.Encode. LoadInto decodes one page through NativeItems.Load and
 * appends its items. A BeforeImage must be taken before any mutation, because Changed, DirtyPages
 * and Restore all compare against the references and clones it captured then. Move and Pay edit
 * item lists directly, and callers raise change callbacks separately through Notify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RunicStorage;

/// <summary>Validation, native serialisation and stack moves for inventories.</summary>
static class NativeItems
{
    /// <summary>
    /// The non-public Inventory.Changed(bool, bool) is bound once by reflection. If it cannot be
    /// found, the throw happens during static initialisation, so the first use of NativeItems fails
    /// instead of notifications being skipped.
    /// </summary>
    static readonly Action<Inventory, bool, bool> Changed = (Action<Inventory, bool, bool>)Delegate.CreateDelegate(
        typeof(Action<Inventory, bool, bool>), typeof(Inventory).GetMethod("Changed",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(bool) }, null)
        ?? throw new MissingMethodException("Inventory.Changed(bool, bool)"));
    /// <summary>
    /// Unity object truthiness also treats a destroyed prefab as missing, and that case gives the
    /// same empty result as a null item.
    /// </summary>
    public static string Prefab(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : "";

    public static bool Protected(Player player, ItemDrop.ItemData item) =>
        item.m_equipped || player.IsItemEquiped(item) || player.IsEquipActionQueued(item) || item.m_shared.m_questItem;

    public static bool Compatible(ItemDrop.ItemData a, ItemDrop.ItemData b) => Compatible(a, b, false);

    /// <summary>
    /// Every persisted attribute must agree, including exact durability and custom tags, and a null
    /// crafter name equals an empty one. With allowPickup, a may have m_pickedUp set while b does
    /// not, but not the reverse.
    /// </summary>
    static bool Compatible(ItemDrop.ItemData a, ItemDrop.ItemData b, bool allowPickup) =>
        a.m_dropPrefab == b.m_dropPrefab && a.m_quality == b.m_quality && a.m_variant == b.m_variant &&
        a.m_worldLevel == b.m_worldLevel && a.m_crafterID == b.m_crafterID && (a.m_crafterName ?? "") == (b.m_crafterName ?? "") &&
        a.m_durability.Equals(b.m_durability) && a.m_cheated == b.m_cheated && a.m_equipped == b.m_equipped &&
        (a.m_pickedUp == b.m_pickedUp || (allowPickup && a.m_pickedUp)) && SameTags(a.m_customData, b.m_customData);

    /// <summary>
    /// Equal counts plus every key of a found in b with the same value means both key sets are
    /// equal, so entry order never matters.
    /// </summary>
    static bool SameTags(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        if (a.Count != b.Count) return false;
        foreach (var pair in a) if (!b.TryGetValue(pair.Key, out string? value) || pair.Value != value) return false;
        return true;
    }

    /// <summary>
    /// Adds the stack size and the grid cell to Compatible, so a live item equals its checkpoint
    /// clone only if it has not moved or changed size.
    /// </summary>
    public static bool Matches(ItemDrop.ItemData a, ItemDrop.ItemData b, bool allowPickup = false) =>
        a.m_stack == b.m_stack && a.m_gridPos.x == b.m_gridPos.x && a.m_gridPos.y == b.m_gridPos.y && Compatible(a, b, allowPickup);

    /// <summary>
    /// Rejects a null bag, non-positive sizes, a null item, a cell outside the grid or two items on
    /// one cell. The cell key is y*width+x, so (3,2) in a 32-wide grid is 67.
    /// </summary>
    internal static bool ValidLayout(Inventory? bag)
    {
        if (bag is null) return false;
        int width = bag.GetWidth();
        int height = bag.GetHeight();
        // Checking width against int.MaxValue / height keeps width*height, and therefore every
        // cell key, from overflowing.
        if (width <= 0 || height <= 0 || width > int.MaxValue / height) return false;
        var used = new HashSet<int>();
        foreach (var item in bag.GetAllItems())
            if (item is null || item.m_gridPos.x < 0 || item.m_gridPos.x >= width || item.m_gridPos.y < 0 ||
                item.m_gridPos.y >= height || !used.Add(item.m_gridPos.y * width + item.m_gridPos.x)) return false;
        return true;
    }

    /// <summary>Checks everything needed before native serialisation.</summary>
    public static void Validate(Inventory inventory)
    {
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        // Checked multiplication throws OverflowException instead of allocating an array with a
        // wrapped size.
        bool[] used = new bool[checked(width * height)];
        // Records prefabs that have already been verified, so the ObjectDB lookup runs only once
        // for each distinct prefab.
        var prefabs = new HashSet<GameObject>(PrefabNames.ByReference);
        foreach (var item in inventory.GetAllItems())
        {
            int x = item.m_gridPos.x, y = item.m_gridPos.y;
            // The stack must be within 1..min(max stack, 65535); a max stack of 50 with 51 items
            // throws. The world level must fit a byte and the quality must be within 1..65535. The
            // variant is 0 or below the variant count. Equipped and quest items are refused. A
            // crafter name requires a non-zero crafter ID. The prefab must be exactly the one that
            // ObjectDB registers under its name.
            if (!item.m_dropPrefab || item.m_stack <= 0 || item.m_stack > Math.Min(item.m_shared.m_maxStackSize, ushort.MaxValue) ||
                x < 0 || y < 0 || x >= width || y >= height || used[y * width + x] ||
                item.m_worldLevel is < 0 or > byte.MaxValue || item.m_quality is < 1 or > ushort.MaxValue ||
                item.m_variant < 0 || (item.m_variant > 0 && item.m_variant >= item.m_shared.m_variants) ||
                item.m_equipped || item.m_shared.m_questItem || item.m_customData is null ||
                (item.m_crafterID == 0 && !string.IsNullOrEmpty(item.m_crafterName)) ||
                (item.m_crafterID != 0 && item.m_crafterName is null) ||
                (prefabs.Add(item.m_dropPrefab) && ObjectDB.instance.GetItemPrefab(item.m_dropPrefab.name) != item.m_dropPrefab))
                throw new InvalidDataException("Unsafe inventory item, position or unresolved prefab.");
            // The cell is marked only after all checks pass, so a second item on the same cell
            // fails the used test.
            used[y * width + x] = true;
        }
    }

    /// <summary>
    /// Validation runs before Inventory.Save. Durabilities are stored separately in item order, and
    /// Load compares the native values against them within 0.02 and then restores these exact
    /// floats.
    /// </summary>
    public static byte[] Encode(Inventory inventory, int tier, long revision)
    {
        Validate(inventory);
        var package = new ZPackage();
        inventory.Save(package);
        float[] durability = inventory.GetAllItems().Select(i => i.m_durability).ToArray();
        return new Core.ModuleFormat(tier, revision, package.GetArray(), durability).Encode();
    }

    /// <summary>Native load, checked against a pre-scan of the saved items and their exact durability.</summary>
    public static Inventory Load(Core.ModuleFormat data, int rows)
    {
        // The fixed width of 32 and the "$rs_module" name are what StackLimit recognises as a
        // module inventory.
        var inventory = new Inventory("$rs_module", null, Core.ModuleFormat.Width, rows);
        var package = new ZPackage(data.Native);
        // A second reader over the same bytes scans the item records first, so each can be checked
        // before the native load fills the inventory.
        var scanner = new ZPackage(data.Native);
        var version = (Version.Item)scanner.ReadInt();
        int itemCount = scanner.ReadUShort();
        var scanned = new ItemDrop.ItemData[itemCount];
        for (int i = 0; i < itemCount; i++)
        {
            var (hash, item) = ItemDrop.ItemData.Load(scanner, version);
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(hash);
            // Rejects unknown prefab hashes and stacks outside 1..the prefab's current max stack,
            // for example a saved 100 when the prefab now allows only 50.
            if (item.m_dropPrefab == null || item.m_stack < 1 || item.m_stack > item.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize)
                throw new InvalidDataException("A prefab is missing or its stack limit has changed.");
            scanned[i] = item;
        }
        inventory.Load(package);
        var loaded = inventory.GetAllItems();
        // The native reader must consume every byte, and the loaded count must equal the number of
        // saved durabilities.
        if (package.GetPos() != package.Size() || loaded.Count != data.Durability.Length)
            throw new InvalidDataException("Native Inventory.Load did not recover all stacks.");
        for (int i = 0; i < loaded.Count; i++)
        {
            // Items are compared by index, so the native load must keep the saved order.
            if (!Matches(scanned[i], loaded[i]) || Math.Abs(loaded[i].m_durability - data.Durability[i]) > 0.02f)
                throw new InvalidDataException("Native load changed item data or order.");
            loaded[i].m_durability = data.Durability[i];
        }
        // Runs the same checks that Encode applied, now on the loaded result.
        Validate(inventory);
        return inventory;
    }

    /// <summary>Raises the native Inventory changed callbacks.</summary>
    public static void Notify(Inventory inventory) => Changed(inventory, false, false);

    /// <summary>Takes a paged checkpoint before the first notification; throws if a handler changed the inventory.</summary>
    internal static BeforeImage NotifyLoaded(Inventory inventory)
    {
        // The paged checkpoint is taken before callbacks run, so any handler edit is caught. The
        // same checkpoint is returned so that later DirtyPages calls can use it.
        BeforeImage checkpoint = new(inventory, true);
        Notify(inventory);
        if (checkpoint.Changed()) throw new InvalidDataException("Load notification altered the saved inventory.");
        return checkpoint;
    }

    /// <summary>Checks every checkpoint, notifies the written inventories and the actor, then checks again.</summary>
    internal static bool NotifyCommitted(BeforeImage[] written, BeforeImage? actor, bool playerChanged)
    {
        // If any inventory was altered since its checkpoint before notifications, the method
        // returns false and no callbacks run.
        foreach (var image in written) if (image.Changed()) return false;
        if (actor is not null && actor.Changed()) return false;
        foreach (var image in written) Notify(image.Inventory);
        // When playerChanged is true, actor must be non-null, or the dereference throws.
        if (playerChanged) Notify(actor!.Inventory);
        foreach (var image in written) if (image.Changed()) return false;
        // The actor is re-checked with allowPickup equal to playerChanged, so a live item gaining
        // the picked-up flag during the player's callbacks does not count as a change.
        return actor is null || !actor.Changed(playerChanged);
    }

    /// <summary>
    /// Any inventory not named "$rs_module" has no limit. A module must be 32 wide, and its cell
    /// count must equal some tier's BackingSlots. For example, 32×4 gives 128 cells and returns the
    /// Slots of the tier backed by 128.
    /// </summary>
    static int StackLimit(Inventory target)
    {
        if (target.GetName() != "$rs_module") return int.MaxValue;
        if (target.GetWidth() != Core.ModuleFormat.Width) throw new InvalidDataException("Invalid shrine width.");
        int slots = checked(target.GetWidth() * target.GetHeight());
        foreach (var tier in Core.Rules.Tiers) if (tier.BackingSlots == slots) return tier.Slots;
        throw new InvalidDataException("Invalid shrine dimensions.");
    }

    /// <summary>Merges into matching stacks, then adds clones to free slots; returns the moved amount.</summary>
    public static int Move(Inventory source, ItemDrop.ItemData item, int amount,
        IReadOnlyList<Inventory> targets, int visibleRows = int.MaxValue)
    {
        // Returns 0 and changes nothing for a bad amount or row count, an item that is absent,
        // off-grid or without a prefab, or a source listed among the targets.
        if (visibleRows < 1 || amount < 1 || amount > item.m_stack || !source.ContainsItem(item) ||
            item.m_gridPos.x < 0 || item.m_gridPos.x >= source.GetWidth() ||
            item.m_gridPos.y < 0 || item.m_gridPos.y >= source.GetHeight() ||
            item.m_dropPrefab == null || targets.Contains(source)) return 0;
        // A restricted row count is honoured only if every target has a valid layout and at least
        // that many rows.
        if (visibleRows != int.MaxValue)
            foreach (var candidate in targets)
                if (!ValidLayout(candidate) || visibleRows > candidate.GetHeight())
                    return 0;
        int remaining = amount;
        foreach (var target in targets)
        {
            // The first pass tops up compatible stacks on visible rows in target order, up to
            // min(65535, max stack). For example, an existing 40 of max 50 takes 10 of 25, leaving
            // 15.
            if (target.NrOfItems() > StackLimit(target)) continue;
            foreach (var existing in target.GetAllItems())
            {
                if (remaining == 0) break;
                if (existing.m_gridPos.y < 0 || existing.m_gridPos.y >= visibleRows || existing.m_gridPos.y >= target.GetHeight() ||
                    existing.m_gridPos.x < 0 || existing.m_gridPos.x >= target.GetWidth()) continue;
                int room = Math.Min(ushort.MaxValue, existing.m_shared.m_maxStackSize) - existing.m_stack;
                if (room <= 0 || !Compatible(item, existing)) continue;
                int added = Math.Min(remaining, room);
                existing.m_stack += added;
                remaining -= added;
            }
            if (remaining == 0) break;
        }
        foreach (var target in targets)
        {
            if (remaining == 0) break;
            int width = target.GetWidth();
            int rows = Math.Min(visibleRows, target.GetHeight());
            int slots = checked(width * rows);
            var all = target.GetAllItems();
            int limit = StackLimit(target);
            // Skips a target that is at its stack limit, or that is fully visible with every cell
            // taken.
            if (all.Count >= limit || (visibleRows >= target.GetHeight() && all.Count >= slots)) continue;
            var used = new bool[slots];
            foreach (var occupied in all)
            {
                // Items below the visible rows are ignored, and any other item outside the grid
                // throws.
                if (occupied.m_gridPos.y >= rows) continue;
                if (occupied.m_gridPos.x < 0 || occupied.m_gridPos.x >= width || occupied.m_gridPos.y < 0)
                    throw new InvalidDataException("Invalid target inventory geometry.");
                used[occupied.m_gridPos.y * width + occupied.m_gridPos.x] = true;
            }
            // Free cells are filled in row-major order. Each clone is added at once, so all.Count
            // re-checks the limit per stack. With 15 remaining and width 32, free index 35 becomes
            // (3,1).
            for (int index = 0; index < slots && remaining > 0 && all.Count < limit; index++)
            {
                if (used[index]) continue;
                var clone = item.Clone();
                clone.m_stack = Math.Min(remaining, Math.Min(ushort.MaxValue, item.m_shared.m_maxStackSize));
                if (clone.m_stack <= 0) throw new InvalidDataException("Invalid maximum stack size.");
                clone.m_gridPos = new(index % width, index / width);
                all.Add(clone);
                remaining -= clone.m_stack;
            }
        }
        // The item is removed directly from the source list when fully moved, so no change
        // callback fires here.
        int moved = amount - remaining;
        if (moved == item.m_stack) source.GetAllItems().Remove(item);
        else item.m_stack -= moved;
        return moved;
    }

    /// <summary>
    /// Totals are keyed by the name PrefabNames gives each item. Adding through long saturates, so
    /// int.MaxValue-5 plus 10 stays int.MaxValue.
    /// </summary>
    public static Dictionary<string, int> Stock(IEnumerable<Inventory> inventories)
    {
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        var names = new PrefabNames();
        foreach (var inventory in inventories)
            foreach (var item in inventory.GetAllItems())
            {
                string prefab = names.Get(item);
                totals.TryGetValue(prefab, out int existing);
                totals[prefab] = (int)Math.Min(int.MaxValue, (long)existing + item.m_stack);
            }
        return totals;
    }

    /// <summary>
    /// Each cost entry is drawn from the inventories in order, and each list is scanned from the
    /// end so that RemoveAt never shifts unvisited indices. On the first shortfall the method
    /// returns false, and deductions already made remain.
    /// </summary>
    public static bool Pay(IReadOnlyList<Inventory> inventories, Core.Tier tier, Func<ItemDrop.ItemData, string>? resolveName = null)
    {
        foreach (var ingredient in tier.Cost)
        {
            int remaining = ingredient.Value;
            foreach (var inventory in inventories)
            {
                var all = inventory.GetAllItems();
                for (int index = all.Count - 1; index >= 0 && remaining > 0; index--)
                {
                    var item = all[index];
                    // Without resolveName, items are matched by their drop prefab name.
                    if ((resolveName is null ? Prefab(item) : resolveName(item)) != ingredient.Key) continue;
                    int spent = Math.Min(remaining, item.m_stack);
                    item.m_stack -= spent;
                    if (item.m_stack == 0) all.RemoveAt(index);
                    remaining -= spent;
                }
                if (remaining == 0) break;
            }
            if (remaining != 0) return false;
        }
        return true;
    }
}

/// <summary>Checks and restores the Humanoid.m_inventory binding.</summary>
static class BackpackBinding
{
    /// <summary>
    /// Field can be null if m_inventory does not exist, which Matches tolerates through the
    /// null-conditional type check.
    /// </summary>
    static readonly System.Reflection.FieldInfo Field =
        typeof(Humanoid).GetField("m_inventory", System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// The binding holds only when the raw field and GetInventory both return the same bag.
    /// </summary>
    internal static bool Matches(Humanoid actor, Inventory? bag) =>
        bag != null && Field?.FieldType == typeof(Inventory) && Field.GetValue(actor) == bag && actor.GetInventory() == bag;

    internal static void Restore(Humanoid actor, Inventory original)
    {
        // The field is written only if it differs. Verification then throws if GetInventory still
        // returns another bag.
        if (Field.GetValue(actor) != original) Field.SetValue(actor, original);
        if (!Matches(actor, original)) throw new InvalidDataException("Active backpack was replaced during recovery.");
    }
}

/// <summary>Checkpoint for native-mutator rollback.</summary>
internal sealed class BeforeImage
{
    public readonly Inventory Inventory;
    /// <summary>
    /// originals keeps the live item references in list order. values keeps clones holding their
    /// state at capture time, at the same indices.
    /// </summary>
    readonly ItemDrop.ItemData[] originals;
    readonly ItemDrop.ItemData[] values;
    readonly int width;
    readonly int height;
    /// <summary>
    /// Only for paged checkpoints: slots maps cell y*32+x to its clone, and pageCounts counts items
    /// per page.
    /// </summary>
    readonly ItemDrop.ItemData?[]? slots;
    readonly int[]? pageCounts;
    public int StackCount => originals.Length;

    public BeforeImage(Inventory inventory, bool paged = false, BeforeImage? previous = null)
    {
        Inventory = inventory;
        width = inventory.GetWidth();
        height = inventory.GetHeight();
        originals = inventory.GetAllItems().ToArray();
        values = new ItemDrop.ItemData[originals.Length];
        if (paged)
        {
            slots = new ItemDrop.ItemData[height * Core.ModuleFormat.Width];
            pageCounts = new int[Core.ModulePages.CountFor(Core.Rules.Tiers.Count)];
        }
        // Reuse a clone from the previous checkpoint of the same inventory when it still matches.
        var cloneSource = previous?.Inventory == inventory ? previous.slots : null;
        for (int i = 0; i < originals.Length; i++)
        {
            var item = originals[i];
            int slot = item.m_gridPos.y * Core.ModuleFormat.Width + item.m_gridPos.x;
            ItemDrop.ItemData? source = cloneSource is not null && slot >= 0 && slot < cloneSource.Length ? cloneSource[slot] : null;
            // An unchanged item reuses the previous checkpoint's clone when the shared data
            // reference and all compared values still match. Otherwise it is cloned again.
            var clone = source is not null && ReferenceEquals(item.m_shared, source.m_shared) && NativeItems.Matches(item, source) ? source : item.Clone();
            values[i] = clone;
            if (paged)
            {
                slots![slot] = clone;
                pageCounts![Core.ModulePages.Page(item.m_gridPos.y)]++;
            }
        }
    }

    /// <summary>
    /// The same object must sit at the same list position with the same shared data reference,
    /// non-null custom data and equal values.
    /// </summary>
    public bool Matches(int index, ItemDrop.ItemData item, bool allowPickup = false) =>
        index >= 0 && index < originals.Length && ReferenceEquals(item, originals[index]) &&
        ReferenceEquals(item.m_shared, values[index].m_shared) && item.m_customData is not null &&
        NativeItems.Matches(item, values[index], allowPickup);

    /// <summary>Bit mask of the pages whose items differ from the checkpoint.</summary>
    public uint DirtyPages()
    {
        // Requires a checkpoint built with paged set.
        if (slots is null) throw new InvalidOperationException("Checkpoint has no page map.");
        var remaining = (int[])pageCounts!.Clone();
        uint dirty = 0;
        foreach (var item in Inventory.GetAllItems())
        {
            int slot = item.m_gridPos.y * Core.ModuleFormat.Width + item.m_gridPos.x;
            int page = Core.ModulePages.Page(item.m_gridPos.y);
            // Each live item uses up one count of its page and must equal the clone recorded for
            // its cell. Otherwise its page is marked dirty.
            if (--remaining[page] < 0 || slot >= slots.Length || slots[slot] == null || !NativeItems.Matches(item, slots[slot]!))
                dirty |= 1u << page;
        }
        // A leftover count marks a page that lost items. For example, an item moving from page 0
        // to page 1 leaves page 0 at 1 and page 1 at -1, so both are dirty.
        for (int page = 0; page < remaining.Length; page++) if (remaining[page] != 0) dirty |= 1u << page;
        return dirty;
    }

    internal bool SameDimensions => Inventory.GetWidth() == width && Inventory.GetHeight() == height;

    public bool Changed(bool allowPickup = false)
    {
        var all = Inventory.GetAllItems();
        // A change in size or item count is reported before any per-item comparison.
        if (!SameDimensions || all.Count != originals.Length) return true;
        for (int i = 0; i < all.Count; i++) if (!Matches(i, all[i], allowPickup)) return true;
        return false;
    }

    public void Restore()
    {
        // A changed width can only be written back through the private m_width field, and that
        // field must be an int.
        if (Inventory.GetWidth() != width)
        {
            var field = typeof(Inventory).GetField("m_width", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field?.FieldType != typeof(int)) throw new InvalidDataException("Cannot restore inventory width.");
            field.SetValue(Inventory, width);
        }
        Inventory.SetHeight(height);
        // The original objects are re-added with their captured values, so anything holding those
        // references sees the restored state. Custom data is copied, so later edits never reach
        // the checkpoint's clone.
        var all = Inventory.GetAllItems();
        all.Clear();
        for (int i = 0; i < originals.Length; i++)
        {
            var item = originals[i];
            var value = values[i];
            item.m_shared = value.m_shared;
            item.m_dropPrefab = value.m_dropPrefab;
            item.m_stack = value.m_stack;
            item.m_quality = value.m_quality;
            item.m_durability = value.m_durability;
            item.m_gridPos = value.m_gridPos;
            item.m_equipped = value.m_equipped;
            item.m_pickedUp = value.m_pickedUp;
            item.m_cheated = value.m_cheated;
            item.m_variant = value.m_variant;
            item.m_worldLevel = value.m_worldLevel;
            item.m_crafterID = value.m_crafterID;
            item.m_crafterName = value.m_crafterName;
            item.m_customData = new(value.m_customData);
            all.Add(item);
        }
    }
}

/// <summary>Manifest-coordinated shrine pages.</summary>
static class PageStorage
{
    /// <summary>
    /// The manifest lives under Payload, and page i lives under Payload plus "." plus i.
    /// </summary>
    internal const string Payload = "RunicStorage.RMS2";
    static readonly string[] Keys = KeysForPages();

    static string[] KeysForPages()
    {
        var keys = new string[Core.ModulePages.CountFor(Core.Rules.Tiers.Count)];
        for (int i = 0; i < keys.Length; i++) keys[i] = Payload + "." + i;
        return keys;

    }

    /// <summary>
    /// A missing manifest throws, and page bytes are fetched lazily by index.
    /// </summary>
    public static Core.ModulePages Read(ZDO zdo) =>
        Core.ModulePages.Read(zdo.GetByteArray(Payload) ?? throw new InvalidDataException("Missing shrine manifest."),
            i => zdo.GetByteArray(Keys[i]));

    public static bool Matches(ZDO zdo, Core.ModulePages state) =>
        state.Matches(zdo.GetByteArray(Payload), i => zdo.GetByteArray(Keys[i]));

    public static void Save(ZDO zdo, Core.ModulePages state, Core.ModulePages previous = null)
    {
        // After writing, the stored manifest and pages are read back, and an IOException is thrown
        // if they do not match state.
        state.Write(previous, (index, bytes) => zdo.Set(Keys[index], bytes), bytes => zdo.Set(Payload, bytes));
        if (!Matches(zdo, state)) throw new IOException("Shrine page write did not persist.");
    }

    /// <summary>
    /// The height is the tier's backing slots divided by the fixed width of 32.
    /// </summary>
    public static Inventory Empty(int tier) => new("$rs_module", null, Core.ModuleFormat.Width, Core.Rules.GetTier(tier).BackingSlots / Core.ModuleFormat.Width);

    public static Core.ModulePages Encode(Inventory inventory, int tier,
        Core.ModulePages previous, BeforeImage checkpoint)
    {
        NativeItems.Validate(inventory);
        uint dirty = checkpoint.DirtyPages();
        var parts = new Inventory[Core.ModulePages.CountFor(tier)];
        // Only items on dirty pages are grouped. The items themselves, not clones, go into the
        // page inventories.
        foreach (var item in inventory.GetAllItems())
        {
            int page = Core.ModulePages.Page(item.m_gridPos.y);
            if ((dirty & (1u << page)) == 0) continue;
            parts[page] ??= Empty(tier);
            parts[page].GetAllItems().Add(item);
        }
        // A clean page passes null. A dirty page with no items passes an empty array, and a dirty
        // page with items is encoded at the next revision, with overflow checked.
        return previous.Next(tier, index => (dirty & (1u << index)) == 0 ? null :
            parts[index] != null ? NativeItems.Encode(parts[index], tier, checked(previous.Revision + 1)) : Array.Empty<byte>());
    }

    public static bool LoadInto(Inventory inventory, Core.ModulePages state, int index)
    {
        var page = state.ReadPage(index);
        if (page == null) return false;
        // Every loaded item must lie on the requested page before it is appended to the target
        // inventory.
        foreach (var item in NativeItems.Load(page, state.Rows).GetAllItems())
        {
            if (Core.ModulePages.Page(item.m_gridPos.y) != index)
                throw new InvalidDataException("Item is outside its saved page.");
            inventory.GetAllItems().Add(item);
        }
        return true;
    }
}
