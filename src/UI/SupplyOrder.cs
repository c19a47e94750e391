/*
 * Gives each item prefab a family number, which StackList uses as the first key of its Kind
 * ordering. Named resource prefabs get small numbers in the order their groups are listed,
 * starting at 0. Any other prefab gets a number from its item type, from 30 upward, so every
 * listed resource comes before every unlisted item.
 */
using System;
using System.Collections.Generic;
using RunicStorage.Data;

namespace RunicStorage.UI;

// Known raw and base-material families first, then items ranked by their
// vanilla item type.
internal static class SupplyOrder
{
    /// <summary>
    /// Built once when the class is first used and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, int> ranks = ResourceRanks();

    private static Dictionary<string, int> ResourceRanks()
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        int next = 0;
        // Each call gives every space-separated name in the group the same number, then moves to
        // the next; Dictionary.Add throws on a repeated name, which would fail the type
        // initializer.
        void Family(string names)
        {
            foreach (var each in names.Split(' ')) result.Add(each, next);
            next++;
        }
        // Wood gets 0, the log group 1, the stone group 2, and so on up to 20 for the raw meats.
        Family("Wood");
        Family("RoundLog FineWood ElderBark YggdrasilWood Blackwood");
        Family("Stone Flint BlackMarble Grausten Obsidian Crystal");
        Family("Coal Resin Tar");
        Family("Copper CopperOre CopperScrap");
        Family("Tin TinOre");
        Family("Bronze BronzeNails");
        Family("Iron IronScrap IronOre IronNails Chain");
        Family("Silver SilverOre");
        Family("BlackMetal BlackMetalScrap");
        Family("FlametalNew Flametal FlametalOreNew FlametalOre");
        Family("SurtlingCore BlackCore Eitr Sap Softtissue Thunderstone");
        Family("LeatherScraps DeerHide TrollHide LoxPelt WolfPelt ScaleHide WolfHairBundle");
        Family("LinenThread JuteRed JuteBlue Flax Feathers");
        Family("BoneFragments Chitin Carapace SerpentScale Needle HardAntler");
        Family("GreydwarfEye Guck Ooze Entrails Bloodbag FreezeGland DragonTear");
        Family("Coins Amber AmberPearl Ruby SilverNecklace");
        Family("Barley BarleyFlour CarrotSeeds TurnipSeeds OnionSeeds BirchSeeds BeechSeeds PineCone FirCone Acorn AncientSeed QueenBee");
        Family("Dandelion Thistle Mushroom MushroomYellow MushroomBlue MushroomJotunPuffs MushroomMagecap");
        Family("Raspberry Blueberries Cloudberry Honey Carrot Onion Turnip");
        Family("RawMeat DeerMeat NeckTail WolfMeat LoxMeat HareMeat ChickenMeat SerpentMeat BugMeat FishRaw FishAnglerRaw");
        return result;
    }

    internal static int Rank(string prefab, ItemDrop.ItemData.ItemType type)
    {
        // A listed prefab keeps its family number whatever its item type.
        if (ranks.TryGetValue(prefab, out var index)) return index;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Material: return 30;
            case ItemDrop.ItemData.ItemType.Fish: return 31;
            case ItemDrop.ItemData.ItemType.Consumable:
                // Consumables whose prefab starts with Mead come right after the other
                // consumables.
                return prefab.StartsWith("Mead", StringComparison.Ordinal) ? 33 : 32;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool: return 40;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return 41;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 42;
            case ItemDrop.ItemData.ItemType.Shield: return 43;
            case ItemDrop.ItemData.ItemType.Helmet: return 44;
            case ItemDrop.ItemData.ItemType.Chest: return 45;
            case ItemDrop.ItemData.ItemType.Legs: return 46;
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder: return 47;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket: return 48;
            case ItemDrop.ItemData.ItemType.Trophy: return 50;
            // Every unlisted type shares 60, after trophies at 50.
            default: return 60;
        }
    }
}
