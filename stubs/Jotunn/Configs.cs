// Stand-in for Jotunn's Main, Jotunn.Configs and Jotunn.Utils (mod library, not served by any
// registry): the plug-in GUID that mods depend on, the piece and requirement configs CustomPiece
// reads, and the network-compatibility attribute (a marker only: no version handshake is modelled).
// Jotunn.Extensions only exists because src imports it; src calls none of its members.
using System;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class RequirementConfig
    {
        internal readonly string Item;
        internal readonly int Amount, AmountPerLevel;
        internal readonly bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    static class Unused { }
}
