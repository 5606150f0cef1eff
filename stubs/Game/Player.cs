// Stand-in for the game's Character, Humanoid and Player: the local player, its bag and what it wears (no game here).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Nobody dies here.
    public bool IsDead()
    {
        return false;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Wears the item.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        item.m_equipped = false;
    }

    // Picks up the item lying on go: true when it all fit into the bag (the object then goes).
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (!m_inventory.AddItem(go.GetComponent<ItemDrop>().m_itemData))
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

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private void Awake()
    {
        // Row 0 is the hotbar.
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public long GetPlayerID()
    {
        return 1;
    }
}
