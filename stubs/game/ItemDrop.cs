// Stand-in for the game's ItemDrop, ItemDrop.ItemData and its SharedData and ItemType, plus the item
// record version (Valheim, not served by any registry). An item prefab carries an ItemDrop whose
// m_itemData is the template every inventory item of that prefab is cloned from; all clones share
// one SharedData. ItemData.Write/Load are one item record of the native item blob (see Inventory.Save):
// prefab hash, stack, durability, cell, equipped, quality, variant, crafter id and name, custom data,
// world level, picked-up and cheated flags, in that order.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Versions of the game's saved records.</summary>
public static class Version
{
    /// <summary>The item record layout; Inventory.Save writes Current as the blob's first int.</summary>
    public enum Item
    {
        Current = 110
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        // A world copy made by Instantiate finds its prefab through ObjectDB by the prefab's name.
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
    }

    static string PrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    /// <summary>Puts amount units of item into the world as a copy of its prefab; null without a prefab.</summary>
    internal static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab || amount <= 0) return null;
        var copy = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (!copy) return null;
        var data = item.Clone();
        data.m_stack = amount;
        data.m_equipped = false;
        data.m_gridPos = new Vector2i(0, 0);
        copy.m_itemData = data;
        return copy;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        /// <summary>
        /// Item data copied field by field; the SharedData stays shared, the custom data is a new
        /// dictionary with the same entries.
        /// </summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? null : new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() =>
            m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>Durability over its maximum, 0..1; 1 for items without a maximum.</summary>
        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        /// <summary>The localized description with quality, durability and weight lines.</summary>
        public string GetTooltip()
        {
            var text = m_shared.m_description ?? "";
            if (m_shared.m_maxQuality > 1) text += "\n$item_quality: " + m_quality;
            if (m_shared.m_useDurability) text += "\n$item_durability: " + (int)Math.Ceiling(m_durability) + "/" + (int)Math.Ceiling(GetMaxDurability());
            text += "\n$item_weight: " + (m_shared.m_weight * m_stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return Localization.instance.Localize(text);
        }

        /// <summary>Writes this item's record: the prefab's name hash first, then the item fields.</summary>
        internal void Write(ZPackage package)
        {
            package.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0);
            package.Write(m_stack);
            package.Write(m_durability);
            package.Write(m_gridPos.x);
            package.Write(m_gridPos.y);
            package.Write(m_equipped);
            package.Write(m_quality);
            package.Write(m_variant);
            package.Write(m_crafterID);
            package.Write(m_crafterName ?? "");
            package.Write(m_customData?.Count ?? 0);
            if (m_customData != null)
                foreach (var pair in m_customData)
                {
                    package.Write(pair.Key);
                    package.Write(pair.Value ?? "");
                }
            package.Write(m_worldLevel);
            package.Write(m_pickedUp);
            package.Write(m_cheated);
        }

        /// <summary>
        /// Reads one record written by Write. The prefab comes from ObjectDB by its hash; for an
        /// unknown hash the item has no drop prefab and a blank SharedData.
        /// </summary>
        public static (int, ItemData) Load(ZPackage package, Version.Item version)
        {
            if (version != Version.Item.Current) throw new InvalidDataException("Unsupported item record version " + (int)version + ".");
            int hash = package.ReadInt();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            var template = prefab ? prefab.GetComponent<ItemDrop>() : null;
            var item = new ItemData();
            if (template) item.m_shared = template.m_itemData.m_shared;
            item.m_dropPrefab = template ? prefab : null;
            item.m_stack = package.ReadInt();
            item.m_durability = package.ReadSingle();
            int x = package.ReadInt();
            item.m_gridPos = new Vector2i(x, package.ReadInt());
            item.m_equipped = package.ReadBool();
            item.m_quality = package.ReadInt();
            item.m_variant = package.ReadInt();
            item.m_crafterID = package.ReadLong();
            item.m_crafterName = package.ReadString();
            int count = package.ReadInt();
            if (count < 0) throw new InvalidDataException("Negative custom data count.");
            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString();
                item.m_customData[key] = package.ReadString();
            }
            item.m_worldLevel = package.ReadInt();
            item.m_pickedUp = package.ReadBool();
            item.m_cheated = package.ReadBool();
            return (hash, item);
        }

        /// <summary>What every item of one prefab shares.</summary>
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            /// <summary>The build tool's piece table (the hammer's), null for other items.</summary>
            public PieceTable m_buildPieces;
        }
    }
}
