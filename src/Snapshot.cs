/*
 * Plain data records: a snapshot lists a core's stored stacks, each tied to a module id, and its
 * modules with tier, usage and upgrade flags. A result reports success, a message, and moved and
 * remaining counts.
 */
using System.Collections.Generic;

namespace RunicStorage
{
    public sealed class StackRow
    {
        public string Id;
        public string Prefab;
        public string ModuleId;
        public ItemDrop.ItemData Item;
        public bool Equipped;
        public bool Hotbar;
    }

    public sealed class ModuleRow
    {
        public string Id;
        public int Tier;
        public int Used;
        public bool StationPresent;
        public bool CanUpgrade;
        public bool TierAvailable;
    }

    public sealed class Snapshot
    {
        public string CoreId;
        public List<StackRow> Stacks = new List<StackRow>();
        public List<ModuleRow> Modules = new List<ModuleRow>();
    }

    public sealed class Result
    {
        public bool Success;
        public string Message;
        public int Moved;
        public int Remaining;
    }
}
