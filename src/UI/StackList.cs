/*
 * Builds the terminal's item lists from loaded stack rows, split into a stored column and a
 * carried column by whether the row has a module id. Load clears everything, adds each row under a
 * shared Caption keyed by prefab, then ranks the names. View filters the rows, can group them by
 * prefab, and returns them in the chosen order. Each full ungrouped ordering is cached until the
 * next load. Category, Query, Order and Grouped are read on every View call, so callers set them
 * before asking for Visible or Total.
 */
using System;
using System.Collections.Generic;
using RunicStorage.Core;
using RunicStorage.Data;

namespace RunicStorage.UI;

// The current results. Filtering and ordering manipulate references to the
// loaded rows, Prepare has sorted and ranked each unique label once, and Rank
// is the retained name ordinal.
internal sealed class StackList
{
    // A name's identity and display data. Names are localized once per load;
    // rows, keys and comparisons share these references afterwards.
    internal sealed class Caption
    {
        internal readonly string Name;
        internal readonly string Token;
        internal readonly string Prefab;
        internal readonly Filter Category;
        /// <summary>
        /// Index in all of the row that created this label; grouping uses that row as the group's
        /// representative.
        /// </summary>
        internal readonly int First;
        /// <summary>
        /// Supply family number from SupplyOrder, the first key of the Kind ordering.
        /// </summary>
        internal readonly int Family;
        /// <summary>
        /// Dense rank of Name among this column's labels, set by Prepare; names equal under a
        /// case-insensitive current-culture compare share a rank.
        /// </summary>
        internal int Rank;
        /// <summary>
        /// Stacks and Total add up every row filed under this label; Matches is recomputed by View
        /// only while a filter is active.
        /// </summary>
        internal int Stacks;
        internal long Total;
        internal bool Matches;

        internal Caption(string name, string token, string prefab, Filter category, int first, int family)
        {
            Name = name;
            Token = token;
            Prefab = prefab;
            Category = category;
            First = first;
            Family = family;
        }
    }

    // Labels are keyed by prefab first; a differing token or category for the
    // same prefab gets its own variant label.
    private sealed class Column
    {
        private readonly List<Entry> all = new List<Entry>();
        private readonly Dictionary<string, Caption> lookup =
            new Dictionary<string, Caption>(StringComparer.Ordinal);
        private readonly Dictionary<(string Prefab, string Token, Filter Category), Caption> variants =
            new Dictionary<(string, string, Filter), Caption>();
        private readonly List<Caption> labels = new List<Caption>();
        /// <summary>
        /// One cached ordering per sort slot, filled lazily by Sorted and emptied by Clear, so each
        /// ordering is built at most once per load.
        /// </summary>
        private readonly Entry[][] ordered = new Entry[Comparisons.Length][];
        /// <summary>
        /// Reused output buffer for filtered or grouped views; the next View call overwrites it, so
        /// a returned list must not be kept across calls.
        /// </summary>
        private readonly List<Entry> filtered = new List<Entry>();
        /// <summary>
        /// Group entries keyed by prefab, rebuilt on every grouped View.
        /// </summary>
        private readonly Dictionary<string, Entry> groups =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Sum of every stack size, reported as VisibleUnits when neither filtering nor grouping
        /// applies.
        /// </summary>
        private long total = 0L;
        internal long VisibleUnits { get; private set; }

        internal void Clear()
        {
            all.Clear();
            lookup.Clear();
            variants.Clear();
            labels.Clear();
            filtered.Clear();
            groups.Clear();
            total = VisibleUnits = 0L;
            Array.Clear(ordered, 0, ordered.Length);
        }

        internal void Add(StackRow row, Dictionary<string, string> names, Func<string, string> localize)
        {
            // A row whose shared name is null uses its prefab as the token.
            var token = row.Item.m_shared.m_name ?? row.Prefab;
            var category = Classify(row.Item.m_shared.m_itemType);
            Caption label;
            if (!lookup.TryGetValue(row.Prefab, out label))
            {
                label = AddLabel(token, row.Prefab, category, row.Item.m_shared.m_itemType, names, localize);
                lookup.Add(row.Prefab, label);
            }
            else if (label.Token != token || label.Category != category)
            {
                // The tuple key lets later rows with the same prefab, token and category reuse one
                // variant label, so its Stacks and Total still accumulate.
                var key = (row.Prefab, token, category);
                if (!variants.TryGetValue(key, out label))
                {
                    label = AddLabel(token, row.Prefab, category, row.Item.m_shared.m_itemType, names, localize);
                    variants.Add(key, label);
                }
            }
            label.Total += row.Item.m_stack;
            label.Stacks++;
            // Sequence is the row's index in all: the final tie-break of the orderings and the
            // index Sources checks against.
            all.Add(new Entry(row, label, all.Count));
            total += row.Item.m_stack;
        }

        private Caption AddLabel(
            string token,
            string prefab,
            Filter kind,
            ItemDrop.ItemData.ItemType native,
            Dictionary<string, string> names,
            Func<string, string> localize)
        {
            // The names cache is shared by both columns, so each distinct token is localized once
            // per load.
            if (!names.TryGetValue(token, out var name)) names[token] = name = localize(token);
            // all.Count here is the index the current row is about to take, because Add appends
            // the row after the label exists.
            var label = new Caption(name, token, prefab, kind, all.Count, SupplyOrder.Rank(prefab, native));
            labels.Add(label);
            return label;
        }

        internal void Prepare()
        {
            // With zero or one label every Rank keeps its default of 0, which is already right.
            if (labels.Count <= 1) return;
            var comparer = StringComparer.CurrentCultureIgnoreCase;
            var byName = labels.ToArray();
            // Sorting a copy leaves labels in load order, which View relies on so the earliest
            // label of a prefab heads its group.
            Array.Sort(byName, (a, b) => comparer.Compare(a.Name, b.Name));
            int rank = 0;
            for (int i = 1; i < labels.Count; i++)
            {
                // Ranks are dense, e.g. names Axe, axe, Bow get 0, 0, 1, so an array of
                // labels.Count counters always covers every rank.
                if (!comparer.Equals(byName[i].Name, byName[i - 1].Name)) rank++;
                byName[i].Rank = rank;
            }
        }

        /// <summary>
        /// Indexed by (int)Sort in both Sorted and View, so each Sort value must sit at the index
        /// of its comparison.
        /// </summary>
        private static readonly Comparison<Entry>[] Comparisons =
        {
            (a, b) => CompareName(a, b),
            (a, b) => CompareQuantity(a, b),
            (a, b) => CompareQuality(a, b),
            (a, b) => CompareSlot(a, b),
            (a, b) => CompareKind(a, b)
        };

        private static int CompareName(Entry a, Entry b)
        {
            // Comparing precomputed ranks avoids culture string compares during sorting; the
            // Sequence tie-break makes every ordering total and repeatable.
            var by = a.Label.Rank.CompareTo(b.Label.Rank);
            return by != 0 ? by : a.Sequence.CompareTo(b.Sequence);
        }

        private static int CompareQuantity(Entry a, Entry b)
        {
            // Larger counts come first; for a group entry Count is the group total.
            var by = b.Count.CompareTo(a.Count);
            return by != 0 ? by : CompareName(a, b);
        }

        private static int CompareQuality(Entry a, Entry b)
        {
            // Highest quality first, then name order.
            var by = b.Source.Item.m_quality.CompareTo(a.Source.Item.m_quality);
            return by != 0 ? by : CompareName(a, b);
        }

        private static int CompareSlot(Entry a, Entry b)
        {
            // Ordinal module id, then grid row y, then column x; carried rows all have a null
            // module id, which CompareOrdinal puts before any string.
            var by = string.CompareOrdinal(a.Source.ModuleId, b.Source.ModuleId);
            if (by != 0) return by;
            var ap = a.Source.Item.m_gridPos;
            var bp = b.Source.Item.m_gridPos;
            by = ap.y.CompareTo(bp.y);
            if (by != 0) return by;
            by = ap.x.CompareTo(bp.x);
            return by != 0 ? by : a.Sequence.CompareTo(b.Sequence);
        }

        private static int CompareKind(Entry a, Entry b)
        {
            // Supply family first, then name rank, prefab, highest quality, largest count, and
            // finally slot position.
            var by = a.Label.Family.CompareTo(b.Label.Family);
            if (by != 0) return by;
            by = a.Label.Rank.CompareTo(b.Label.Rank);
            if (by != 0) return by;
            by = string.CompareOrdinal(a.Label.Prefab, b.Label.Prefab);
            if (by != 0) return by;
            by = b.Source.Item.m_quality.CompareTo(a.Source.Item.m_quality);
            if (by != 0) return by;
            by = b.Count.CompareTo(a.Count);
            return by != 0 ? by : CompareSlot(a, b);
        }

        private Entry[] Sorted(Sort order)
        {
            var orderIndex = (int)order;
            if (ordered[orderIndex] != null) return ordered[orderIndex];
            if (order != Sort.Name)
            {
                var list = new Entry[all.Count];
                // Kind, and any column under 128 rows, always use the comparison sort; otherwise
                // slot placement or counting sort is tried, and on false CopyTo overwrites
                // whatever the failed attempt wrote into list.
                if (order == Sort.Kind || all.Count < 128 ||
                    !(order == Sort.Slot ? PlaceSlots(list) : SortNumbers(list, order == Sort.Quality)))
                {
                    all.CopyTo(list);
                    Array.Sort(list, Comparisons[orderIndex]);
                }
                return ordered[orderIndex] = list;
            }
            // Counting sort on the name rank; equal ranks keep load order.
            var count = new int[labels.Count];
            foreach (var row in all) count[row.Label.Rank]++;
            // Prefix sums make count[r] one past the last slot of rank r; walking all backwards
            // with pre-decrement keeps load order within a rank. For ranks 0, 1, 0 in rows a, b,
            // c, counts [2,1] become [2,3], and c, b, a land at 1, 2, 0, giving a, c, b.
            for (int i = 1; i < count.Length; i++) count[i] += count[i - 1];
            var ranked = new Entry[all.Count];
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var row = all[i];
                ranked[--count[row.Label.Rank]] = row;
            }
            return ordered[orderIndex] = ranked;
        }

        private bool SortNumbers(Entry[] result, bool quality)
        {
            int Value(Entry row) => quality ? row.Source.Item.m_quality : row.Source.Item.m_stack;
            int max = 0;
            foreach (var row in all)
            {
                var value = Value(row);
                // The counter array is bounded by both the row count and 65535; any value outside
                // that range abandons the fast path.
                if (value < 0 || value > all.Count || value > 65535) return false;
                if (value > max) max = value;
            }
            // Distributing rows in name order keeps name order among equal values, the same
            // tie-break the comparison sort uses.
            var byName = Sorted(Sort.Name);
            var count = new int[max + 1];
            foreach (var row in byName) count[Value(row)]++;
            // Suffix sums make count[v] the end of value v's block with larger values first.
            // Values 3, 1, 3 give counts [0,1,0,2], then [3,3,2,2]; the 3s fill slots 0 and 1 and
            // the 1 fills slot 2.
            for (int i = max - 1; i >= 0; i--) count[i] += count[i + 1];
            for (int i = byName.Length - 1; i >= 0; i--)
            {
                var row = byName[i];
                result[--count[Value(row)]] = row;
            }
            return true;
        }

        // Stacks on one container grid are disjoint, so a row-major placement
        // is exact. Unordered modules, out-of-range or duplicate cells and
        // sparse grids fall back to the comparison sort.
        private bool PlaceSlots(Entry[] result)
        {
            var tiers = Rules.Tiers;
            // Cell capacity comes from the last entry of Rules.Tiers, read as rows of 32 cells; a
            // cell index is y * 32 + x.
            var cells = tiers[tiers.Count - 1].BackingSlots;
            var placed = new Entry[cells];
            for (int start = 0; start < all.Count;)
            {
                var module = all[start].Source.ModuleId;
                // A module's rows must be contiguous, and modules must appear in strictly
                // increasing ordinal order to match CompareSlot's first key; a null module, as on
                // every carried row, always falls back.
                if (module == null || start > 0 && string.CompareOrdinal(all[start - 1].Source.ModuleId, module) >= 0)
                    return false;
                int end = start;
                int largest = -1;
                while (end < all.Count && all[end].Source.ModuleId == module)
                {
                    var row = all[end++];
                    var at = row.Source.Item.m_gridPos;
                    // The uint casts make negative coordinates fail the same bound check as
                    // too-large ones.
                    if ((uint)at.x >= ModuleFormat.Width || (uint)at.y >= cells / ModuleFormat.Width) return false;
                    // e.g. x 5, y 2 maps to cell 69.
                    int cell = at.y * ModuleFormat.Width + at.x;
                    if (placed[cell] != null) return false;
                    placed[cell] = row;
                    if (cell > largest) largest = cell;
                }
                var span = end - start;
                // The scan below walks every cell up to the largest used one, so a grid whose
                // highest cell reaches four times its row count counts as sparse; 10 rows reaching
                // cell 40 fall back.
                if (largest >= span * 4) return false;
                // Emitting cells in index order gives y-then-x order for this module, and nulling
                // each cell leaves placed empty for the next module.
                for (int to = start, i = 0; i <= largest; i++)
                    if (placed[i] != null)
                    {
                        result[to++] = placed[i];
                        placed[i] = null;
                    }
                start = end;
            }
            return true;
        }

        internal string[] Sources(Entry entry, bool filteredView)
        {
            // The entry must still sit at its Sequence with the same label object, so an entry
            // from the other column or from before a reload yields an empty array.
            if (entry == null || (uint)entry.Sequence >= (uint)all.Count ||
                !ReferenceEquals(all[entry.Sequence].Label, entry.Label))
                return Array.Empty<string>();
            // A single stack transfers itself; a group must transfer every
            // identity it totals.
            if (entry.Stacks == 1) return new[] { entry.Source.Id };
            var results = new List<string>(entry.Stacks);
            // Rows are collected by prefab across all of its labels; in a filtered view only rows
            // whose label matched are included.
            foreach (var row in all)
                if (row.Source.Prefab == entry.Source.Prefab &&
                    (!filteredView || row.Label.Matches))
                    results.Add(row.Source.Id);
            // Stacks was summed from the labels that matched when the view was built, so any
            // mismatch returns nothing rather than a partial set of ids.
            return results.Count == entry.Stacks ? results.ToArray() : Array.Empty<string>();
        }

        internal IReadOnlyList<Entry> View(StackList model, Func<string, bool> pinned)
        {
            // Surrounding whitespace is ignored, and a blank query means no text filter.
            var query = model.Query.Trim();
            var filtering = model.Category != Filter.Everything || query.Length != 0;
            // With no filter and no grouping, the cached full ordering is returned directly and
            // every unit counts as visible.
            if (!filtering && !model.Grouped)
            {
                VisibleUnits = total;
                return Sorted(model.Order);
            }
            // A label matches when it passes the category (Pins asks the pinned callback with the
            // prefab) and the query occurs, ignoring case, in its localized name or prefab;
            // unfiltered paths never read Matches, so values left from an earlier query are
            // harmless.
            if (filtering)
                foreach (var label in labels)
                    label.Matches =
                        (model.Category == Filter.Everything ||
                         (model.Category == Filter.Pins ? pinned(label.Prefab) : label.Category == model.Category)) &&
                        (query.Length == 0 || label.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                         label.Prefab.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            filtered.Clear();
            VisibleUnits = 0;
            // Filtering walks the cached order, so the result needs no further sort.
            if (!model.Grouped)
            {
                foreach (var row in Sorted(model.Order))
                    if (row.Label.Matches)
                    {
                        filtered.Add(row);
                        VisibleUnits += row.Count;
                    }
                return filtered;
            }
            // Every matching label of one prefab merges into a single entry headed by the first
            // such label in load order; Count and Stacks become sums, so a group of several stacks
            // has no Exact row and is not Transferable.
            groups.Clear();
            foreach (var label in labels)
            {
                if (filtering && !label.Matches) continue;
                VisibleUnits += label.Total;
                if (!groups.TryGetValue(label.Prefab, out var group))
                {
                    group = new Entry(all[label.First].Source, label, label.First)
                    {
                        Count = label.Total,
                        Stacks = label.Stacks
                    };
                    groups.Add(label.Prefab, group);
                    filtered.Add(group);
                }
                else
                {
                    group.Count += label.Total;
                    group.Stacks += label.Stacks;
                }
            }
            // Group entries are rebuilt on every call, so they are sorted with the comparison
            // directly instead of taken from the cache.
            filtered.Sort(Comparisons[(int)model.Order]);
            return filtered;
        }
    }

    /// <summary>
    /// One list row: either a single stack or a grouped total for a prefab.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly StackRow Source;
        internal readonly Caption Label;
        internal readonly int Sequence;
        /// <summary>
        /// Count and Stacks start as this row's own values and change only when View builds a
        /// group.
        /// </summary>
        internal long Count;
        internal int Stacks;
        internal string Name => Label.Name;
        /// <summary>
        /// Exact yields the row only for a single stack; Transferable also excludes equipped items.
        /// </summary>
        internal StackRow Exact => Stacks == 1 ? Source : null;
        internal bool Transferable => Stacks == 1 && !Source.Equipped;

        internal Entry(StackRow row, Caption label, int sequence)
        {
            Source = row;
            Label = label;
            Sequence = sequence;
            Count = row.Item.m_stack;
            Stacks = 1;
        }
    }

    private readonly Column stored = new Column();
    private readonly Column carried = new Column();
    /// <summary>
    /// Localization cache shared by both columns and emptied on every load.
    /// </summary>
    private readonly Dictionary<string, string> names =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// View settings that both columns read on every Visible call.
    /// </summary>
    internal Filter Category;
    internal string Query = "";
    internal Sort Order;
    internal bool Grouped;

    internal void Clear()
    {
        stored.Clear();
        carried.Clear();
        names.Clear();
    }

    internal void Load(IEnumerable<StackRow> stacks, Func<string, string> localize)
    {
        Clear();
        // Rows without a module id go to the carried column, which Visible and Total select with
        // player set to true.
        foreach (var row in stacks)
            (row.ModuleId == null ? carried : stored).Add(row, names, localize);
        // Ranks must exist before any View call, because every ordering reads them.
        stored.Prepare();
        carried.Prepare();
    }

    /// <summary>
    /// The returned list is either the cached ordering or the column's reused buffer, so it stays
    /// valid only until the next View on that column or the next load.
    /// </summary>
    internal IReadOnlyList<Entry> Visible(bool player, System.Func<string, bool> pinned) =>
        (player ? carried : stored).View(this, pinned);

    /// <summary>
    /// Reports the units counted by the latest View on that column, so Visible must be called
    /// first.
    /// </summary>
    internal long Total(bool player) => (player ? carried : stored).VisibleUnits;

    internal string[] StoredSources(Entry entry)
    {
        // Uses the same blank test as View, so the filtered flag agrees with how the rows were
        // listed.
        bool filteredView = Category != Filter.Everything || Query.Trim().Length != 0;
        return stored.Sources(entry, filteredView);
    }

    // Vanilla's item-type enumeration, deliberately conservative and local.
    private static Filter Classify(ItemDrop.ItemData.ItemType kind)
    {
        switch (kind)
        {
            case ItemDrop.ItemData.ItemType.Material: return Filter.Materials;
            case ItemDrop.ItemData.ItemType.Consumable:
            case ItemDrop.ItemData.ItemType.Fish: return Filter.Consumables;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
            case ItemDrop.ItemData.ItemType.Trinket: return Filter.Equipment;
            // Types not listed, such as Trophy, fall into Other.
            default: return Filter.Other;
        }
    }
}
