/*
 * Serves a storage terminal's search page and the changes made from it. TerminalSession reads a
 * snapshot of the player's visible rows and of every module inventory in the terminal's network.
 * It then accepts at most one change per read. Each change re-resolves the network from the core
 * the session started with, runs inside StorageService.Atomic, and schedules its effects only
 * after a commit. WardAccess decides whether enabled private wards allow an item request at a
 * position. Withdrawal moves stacks of a single item into the player's visible grid, optionally
 * filling a chosen cell first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RunicStorage;

// One live TERMINAL opened on the search page. It remembers its own core even if the terminal is moved later: every
// change re-resolves the physical network from that core and requires this exact live terminal to be inside it.
internal sealed class TerminalSession : ITerminal, IWithdrawal
{
    private readonly StorageService storage;
    private readonly Player player;
    private readonly RunicNode terminal;
    /// <summary>
    /// Captured once in the constructor, so a terminal later rebound to another core fails
    /// Network() instead of silently switching networks.
    /// </summary>
    private readonly string coreId;
    /// <summary>
    /// One-shot permission set only at the end of a successful Read and cleared by Consume,
    /// Invalidate or the next Read, so every change must follow a fresh snapshot.
    /// </summary>
    private bool current;
    private readonly StackSnapshot entries = new();
    /// <summary>
    /// Module id to the tier shown by the last Read; Upgrade refuses ids missing here or whose live
    /// tier has moved on since then.
    /// </summary>
    private readonly Dictionary<string, int> shown = new();
    internal TerminalSession(StorageService storage, Player player, RunicNode terminal)
    { this.storage = storage; this.player = player; this.terminal = terminal; coreId = terminal.CoreId; }
    private StorageNetwork Network()
    {
        // Any of these gives null: a destroyed terminal, a player out of reach, a terminal now
        // bound to a different core, or an empty core id.
        if (!terminal || !storage.InReach(player, terminal) || terminal.CoreId != coreId || string.IsNullOrEmpty(coreId)) return null;
        return storage.Resolve(player, terminal.transform.position, coreId);
    }
    public bool IsValid => Network() is not null;
    internal void Invalidate() => current = false;
    internal void Rebind(Inventory previous, BeforeImage currentStock) => entries.Rebind(previous, currentStock);

    private static CraftingStation Station(Core.Tier tier)
    {
        if (tier is null || !ZNetScene.instance) return null;
        return ZNetScene.instance.GetPrefab(tier.Station)?.GetComponent<CraftingStation>();
    }
    /// <summary>
    /// A tier counts as available only if its station prefab exists in the scene and every cost key
    /// resolves to an item prefab with an ItemDrop; a null tier is never available.
    /// </summary>
    internal static bool Available(Core.Tier tier)
        => tier is not null && ObjectDB.instance && Station(tier) &&
           tier.Cost.All(x => (bool)ObjectDB.instance.GetItemPrefab(x.Key)?.GetComponent<ItemDrop>());
    private bool HasStation(RunicNode module, Core.Tier tier)
    {
        CraftingStation station = Station(tier);
        if (!station) return false;
        // The station is searched around the module's position, not the terminal's, and the
        // station's own object must also pass the player access check.
        var found = CraftingStation.HaveBuildStationInRange(station.m_name, module.transform.position);
        return found && found.isActiveAndEnabled && storage.Accessible(player, found.GetComponent<ZNetView>());
    }

    public Snapshot Read()
    {
        // Cleared first so that a read that bails out early leaves no change permission behind.
        current = false;
        shown.Clear();
        var snapshot = new Snapshot { CoreId = coreId };
        var network = Network();
        if (network is null) return snapshot;
        var stock = NativeItems.Stock(network.Inventories);
        Inventory local = player.GetInventory();
        // checked makes an item total that overflows int throw rather than wrap; the total sizes
        // both the snapshot index and the stack list.
        int count = checked(local.NrOfItems() + network.Inventories.Sum(inv => inv.NrOfItems()));
        entries.Begin(network.Inventories, count);
        snapshot.Stacks.Capacity = count;
        // The visible inventory is included first.
        entries.Append(snapshot.Stacks, new BeforeImage(local, false, null), null, PlayerSlots.VisibleRows(local), item => NativeItems.Protected(player, item));
        // For each module the next tier, the station test and the affordability test are computed
        // together, so the row and the later Upgrade check use the same rules.
        foreach (Inventory inv in network.Inventories)
        {
            var module = StorageService.Module(inv);
            Core.Tier next = Core.Rules.Next(module.Tier);
            bool hasStation = HasStation(module, next);
            bool tierReady = Available(next);
            shown.Add(module.Id, module.Tier);
            snapshot.Modules.Add(new ModuleRow
            {
                Id = module.Id, Used = inv.NrOfItems(), Tier = module.Tier,
                StationPresent = hasStation,
                // Affordability is independent of distance. Distance is evaluated only after a real Upgrade message
                // has already proven that the terminal is currently inside the network.
                CanUpgrade = tierReady && Core.Rules.CanUpgrade(module.Tier, hasStation, stock),
                TierAvailable = tierReady
            });
            // Grid height rather than current item count: the rows are addressed over the grid as a whole.
            entries.Append(snapshot.Stacks, module.Checkpoint, module.Id, inv.GetHeight(), null);
        }
        // Rows end up ordered by tier, then by ordinal id; for example tier 1 "b" comes before
        // tier 2 "a", and tier 1 "a" comes before tier 1 "b".
        snapshot.Modules.Sort((a, b) => a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier) : string.CompareOrdinal(a.Id, b.Id));
        current = true;
        return snapshot;
    }

    private bool Consume()
    {
        // A change needs a current snapshot, a gate that is not busy and a network that still
        // resolves; passing all three spends the snapshot.
        if (!current || storage.Gate.Busy || !IsValid) return false;
        current = false; return true;
    }
    private Result Change(bool includePlayer, Func<IReadOnlyList<Inventory>, bool> work, string success)
    {
        if (!Consume()) return Failed();
        // The saving refusal applies only to changes that touch the player's inventory; Upgrade
        // passes false and is not stopped here.
        if (includePlayer && storage.Saving) return new Result { Message = Words.Text("Welt wird gespeichert. Gleich noch einmal versuchen.", "Saving world. Try again in a moment.") };
        StorageNetwork network = Network();
        if (network is null) return Failed();
        // Each module's revision, tier and stack-inclusive item count are recorded before the
        // work, so the effects after commit can tell which modules changed and how.
        var before = network.Inventories.Select(StorageService.Module).Select(node => (node, node.Revision, node.Tier, Count: node.Items.NrOfItemsIncludingStacks())).ToArray();
        // Validity is checked both before and after the work, so a work step that leaves the
        // terminal outside the network does not commit.
        bool committed = storage.Atomic(player, terminal.transform.position, coreId, includePlayer, inventories => IsValid && work(inventories) && IsValid);
        if (committed)
        {
            RunicStorage.Friends.Duo.OnSaved(() =>
            {
                // At most four changed modules get an effect. A changed tier casts Upgrade;
                // otherwise, for player changes, a higher item count than before casts Deposit and
                // any other change casts Withdraw.
                foreach (var change in before.Where(x => x.node.Revision != x.Revision).Take(4))
                {
                    if (change.node.Tier != change.Tier) RunicStorage.Runes.Cast(Spell.Upgrade, change.node);
                    else if (includePlayer) RunicStorage.Runes.Cast(change.node.Items.NrOfItemsIncludingStacks() > change.Count ? Spell.Deposit : Spell.Withdraw, change.node);
                }
                if (before.Any(x => x.node.Revision != x.Revision)) RunicStorage.Runes.Cast(Spell.Wake, terminal);
            });
        }
        // A size rejection gets its own message only when nothing committed; every other failure
        // falls back to the generic refusal.
        if (!committed && storage.SizeRejected) return new Result { Message = Words.Text("Zusatzdaten zu groß (48 KiB je Seite, 384 KiB je Modul). Kleinere Menge wählen.", "Custom data exceeds 48 KiB per page or 384 KiB per shrine. Choose fewer stacks.") };
        if (!committed) return Failed();
        return new Result { Success = true, Message = success };
    }
    private static Result Failed() => new() { Message = Words.Text("Aktion abgelehnt. Zugriff, Platz und Bestand prüfen.", "Action refused. Check access, capacity and stock.") };

    public Result Withdraw(string[] stackIds, int amount, int x = -1, int y = -1)
    {
        if (stackIds is null || stackIds.Length == 0 || amount <= 0) return Failed();
        int moved = 0;
        Result result = Change(true, inventories =>
        {
            Inventory local = player.GetInventory();
            moved = Withdrawal.Apply(entries, stackIds, amount, x, y, inventories, local, PlayerSlots.VisibleRows(local), item => NativeItems.Protected(player, item));
            return moved > 0;
        }, Words.Text("Entnommen", "Withdrawn"));
        // Moved is reported only for a committed change, and Remaining is the shortfall; for
        // example, asking for 20 and moving 12 leaves 8.
        result.Moved = result.Success ? moved : 0;
        result.Remaining = amount - result.Moved;
        return result;
    }
    public Result Move(string stackId, bool deposit, int amount)
    {
        if (stackId is null || !entries.TryGet(stackId, out StackSnapshot.Entry expected) || amount <= 0) return Failed();
        int moved = 0;
        Result result = Change(true, inventories =>
        {
            Inventory local = player.GetInventory();
            int rows = PlayerSlots.VisibleRows(local);
            // A deposit must come from this player's inventory within the visible rows; a
            // withdrawal must come from one of the network inventories. In both cases the entry
            // must still be valid and hold at least the requested amount.
            if (rows <= 0 || (deposit ? !ReferenceEquals(local, expected.Source) || expected.Original.m_gridPos.y >= rows : !inventories.Contains(expected.Source))
                          || !expected.Valid || amount > expected.Original.m_stack || (deposit ? BulkDeposit.Blocked(player, expected.Original) : NativeItems.Protected(player, expected.Original))) return false;
            moved = deposit ? BulkDeposit.Store(player, local, expected.Original, amount, inventories) : NativeItems.Move(expected.Source, expected.Original, amount, new[] { local }, rows);
            return moved > 0;
        }, deposit ? Words.Text("Eingelagert", "Deposited") : Words.Text("Entnommen", "Withdrawn"));
        result.Moved = result.Success ? moved : 0;
        result.Remaining = amount - result.Moved;
        return result;
    }
    public Result AutoStore(Core.DepositMode mode, string[] pinnedPrefabs)
    {
        if (pinnedPrefabs is null || mode is not (Core.DepositMode.Materials or Core.DepositMode.ExistingMaterials or Core.DepositMode.All)) return Failed();
        // The GUI sends prefab names, not item identities.
        var pins = new HashSet<string>(pinnedPrefabs, StringComparer.Ordinal);
        int requested = 0;
        int moved = 0;
        Result result = Change(true, inventories =>
        {
            Inventory local = player.GetInventory();
            // Only ExistingMaterials builds the set of prefab names already stocked in the
            // network; the other modes pass null.
            HashSet<string> existing = mode == Core.DepositMode.ExistingMaterials ?
                new HashSet<string>(NativeItems.Stock(inventories).Keys, StringComparer.Ordinal) : null;
            return BulkDeposit.Apply(entries, local, PlayerSlots.VisibleRows(local), inventories,
                mode, pins, existing, item => BulkDeposit.Blocked(player, item), out requested, out moved, player);
        }, Words.Text("Eingelagert", "Deposited"));
        result.Moved = result.Success ? moved : 0;
        result.Remaining = requested - result.Moved;
        // With zero requested, the message depends on the mode. With something requested but
        // nothing moved, the storage is reported as full. Either way Success stays true.
        if (result.Success && requested == 0) result.Message = mode == Core.DepositMode.All ? Words.Text("Nichts zum Einlagern", "Nothing to store") : Words.Text("Keine passenden Materialien", "No eligible materials");
        else if (result.Success && moved == 0) result.Message = Words.Text("Lager voll", "Storage full");
        return result;
    }

    public Result Upgrade(string moduleId)
    {
        // The tier recorded at Read time is what gets upgraded from; a module missing from the
        // last snapshot is refused.
        if (moduleId is null || !shown.TryGetValue(moduleId, out int tier)) return Failed();
        return Change(false, inventories =>
        {
            var module = inventories.Select(StorageService.Module).FirstOrDefault(n => n.Id == moduleId);
            // Refuses when the module has left the network or another change already altered its
            // tier since the snapshot.
            if (!module || module.Tier != tier) return false;
            Core.Tier next = Core.Rules.Next(tier);
            if (!Available(next) || !HasStation(module, next) ||
                !Core.Rules.CanUpgrade(tier, true, NativeItems.Stock(inventories)) || !NativeItems.Pay(inventories, next))
                return false;
            // Cost is paid before the grid grows; the new height is the next tier's backing slots
            // divided by 32, and the level is written last.
            module.Items.SetHeight(next.BackingSlots / Core.ModuleFormat.Width);
            module.Tier = next.Level;
            return true;
        }, Words.Text("Modul verbessert.", "Module upgraded."));
    }
}

// PrivateArea.CheckAccess protects building, not an item search. Item requests obey enabled private wards here
// without changing any ward's configured range.
internal static class WardAccess
{
    /// <summary>
    /// Ward state is read through reflection on PrivateArea's private list, fields and IsPermitted
    /// method; Allows refuses when the list cannot be read.
    /// </summary>
    private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly AccessTools.FieldRef<PrivateArea, Piece> PieceOf = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
    private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> ViewOf = AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
    private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    internal static bool Allows(long playerId, Vector3 position)
    {
        if (playerId == 0 || Areas?.GetValue(null) is not List<PrivateArea> areas) return false;
        foreach (PrivateArea ward in areas)
        {
            // Only wards whose radius covers the position on the XZ plane count, ignoring height;
            // for example a ward with radius 10 at a horizontal distance of 12 is skipped.
            if (!ward || Utils.DistanceXZ(ward.transform.position, position) >= ward.m_radius) continue;
            ZNetView view = ViewOf(ward);
            Piece piece = PieceOf(ward);
            // A covering ward whose network view or piece is missing refuses the request outright
            // rather than being skipped.
            if (!view || !view.IsValid() || !piece) return false;
            // An enabled covering ward refuses unless the player created it or is permitted on it;
            // disabled wards never refuse.
            if (view.GetZDO().GetBool(ZDOVars.s_enabled) && piece.GetCreator() != playerId && !Permitted(ward, playerId)) return false;
        }
        return true;
    }
}

internal static class Withdrawal
{
    internal static int Apply(StackSnapshot snapshot, string[] ids, int amount, int x, int y,
                              IReadOnlyList<Inventory> sources, Inventory local, int rows, Func<ItemDrop.ItemData, bool> protectedItem)
    {
        // Refuses when the player's layout fails NativeItems.ValidLayout or when the visible row
        // count is outside 1 to the grid height.
        if (ids is null || ids.Length == 0 || amount <= 0 || !NativeItems.ValidLayout(local) || rows < 1 || rows > local.GetHeight()) return 0;
        // The default of -1 for both coordinates means no target cell; any other pair must lie
        // inside the visible rows.
        bool placed = x != -1 || y != -1;
        if (placed && (x < 0 || x >= local.GetWidth() || y < 0 || y >= rows)) return 0;
        ItemDrop.ItemData target = placed ? local.GetItemAt(x, y) : null;
        // An occupied target cell must be unprotected and below its stack limit, otherwise nothing
        // moves.
        if (target is not null && (protectedItem(target) || target.m_stack >= Limit(target))) return 0;
        var external = new HashSet<Inventory>(sources);
        var planned = new HashSet<ItemDrop.ItemData>();
        var batch = new StackSnapshot.Entry[ids.Length];
        ItemDrop.ItemData anchor = null;
        long available = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            // Each id must name a snapshot entry free of NUL characters that is not the player's
            // own inventory and whose origin is one of the network inventories. A single bad id
            // refuses the whole batch.
            if (!snapshot.TryGet(ids[i], out StackSnapshot.Entry e) || ids[i].IndexOf('\0') >= 0 || ReferenceEquals(e.Source, local) ||
                !external.Contains(e.AbsentFrom ?? e.Source) || !e.Valid) return 0;
            ItemDrop.ItemData item = e.Original;
            // The planned set rejects the same item picked twice, and stacks outside 1 to their
            // limit are refused.
            if (!planned.Add(item) || protectedItem(item) || item.m_dropPrefab is null || item.m_stack < 1 || item.m_stack > Limit(item)) return 0;
            // Selection is transported as one flat array, so every requested stack must be of the same item.
            if (i > 0 && (e.Prefab != batch[0].Prefab || !ReferenceEquals(item.m_dropPrefab, batch[0].Original.m_dropPrefab))) return 0;
            // Entries carrying AbsentFrom must not sit in a network inventory and must all be
            // compatible with each other; the last one becomes the anchor.
            if (e.AbsentFrom is not null)
            {
                if (external.Contains(e.Source) || (anchor is not null && !NativeItems.Compatible(anchor, item))) return 0;
                anchor = item;
            }
            batch[i] = e;
            available += item.m_stack;
        }
        // With an anchor, the batch keeps only entries without AbsentFrom that are compatible with
        // it, and the total is recounted. For example, ids [A absent, B, C incompatible] leave
        // batch [B] and available equal to B's stack.
        if (anchor is not null)
        {
            available = 0;
            int n = 0;
            foreach (StackSnapshot.Entry e in batch) if (e.AbsentFrom is null && NativeItems.Compatible(anchor, e.Original)) { batch[n++] = e; available += e.Original.m_stack; }
            Array.Resize(ref batch, n);
        }
        // The request is all or nothing up front: if the batch holds less than the requested
        // amount, nothing moves.
        if (available < amount) return 0;
        // Fill an explicitly chosen cell first; the checks above already rejected the whole request if needed.
        int moved = 0;
        if (placed)
        {
            int limit = Limit(target ?? batch[0].Original);
            moved = FillCell(batch, local, target, x, y, amount);
            // An explicit cell that takes nothing ends the request. If the amount fits one stack
            // limit, the request also ends there; for example 150 with a limit of 100 continues
            // into the remaining rows.
            if (moved == 0 || amount <= limit) return moved;
        }
        var receivers = new[] { local };
        foreach (StackSnapshot.Entry entry in batch)
            if (moved < amount && entry.Original is not null && CanReceive(local, rows, entry.Original)) moved += NativeItems.Move(entry.Source, entry.Original, Math.Min(entry.Original.m_stack, amount - moved), receivers, rows);
        return moved;
    }
    /// <summary>
    /// The per-stack limit is the item's max stack size capped at 65535; a max of 100 gives 100.
    /// </summary>
    private static int Limit(ItemDrop.ItemData item) => Math.Min(ushort.MaxValue, item.m_shared.m_maxStackSize);
    private static bool CanReceive(Inventory local, int rows, ItemDrop.ItemData item)
    {
        // Capacity covers only the visible rows; with width 8 and 4 rows it is 32.
        int capacity = local.GetWidth() * rows;
        if (local.NrOfItems() < capacity) return true;
        // When the item count suggests the grid is full, each visible occupied slot uses up one
        // unit of capacity, and any compatible stack below its limit accepts the item at once.
        foreach (ItemDrop.ItemData held in local.GetAllItems())
        {
            if (held.m_gridPos.y >= rows) continue;
            if (held.m_stack < Limit(held) && NativeItems.Compatible(item, held)) return true;
            capacity--;
        }
        return capacity > 0;
    }
    private static int FillCell(StackSnapshot.Entry[] batch, Inventory local, ItemDrop.ItemData target, int x, int y, int amount)
    {
        int moved = 0;
        for (int i = 0; i < batch.Length && moved < amount; i++)
        {
            ItemDrop.ItemData source = batch[i].Original;
            // An empty cell gets a clone of the first source with stack 0 at the chosen position,
            // added straight into the grid list.
            if (target is null) { target = source.Clone(); target.m_stack = 0; target.m_gridPos = new(x, y); local.GetAllItems().Add(target); }
            // Skip a different item chosen under the same cell instead of mixing two item identities in one stack.
            else if (!NativeItems.Compatible(source, target)) continue;
            // The count is bounded by what is still owed, the source stack and the free room; for
            // example owed 50, source 30, and 80 of 100 already there give 20.
            int count = Math.Min(amount - moved, Math.Min(source.m_stack, Limit(target) - target.m_stack));
            target.m_stack += count;
            moved += count;
            // A source moved in full is removed from its inventory and its batch slot cleared; if
            // the removal fails, an exception is thrown so that no count is left half applied.
            if (count == source.m_stack) { if (!batch[i].Source.GetAllItems().Remove(source)) throw new InvalidOperationException("Withdrawal source disappeared."); batch[i] = default; }
            else source.m_stack -= count;
            // Stops as soon as the cell reaches its limit, leaving the remaining sources for the
            // caller's loop.
            if (target.m_stack >= Limit(target)) break;
        }
        return moved;
    }
}
