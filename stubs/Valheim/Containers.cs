// Stand-in for the game's storage pieces: Container (a named inventory with privacy), Vagon (a cart carrying a
// container) and the ward (PrivateArea).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Container : MonoBehaviour, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Inventory m_inventory;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_nview;
    public ZNetView m_rootObjectOverride;
    public bool m_checkGuardStone = true;
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt("items", -1);
        if (count < 0) return false;
        m_inventory.m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(zdo.GetInt(i + "_item"));
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, zdo, i);
            item.m_gridPos = new Vector2i(zdo.GetInt(i + "_x"), zdo.GetInt(i + "_y"));
            m_inventory.m_inventory.Add(item);
        }
        m_inventory.Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        List<ItemDrop.ItemData> items = m_inventory.m_inventory;
        // Each item is written under its own keys next to a count in "items", unlike the game's
        // container, which packs its whole inventory into one serialized value.
        zdo.Set("items", items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            zdo.Set(i + "_item", items[i].m_dropPrefab != null ? items[i].m_dropPrefab.name.GetStableHashCode() : 0);
            zdo.Set(i + "_x", items[i].m_gridPos.x);
            zdo.Set(i + "_y", items[i].m_gridPos.y);
            ItemDrop.SaveToZDO(items[i], zdo, i);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) DropAllItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems(GameObject lootContainerPrefab)
    {
        if (lootContainerPrefab == null)
        {
            DropAllItems();
            return;
        }
        Instantiate(lootContainerPrefab, transform.position, transform.rotation).GetComponent<Container>().GetInventory().MoveAll(m_inventory);
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.m_inventory.ToArray()) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("InUse", inUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        if (Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character)
    {
        if (m_inventory.NrOfItems() == 0) return false;
        character.GetInventory().MoveAll(m_inventory);
        return true;
    }

    public Inventory GetInventory() => m_inventory;
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || GetCreator() == playerID || GetCreator() == 0L;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => m_name;
}

public class Vagon : MonoBehaviour, Hoverable
{
    public string m_name = "Cart";
    public Container m_container;

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}

public enum VisSlot
{
    HandLeft, HandRight, BackLeft, BackRight, Helmet, Chest, Legs, Shoulder, Utility, Beard, Hair
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public long m_owner;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public bool HaveLocalAccess() => Player.m_localPlayer != null && (m_owner == Player.m_localPlayer.GetPlayerID() || m_permitted.Contains(Player.m_localPlayer.GetPlayerID()));

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored here, while in the game a denied check
        // with flash set makes the ward flash.
        foreach (PrivateArea area in m_allAreas)
            if (area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}
