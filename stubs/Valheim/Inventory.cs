// Stand-in for the game's Inventory: a width x height grid whose items are kept in a plain list, with adding,
// stacking, moving and removing, a change callback, moving into a grave and back, stacking onto a chest, and saving
// and loading the items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>
    /// matchWorldLevel is ignored here, so every matching stack counts. The game, when it is set,
    /// counts only items of at least the current world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public void GetWornItems(List<ItemDrop.ItemData> worn) => worn.AddRange(m_inventory.Where(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()));

    // A new item of the prefab, in stacks as large as the item allows.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
        item.m_durability = item.GetMaxDurability();
        // The game adds just one stack and loses the rest. This stub keeps adding full stacks: 120
        // with a stack size of 50 goes in as 50, 50 and 20. If a later stack fails, the earlier
        // ones stay and the call returns false.
        return AddItem(item) && (amount <= item.m_shared.m_maxStackSize || AddItem(prefab, amount - item.m_shared.m_maxStackSize));
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name && i.m_worldLevel == worldLevel) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room;
    }

    // Weapons, tools and gear go into the first free cell from the top row, everything else from the bottom row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TopFirst(ItemDrop.ItemData item) => item.IsEquipable();

    /// <summary>
    /// This returns the first match in list order. The game returns the matching item in the
    /// earliest cell, counted row by row.
    /// </summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            ItemDrop.ItemData.ItemType t = i.m_shared.m_itemType;
            if ((t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable || t == ItemDrop.ItemData.ItemType.Consumable)
                && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName)))
                return i;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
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
            // The game picks the search direction with TopFirst. This stub always searches from
            // the top row, whatever the item is.
            item.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    // A whole stack keeps its item; part of one goes in as a copy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        // The game fills an occupied cell as far as its stack allows and takes the moved amount
        // off the given item. This stub refuses unless the whole amount fits and never changes the
        // given item's stack, so callers such as MoveItemToThis take it from the source
        // themselves.
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else if (amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.Contains(item)) m_inventory.Add(item);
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

    /// <summary>
    /// worldLevelBased is ignored here. The game, when it is set, takes only from items of at least
    /// the current world level.
    /// </summary>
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

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        bool whole = amount == item.m_stack && GetItemAt(x, y) == null;
        if (!AddItem(item, amount, x, y)) return false;
        if (fromInventory == this && whole) return true;
        if (whole && fromInventory.m_inventory.Remove(item)) fromInventory.Changed();
        else if (!whole) fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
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

    // The items of a dead player's inventory, where they lay, into this grave's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    // Each item of the other inventory that this one already holds is stacked onto it; returns how many moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool animation = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || CountItems(item.m_shared.m_name) == 0 || !CanAddItem(item)) continue;
            fromInventory.m_inventory.Remove(item);
            AddItem(item);
            moved++;
        }
        if (moved > 0) fromInventory.Changed();
        return moved;
    }

    /// <summary>
    /// The game writes a version number first and also saves the crafter, world level and picked-up
    /// flag. This layout has none of these, so it cannot be read by the game's Load, nor the game's
    /// saves by this Load.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    // Items come back where they were saved, whether or not that cell is inside the grid.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            for (int i = pkg.ReadInt(); i > 0; i--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
        Changed();
    }

    // A new item made from its prefab, put at the given cell of the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool equipped, bool worldLevelBased)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null || position.x < 0 || position.y < 0 || position.x >= m_width || position.y >= m_height || GetItemAt(position.x, position.y) != null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_equipped = equipped;
        item.m_durability = item.GetMaxDurability();
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed();
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool fromPlayer = false, bool itemsChanged = true) => m_onChanged?.Invoke();
}
