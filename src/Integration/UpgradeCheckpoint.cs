/*
 * Upgrade crafts deliver no new item; they change the player's own items in place. The checkpoint
 * keeps a copy of each item Seeds lists, and Restore writes quality, variant, durability and world
 * level back onto every listed item it copied, so a rolled-back payment leaves them as they were.
 */
using System.Collections.Generic;

namespace RunicStorage.Integration;

internal sealed class UpgradeCheckpoint
{
    private readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> saved =
        new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>(ReferenceEqualityComparer.Instance);

    internal UpgradeCheckpoint(IEnumerable<ItemDrop.ItemData> seeds)
    {
        foreach (var item in seeds)
            saved[item] = item.Clone();
    }

    /// <summary>
    /// The items an upgrade craft may change in place: everything in the player's inventory.
    /// </summary>
    internal static IEnumerable<ItemDrop.ItemData> Seeds(Player player) => player.GetInventory().GetAllItems();

    internal void Restore(IEnumerable<ItemDrop.ItemData> seeds)
    {
        foreach (var item in seeds)
            if (saved.TryGetValue(item, out var before))
            {
                item.m_quality = before.m_quality;
                item.m_variant = before.m_variant;
                item.m_durability = before.m_durability;
                item.m_worldLevel = before.m_worldLevel;
            }
    }
}
