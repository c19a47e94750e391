/*
 * Defines the six storage tiers and the checks built on them: capacity, upgrade eligibility,
 * range, and which items an automatic deposit may move. Every lookup goes through GetTier, so an
 * unknown level raises an exception instead of giving a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicStorage.Core
{
    public sealed class Tier
    {
        public int Level { get; }
        public string Name { get; }
        public int Slots { get; }
        /// <summary>
        /// Backing capacity doubles per level from 128, which is four times Slots for every tier in
        /// the table: 128 at level 1 and 4096 at level 6.
        /// </summary>
        public int BackingSlots { get { return ModuleFormat.PageSlots << (Level - 1); } }

        /// <summary>
        /// A count may stay above Slots if it already was, but it never grows past the larger of
        /// the two. With tier 1's 32 slots, 40 to 40 passes and 10 to 33 fails.
        /// </summary>
        public bool AllowsStackCount(int before, int after)
        {
            return before >= 0 && before <= BackingSlots && after >= 0 && after <= Math.Max(Slots, before);
        }
        public string Station { get; }
        public IReadOnlyDictionary<string, int> Cost { get; }

        public Tier(int level, string name, int slots, string station,
            Dictionary<string, int> cost)
        {
            Level = level; Name = name; Slots = slots; Station = station;
            // The read-only wrapper does not copy, so the given dictionary must not change
            // afterwards.
            Cost = new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(cost);
        }
    }

	    public static class Rules
    {
        /// <summary>
        /// Each tier costs its metal plus two SurtlingCore.
        /// </summary>
        static Tier T(int level, string name, int slots, string station, string metal, int count)
        {
            return new Tier(level, name, slots, station, new Dictionary<string, int>
            {
                [metal] = count, ["SurtlingCore"] = 2
            });
        }
        public static IReadOnlyList<Tier> Tiers { get; } = Array.AsReadOnly(new[]
        {
            T(1, "Bronze", 32, "forge", "Bronze", 6), T(2, "Iron", 64, "forge", "Iron", 8), T(3, "Silver", 128, "forge", "Silver", 10),
            T(4, "Black metal", 256, "forge", "BlackMetal", 12), T(5, "Eitr", 512, "blackforge", "Eitr", 16), T(6, "Flametal", 1024, "blackforge", "FlametalNew", 20)
        });
        internal const int ModulePageSlots = ModuleFormat.PageSlots;

        /// <summary>
        /// Single throws if the level is missing or appears more than once.
        /// </summary>
        public static Tier GetTier(int level) { return Tiers.Single(t => t.Level == level); }
        /// <summary>
        /// Throws for an unknown level and returns null at the top tier.
        /// </summary>
        public static Tier Next(int level) { GetTier(level); return Tiers.FirstOrDefault(t => t.Level == level + 1); }
        /// <summary>
        /// Sums the usable slots with overflow checking. Levels {1, 3} give 32 + 128 = 160.
        /// </summary>
        public static int Capacity(IEnumerable<int> levels) { return levels.Aggregate(0, (total, level) => checked(total + GetTier(level).Slots)); }
        /// <summary>
        /// NaN fails the comparisons, so it gives false.
        /// </summary>
        public static bool InRange(double distance, double radius) { return distance >= 0 && radius >= 0 && !double.IsInfinity(distance) && !double.IsInfinity(radius) && distance <= radius; }
        /// <summary>
        /// Checks the cost of the next tier: from level 1 it needs 8 Iron and 2 SurtlingCore in
        /// stock.
        /// </summary>
        public static bool CanUpgrade(int level, bool stationPresent, IReadOnlyDictionary<string, int> stock)
        { var next = Next(level); return next != null && stationPresent && next.Cost.All(x => stock.TryGetValue(x.Key, out var have) && have >= x.Value); }
        /// <summary>
        /// existingOnly false maps to DepositMode.All, where material is not consulted.
        /// </summary>
        public static bool AutoStoreEligible(bool equipped, bool hotbar, bool pinned, bool material, bool existingOnly, bool alreadyStored)
        { return AutoStoreEligible(existingOnly ? DepositMode.ExistingMaterials : DepositMode.All, equipped, hotbar, pinned, material, alreadyStored); }

        public static bool AutoStoreEligible(DepositMode mode, bool protectedItem, bool hotbar, bool starred, bool material, bool alreadyStored)
        {
            // Equipment is never moved even if its prefab is also a generally-deposited material.
            if (protectedItem || starred) { return false; }
            // Any mode value not listed here gives false.
            switch (mode)
            {
                case DepositMode.All: return true;
                case DepositMode.Materials: return material;
                case DepositMode.ExistingMaterials: return material && alreadyStored;
            }
            return false;
        }
    }
}
