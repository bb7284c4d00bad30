// Stand-in for the game's Inventory: a width x height grid whose items are kept in a plain list, with adding,
// stacking, moving and removing, and a change callback.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1) => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0) break;
            if (i == item || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality) continue;
            int n = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        if (left > 0)
        {
            item.m_stack = left;
            item.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (GetItemAt(item.m_gridPos.x, item.m_gridPos.y) == null && item.m_gridPos.x < m_width && item.m_gridPos.y < m_height)
            {
                fromInventory.m_inventory.Remove(item);
                m_inventory.Add(item);
            }
            else if (AddItem(item.Clone())) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}
