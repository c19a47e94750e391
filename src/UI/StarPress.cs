/*
 * Records a star press on an inventory item at press time, so the later release can be checked
 * against it before any pin is toggled.
 */
using RunicStorage.Core;

namespace RunicStorage.UI;

// Validates a star gesture before PinBook mutates. The book, pointer, item
// reference, grid position and prior pin state must all still match; a
// foreign or stale ItemData/grid position must neither disarm a pin nor
// toggle one.
internal readonly struct StarPress
{
    private readonly PinBook book;
    private readonly string key;
    private readonly ItemDrop.ItemData item;
    private readonly int x, y, pointer;
    private readonly bool wasPinned;

    internal StarPress(PinBook pins, string prefab, ItemDrop.ItemData source, int pointerId)
    {
        book = pins;
        key = prefab;
        item = source;
        x = source.m_gridPos.x;
        y = source.m_gridPos.y;
        pointer = pointerId;
        // Keeping the pin state seen at press time lets Matches reject a release once that
        // prefab's pin has already changed.
        wasPinned = pins.Contains(prefab);
    }

    /// <summary>
    /// A default StarPress has a null book, so an unset press never matches; an emptied stack or a
    /// moved item fails too.
    /// </summary>
    internal bool Matches(PinBook pins, string prefab, ItemDrop.ItemData current, int pointerId) =>
        current != null && book != null && book.Available && ReferenceEquals(book, pins) &&
        pointer == pointerId && ReferenceEquals(item, current) &&
        current.m_gridPos.x == x && current.m_gridPos.y == y && current.m_stack > 0 &&
        !string.IsNullOrEmpty(key) && string.Equals(key, prefab, System.StringComparison.Ordinal) &&
        pins.Contains(key) == wasPinned;
}
