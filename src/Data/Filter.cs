/*
 * The storage tab's item categories. InventoryPage cycles them by value and labels them from an
 * array in this order, so the order must not change.
 */
namespace RunicStorage.Data;

internal enum Filter { Everything, Materials, Consumables, Equipment, Other, Pins }
