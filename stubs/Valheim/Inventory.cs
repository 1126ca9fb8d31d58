// Stand-in for the game's Inventory: stacks of items in a fixed number of slots.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public int m_slots = 32;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>
    /// Quality and world level are ignored, so stacks of every quality are counted. The game's
    /// inventory can limit the count to one quality.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name)
            {
                continue;
            }
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
    }

    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = (m_slots - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (held.m_shared.m_name == item.m_shared.m_name)
            {
                room += item.m_shared.m_maxStackSize - held.m_stack;
            }
        }
        return room >= item.m_stack;
    }

    // Fills existing stacks of the same item first, then free slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Items go into a plain list limited by a slot count, unlike the game's inventory, which
        // places each stack at a position on a grid.
        if (!CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (left > 0 && held.m_shared.m_name == item.m_shared.m_name && held.m_stack < held.m_shared.m_maxStackSize)
            {
                int moved = Mathf.Min(left, held.m_shared.m_maxStackSize - held.m_stack);
                held.m_stack += moved;
                left -= moved;
            }
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        return AddItem(item);
    }

    // Adds by prefab name through ObjectDB; returns the stored item, or null when it is unknown or does not fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool worldLevelBased)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null || !AddItem(prefab, stack))
        {
            return null;
        }
        string itemName = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        return m_inventory.FindLast(i => i.m_shared.m_name == itemName);
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            PieceTable table = item.m_shared.m_buildPieces;
            if (table != null && !tables.Contains(table))
            {
                tables.Add(table);
            }
        }
    }
}
