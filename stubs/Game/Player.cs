// Stand-in for the game's Character, Humanoid and Player: the local player, its bag and what it wears (no game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead()
    {
        return m_health <= 0f;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Wears the item; whatever it wore in the same place comes off.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        string[] mine = Places(item);
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
        {
            if (other != item && other.m_equipped && System.Array.Exists(Places(other), p => System.Array.IndexOf(mine, p) >= 0))
            {
                other.m_equipped = false;
            }
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null)
        {
            item.m_equipped = false;
        }
    }

    // Where an item is worn: the hands, or a place of its own kind.
    private static string[] Places(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return new[] { "right" };
            case ItemDrop.ItemData.ItemType.Shield:
                return new[] { "left" };
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return new[] { "right", "left" };
            default:
                return new[] { item.m_shared.m_itemType.ToString() };
        }
    }

    // Picks up the item lying on go: true when it all fit into the bag (the object then goes).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.AddItem(drop.m_itemData))
        {
            return false;
        }
        Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID = 1;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private void Awake()
    {
        // Row 0 is the hotbar.
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }
}
