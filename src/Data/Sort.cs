/*
 * The storage tab's orderings. InventoryPage labels them and StackList compares by them through
 * arrays in this order, so the order must not change.
 */
namespace RunicStorage.Data;

internal enum Sort { Name, Quantity, Quality, Slot, Kind }
