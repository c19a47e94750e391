/*
 * Keeps each player's set of pinned item keys in a text file: a header line carrying the key
 * count, then one key per line. For caches a single instance per player and directory, and Clear
 * drops it so the next call reads the file again. A file that is malformed or unreadable leaves
 * the book unavailable, and Toggle then refuses to write over it. RowLayout does the arithmetic
 * for fixed-height virtual rows. RowButton fires only for a left press that started on it and
 * reports whether Control was held from press to click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RunicStorage.UI;

internal sealed class PinBook
{
    private static PinBook current;
    private static string currentDirectory;

    internal readonly long PlayerId;
    internal bool Available { get; private set; }
    private readonly string path;
    private HashSet<string> pins = new(StringComparer.Ordinal);

    internal static PinBook For(long playerId, string directory)
    {
        // A different player or directory forces a new instance, which re-reads the file.
        if (current == null || current.PlayerId != playerId || currentDirectory != directory)
        {
            current = new PinBook(playerId, directory);
            currentDirectory = directory;
        }
        return current;
    }

    internal static void Clear() => current = null;

    internal PinBook(long playerId, string directory)
    {
        PlayerId = playerId;
        // With no player or directory, path stays null and Available stays false, so every Toggle
        // returns false.
        if (playerId == 0 || string.IsNullOrEmpty(directory))
            return;
        path = Path.Combine(directory, "RunicStorage",
            $"pins-{playerId.ToString(CultureInfo.InvariantCulture)}.txt");
        try
        {
            // The strict UTF-8 decoder throws on invalid bytes. The general catch handles that and
            // leaves the book unavailable.
            string[] lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
            // The header must state the exact number of remaining lines. For example, three keys
            // need the header with count 3 followed by three lines. A mismatch, an empty line or a
            // duplicate returns early with no pins and Available false.
            if (lines.Length == 0 || lines[0] != Header(lines.Length - 1)) return;
            var loaded = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in lines.Skip(1))
                if (line.Length == 0 || !loaded.Add(line)) return;
            pins = loaded;
            Available = true;
        }
        catch (FileNotFoundException) { Available = true; }
        catch (DirectoryNotFoundException) { Available = true; }
        catch (Exception exception)
        {
            Debug.LogWarning("[RunicStorage] Pins: " + exception.Message);
        }
    }

    private static string Header(int count)
        => "RunicStorage 1 " + count.ToString(CultureInfo.InvariantCulture);

    internal bool Contains(string key) => pins.Contains(key);

    internal string[] Snapshot() => pins.ToArray();

    internal bool Toggle(string key)
    {
        if (!Available || string.IsNullOrEmpty(key)
            || key.Contains("\n") || key.Contains("\r"))
            return false;
        // Toggle works on a copy, so a failed write leaves the in-memory pins unchanged.
        var next = new HashSet<string>(pins, StringComparer.Ordinal);
        if (!next.Remove(key))
            next.Add(key);
        string temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Keys are written in ordinal order, and the header count matches the line count, so
            // the constructor accepts the result.
            File.WriteAllLines(temporary, new[] { Header(next.Count) }.Concat(
                next.OrderBy(x => x, StringComparer.Ordinal)));
            // The new file is written to a temporary path first. It replaces the existing file, or
            // is moved into place on the first save.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
            pins = next;
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[RunicStorage] Pins: " + exception.Message);
            return false;
        }
    }
}

internal readonly struct RowLayout
{
    private readonly int height;
    private readonly int step;
    internal readonly int Cells, Page;

    /// <summary>
    /// Page counts whole rows that fit in the viewport. Cells adds one row to the rounded-up count
    /// to cover a partly scrolled view. For example, height 192 and step 64 give Page 3 and Cells
    /// 255/64 + 1 = 4.
    /// </summary>
    internal RowLayout(int height, int step)
    {
        this.height = height;
        this.step = step;
        Page = height / step;
        Cells = (height + step - 1) / step + 1;
    }

    /// <summary>
    /// The content is never shorter than the viewport, so Clamp's upper bound never drops below
    /// zero.
    /// </summary>
    internal float Length(int count) => Math.Max((float)height, (float)count * step);

    internal float Clamp(float offset, int count)
        => Math.Max(0f, Math.Min(offset, Length(count) - height));

    internal int First(float offset, int count)
        => (int)(Clamp(offset, count) / step);

    internal float Y(int index, float offset) => offset - (float)index * step;

    /// <summary>
    /// Reveal keeps the offset if the row is already fully visible, and otherwise moves it just
    /// enough. For example, with height 192, step 64, 10 rows and offset 0, row 5 has top 320, so
    /// the offset becomes 320 + 64 - 192 = 192 and row 5 sits at the bottom.
    /// </summary>
    internal float Reveal(float offset, int index, int count)
    {
        float top = (float)index * step;
        return Clamp(Math.Max(top + step - height, Math.Min(offset, top)), count);
    }

    internal int Jump(int selection, int delta, int first, int count)
    {
        if (count == 0) return -1;
        // With nothing selected, the start is one row outside the first visible row, so a jump
        // lands relative to the view. The result is clamped to 0..count-1, and an empty list gives
        // -1.
        if (selection < 0) selection = delta > 0 ? first - 1 : first + 1;
        return Math.Max(0, Math.Min(count - 1, selection + delta));
    }
}

internal sealed class RowButton : Button
{
    private bool armed;
    internal Action<bool, UnityEngine.EventSystems.PointerEventData> Hover;
    internal bool Quick { get; private set; }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
    {
        base.OnPointerEnter(e);
        Hover?.Invoke(true, e);
    }

    public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
    {
        base.OnPointerExit(e);
        Hover?.Invoke(false, e);
    }

    internal void Disarm() => armed = Quick = false;

    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        // Only a left press arms the button. Quick records whether Control was held at the press.
        armed = eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left;
        Quick = armed && Dialog.ControlHeld;
    }

    public override void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // A click counts only after an armed press. Quick survives only if Control is still held,
        // and it is reset after the onClick listeners have read it.
        if (!armed) return;
        armed = false;
        Quick &= Dialog.ControlHeld;
        base.OnPointerClick(eventData);
        Quick = false;
    }

    /// <summary>
    /// Keyboard submit is swallowed, so rows react only to pointer clicks.
    /// </summary>
    public override void OnSubmit(UnityEngine.EventSystems.BaseEventData eventData) { }
}
