// Stand-in for the game's Inventory: a width x height grid of item stacks with the game's slot rules (no game here).
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    // The live list: changing it changes the inventory.
    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_gridPos.x == x && it.m_gridPos.y == y)
            {
                return it;
            }
        }
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    // Stacks onto stacks of the same kind with room, then takes the first free slots; all or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        List<Vector2i> free = FreeSlots();
        int room = free.Count * max;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (Stacks(it, item))
            {
                room += it.m_shared.m_maxStackSize - it.m_stack;
            }
        }
        if (item.m_stack <= 0 || room < item.m_stack)
        {
            return false;
        }
        Fill(item);
        for (int i = 0, left = item.m_stack; left > 0; i++)
        {
            ItemDrop.ItemData part = i == 0 ? item : item.Clone();
            part.m_stack = Mathf.Min(left, max);
            part.m_gridPos = free[i];
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        return true;
    }

    // A copy (not worn) of amount of this item into slot (x, y): an empty slot, or a stack of the same kind with room for all of it.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            if (amount > item.m_shared.m_maxStackSize)
            {
                return false;
            }
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (Stacks(there, item) && there.m_stack + amount <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += amount;
        }
        else
        {
            return false;
        }
        return true;
    }

    // Takes amount off the stack; the item leaves when nothing is left of it.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }

    // Moves what fits of the item: onto stacks of the same kind, then the rest into the first free slot.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || !fromInventory.ContainsItem(item))
        {
            return;
        }
        Fill(item);
        if (item.m_stack <= 0)
        {
            fromInventory.m_inventory.Remove(item);
        }
        else
        {
            List<Vector2i> free = FreeSlots();
            if (free.Count > 0)
            {
                Place(item, fromInventory, free[0].x, free[0].y);
            }
        }
    }

    // Moves amount of the item into slot (x, y): an empty slot, or a stack of the same kind (what has room).
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || amount <= 0 || amount > item.m_stack
            || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item)
        {
            return true;
        }
        if (there == null && amount == item.m_stack)
        {
            Place(item, fromInventory, x, y);
            return true;
        }
        int n = there == null ? amount : Stacks(there, item) ? Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack) : 0;
        return n > 0 && AddItem(item, n, x, y) && fromInventory.RemoveItem(item, n);
    }

    // Puts the item object at (x, y) here, taking it out of fromInventory; no checks (the stand-in's moves and swaps).
    internal void Place(ItemDrop.ItemData item, Inventory fromInventory, int x, int y)
    {
        fromInventory.m_inventory.Remove(item);
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
    }

    // Tops up the stacks of the same kind here from the item, as far as they have room; the item keeps the rest.
    private void Fill(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (item.m_stack > 0 && Stacks(it, item))
            {
                int n = Mathf.Min(item.m_stack, it.m_shared.m_maxStackSize - it.m_stack);
                it.m_stack += n;
                item.m_stack -= n;
            }
        }
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_maxStackSize > 1 && a.IsSameType(b) && a.m_stack < a.m_shared.m_maxStackSize;
    }

    // Free slots, row by row.
    private List<Vector2i> FreeSlots()
    {
        List<Vector2i> free = new List<Vector2i>();
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    free.Add(new Vector2i(x, y));
                }
            }
        }
        return free;
    }

    // Tells the game's listeners of a change; none listen here.
    private void Changed(bool fromNetwork, bool quiet)
    {
    }
}
