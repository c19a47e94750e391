// Stand-in for the game's Character and Humanoid (Valheim, not served by any registry). A Character
// is a creature in the world with its ZNetView; the stand-in has no death, teleport or cutscene
// states. A Humanoid carries an 8 x 4 inventory (the private m_inventory) and equips items from it,
// one per equipment slot; equipping happens at once, so no equip action is ever queued.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>This character's network view (looked up again when it was added after Awake), or null.</summary>
    protected ZNetView NView => m_nview ? m_nview : m_nview = GetComponent<ZNetView>();

    public ZDOID GetZDOID() => NView && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => false;
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;

    /// <summary>A message to this character; only the local player shows it (see Player).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    Inventory m_inventory;
    readonly List<ItemDrop.ItemData> m_equipment = new List<ItemDrop.ItemData>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_equipment.Contains(item);

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => false;

    /// <summary>Equips an equippable item from the inventory, replacing whatever holds its slot.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || Slot(item.m_shared.m_itemType) == ItemDrop.ItemData.ItemType.None) return false;
        if (IsItemEquiped(item)) return true;
        foreach (var other in m_equipment.ToArray())
            if (Slot(other.m_shared.m_itemType) == Slot(item.m_shared.m_itemType)) UnequipItem(other, triggerEquipEffects);
        m_equipment.Add(item);
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && m_equipment.Remove(item)) item.m_equipped = false;
    }

    /// <summary>The equipment slot of an item type (weapons and tools share the hand); None when it cannot be equipped.</summary>
    static ItemDrop.ItemData.ItemType Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return ItemDrop.ItemData.ItemType.OneHandedWeapon;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
            case ItemDrop.ItemData.ItemType.Ammo:
                return type;
            default:
                return ItemDrop.ItemData.ItemType.None;
        }
    }
}
