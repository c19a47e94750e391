// Stand-in for the game's Inventory (Valheim, not served by any registry): a width x height grid of
// item stacks kept in one list (GetAllItems hands out that live list). Items stack up to their
// m_maxStackSize when prefab, quality, variant, world level, crafter, flags and custom data agree.
// Every change made through these methods ends in the private Changed(bool, bool), which raises
// m_onChanged. Save/Load write and read the native item blob: int Version.Item.Current (110), ushort
// item count, then one ItemDrop.ItemData record per item in list order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;
    string m_name;
    int m_width;
    int m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count(i => Inside(i.m_gridPos.x, i.m_gridPos.y));

    bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    /// <summary>Units of the named item (SharedData.m_name), of one quality or of any when quality is negative.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int total = 0;
        foreach (var item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) total += item.m_stack;
        return total;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    /// <summary>True when a stack of the named item carries the cheated flag.</summary>
    public bool ItemCheated(string name, int quality, bool matchWorldLevel) =>
        m_inventory.Any(i => i.m_cheated && Matches(i, name, quality, matchWorldLevel));

    /// <summary>True when any material the requirements ask for at this quality is a cheated stack.</summary>
    public bool ItemCheated(Piece.Requirement[] resources, int quality, bool matchWorldLevel)
    {
        foreach (var requirement in resources)
            if (requirement.m_resItem && requirement.GetAmount(quality) > 0 &&
                ItemCheated(requirement.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel)) return true;
        return false;
    }

    /// <summary>Two stacks may merge when every saved attribute other than the size agrees.</summary>
    static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a.m_dropPrefab != b.m_dropPrefab || a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality ||
            a.m_variant != b.m_variant || a.m_worldLevel != b.m_worldLevel || a.m_crafterID != b.m_crafterID ||
            (a.m_crafterName ?? "") != (b.m_crafterName ?? "") || a.m_cheated != b.m_cheated || a.m_pickedUp != b.m_pickedUp ||
            (a.m_customData?.Count ?? 0) != (b.m_customData?.Count ?? 0)) return false;
        if (a.m_customData != null)
            foreach (var pair in a.m_customData)
                if (!b.m_customData.TryGetValue(pair.Key, out var value) || value != pair.Value) return false;
        return true;
    }

    /// <summary>Room for stack units of item (its whole stack when stack is negative): free cells plus top-ups.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        long room = (long)GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (var existing in m_inventory)
            if (existing != item && Stackable(existing, item)) room += Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
        return room >= stack;
    }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Adds the whole stack or nothing: tops up matching stacks first, then the item itself (split
    /// into clones beyond one stack) takes the first free cells in row order.
    /// </summary>
    internal bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int rest = item.m_stack;
        foreach (var existing in m_inventory)
        {
            if (rest == 0) break;
            if (existing == item || !Stackable(existing, item)) continue;
            int moved = Math.Min(rest, existing.m_shared.m_maxStackSize - existing.m_stack);
            if (moved <= 0) continue;
            existing.m_stack += moved;
            rest -= moved;
        }
        while (rest > 0)
        {
            int size = Math.Min(rest, item.m_shared.m_maxStackSize);
            var part = rest == size ? item : item.Clone();
            part.m_stack = size;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            rest -= size;
        }
        Changed(false, true);
        return true;
    }

    /// <summary>
    /// Creates stack units of the item prefab registered in ObjectDB under name and adds them: into
    /// the cell at position when it is free and one stack holds them, else like AddItem(item). When
    /// nothing fits, dropIfFull puts them into the world at the local player and returns that item;
    /// otherwise the result is null and the inventory is unchanged.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated, bool pickedUp, bool dropIfFull)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        var template = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!template || stack <= 0) return null;
        var item = template.m_itemData.Clone();
        item.m_customData = new Dictionary<string, string>();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_durability = item.GetMaxDurability();
        item.m_worldLevel = Game.m_worldLevel;
        item.m_cheated = cheated;
        item.m_pickedUp = pickedUp;
        item.m_equipped = false;
        if (Inside(position.x, position.y) && GetItemAt(position.x, position.y) == null && stack <= item.m_shared.m_maxStackSize)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed(false, true);
            return item;
        }
        if (AddItem(item)) return item;
        if (!dropIfFull) return null;
        var player = Player.m_localPlayer;
        var at = player ? player.transform.position + player.transform.forward + Vector3.up : Vector3.zero;
        ItemDrop.DropItem(item, stack, at, Quaternion.identity);
        return item;
    }

    /// <summary>Removes amount units of the named item in list order; what is missing stays missing.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, true);
    }

    internal bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, true);
        return true;
    }

    /// <summary>Takes amount units off this very stack, removing it when it empties.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0 || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, true);
        return true;
    }

    /// <summary>
    /// Moves amount units of item from another inventory (or this one) onto cell (x, y): into an
    /// empty cell, onto a matching stack as far as it has room, or swapping places with another
    /// stack when the whole stack moves.
    /// </summary>
    internal bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item) || amount <= 0 || amount > item.m_stack || !Inside(x, y)) return false;
        var target = GetItemAt(x, y);
        if (target == item) return true;
        if (target != null && Stackable(target, item))
        {
            int moved = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (moved <= 0) return false;
            target.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        else if (target != null)
        {
            if (amount != item.m_stack) return false;
            var from = item.m_gridPos;
            fromInventory.m_inventory.Remove(item);
            m_inventory.Remove(target);
            target.m_gridPos = from;
            fromInventory.m_inventory.Add(target);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else if (amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            var part = item.Clone();
            part.m_stack = amount;
            part.m_equipped = false;
            part.m_gridPos = new Vector2i(x, y);
            item.m_stack -= amount;
            m_inventory.Add(part);
        }
        if (fromInventory != this) fromInventory.Changed(false, true);
        Changed(false, true);
        return true;
    }

    /// <summary>Native item blob: version, ushort count, one item record per item in list order.</summary>
    public void Save(ZPackage pkg)
    {
        if (m_inventory.Count > ushort.MaxValue) throw new InvalidDataException("Too many items to save.");
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Write(pkg);
    }

    /// <summary>
    /// Replaces the contents with the items of a blob written by Save, in saved order. Records whose
    /// prefab ObjectDB does not know are read and left out.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var (_, item) = ItemDrop.ItemData.Load(pkg, version);
            if (item.m_dropPrefab) m_inventory.Add(item);
        }
        Changed(false, true);
    }

    /// <summary>Raises m_onChanged. The two flags belong to the game's signature; this stand-in does not read them.</summary>
    void Changed(bool weight, bool slots)
    {
        m_onChanged?.Invoke();
    }
}
